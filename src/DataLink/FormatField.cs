using System.Collections.Specialized;
using System.Xml;

using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink {
	internal class FormatField : XmlElementConverter {
		int bufLocation;
		bool bRefFileDefined;

		public FormatField(XmlNode container, bool bRefFileDefined) : base(container, name) { bufLocation = 0; this.bRefFileDefined = bRefFileDefined; }

		#region properties
		/// <summary>
		/// Reading Length also advances to the next field, so a caller can sum lengths by looping
		/// until Element is null.
		/// </summary>
		public int Length { get { FormatFieldAttr fieldAttr = new FormatFieldAttr(Element, false); NextElement(); return fieldAttr.FieldLength; } }
		#endregion

		#region FileDefinition member functions

		public override void Write(DataLink dl) {
			FileDefHeader fileDefHeader = new FileDefHeader(); fileDefHeader.Write(dl);
			FileDefVersion fileDefVersion = new FileDefVersion(Element,1,0,2,0); fileDefVersion.Write(dl);
			DerivationElement derivation = new DerivationElement(Element);
			// The second argument is true when the field has a derivation or when no reference
			// file is defined.
			FormatFieldAttr fieldAttr = new FormatFieldAttr(Element, ((derivation.Element != null) || !bRefFileDefined));
			fieldAttr.Write(dl);
			dl.PutShort(bufLocation);
			// The next field's offset is this field's offset plus its length.
			bufLocation += fieldAttr.FieldLength;
			string xmlFieldUsage = GetAttribute("fieldUsage", "both");
			FieldUsages fieldUsage = FormatFieldElement.GetFieldUsage(xmlFieldUsage);
			// The nulls and variable-length flags are OR'd onto the usage value in the same byte.
			if (GetXsdBooleanAttribute("allowNulls", false))
				fieldUsage |= FieldUsages.NULLS;
			if (GetXsdBooleanAttribute("variableLength", false)) fieldUsage |= FieldUsages.VARLEN;
			dl.PutByte((int)fieldUsage);
			derivation.Write(dl);
			NextElement();
		}
		public override void Read(DataLink dl) {
			CreateElement();
			FileDefHeader fileDefHeader = new FileDefHeader(); fileDefHeader.Read(dl);
			FileDefVersion fileDefVersion = new FileDefVersion(Element); fileDefVersion.Read(dl);
			FormatFieldAttr fieldAttr = new FormatFieldAttr(Element, !bRefFileDefined);
			fieldAttr.Read(dl);
			SetAttribute("fieldLength", fieldAttr.FieldLength);
			SetAttribute("location", dl.GetShort());
			string xmlFieldUsage = null;
			BitVector32 fieldMisc = new BitVector32(dl.GetByte());
			// Bits 2 and 4 together mean both; otherwise bit 1 means neither, 2 input and 4
			// output, and no bit set means both. For example, 0x0E decodes to both with allowNulls
			// true.
			if (fieldMisc[2] && fieldMisc[4]) xmlFieldUsage = "both";
			else if (fieldMisc[1]) xmlFieldUsage = "neither";
			else if (fieldMisc[2]) xmlFieldUsage = "input";
			else if (fieldMisc[4]) xmlFieldUsage = "output";
			if (xmlFieldUsage == null) xmlFieldUsage = "both";
			SetAttribute("fieldUsage", xmlFieldUsage);
			SetAttribute("variableLength", fieldMisc[16] ? XsdTrue : XsdFalse);
			SetAttribute("allowNulls", fieldMisc[8] ? XsdTrue : XsdFalse);
			DerivationElement derivationAttr = new DerivationElement(Element);
			derivationAttr.Read(dl);
		}

		#endregion

		static DataGate.Common.FormatFieldElement name = new FormatFieldElement();

	}
}
