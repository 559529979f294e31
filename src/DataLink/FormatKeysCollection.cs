using System.Xml;

using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink {
	/// <summary>
	/// The keycollection class currently uses the nreader semantics.  So if a key element was
	/// not found in the xml file it will output an empty key collection.  To support the fieldInheritanceBase
	/// the element must be optional, to be backward compatiable keyCollection would have to be changed to use
	/// the osemantics.
	/// </summary>
	internal class FormatKeysCollection : XmlElementConverter {
		int cKeysToRead;
		int length;

		public FormatKeysCollection(XmlNode container, int cKeysToRead) : base(container, name) {
			this.cKeysToRead = cKeysToRead;
			length = 0;
		}

		#region Properties

		public int Count { get { return (Element != null) ? GetChildCount("keyInfo", "http://schema.example/DataGate/Format") : 0; } }
		public int Length {
			get {
				if (length == 0 && Element != null) {
					XmlNamespaceManager nsMgr = new XmlNamespaceManager(Doc.NameTable);
					nsMgr.AddNamespace("fmt", "http://schema.example/DataGate/Format");
					string xXmlFmtKey = "./fmt:keyInfo/@name";

					string xpathField = string.Empty;
					foreach (XmlAttribute fieldName in Element.SelectNodes(xXmlFmtKey, nsMgr)) {
						xpathField += "@name='" + fieldName.Value + "' or ";
					}
					xpathField += XsdFalse;
					nsMgr.AddNamespace("f", "http://schema.example/DataGate/Field");
					nsMgr.AddNamespace("fa", "http://schema.example/DataGate/FieldTypeAttr");

					// Look for fields hanging off the parent (since field is below the <format> element
					string xpathKeyFields = ".//f:field/fa:fieldAttr[" + xpathField + "]";
					foreach (XmlElement field in Parent.SelectNodes(xpathKeyFields, nsMgr)) {
						FormatFieldType fieldType = new FormatFieldType(field);
						length += fieldType.FieldLength;
					}
				}
				return length;
			}
		}

		#endregion

		#region FileDefinition member functions

		public override void Write(DataLink dl) {
			int keyCount = Count;
			FormatKeyInfo formatKey = new FormatKeyInfo(Element);
			for (int i = 0; i < keyCount; i++) {
				formatKey.Write(dl) ;
			}
		}

		public override void Read(DataLink dl) {
			if (cKeysToRead < 1) return;
			CreateElement();
			FormatKeyInfo keyInfo = new FormatKeyInfo(Element);
			for (int keyNum = 0; keyNum < cKeysToRead; keyNum++)
				keyInfo.Read(dl);
		}

		#endregion

		static DataGate.Common.FormatKeysElement name = new FormatKeysElement();

	}
}
