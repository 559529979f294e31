/*
 * A library on SQL Server is a database; the root "/" lists the databases the login can use.
 * A library lists its files (tables and views) and data areas through script EnumerateSql, which
 * leaves out the tables that hold the members of multi-member files. In the session QTEMP only
 * the objects tagged with this session's ID belong to the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;
using Dss = CYRIVO.DataGate.Client.Properties.Dss;

namespace CYRIVO.DataGate.ADO
{
    /// <summary>
    /// Maps a DataGate directory path to a SQL Server database. Creating, dropping and renaming run
    /// as statements in master. Enumeration and XML work are handed to a DirectoryHelper that wraps
    /// this object.
    /// </summary>
    internal class SqlDirectory : SqlObject, IDirectory
    {
        /// <summary>
        /// Created in the constructor with this object and disposed in Dispose after the base class
        /// is disposed.
        /// </summary>
        private readonly DirectoryHelper<SqlDirectory> m_helper;

        public SqlDirectory(AdgConnection cn, string path, IDbTransaction transaction)
            : base(cn, path, AdgObjectTypes.Directory, transaction)
        {
            m_helper = new DirectoryHelper<SqlDirectory>(this);
            // A database has no GetAttr row of its own.
            m_objectAttr = new ObjectAttr { ObjectID = 0, SqlType = 'D', SubType = AdgSubTypes.Local };
        }

        protected override void Dispose(bool isDisposing)
        {
            base.Dispose(isDisposing);
            if (isDisposing) m_helper.Dispose();
        }

        /// <summary>
        /// The root directory has no database name.
        /// </summary>
        private bool IsRoot
        {
            // True when the path names no database. The root "/" is the only directory that holds
            // databases.
            get { return string.IsNullOrEmpty(DatabaseName); }
        }

        /// <summary>
        /// A path that SplitSqlLibraryPath rejects throws dgEmINVOBJNAME. Otherwise the database
        /// name serves as the object name, and the owner is left empty.
        /// </summary>
        protected override void ParseSqlNames()
        {
            string library;
            if (!PathHelper.SplitSqlLibraryPath(m_pathname, out library, string.Empty))
                throw new dgException(dgErrorNumber.dgEmINVOBJNAME);

            string database = PathHelper.DgToSsName(library);
            DatabaseName = database;
            OwnerName = string.Empty;
            ObjectName = database;
        }

        public override string SqlName
        {
            get { return PathHelper.Bracketed(DatabaseName); }
        }

        public override AdgObjectElement SchemaID
        {
            get { return m_helper.SchemaID; }
        }

        public override IEnumerable<IAdgObject> ChildObjects
        {
            // When ItemList is null, this yields an empty sequence instead of null.
            get { return ItemList?.Cast<IAdgObject>() ?? Enumerable.Empty<IAdgObject>(); }
        }

        /// <summary>
        /// Databases are created and dropped from master.
        /// </summary>
        private void ExecInMaster(string statement)
        {
            // UseConnection supplies the connection whose Canceler lets the statement be
            // cancelled.
            UseConnection(cn =>
            {
                var cmd = new SingleDatabaseCommand(SqlSession, "master", statement, CommandBehavior.Default);
                cmd.ExecNonQuery(cn.Canceler);
            });
        }

        protected override void Createx()
        {
            // The root names no database, so there is nothing to create.
            if (IsRoot)
                throw new dgException(dgErrorNumber.dgEmINVOBJNAME);
            ExecInMaster("CREATE DATABASE " + PathHelper.Bracketed(DatabaseName));
        }

        public override void Remove()
        {
            if (IsRoot)
                throw new dgException(dgErrorNumber.dgEmINVOBJNAME);
            ExecInMaster("DROP DATABASE " + PathHelper.Bracketed(DatabaseName));
        }

        /// <summary>
        /// The ALTER runs first, and the cached names change only after it succeeds. If the
        /// statement throws, the object keeps its old names.
        /// </summary>
        public override void Rename(string newName)
        {
            if (IsRoot)
                throw new dgException(dgErrorNumber.dgEmINVOBJNAME);
            string database = PathHelper.DgToSsName(newName);
            ExecInMaster("ALTER DATABASE " + PathHelper.Bracketed(DatabaseName) + " MODIFY NAME = " + PathHelper.Bracketed(database));
            DatabaseName = database;
            ObjectName = database;
            base.Rename(newName);
        }

        protected override string[] GetBasesInternal()
        {
            return new string[0];
        }

        public override XmlDocument BasesXml
        {
            // Directories have no base objects in their XML form.
            get { return XmlBaseObjects.None; }
        }

        #region IDirectory

        public ArrayList ItemList
        {
            get
            {
                // The lock on this object guards reading the helper's current item list.
                lock (this)
                {
                    return m_helper.CurrentItemList;
                }
            }
        }

        /// <summary>
        /// A database is never a remote directory.
        /// </summary>
        public string RemotePathName
        {
            get { return string.Empty; }
        }

        public void AttachRemoteDirectory(string remotePathName)
        {
            throw new dgException(dgErrorNumber.dgENOTIMPL);
        }

        /// <summary>
        /// Only the root holds directories: a new one there is a new database.
        /// </summary>
        public IDirectory CreateSubDirectory(string Name)
        {
            // A directory that is not the root throws dgENOTIMPL. At the root, "/" + Name becomes
            // a new database, created at once and returned on the same connection and transaction.
            if (!IsRoot)
                throw new dgException(dgErrorNumber.dgENOTIMPL);

            var dir = new SqlDirectory(Connection, "/" + Name, Transaction);
            dir.Create();
            return dir;
        }

        public IEnumerable Enumerator
        {
            get
            {
                // The rows are read in full first, so no reader stays open while the caller works
                // with (or removes) the objects.
                List<IAdgObject> objects = UseConnection(cn => IsRoot ? ReadDatabases() : ReadObjects());
                foreach (IAdgObject obj in objects)
                    yield return obj;
            }
        }

        private List<IAdgObject> ReadDatabases()
        {
            // Run in master, where each row's name column becomes a SqlDirectory at "/" followed
            // by the converted name.
            var cmd = new SingleDatabaseCommand(SqlSession, "master", SqlScript.EnumerateDatabase, CommandBehavior.Default);
            return cmd.ExecFunction(Connection.Canceler, rdr =>
            {
                var list = new List<IAdgObject>();
                while (rdr.Read())
                {
                    string name = Convert.ToString(rdr["name"], CultureInfo.InvariantCulture);
                    list.Add(new SqlDirectory(Connection, "/" + PathHelper.SsToDgName(name), Transaction));
                }
                return list;
            });
        }

        private List<IAdgObject> ReadObjects()
        {
            // The session ID is fetched only inside QTEMP. There the library part of each path is
            // "QTEMP" instead of the converted database name.
            bool inQtemp = IsInQtemp;
            int sessionID = inQtemp ? Source.GetSessionID(GetTransactedCommand) : 0;
            string library = inQtemp ? "QTEMP" : PathHelper.SsToDgName(DatabaseName);

            // The rows are collected into tuples inside the reader callback, and the objects are
            // built only after it has returned.
            var cmd = new ObjectCommand(this, SqlScript.EnumerateSql, CommandBehavior.Default);
            var rows = cmd.ExecFunction(rdr =>
            {
                var list = new List<(string Name, string Owner, ObjectAttr Attr, string Text, DateTime Created, DateTime Modified)>();
                while (rdr.Read())
                {
                    // The object ID, the subtype (from the fileType column) and the SQL type come
                    // from their columns, each converted with the invariant culture.
                    var attr = new ObjectAttr
                    {
                        ObjectID = Convert.ToInt64(rdr["objectID"], CultureInfo.InvariantCulture),
                        SubType = (AdgSubTypes)Convert.ToInt32(rdr["fileType"], CultureInfo.InvariantCulture),
                        SqlType = Convert.ToChar(rdr["sqlType"], CultureInfo.InvariantCulture)
                    };
                    list.Add((Convert.ToString(rdr["name"], CultureInfo.InvariantCulture),
                        Convert.ToString(rdr["schemaName"], CultureInfo.InvariantCulture),
                        attr,
                        Convert.ToString(rdr["description"], CultureInfo.InvariantCulture),
                        Convert.ToDateTime(rdr["create_date"], CultureInfo.InvariantCulture),
                        Convert.ToDateTime(rdr["modify_date"], CultureInfo.InvariantCulture)));
                }
                return list;
            });

            var objects = new List<IAdgObject>(rows.Count);
            foreach (var row in rows)
            {
                string name = row.Name;
                if (inQtemp)
                {
                    // Objects of other sessions are not listed.
                    if (!IsValidQtempName(name, out int objSession) || objSession != sessionID)
                        continue;
                    // The listed name keeps only what follows the first eight characters of the
                    // stored name.
                    name = name.Substring(8);
                }

                var path = new StringBuilder("/").Append(library).Append('/');
                // An empty owner or dbo adds nothing to the path. Owner sales adds "sales." in the
                // old schema syntax, or "[sales]" otherwise, before the file name.
                if (!string.IsNullOrEmpty(row.Owner) && !row.Owner.Equals("dbo", StringComparison.OrdinalIgnoreCase))
                {
                    if (Dss.Default.UseOldSchemaSyntax)
                        path.Append(row.Owner).Append('.');
                    else
                        path.Append('[').Append(row.Owner).Append(']');
                }
                path.Append(PathHelper.SsToDgFileName(name, Source));

                SqlObject obj;
                // The three data-area subtypes become SqlDataArea objects, and every other subtype
                // becomes a SqlFileObject.
                switch (row.Attr.SubType)
                {
                    case AdgSubTypes.DataAreaChr:
                    case AdgSubTypes.DataAreaDec:
                    case AdgSubTypes.DataAreaLgl:
                        obj = new SqlDataArea(Connection, path.ToString(), row.Attr.SubType, Transaction);
                        break;
                    default:
                        obj = new SqlFileObject(Connection, path.ToString(), Transaction);
                        break;
                }
                // Each object receives the row's attributes, description and dates, along with
                // whether it lies in QTEMP.
                obj.Initialize(row.Attr, row.Text, row.Created, row.Modified, inQtemp);
                objects.Add(obj);
            }
            return objects;
        }

        public void Enumerate(AdgEnumerator enumerator)
        {
            m_helper.Enumerate(enumerator);
        }

        public void Enumerate(AdgEnumerator enumerator, FileTypes fType, bool sysObjs)
        {
            m_helper.Enumerate(enumerator, fType, sysObjs);
        }

        public void RepairObjects(RepairOptions repairOptions, AdgObserver observer)
        {
            throw new dgException(dgErrorNumber.dgENOTIMPL);
        }

        #endregion

        internal override bool ReadXmlAttributes(XmlReader reader, string newName, ReadXmlContext ctx)
        {
            // When the base class returns false, the helper is not asked to read any attributes.
            if (!base.ReadXmlAttributes(reader, newName, ctx)) return false;
            return m_helper.ReadXmlAttributes(reader, newName, ctx);
        }

        internal override void ReadXmlContent(XmlReader reader, ReadXmlContext ctx)
        {
            // The base content is read first, then the helper reads its own part.
            base.ReadXmlContent(reader, ctx);
            m_helper.ReadXmlCreate(reader, ctx);
        }

        internal override void WriteXmlContent(XmlWriter writer, WriteXmlContext ctx)
        {
            base.WriteXmlContent(writer, ctx);
            m_helper.WriteXmlContent(writer, ctx);
        }

        protected internal override WriteXmlContext GetWriteXmlContext(XmlOptions options,
            XmlCancelEventHandler hndlr, OpenFileAdapterDelegate opener)
        {
            return m_helper.GetWriteXmlContext(options, hndlr, opener);
        }

        protected internal override string GetBaseRelativeRootName()
        {
            return m_helper.GetBaseRelativeRootName();
        }
    }
}
