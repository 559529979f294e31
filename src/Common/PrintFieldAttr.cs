/*
 * Holds one print field's attributes, starting with a Rectangle whose Bottom is 0, library type
 * CLASSES_ROOT, and every other reference property null.
 */
namespace CYRIVO.DataGate.Common {
	internal class PrintFieldAttr {
        public PrintFieldAttr() {
            Rectangle = new Rectangle { Bottom = 0 };
            FieldType = null;
            NumericFormat = null;
            PropData = null;
            ApxClassID = null;
            ApxLibType = ApxLibraryTypes.CLASSES_ROOT;
            LibName = null;
		}

		public FieldType FieldType { get; set; }
		public DecNumZPRep NumericFormat { get; set; }
		public Rectangle Rectangle { get; set; }
		public byte[] PropData { get; set; }
		public byte[] ApxClassID { get; set; }
		public ApxLibraryTypes ApxLibType { get; set; }
		public string LibName { get; set; }
    }
}
