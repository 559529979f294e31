/*
 * Maps join selectors to and from XML. A collection holds selector files, and each selector file
 * has a file index, a list of selected fields and a list of duplicate fields. Each level wraps its
 * child elements lazily through an overridable factory and writes them back in list order. All
 * element lookups use the join-reference schema namespace.
 */
namespace CYRIVO.DataGate.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;

    /// <summary>
    /// A selected field with a name and a secondary name, both read lazily from attributes.
    /// </summary>
    internal class SelectorField : XmlElementConverter
    {
        public SelectorField(XmlNode container, XmlElement element)
            : base(container, element, s_name)
        {
        }

        #region Propreties: Name, Secondary

        string m_name;
        public string Name
        {
            get
            {
                if (m_name == null)
                    m_name = GetAttribute("name");
                return m_name;
            }
            protected set { m_name = value; }
        }

        string m_secondary;
        public string Secondary
        {
            get
            {
                if (m_secondary == null)
                    m_secondary = GetAttribute("secondary");
                return m_secondary;
            }
            protected set { m_secondary = value; }
        }

        #endregion

        #region CreateElement

        public XmlElement CreateElement(XmlElementConverter parent)
        {
            this.Parent = parent.Element;
            this.CreateElement(false);
            SetAttribute("name", Name);
            SetAttribute("secondary", Secondary);
            return this.Element;
        }
        #endregion

        static readonly SelFieldElement s_name = new SelFieldElement();
    }

    /// <summary>
    /// A duplicate field identified only by its name attribute.
    /// </summary>
    internal class DuplicateField : XmlElementConverter
    {
        public DuplicateField(XmlNode container, XmlElement element)
            : base(container, element, s_name)
        {
        }

        #region Propreties: Name

        string m_name;
        public string Name
        {
            get
            {
                if (m_name == null)
                    m_name = GetAttribute("name");
                return m_name;
            }
            protected set { m_name = value; }
        }

        #endregion

        #region CreateElement

        public XmlElement CreateElement(XmlElementConverter parent)
        {
            this.Parent = parent.Element;
            this.CreateElement(false);
            SetAttribute("name", Name);
            return this.Element;
        }
        #endregion

        static readonly DupFieldElement s_name = new DupFieldElement();
    }

    /// <summary>
    /// One selector over the file at FileIndex, with its selected and duplicate fields.
    /// </summary>
    internal class SelectorFile : XmlElementConverter
    {
        public SelectorFile(XmlNode container, XmlElement element)
            : base(container, element, s_name)
        {
        }

        protected virtual Func<XmlElement, SelectorField> FieldGen
        {
            get { return x => new SelectorField(Element, x); }
        }

        protected virtual Func<XmlElement, DuplicateField> DupGen
        {
            get { return x => new DuplicateField(Element, x); }
        }

        #region Properties: FileIndex, Fields, Duplicates

        int? m_fileIndex;
        public int FileIndex
        {
            get
            {
                // XmlConvert.ToInt32 throws when fileIndex is not an integer. The parsed value is
                // cached, so it is parsed at most once.
                if (m_fileIndex == null)
                    m_fileIndex = XmlConvert.ToInt32(GetAttribute("fileIndex"));
                return m_fileIndex.Value;
            }
            protected set { m_fileIndex = value; }
        }

        List<SelectorField> m_fields;
        public List<SelectorField> Fields
        {
            get
            {
                if (m_fields == null)
                {
                    var list = GetChildren("selField", Schema.JoinRef.TargetNamespace);
                    // Unlike the collection level, the result of GetChildren is used directly
                    // here.
                    m_fields = list.OfType<XmlElement>()
                        .Select(x => FieldGen(x))
                        .ToList();
                }
                return m_fields;
            }
            protected set { m_fields = value; }
        }

        List<DuplicateField> m_dups;
        public List<DuplicateField> Dups
        {
            get
            {
                if (m_dups == null)
                {
                    var list = GetChildren("dupField", Schema.JoinRef.TargetNamespace);
                    m_dups = list.OfType<XmlElement>()
                        .Select(x => DupGen(x))
                        .ToList();
                }
                return m_dups;
            }
            protected set { m_dups = value; }
        }

        #endregion

        #region CreateElement

        public XmlElement CreateElement(XmlElementConverter parent)
        {
            this.Parent = parent.Element;
            this.CreateElement(false);
            // The index is written first, then all selected fields, then all duplicate fields, so
            // the output groups the children by kind whatever their order in the source.
            SetAttribute("fileIndex", FileIndex);
            foreach (var field in Fields)
                field.CreateElement(this);
            foreach (var dup in Dups)
                dup.CreateElement(this);
            return this.Element;
        }
        #endregion

        static readonly SelectorElement s_name = new SelectorElement();
    }

    internal class SelectorCollection : XmlElementConverter
    {
        List<SelectorFile> m_selectors;

        public SelectorCollection(XmlNode container)
            : base(container, s_name)
        {
        }

        protected virtual Func<XmlElement, SelectorFile> SelectorGen
        {
            get { return x => new SelectorFile(Element, x); }
        }

        public List<SelectorFile> Selectors
        {
            get
            {
                if (m_selectors == null)
                {
                    // A null child list gives an empty selector list.
                    var list = GetChildren("selector", Schema.JoinRef.TargetNamespace);
                    if (list == null)
                        m_selectors = new List<SelectorFile>();
                    else
                        m_selectors = list.OfType<XmlElement>()
                            .Select(x => SelectorGen(x))
                            .ToList();
                }
                return m_selectors;
            }
            protected set { m_selectors = value; }
        }

        #region CreateElement

        public XmlElement CreateElement(XmlElementConverter parent)
        {
            this.Parent = parent.Element;
            // Writes nothing for an empty collection. Otherwise each selector is written in list
            // order.
            if (this.Selectors.Any())
            {
                this.CreateElement(true);
                foreach (var sel in this.Selectors)
                    sel.CreateElement(this);
            }
            return this.Element;

        }
        #endregion

        static readonly SelectorsElement s_name = new SelectorsElement();
    }
}
