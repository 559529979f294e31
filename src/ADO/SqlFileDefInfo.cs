/*
 * The definition of a file on SQL Server. Read from a definition document it behaves as
 * FileDefInfo; Extract fills it from the server instead: the kind of file, its format (fields and
 * key), whether the key is unique, the SELECT of an SQL logical file and its base files.
 * CreateFileDef then writes the definition document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.ADO
{
    internal class SqlFileDefInfo : FileDefInfo, ISqlFileDef
    {
        private List<BaseFile> m_bases;

        public SqlFileDefInfo(XmlDocument doc)
            : base(doc)
        {
        }

        protected override Func<XmlElement, string, FormatDef> FormatGen
        {
            get { return (x, name) => new SqlFormatDef(this.Element, x, name, HasRefFieldsFile); }
        }

        protected override Func<BaseFileCollection> BaseFilesGen
        {
            get
            {
                if (m_bases == null)
                    return base.BaseFilesGen;
                return () => new SqlBaseFileCollection(this.Element, m_bases);
            }
        }

        private static FileDefElement.FileType GetFileType(AdgSubTypes subType)
        {
            switch (subType)
            {
                case AdgSubTypes.Physical: return FileDefElement.FileType.physical;
                case AdgSubTypes.SqlLogical: return FileDefElement.FileType.sqlLogical;
                case AdgSubTypes.Join: return FileDefElement.FileType.join;
                case AdgSubTypes.Simple: return FileDefElement.FileType.simple;
                case AdgSubTypes.NetPrint: return FileDefElement.FileType.netPrint;
                case AdgSubTypes.OlePrint: return FileDefElement.FileType.print;
                default: throw new dgException(dgErrorNumber.dgEmINVOTYPE);
            }
        }

        public void Extract(SqlFileObject file, ISqlFileDef parent)
        {
            FileType = GetFileType(file.AdgSubType);
            if (FileType == FileDefElement.FileType.sqlLogical)
                SqlStatement = file.GetSqlStatement();

            var format = new SqlFormatDef(this.Element, null, null, false);
            format.Extract(file, this);
            Formats = new List<FormatDef> { format };
            FileUsage = format.IsUnique ? FileUsages.none : FileUsages.allowed;

            m_bases = file.BaseObjects.Select(path =>
            {
                var baseFile = new SqlBaseFile(this.Element, null, path);
                baseFile.Extract(file, this);
                return (BaseFile)baseFile;
            }).ToList();
        }
    }

    internal class SqlBaseFileCollection : BaseFileCollection
    {
        public SqlBaseFileCollection(XmlNode container, List<BaseFile> bases)
            : base(container)
        {
            Bases = bases;
        }
    }
}
