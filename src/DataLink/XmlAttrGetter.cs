/*
 * Parses an XML element fragment once and answers attribute lookups on that element, falling back
 * to caller-supplied defaults.
 */
using System;
using System.Xml;

namespace CYRIVO.DataGate.DataLink
{
	class XmlAttrGetter
	{
		XmlTextReader xmlReader;
		// Constructor.
		public XmlAttrGetter(string xmlFragment)
		{
			XmlNamespaceManager xnm = new XmlNamespaceManager(new NameTable());

			XmlParserContext context = new XmlParserContext(null, xnm, null, XmlSpace.None);
			xmlReader = new XmlTextReader(xmlFragment, XmlNodeType.Element, context);
			// A null resolver keeps the reader from fetching external resources.
			xmlReader.XmlResolver = null;
			xmlReader.Read();
		}
		
		public string GetAttr(string attrName, string defaultValue)
		{
			string val;
			val = xmlReader.GetAttribute(attrName);
			if (val != null)
				return val;
			return defaultValue;
		}

		public int GetAttr(string attrName, int defaultValue)
		{
			int ret = defaultValue;
			string val;
			val = xmlReader.GetAttribute(attrName);
			if (val != null)
			{
				// A value that fails to convert, such as "abc" or a number beyond Int32 range,
				// leaves the default.
				try
				{
					ret = Convert.ToInt32(val);
				}
				catch
				{
				}
			}

			return ret;
		}
	}
}
