/*
 * Maps user tables of name/data records to and from XML. FileDefUserTable lazily wraps its "def"
 * children as FileDefUserData records through an overridable factory, and writes them back under
 * its own element. Two derived tables differ only in the schema element name they use.
 */
namespace CYRIVO.DataGate.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;

    #region Read/Read/Write RecordsRead/Read/Write Print Records

    /// <summary>
    /// One "def" record with a name and a data attribute. Both are read lazily and can be replaced
    /// through the public setters before writing.
    /// </summary>
    internal class FileDefUserData : XmlElementConverter
    {
        #region  // Autos...

        public FileDefUserData(XmlNode container, XmlElement element)
            : base(container, element, s_name)
        {
        }

        string m_name;
        string m_data;
        #endregion

        #region Properties
        public string Name
        {
            get
            {
                if (this.m_name == null)
                {
                    // With no element, an empty string is returned and not cached, so a value
                    // assigned later through the setter still takes effect.
                    if (this.Element == null)
                        return string.Empty;
                    m_name = GetAttribute("name");
                }
                return m_name;
            }
            set { m_name = value; }
        }
        public string Data
        {
            get
            {
                if (this.m_data == null)
                {
                    if (this.Element == null)
                        return string.Empty;
                    m_data = GetAttribute("data");
                }
                return m_data;
            }
            set { m_data = value; }
        }
        #endregion

        /// <summary>
        /// Both getters run here, so each unread value is copied from the source element into the
        /// new one.
        /// </summary>
        public XmlElement CreateElement(XmlElementConverter parent)
        {
            this.Parent = parent.Element;
            this.CreateElement(false);
            SetAttribute("name", Name);
            SetAttribute("data", Data);
            return this.Element;
        }

        static readonly DefRecordElement s_name = new DefRecordElement();
    }
    #endregion Read/Read/Write Records

    #region Read/Read/Write Tables

    #region FileDefUserTable
    internal abstract class FileDefUserTable : XmlElementConverter
    {
        List<FileDefUserData> m_recs = null;
        protected FileDefUserTable(XmlNode container, ISchemaElementName name)
            : base(container, name)
        {
        }

        /// <summary>
        /// Overridable so that a derived table can wrap each "def" element in a derived record
        /// type.
        /// </summary>
        protected virtual Func<XmlElement, FileDefUserData> RecordGen
        {
            get { return x => new FileDefUserData(this.Element, x); }
        }

        #region Properties: Records
        public List<FileDefUserData> Records
        {
            get
            {
                if (m_recs == null)
                {
                    var list = GetChildren("def", Schema.FileDef.TargetNamespace);
                    // A null child list gives an empty record list.
                    if (list == null)
                        m_recs = new List<FileDefUserData>();
                    else
                        m_recs = list.OfType<XmlElement>()
                            .Select(x => RecordGen(x))
                            .ToList();
                }
                return m_recs;
            }
            protected set { m_recs = value; }
        }
        #endregion

        #region CreateElement
        public XmlElement CreateElement(XmlElementConverter parent)
        {
            this.Parent = parent.Element;
            // Nothing is written for a table without records. Otherwise each record is appended in
            // list order.
            if (Records.Any())
            {
                this.CreateElement(false);
                foreach (var rec in this.Records)
                    rec.CreateElement(this);
            }
            return this.Element;
        }
        #endregion
    }
    #endregion FileDefUserTable

    #region Define/Def/Run
    /// <summary>
    /// A user table under the define-table element name.
    /// </summary>
    internal class FileDefUserDefTable : FileDefUserTable
    {
        public FileDefUserDefTable(XmlNode container)
            : base(container, s_name)
        {
        }

        static readonly DefTableElement s_name = new DefTableElement();
    }

    /// <summary>
    /// A user table under the run-table element name.
    /// </summary>
    internal class FileDefUserRunTable : FileDefUserTable
    {
        public FileDefUserRunTable(XmlNode container)
            : base(container, s_name)
        {
        }

        static readonly RunTableElement s_name = new RunTableElement();
    }
    #endregion Define/Def/Run
    #endregion
}
