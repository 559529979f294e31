/*
 * Maps a print-data element and its child nodes (field type, text, default value, headings and
 * reference). Each child is created lazily on first access through an overridable factory that
 * wraps the same element. IsNull records whether an element existed when the object was built, and
 * it decides whether CreateElement writes anything.
 */
namespace CYRIVO.DataGate.Common
{
    using System;
    using System.Xml;

    internal class PrintDataElementConverter : XmlElementConverter
    {
        #region  // Autos
        public PrintDataElementConverter(XmlNode container)
            : base(container, s_name)
        {
            //m_fft; Deferred
            //m_text; Deferred
            //m_default; Deferred
            //m_headings; Deferred
            //m_reference; Deferred
            IsNull = this.Element == null;
        }

        protected virtual Func<FormatFieldType> FieldTypeGen
        {
            get { return () => new FormatFieldType(Element); }
        }

        protected virtual Func<FileDefText> TextGen
        {
            get { return () => new FileDefText(Element, TextElementName); }
        }

        protected virtual Func<DefaultValueNode> DefaultValueGen
        {
            // The default-value node is typed by DataType, so building it first builds the field
            // type.
            get { return () => new DefaultValueNode(Element, DataType); }
        }

        protected virtual Func<HeadingsElementConverter> HeadingsGen
        {
            get { return () => new HeadingsElementConverter(Element); }
        }

        protected virtual Func<ReferenceNode> ReferenceGen
        {
            get { return () => new ReferenceNode(Element, false); }
        }

        #endregion

        #region Properties
        public bool IsNull { get; protected set; }

        FormatFieldType m_fft;
        public FormatFieldType FieldType
        {
            get
            {
                if (m_fft == null)
                    m_fft = FieldTypeGen();
                return m_fft;
            }
        }
        /// <summary>
        /// Both values come from the lazily created field type, so reading either one builds it.
        /// </summary>
        public int FieldLength { get { return this.FieldType.FieldLength; } }
        public DataTypes DataType { get { return this.FieldType.DataType; } }

        FileDefText m_text;
        public FileDefText Text
        {
            get
            {
                if (m_text == null)
                    m_text = TextGen();
                return m_text;
            }
        }

        DefaultValueNode m_default;
        public DefaultValueNode Default
        {
            get
            {
                if (m_default == null)
                    m_default = DefaultValueGen();
                return m_default;
            }
        }

        HeadingsElementConverter m_headings;
        public HeadingsElementConverter Headings
        {
            get
            {
                if (m_headings == null)
                    m_headings = HeadingsGen();
                return m_headings;
            }
        }

        ReferenceNode m_reference;
        public ReferenceNode Reference
        {
            get
            {
                if (m_reference == null)
                    m_reference = ReferenceGen();
                return m_reference;
            }
        }
        #endregion

        public XmlElement CreateElement(XmlElementConverter parent)
        {
            this.Parent = parent.Element;
            // Only the element and its field-type child are written here.
            if (!IsNull)
            {
                this.CreateElement(false);
                this.FieldType.CreateElement(this);
            }
            return this.Element;
        }

        private static readonly PrintDataElement s_name = new PrintDataElement();
        /// <summary>
        /// Static initializers run in textual order, so s_name exists before its namespace URI is
        /// read here. Moving this line above s_name would throw during type initialization.
        /// </summary>
        protected static readonly TextElement TextElementName = new TextElement(s_name.NamespaceURI);
    }
}
