namespace CYRIVO.DataGate.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;

    /// <summary>
    /// The fileDef element of a file definition document: file type, code page, duplicate key
    /// rule, reference fields file, SQL statement, base files, join selectors, user tables and
    /// formats. Every value is read lazily from the element and cached; derived converters set
    /// them after reading the wire and then build the element tree with CreateFileDef.
    /// </summary>
    internal class FileDefInfo : XmlElementConverter
    {
        /// <summary>
        /// The low four bits are the duplicate key rule (dupKeys); STATIC and JNMDFLT come from
        /// selectPath and joinDefault. The value goes on the wire as a byte.
        /// </summary>
        [Flags]
        public enum FileUsages : byte
        {
            allowed = 0x00,
            none = 0x01,
            fifo = 0x02,
            lifo = 0x04,
            arrival = 0x08,
            STATIC = 0x10,
            JNMDFLT = 0x20
        }

        private const FileUsages DupKeysMask = FileUsages.none | FileUsages.fifo | FileUsages.lifo | FileUsages.arrival;
        private const string StarFieldRef = "*FIELDREF";

        protected static TextElement s_txtElemName = new TextElement(FileDefNamespace.NSpace);

        FileDefElement.FileType? m_fileType;
        string m_refFieldsFile;
        int? m_codePage;
        FileUsages? m_fileUsage;
        string m_sqlStatement;
        List<FormatDef> m_formats;
        FileDefVersion m_version;
        FileDefText m_text;
        BaseFileCollection m_baseFiles;
        SelectorCollection m_selectors;
        FileDefUserDefTable m_userData;
        FileDefUserRunTable m_runData;

        /// <summary>
        /// The node is the definition document (or another container of the fileDef element).
        /// </summary>
        public FileDefInfo(XmlNode node)
            : base(node, s_name)
        {
        }

        #region virtual functions (protected)
        protected virtual Func<FileDefVersion> VersionGen
        {
            get { return () => new FileDefVersion(this.Element, new Version(1, 0, 3, 0)); }
        }

        protected virtual Func<BaseFileCollection> BaseFilesGen
        {
            get { return () => new BaseFileCollection(this.Element); }
        }

        protected virtual Func<FileDefText> TextGen
        {
            get { return () => new FileDefText(this.Element, s_txtElemName); }
        }

        protected virtual Func<XmlElement, string, FormatDef> FormatGen
        {
            get { return (x, name) => new FormatDef(this.Element, x, name, HasRefFieldsFile); }
        }

        protected virtual Func<SelectorCollection> SelectorsGen
        {
            get { return () => new SelectorCollection(this.Element); }
        }

        protected virtual Func<FileDefUserDefTable> UserDataGen
        {
            get { return () => new FileDefUserDefTable(this.Element); }
        }

        protected virtual Func<FileDefUserRunTable> RunDataGen
        {
            get { return () => new FileDefUserRunTable(this.Element); }
        }
        #endregion

        #region Properties
        /// <summary>
        /// A missing fileType reads as physical; without an element the type is noFileType.
        /// </summary>
        public FileDefElement.FileType FileType
        {
            get
            {
                if (m_fileType == null)
                {
                    if (this.Element == null)
                        return FileDefElement.FileType.noFileType;
                    m_fileType = FileDefElement.GetFileType(GetAttribute(FileDefElement.FtAtt, FileDefElement.FtAttDefault));
                }
                return m_fileType.Value;
            }
            protected set { m_fileType = value; }
        }

        /// <summary>
        /// The refFieldsFilePath as written; "*FIELDREF" marks an SQL file whose fields refer to
        /// the field reference file.
        /// </summary>
        private string RefFieldsFileAttr
        {
            get
            {
                if (m_refFieldsFile == null)
                {
                    if (this.Element == null)
                        return string.Empty;
                    m_refFieldsFile = GetAttribute(FileDefElement.RffAtt);
                }
                return m_refFieldsFile;
            }
        }

        /// <summary>
        /// The reference fields file path; "*FIELDREF" reads as empty.
        /// </summary>
        public string RefFieldsFile
        {
            get
            {
                string path = RefFieldsFileAttr;
                return path == StarFieldRef ? string.Empty : path;
            }
            protected set { m_refFieldsFile = value ?? string.Empty; }
        }

        /// <summary>
        /// True when the fields may refer to a reference fields file, "*FIELDREF" included.
        /// </summary>
        public bool HasRefFieldsFile
        {
            get { return !string.IsNullOrEmpty(RefFieldsFileAttr); }
        }

        public int CodePage
        {
            get
            {
                if (m_codePage == null)
                {
                    if (this.Element == null)
                        return 0;
                    m_codePage = XmlConvert.ToInt32(GetAttribute(FileDefElement.CpAtt, 0));
                }
                return m_codePage.Value;
            }
            protected set { m_codePage = value; }
        }

        /// <summary>
        /// The duplicate key rule, plus STATIC for a static select path and JNMDFLT for a join
        /// default. Unknown dupKeys values read as allowed.
        /// </summary>
        public FileUsages FileUsage
        {
            get
            {
                if (m_fileUsage == null)
                {
                    if (this.Element == null)
                        return FileUsages.allowed;
                    FileUsages usage;
                    switch (GetAttribute(FileDefElement.DupKeyAtt, FileDefElement.DupKeyAttDefault))
                    {
                        case FileDefElement.DupNone: usage = FileUsages.none; break;
                        case FileDefElement.DupFifo: usage = FileUsages.fifo; break;
                        case FileDefElement.DupLifo: usage = FileUsages.lifo; break;
                        case FileDefElement.DupArrival: usage = FileUsages.arrival; break;
                        default: usage = FileUsages.allowed; break;
                    }
                    if (GetAttribute(FileDefElement.SelPathAtt, FileDefElement.SelPathAttDefault) == FileDefElement.SpStatVal)
                        usage |= FileUsages.STATIC;
                    if (GetXsdBooleanAttribute(FileDefElement.JdefAtt, false))
                        usage |= FileUsages.JNMDFLT;
                    m_fileUsage = usage;
                }
                return m_fileUsage.Value;
            }
            protected set { m_fileUsage = value; }
        }

        public string SqlStatement
        {
            get
            {
                if (m_sqlStatement == null)
                {
                    if (this.Element == null)
                        return string.Empty;
                    m_sqlStatement = GetAttribute(FileDefElement.SqlStmtAtt);
                }
                return m_sqlStatement;
            }
            protected set { m_sqlStatement = value; }
        }

        /// <summary>
        /// Changes the SQL statement, in the element too when there is one.
        /// </summary>
        public void SetSqlStatement(string sqlStatement)
        {
            SqlStatement = sqlStatement;
            if (this.Element != null && !string.IsNullOrEmpty(sqlStatement))
                SetAttribute(FileDefElement.SqlStmtAtt, sqlStatement);
        }

        /// <summary>
        /// The format children of the element, in document order.
        /// </summary>
        public List<FormatDef> Formats
        {
            get
            {
                if (m_formats == null)
                {
                    var list = GetChildren(FormatElement.ElemName, FormatNamespace.NSpace);
                    if (list == null)
                        m_formats = new List<FormatDef>();
                    else
                        m_formats = list.OfType<XmlElement>()
                            .Select(x => FormatGen(x, x.GetAttribute(FormatElement.NmAtt)))
                            .ToList();
                }
                return m_formats;
            }
            protected set { m_formats = value; }
        }

        /// <summary>
        /// The longest record length over all formats.
        /// </summary>
        public int MaxRecordLength
        {
            get { return Formats.Select(f => f.FieldCollection.Length).DefaultIfEmpty(0).Max(); }
        }

        /// <summary>
        /// The longest key length over all formats.
        /// </summary>
        public int MaxKeyLength
        {
            get { return Formats.Select(f => f.KeyCollection.Length).DefaultIfEmpty(0).Max(); }
        }

        public FileDefVersion Version
        {
            get
            {
                if (m_version == null)
                    m_version = VersionGen();
                return m_version;
            }
        }

        public FileDefText Text
        {
            get
            {
                if (m_text == null)
                    m_text = TextGen();
                return m_text;
            }
        }

        public BaseFileCollection BaseFiles
        {
            get
            {
                if (m_baseFiles == null)
                    m_baseFiles = BaseFilesGen();
                return m_baseFiles;
            }
        }

        public SelectorCollection SelectorsCollection
        {
            get
            {
                if (m_selectors == null)
                    m_selectors = SelectorsGen();
                return m_selectors;
            }
        }

        public FileDefUserDefTable UserData
        {
            get
            {
                if (m_userData == null)
                    m_userData = UserDataGen();
                return m_userData;
            }
        }

        public FileDefUserRunTable RunData
        {
            get
            {
                if (m_runData == null)
                    m_runData = RunDataGen();
                return m_runData;
            }
        }
        #endregion

        #region CreateFileDef
        /// <summary>
        /// Builds the whole fileDef element from the values held, and appends it to Parent (the
        /// definition document). Children are written in the order version, text, base files,
        /// selectors, def table, run table, formats.
        /// </summary>
        public void CreateFileDef()
        {
            FileDefElement.FileType fileType = this.FileType;
            string refFieldsFile = this.RefFieldsFileAttr;
            int codePage = this.CodePage;
            FileUsages fileUsage = this.FileUsage;
            string sqlStatement = this.SqlStatement;
            int maxRecordLength = this.MaxRecordLength;
            int maxKeyLength = this.MaxKeyLength;
            FileDefVersion version = this.Version;
            FileDefText text = this.Text;
            BaseFileCollection baseFiles = this.BaseFiles;
            SelectorCollection selectors = this.SelectorsCollection;
            FileDefUserDefTable userData = this.UserData;
            FileDefUserRunTable runData = this.RunData;
            List<FormatDef> formats = this.Formats;

            this.CreateElement(true);
            SetAttribute(FileDefElement.FtAtt, FileDefElement.GetFileType(fileType) ?? FileDefElement.FtAttDefault);
            if (!string.IsNullOrEmpty(refFieldsFile))
                SetAttribute(FileDefElement.RffAtt, refFieldsFile);
            SetAttribute(FileDefElement.CpAtt, codePage);
            SetAttribute(FileDefElement.RcdLenAtt, maxRecordLength);
            SetAttribute(FileDefElement.MaxKeyLenAtt, maxKeyLength);
            SetAttribute(FileDefElement.DupKeyAtt, GetDupKeys(fileUsage));
            SetAttribute(FileDefElement.SelPathAtt, (fileUsage & FileUsages.STATIC) == FileUsages.STATIC ? FileDefElement.SpStatVal : FileDefElement.SpDynVal);
            SetAttribute(FileDefElement.JdefAtt, (fileUsage & FileUsages.JNMDFLT) == FileUsages.JNMDFLT ? XsdTrue : XsdFalse);
            if (!string.IsNullOrEmpty(sqlStatement))
                SetAttribute(FileDefElement.SqlStmtAtt, sqlStatement.Trim());

            version.CreateElement(this);
            text.CreateElement(this);
            baseFiles.CreateElement(this);
            selectors.CreateElement(this);
            userData.CreateElement(this);
            runData.CreateElement(this);
            foreach (FormatDef format in formats)
                format.CreateElement(this);
        }

        private static string GetDupKeys(FileUsages usage)
        {
            switch (usage & DupKeysMask)
            {
                case FileUsages.none: return FileDefElement.DupNone;
                case FileUsages.fifo: return FileDefElement.DupFifo;
                case FileUsages.lifo: return FileDefElement.DupLifo;
                case FileUsages.arrival: return FileDefElement.DupArrival;
                default: return FileDefElement.DupAllowed;
            }
        }
        #endregion

        private static readonly FileDefElement s_name = new FileDefElement();
    }
}
