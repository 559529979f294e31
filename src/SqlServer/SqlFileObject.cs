/*
 * Represents a file object backed by SQL Server and exposes its record format as a DataSet or as a
 * generated typed DataSet type. FileAttr loads the file's attributes through SqlFileAttr once and
 * caches them. GetAdgDataSet builds a GenericSqlDataSet from those attributes. The instance
 * GenTypedDataSet overloads feed that DataSet to the static overloads, which hand it to a
 * FormatTypeBuilder that emits the type into the given ModuleBuilder. Each instance entry point
 * wraps its work in Prepare and Complete, with Complete in a finally block so it runs even when
 * the work throws.
 */
using System; // Exception
using System.Collections;
using System.IO;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text; // StringBuilder  
using System.Xml;
using System.Reflection; // TypeAttributes
using System.Reflection.Emit; // ModuleBuilder

using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Client;

namespace CYRIVO.DataGate.SqlServer
{
    [Obsolete]
    internal class SqlFileObject : SqlObject, IFileObject
    {
        /// <summary>
        /// Cached attributes; null until FileAttr first succeeds, after which every later read
        /// returns this same instance without a new lookup.
        /// </summary>
        private FileAttr fileAttr;
        /// <summary>
        /// Count reported by MemberCount; the constructor sets it to 1 and nothing shown changes
        /// it.
        /// </summary>
        private int cMembers = 0;

        /// <summary>
        /// Passing AdgObjectTypes.File makes AdgObjectType report a file for this object.
        /// </summary>
        public SqlFileObject(AdgConnection cn, string PathName)
            : base( cn, PathName, AdgObjectTypes.File ) {
            cMembers = 1;
        }

        protected override void Createx() {
        }

        public IFileObject Copy(string targetDir, string newName) {
            throw new dgException(dgErrorNumber.dgENOTIMPL);
        }

        public IFileObject CopyData(string targetDir, string newName, string srcMember, 
            string newMember, CopyDataOptions options, int fromRRN, int toRRN, int cRecords) {

            throw new dgException(dgErrorNumber.dgENOTIMPL);
        }

        /// <summary>
        /// On first read it calls Prepare, takes the SqlSource from the connection's source
        /// provider, asks SqlFileAttr for the attributes of pathname over that source's connection
        /// and stores them, and Complete runs in finally. If the lookup throws, fileAttr stays null
        /// and the next read tries again. The source provider must be a SqlSource, because the as
        /// cast gives null otherwise and ss.Connection then throws.
        /// </summary>
        public FileAttr FileAttr {
            get {
                // for File attributes (to support RPG semantics).
                if (null != fileAttr)
                    return fileAttr;

                try {
                    Prepare();

                    SqlSource ss = connection.SourceProvider as SqlSource;
                    fileAttr = SqlFileAttr.GetFileAttr(pathname, ss.Connection);

                    return fileAttr;
                }
                finally {
                    Complete();
                }
            }
        }

        /// <summary>
        /// The null is held in a local typed ITypeOf so the call binds to the ITypeOf overload; a
        /// bare null literal would be ambiguous between the GetTypeOf and ITypeOf overloads.
        /// </summary>
        public Type GenTypedDataSet(ModuleBuilder mb, string typeName, System.Reflection.TypeAttributes attr, DataSetOptions opts) {
            ITypeOf typeOf = null;
            return GenTypedDataSet(mb, typeName, attr, opts, typeOf);
        }

        /// <summary>
        /// Builds the DataSet for opts through GetAdgDataSet and passes it to the static overload
        /// with the delegate; GetAdgDataSet runs its own Prepare and Complete nested inside this
        /// pair.
        /// </summary>
        public Type GenTypedDataSet(ModuleBuilder mb, string typeName, System.Reflection.TypeAttributes attr, DataSetOptions opts, GetTypeOf typeOfDelegate) {
            try {
                Prepare();

                AdgDataSet ads = GetAdgDataSet(opts);
                Type retType = GenTypedDataSet(mb, typeName, attr, ads, typeOfDelegate);
                return retType;
            }
            finally {
                Complete();
            }
        }

        /// <summary>
        /// Same path as the delegate overload, but type lookups go to the ITypeOf dictionary.
        /// </summary>
        public Type GenTypedDataSet(ModuleBuilder mb, string typeName, System.Reflection.TypeAttributes attr, DataSetOptions opts, ITypeOf typeDictionary) {
            try {
                Prepare();

                AdgDataSet ads = GetAdgDataSet(opts);
                Type retType = GenTypedDataSet(mb, typeName, attr, ads, typeDictionary);
                return retType;
            }
            finally {
                Complete();
            }
        }

        /// <summary>
        /// Static form of the null ITypeOf shortcut; it works on any DataSet, not only one built
        /// from this file.
        /// </summary>
        public static Type GenTypedDataSet(ModuleBuilder mb, string typeName, TypeAttributes attr, DataSet ds) {
            ITypeOf typeOf = null;
            return GenTypedDataSet(mb, typeName, attr, ds, typeOf);
        }

        /// <summary>
        /// FormatTypeBuilder receives the module, the DataSet and the type lookup, and
        /// GetTypedDataSet emits a type named typeName with attr into mb and returns it.
        /// </summary>
        public static Type GenTypedDataSet(ModuleBuilder mb, string typeName, TypeAttributes attr, DataSet ds, GetTypeOf typeOfDelegate) {
            FormatTypeBuilder ftb = new FormatTypeBuilder(mb, ds, typeOfDelegate);
            return ftb.GetTypedDataSet(typeName, attr);
        }

        public static Type GenTypedDataSet(ModuleBuilder mb, string typeName, TypeAttributes attr, DataSet ds, ITypeOf typeDictionary) {
            FormatTypeBuilder ftb = new FormatTypeBuilder(mb, ds, typeDictionary);
            return ftb.GetTypedDataSet(typeName, attr);
        }

        /// <summary>
        /// Reading FileAttr here may run the attribute lookup on first use, nested inside this
        /// Prepare and Complete. The namespace escapes the whole pathname, so the slash in a path
        /// such as MYLIB/CUST becomes %2F, giving MYLIB%2FCUST before the .xsd suffix.
        /// </summary>
        public AdgDataSet GetAdgDataSet(DataSetOptions opts) {
            try {
                Prepare();
                AdgDataSet ads = new GenericSqlDataSet(pathname, FileAttr, opts);
                ads.Namespace = "http://www.tempuri.org/" + System.Uri.EscapeDataString(pathname) + ".xsd";
                return ads;
            }
            finally {
                Complete();
            }
        }


        public void InspectFile(InspectFileParts parts, InspectFileOutput output, out int ErrorCount, AdgObserver observer) {
            throw new dgException(dgErrorNumber.dgENOTIMPL);
        }

        /// <summary>
        /// Returns the count set in the constructor without querying anything.
        /// </summary>
        public int MemberCount {
            get { return cMembers; }
        }

        public IMember[] Members {
            get { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        }

        /// <summary>
        /// Returns the Members array as IAdgObject[] through array covariance, so it behaves
        /// exactly as Members does, including any exception it throws.
        /// </summary>
        public override IAdgObject[] Children {
            get {
                IAdgObject[] children = this.Members;
                return children;
            }
        }

        public XmlDocument Definition {
            get { throw new dgException(dgErrorNumber.dgENOTIMPL); }
            set { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        }

        public XmlDocument CreationAttributes {
            get { throw new dgException(dgErrorNumber.dgENOTIMPL); }
            set { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        }

        public XmlDocument PrintCreationAttributes {
            get { throw new dgException(dgErrorNumber.dgENOTIMPL); }
            set { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        }

        public void RepairFile(RepairOptions repairOptions, AdgObserver observer) {
            throw new dgException(dgErrorNumber.dgENOTIMPL);
        }

        public void ReadDefinition(XmlReader reader) {
            throw new dgException(dgErrorNumber.dgENOTIMPL);
        }

        public void WriteDefinition(XmlWriter writer) {
            throw new dgException(dgErrorNumber.dgENOTIMPL);
        }

        public void ReadCreationAttributes(XmlReader reader) {
            throw new dgException(dgErrorNumber.dgENOTIMPL);
        }

        public void WriteCreationAttributes(XmlWriter writer) {
            throw new dgException(dgErrorNumber.dgENOTIMPL);
        }

        public override void ReadBases(XmlReader reader) {
            throw new dgException(dgErrorNumber.dgENOTIMPL);
        }

        internal override void ReadBasesInternal(XmlReader reader, ReadXmlContext ctx) {
            throw new dgException(dgErrorNumber.dgENOTIMPL);
        }


        public override void WriteBases(XmlWriter writer) {
            throw new dgException(dgErrorNumber.dgENOTIMPL);
        }

        internal override void WriteBasesInternal(XmlWriter writer, WriteXmlContext context) {
            throw new dgException(dgErrorNumber.dgENOTIMPL);
        }

        public bool HasKeys {
            get { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        }

        public ShareTypes ShareType {
            get { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        }

        public int FileWaitTime {
            get { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        }

        public int RecordWaitTime {
            get { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        }

        public bool ReuseDeleted {
            get { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        }

        public int RecordLength {
            get { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        }

        public string[] FieldReferences {
            get { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        }

        public string ReferenceFieldsFilePath {
            get { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        }

        public IFileObject CopyFromImportFile(string dataFile, string member, CopyData.CopyFromImportFileOptions options) {
            throw new NotImplementedException();
        }

        public int CompareTo(object obj) {
            throw new NotImplementedException();
        }

        #region IFileObject Members

        public IFileObject CopyFromImportFile(string filePath, CopyData.CopyFromImportFileOptions options) {
            throw new NotImplementedException();
        }

        public IFileObject AsyncCopyFromImportFile(string filePath, CopyData.CopyFromImportFileOptions options) {
            throw new NotImplementedException();
        }

        public System.Collections.Hashtable FormatIDs {
            get {
                throw new NotImplementedException();
            }
        }


        #endregion

    } // class SqlFileObject
}
