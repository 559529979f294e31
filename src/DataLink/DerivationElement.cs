/*
 * Converts a field's optional derivation child to and from the data-link stream. It is sent as a
 * one-byte type code, followed for copy, substr and concat by the body that CopyNode, SubstrNode
 * or ConcatNode writes. A missing element or an unrecognised first child writes code 0 with no
 * body, and reading code 0 creates no element.
 */
using System.Xml;

using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink {
	internal class DerivationElement : XmlElementConverter {

		public DerivationElement(XmlNode container) : base(container, name) { }

		public override void Write(DataLink dl) {
			DerivedType type;
			XmlElementConverter derivation = null;
			if (Element == null)
				type = DerivedType.NOT;
			else {
				// Only the first child's local name is checked, and it selects both the body
				// converter and the type byte.
				XmlElement leaf = Element.FirstChild as XmlElement;
				switch (leaf.LocalName) {
					case "copy":
						derivation = new CopyNode(Element);
						type = DerivedType.COPY;
						break;
					case "substr":
						derivation = new SubstrNode(Element);
						type = DerivedType.SUBSTR;
						break;
					case "concat":
						derivation = new ConcatNode(Element);
						type = DerivedType.CONCAT;
						break;
					default:
						type = DerivedType.NOT;
						break;
				}
			}
			// The type byte comes before the body so that Read can choose the matching converter
			// before it consumes the rest.
			dl.PutByte((int)type);
			if (derivation != null)
				derivation.Write(dl);
		}

		public override void Read(DataLink dl) {
			// Read uses the same enum values that Write puts on the stream.
			DerivedType type = (DerivedType)dl.GetByte();
			if (type != DerivedType.NOT) {
				CreateElement();
				XmlElementConverter derivationElem = null;
				switch (type) {
					case DerivedType.CONCAT:
						derivationElem = new ConcatNode(Element);
						break;
					case DerivedType.COPY:
						derivationElem = new CopyNode(Element);
						break;
					case DerivedType.SUBSTR:
						derivationElem = new SubstrNode(Element);
						break;
				}
				derivationElem.Read(dl);
			}
		}

		static DataGate.Common.DerivationElement name = new DataGate.Common.DerivationElement();

		enum DerivedType
		{
			NOT = 0x0000
			 ,
			COPY = 0x0001
			 ,
			CONCAT = 0x0002
			 ,
			SUBSTR = 0x0003
		}
	}
}
