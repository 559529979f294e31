using System;
using System.IO;
using System.Xml;

namespace CYRIVO.DataGate.Common {
	// This one is a little odd. It is used to extract attribute values from an xml fragment.
	// This is used rather than proper XmlInterface data members because this stuff is in DataGate.Common
	// which we don't want referencing Xml interface (it contains schemas for all classes).
	//
	internal class XmlAttrGetter : IDisposable {

		XmlReader m_xmlReader;

		/// <summary>
		/// Fragment conformance accepts a bare element with no XML declaration or root wrapper.
		/// </summary>
		public XmlAttrGetter(string xmlFragment) {
			var nameTable = new NameTable();
			var nsMgr = new XmlNamespaceManager(nameTable);
			var parserContext = new XmlParserContext(null, nsMgr, null, XmlSpace.None);
			var readerSettings = new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment };
			m_xmlReader = XmlReader.Create(new StringReader(xmlFragment), readerSettings, parserContext);
			// A single Read positions the reader on the first node, so GetAttr reads only that
			// element's attributes.
			m_xmlReader.Read();
		}

		public void Dispose() {
			Dispose(true);
		}

		protected virtual void Dispose(bool bIsDisposing) {
			m_xmlReader?.Dispose();
			m_xmlReader = null;
		}

		public string GetAttr(string attrName, string defaultValue) {
			return m_xmlReader.GetAttribute(attrName) ?? defaultValue;
		}

		/// <summary>
		/// A missing, malformed or out-of-range attribute yields defaultValue instead of an
		/// exception.
		/// </summary>
		public int GetAttr(string attrName, int defaultValue) {
			int val = defaultValue;
			string attrVal = m_xmlReader.GetAttribute(attrName);
			if (attrVal != null) {
				try {
					val = XmlConvert.ToInt32(attrVal);
				} catch (Exception exception) when (exception is FormatException
						|| exception is OverflowException) {
					// We have a default value
				}
			}
			return val;
		}
	}
}
