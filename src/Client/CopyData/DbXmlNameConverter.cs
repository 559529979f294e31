using System;
using System.Xml;
using System.Xml.XPath;

using CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.DataGate.Client.CopyData
{
    /// <summary>
    /// Converts names between preserved and non-preserved name representations.
    /// Use this class when the Fixed Tag Representation is to be used with the Elemental
    /// Tag Representation.  This enables the system to support having special names 
    /// in both the database column and the COBOL FD.
    /// </summary>
    /// <example>
    /// XML:
    /// <![CDATA[<root><_x005F_a_x003A_b_x003D_r_x0030_/_x0031_t_x0032_ att="b" /></root>]]>
    /// Valid Preserved Elemental Tag Representation (without XLinq.Xname helpers):
    /// <![CDATA[<root><_x005F_a_x003A_b_x003D_r_x0030_-x005F_1t_x0032/ att="b" /></root>]]>
    /// When converted:
    /// <![CDATA[<root><_a:b=r0/1t2 att="b" /></root>]]>
    /// This is a valid element in the XML system.
    /// </example>
    public class DbXmlNameConverter
    {
        #region Static session		

        /// <summary>
        /// XML Namespace for converter methods.
        /// </summary>
        public const string Urn = "urn:DbXmlNameConverter";

        /// <summary>
        /// Double-checked creation, so that concurrent first calls to Default share one instance.
        /// </summary>
        private static readonly object s_lock = new object();
        private static DbXmlNameConverter s_default = null;

        /// <summary>
        /// Gets Default structure.
        /// </summary>
        public static DbXmlNameConverter Default
        {
            get
            {
                if (s_default == null)
                {
                    lock (s_lock)
                    {
                        if (s_default == null)
                        {
                            s_default = new DbXmlNameConverter();
                        }
                    }
                }

                return s_default;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Constructs a new instance of the DbXmlNameConverter type.
        /// </summary>
        protected DbXmlNameConverter()
        {

        }

        #endregion

        #region XSL Methods

        /// <summary>
        /// Encodes the given name to make it valid for use in XML.
        /// </summary>
        /// <param name="context">Current XPath context.</param>
        /// <param name="name">The name to encode.</param>
        /// <returns>A string containing the valid XML name.</returns>
        /// <exception cref="XmlException"/>
        private static string EncodeImpl(
            XPathNavigator context,
            string name)
        {
            try
            {
                // Standard XmlConvert escaping. For example "a:b" becomes "a_x003A_b". Any failure
                // is rethrown as XmlException carrying the XPath node's line position when
                // available, and 0,0 otherwise.
                return XmlConvert.EncodeLocalName(name);
            }
            catch (Exception exc)
            {
                string msg = string.Format(
                    CopyDataMessages.Culture,
                    CopyDataMessages.DbXmlNameConverter_EncodeExc,
                    name);

                var li = context as IXmlLineInfo;
                throw new XmlException(msg, exc, li != null ? li.LineNumber : 0, li != null ? li.LinePosition : 0);
            }
        }

        /// <summary>
        /// Decodes the given name so it is no longer preserved. This should not be done
        /// to any XML name that will be used with .NET APIs.
        /// </summary>
        /// <param name="context">Current XPath context.</param>
        /// <param name="name">The name to decode.</param>
        /// <returns>A string containing the decoded name.</returns>
        /// <exception cref="XmlException"/>
        private static string DecodeImpl(
            XPathNavigator context,
            string name)
        {
            try
            {
                // Reverses the _xHHHH_ escapes produced by EncodeLocalName.
                return XmlConvert.DecodeName(name);
            }
            catch (Exception exc)
            {
                string msg = string.Format(
                    CopyDataMessages.Culture,
                    CopyDataMessages.DbXmlNameConverter_DecodeExc,
                    name);

                var li = context as IXmlLineInfo;
                throw new XmlException(msg, exc, li != null ? li.LineNumber : 0, li != null ? li.LinePosition : 0);
            }
        }

        /// <summary>
        /// Encodes the given name to make it valid for use in XML.
        /// </summary>
        /// <param name="context">Current XPath context.</param>
        /// <param name="name">The name to encode.</param>
        /// <returns>A string containing the valid XML name.</returns>
        /// <exception cref="XmlException"/>
        /// <exception cref="ArgumentNullException">when context is null</exception>
        public string Encode(
            XPathNavigator context,
            string name)
        {
            // context is only used for error positions, but it is still required to be non-null.
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            return EncodeImpl(context, name);
        }

        /// <summary>
        /// Decodes the given name so it is no longer preserved. This should not be done
        /// to any XML name that will be used with .NET APIs.
        /// </summary>
        /// <param name="context">Current XPath context.</param>
        /// <param name="name">The name to decode.</param>
        /// <returns>A string containing the decoded name.</returns>
        /// <exception cref="XmlException"/>
        /// <exception cref="ArgumentNullException">when context is null</exception>
        public string Decode(
            XPathNavigator context,
            string name)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            return DecodeImpl(context, name);
        }
        #endregion     
    }
}
