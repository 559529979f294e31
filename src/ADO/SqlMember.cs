/*
 * A member of a file on SQL Server. A single-member file keeps its records in the file's own
 * table, so the member is that table. A multi-member file keeps each member in a table of its own
 * named <file>#<member>, which carries the extended property CYRIVO_FileOrMember naming the file.
 * Member *FIRST of a multi-member file is the first such table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml;

using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;
using Dss = CYRIVO.DataGate.Client.Properties.Dss;

namespace CYRIVO.DataGate.ADO
{
    internal class SqlMember : SqlObject, IMember
    {
        private MemberHelper<SqlMember> m_helper;
        private string m_fileName;
        private string m_memberName;

        /// <summary>
        /// With SqlMemberMode.Unknown the mode is read from the file when the names are first
        /// needed.
        /// </summary>
        public SqlMember(AdgConnection cn, string path, SqlMemberMode mode, IDbTransaction transaction = null)
            : base(cn, path, AdgObjectTypes.Member, transaction)
        {
            m_helper = new MemberHelper<SqlMember>(this);
            MemberMode = mode;
        }

        protected override void Dispose(bool isDisposing)
        {
            MemberHelper<SqlMember> helper = m_helper;
            m_helper = null;
            if (helper != null)
                ((IDisposable)helper).Dispose();
            base.Dispose(isDisposing);
        }

        /// <summary>The DataGate name of the file the member belongs to.</summary>
        public string FileName
        {
            get
            {
                EnsureSqlNamesParsed();
                return m_fileName;
            }
        }

        /// <summary>The DataGate name of the member as given in the path.</summary>
        public string MemberName
        {
            get
            {
                EnsureSqlNamesParsed();
                return m_memberName;
            }
        }

        private static bool IsStarFirst(string name)
        {
            return "*FIRST".Equals(name, StringComparison.OrdinalIgnoreCase);
        }

        private string FilePath
        {
            get
            {
                PathHelper.SplitSqlName(m_pathname, out string filePath, out _);
                return filePath;
            }
        }

        protected override void ParseSqlNames()
        {
            string db, owner, file, member;
            if (!PathHelper.SplitSqlMemberPath(m_pathname, out db, out owner, out file, out member, "*LIBL",
                    Dss.Default.UseOldSchemaSyntax))
                throw new dgException(dgErrorNumber.dgEmINVOBJNAME);

            m_fileName = file;
            m_memberName = member;
            DatabaseName = PathHelper.DgToSsName(db);
            OwnerName = PathHelper.DgToSsName(owner);

            UseConnection(_ =>
            {
                if (MemberMode == SqlMemberMode.Unknown || (MemberMode == SqlMemberMode.MultiMember && IsStarFirst(member)))
                {
                    using (var fileObj = new SqlFileObject(Connection, FilePath, Transaction))
                    {
                        if (MemberMode == SqlMemberMode.Unknown)
                            MemberMode = fileObj.MemberMode;

                        // The file resolves *LIBL and QTEMP for its own name, and the first member
                        // table is looked up in the database it resolved to.
                        if (MemberMode == SqlMemberMode.MultiMember && IsStarFirst(member))
                        {
                            DatabaseName = fileObj.DatabaseName;
                            ObjectName = ResolveStarFirst(fileObj);
                            return;
                        }
                    }
                }

                string fileObjectName = PathHelper.DgToSsFileName(file, Source);
                ObjectName = MemberMode == SqlMemberMode.MultiMember
                    ? fileObjectName + "#" + PathHelper.DgToSsFileName(member, Source)
                    : fileObjectName;
            });
        }

        private static string ResolveStarFirst(SqlFileObject fileObj)
        {
            var cmd = new ObjectCommand(fileObj, SqlScript.ResolveStarFirst, CommandBehavior.SingleRow);
            cmd.AddInputParameter("@UFN", fileObj.ObjectName);
            return cmd.ExecFunction(rdr =>
            {
                if (!rdr.Read() || rdr.IsDBNull(0))
                    throw new dgException(dgErrorNumber.dgEmMNOTFND);
                return rdr.GetString(0);
            });
        }

        public override AdgObjectElement SchemaID
        {
            get { return m_helper.SchemaID; }
        }

        public override IEnumerable<IAdgObject> ChildObjects
        {
            get { return Enumerable.Empty<IAdgObject>(); }
        }

        #region IMember

        public long ActiveRecords
        {
            get
            {
                var cmd = new ObjectCommand(this, "select count_big(*) from " + SqlName, CommandBehavior.SingleRow);
                return cmd.ExecFunction(rdr =>
                {
                    rdr.Read();
                    return Convert.ToInt64(rdr[0], CultureInfo.InvariantCulture);
                });
            }
        }

        /// <summary>
        /// A deleted row leaves nothing behind in a SQL Server table.
        /// </summary>
        public long DeletedRecords
        {
            get { return 0; }
        }

        /// <summary>
        /// SQL Server tables have no member extension.
        /// </summary>
        public string Extension
        {
            get { return string.Empty; }
            set { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        }

        public void Clear()
        {
            var cmd = new ObjectCommand(this, "delete from " + SqlName, CommandBehavior.Default);
            cmd.ExecNonQuery();
        }

        /// <summary>
        /// Adds the given number of records made of the columns' default values. There are no
        /// deleted records to add on SQL Server.
        /// </summary>
        public void Initialize(InitMemberOptions Options, long Records)
        {
            if (Options == InitMemberOptions.WithDeleted)
                throw new dgException(dgErrorNumber.dgENOTIMPL);
            if (Records < 0)
                throw new dgException(dgErrorNumber.dgEINVARG);

            string cmdText = "declare @i bigint = 0; while @i < @Records begin insert into " + SqlName +
                             " default values; set @i = @i + 1; end";
            var cmd = new ObjectCommand(this, cmdText, CommandBehavior.Default);
            cmd.AddInputParameter("@Records", Records);
            cmd.ExecNonQuery();
        }

        #endregion

        /// <summary>
        /// Only a multi-member file can take members of its own; the member table is built from
        /// the file's definition.
        /// </summary>
        protected override void Createx()
        {
            if (MemberMode != SqlMemberMode.MultiMember)
                throw new dgException(dgErrorNumber.dgEqINVMULTMBR);

            using (var fileObj = new SqlFileObject(Connection, FilePath, Transaction))
            {
                string objName;
                fileObj.CreateChildMemberTable(this, out objName);
                ObjectName = objName;
            }
        }

        public override void Remove()
        {
            // The table of a single-member file is the file itself.
            if (MemberMode != SqlMemberMode.MultiMember)
                throw new dgException(dgErrorNumber.dgEqINVMULTMBR);
            base.Remove();
        }

        /// <summary>
        /// The member table takes the name of the file it belongs to (from CYRIVO_FileOrMember,
        /// which the file updates before it renames its members) and the new member name.
        /// </summary>
        public override void Rename(string newName)
        {
            if (MemberMode != SqlMemberMode.MultiMember)
                throw new dgException(dgErrorNumber.dgEqINVMULTMBR);

            UseConnection(cn =>
            {
                string fileObjectName = GetProperty("CYRIVO_FileOrMember");
                if (string.IsNullOrEmpty(fileObjectName))
                    throw new dgException(dgErrorNumber.dgEmINVMEMBNAME, new ArgumentException(ObjectName));

                string newTable = fileObjectName + "#" + PathHelper.DgToSsFileName(newName, Source);
                RenameTableOrView(newTable);
                ObjectName = newTable;
                base.Rename(newName);
                m_memberName = newName;
            });
        }

        internal override void ReadXmlContent(XmlReader reader, ReadXmlContext ctx)
        {
            base.ReadXmlContent(reader, ctx);
            m_helper.ReadXmlCreate(reader, ctx);
        }

        internal override bool ReadXmlAttributes(XmlReader reader, string newName, ReadXmlContext ctx)
        {
            bool isAdgObject = base.ReadXmlAttributes(reader, newName, ctx);
            if (isAdgObject)
                isAdgObject = m_helper.ReadXmlAttributes(reader, newName, ctx);
            return isAdgObject;
        }

        protected internal override WriteXmlContext GetWriteXmlContext(XmlOptions options, XmlCancelEventHandler hndlr,
            OpenFileAdapterDelegate opener)
        {
            return m_helper.GetWriteXmlContext(options, hndlr, opener);
        }

        internal override void WriteXmlContent(XmlWriter writer, WriteXmlContext ctx)
        {
            base.WriteXmlContent(writer, ctx);
            m_helper.WriteXmlContent(writer, ctx);
        }
    }
}
