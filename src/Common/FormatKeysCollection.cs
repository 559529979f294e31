namespace CYRIVO.DataGate.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;

    /// <summary>
    /// The keys element of a format. The element is optional: a format without keys has none, and
    /// reads as an empty collection.
    /// </summary>
    internal class FormatKeysCollection : XmlElementConverter
    {
        List<FormatKeyInfo> m_keys;
        int? m_length;

        public FormatKeysCollection(XmlNode container)
            : base(container, s_name)
        {
        }

        protected virtual Func<XmlElement, FormatKeyInfo> KeyGen
        {
            get { return x => new FormatKeyInfo(this.Element, x); }
        }

        /// <summary>
        /// The key length is the sum of the lengths of the key fields, which are looked up by name
        /// among the fields of the format that holds this collection (Parent).
        /// </summary>
        protected virtual int QueryLength()
        {
            if (this.Parent == null || this.Count == 0)
                return 0;
            var fields = new FormatFieldsCollection(this.Parent, false);
            int length = 0;
            foreach (FormatKeyInfo key in this.Keys)
            {
                FormatField field = fields.GetFieldByName(key.Name);
                if (field != null)
                    length += field.Length;
            }
            return length;
        }

        public List<FormatKeyInfo> Keys
        {
            get
            {
                if (m_keys == null)
                {
                    var list = GetChildren(FormatKeyInfoElement.ElemName, FormatNamespace.NSpace);
                    if (list == null)
                        m_keys = new List<FormatKeyInfo>();
                    else
                        m_keys = list.OfType<XmlElement>()
                            .Select(x => KeyGen(x))
                            .ToList();
                }
                return m_keys;
            }
            protected set { m_keys = value; }
        }

        public int Count
        {
            get { return this.Keys.Count; }
        }

        public int Length
        {
            get
            {
                if (m_length == null)
                    m_length = QueryLength();
                return m_length.Value;
            }
            protected set { m_length = value; }
        }

        public XmlElement CreateElement(XmlElementConverter parent)
        {
            this.Parent = parent.Element;
            // Without keys no keys element is written.
            if (this.Keys.Any())
            {
                this.CreateElement(false);
                foreach (var key in this.Keys)
                    key.CreateElement(this);
            }
            return this.Element;
        }

        private static readonly FormatKeysElement s_name = new FormatKeysElement();
    }
}
