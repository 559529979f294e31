namespace CYRIVO.DataGate.Common
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Xml;

    /// <summary>
    /// The fields element of a format: its fields in record order, indexed by name without regard
    /// to case, and the record length (the sum of the field lengths).
    /// </summary>
    internal class FormatFieldsCollection : XmlElementConverter
    {
        OrderedDictionary m_indexedFields;
        List<FormatField> m_fields;
        int? m_length;

        public FormatFieldsCollection(XmlNode container, bool bRefFileDefined)
            : base(container, s_name)
        {
            HasRefFile = bRefFileDefined;
        }

        protected virtual Func<XmlElement, int, bool, FormatField> FieldGenerator
        {
            get { return (x, offset, b) => new FormatField(this.Element, x, offset, b); }
        }

        public bool HasRefFile { get; private set; }

        /// <summary>
        /// Read on first use from the field children of the element; without an element the
        /// collection starts empty.
        /// </summary>
        private OrderedDictionary IndexedFields
        {
            get
            {
                if (m_indexedFields == null)
                    ReadFields();
                return m_indexedFields;
            }
        }

        /// <summary>
        /// A Length set before the fields are read is kept.
        /// </summary>
        private void ReadFields()
        {
            int length = 0;
            if (this.Element == null)
                m_indexedFields = new OrderedDictionary(StringComparer.OrdinalIgnoreCase);
            else
                m_indexedFields = FormatField.GetIndexedFields(this.Element, HasRefFile, FieldGenerator, out length);
            if (m_length == null)
                m_length = length;
        }

        public List<FormatField> Fields
        {
            get
            {
                if (m_fields == null)
                    m_fields = IndexedFields.Values.Cast<FormatField>().ToList();
                return m_fields;
            }
        }

        public int Count
        {
            get { return IndexedFields.Count; }
        }

        public int Length
        {
            get
            {
                if (m_length == null)
                    ReadFields();
                return m_length.Value;
            }
            protected set { m_length = value; }
        }

        /// <summary>
        /// Appends the fields in order; each one adds its length to Length as it is taken, so a
        /// lazily produced field can use the current Length as its offset.
        /// </summary>
        protected void AddFields(IEnumerable<FormatField> fields)
        {
            OrderedDictionary indexed = IndexedFields;
            foreach (FormatField field in fields)
            {
                indexed.Add(field.FieldAttr.Name, field);
                Length += field.Length;
            }
            m_fields = null;
        }

        /// <summary>
        /// Null when no field has the name.
        /// </summary>
        public FormatField GetFieldByName(string name)
        {
            if (name == null)
                return null;
            return IndexedFields[name] as FormatField;
        }

        /// <summary>
        /// True when the collection holds a field of the same name, data type and length.
        /// </summary>
        public bool HasMatch(FormatField field)
        {
            FormatField match = GetFieldByName(field.FieldAttr.Name);
            return match != null
                && match.FieldAttr.DataType == field.FieldAttr.DataType
                && match.Length == field.Length;
        }

        public XmlElement CreateElement(XmlElementConverter parent)
        {
            List<FormatField> fields = this.Fields;
            this.Parent = parent.Element;
            this.CreateElement(false);
            foreach (var field in fields)
                field.CreateElement(this);
            return this.Element;
        }

        private static readonly FormatFieldsElement s_name = new FormatFieldsElement();
    }
}
