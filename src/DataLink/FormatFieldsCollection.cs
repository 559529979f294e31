/*
 * Converts a format's fields element. Write sends one FormatField for each field child counted,
 * and Read creates the element and reads cFieldsToRead fields, a count the caller takes from the
 * stream. Length adds up field lengths by walking FormatField until no element remains.
 */
using System.Xml;

using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink {
	internal class FormatFieldsCollection : XmlElementConverter {
		int cFieldsToRead;
		bool bRefFileDefined;

		/// <summary>
		/// bRefFileDefined is passed on to every FormatField the collection creates.
		/// </summary>
		public FormatFieldsCollection(XmlNode container, int cFieldsToRead, bool bRefFileDefined) : base(container, name) { this.cFieldsToRead = cFieldsToRead;this.bRefFileDefined = bRefFileDefined; }
		public FormatFieldsCollection(XmlNode container, int cFieldsToRead)                      : this(container, cFieldsToRead, false) { }

		#region Properties

		public int Count { get { return GetChildCount("field", "http://schema.example/DataGate/Field"); } }

		public int Length {
			get {
				int length = 0;
				FormatField fmtField = new FormatField(Element, bRefFileDefined);
				while (fmtField.Element != null)
					length += fmtField.Length;
				return length;
			}
		}

		#endregion

		#region FileDefinition member functions

		public override void Write(DataLink dl) {
			int fieldCount = Count;
			// A single FormatField is reused so that its running bufLocation gives each field its
			// offset.
			FormatField fmtField = new FormatField(Element, bRefFileDefined);
			for (int i = 0; i < fieldCount; i++)
				fmtField.Write(dl);
		}

		public override void Read(DataLink dl) {
			CreateElement();
			FormatField fmtField = new FormatField(Element, bRefFileDefined);
			for (int fldNum = 0; fldNum < cFieldsToRead; fldNum++)
				fmtField.Read(dl);
		}

		#endregion

		static DataGate.Common.FormatFieldsElement name = new FormatFieldsElement();
	}
}
