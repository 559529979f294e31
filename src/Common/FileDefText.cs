/*
 * Holds the text content of a child element whose schema name is passed in by the caller. The text
 * is read lazily, and an element is written back only when the text is not empty.
 */
namespace CYRIVO.DataGate.Common
{
    using System;
    using System.Xml;

    internal class FileDefText : XmlElementConverter
    {
        #region  // Auto...
        public FileDefText(XmlNode container, ISchemaElementName name)
            : base(container, name)
        {
            // m_text; deferred
            m_text = null;
        }

        string m_text;
        protected string Text
        {
            get
            {
                if (m_text == null)
                {
                    // Without an element the text is empty and uncached, so CreateElement then
                    // writes nothing.
                    if (this.Element == null)
                        return string.Empty;
                    m_text = this.GetElementText();
                }
                return m_text;
            }
            set { m_text = value; }
        }
        #endregion

        #region CreateElement

        public XmlElement CreateElement(XmlElementConverter parent)
        {
            this.Parent = parent.Element;
            // A null or empty Text means no element is created, and the method returns whatever
            // Element already holds.
            if (!String.IsNullOrEmpty(this.Text))
            {
                this.CreateElement(false);
                this.SetElementText(this.Text);
            }
            return this.Element;
        }
        #endregion
    }
}
