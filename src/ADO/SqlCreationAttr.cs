/*
 * Holds creation attributes for a SQL-backed file in an XML document. The fixed defaults table
 * reaches the base class through the Defaults override. Extract copies the record wait time and
 * member limit from a file object before CreateDoc builds the document.
 */
using System.Collections.Generic;
using System.Xml;

using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.ADO
{
    internal class SqlCreationAttr : XmlFileCreateAttr, ISqlFileDef
    {
        /// <summary>
        /// Shared by every instance and keyed by attribute name.
        /// </summary>
        private static readonly IDictionary<string, object> s_sqlDefaults = new Dictionary<string, object>
        {
            { "maxMembers"          , 1 },
            { "reuseDeleted"        , true },
            { "allowRecordUpdate"   , true },
            { "allowRecordDelete"   , true },
            { "checkFormatLevels"   , false },
            { "shareType"           , "shareUpdate" },
            { "waitForFile"         , 0 },
            { "waitForRecord"       , 60 },
            { "waitForEOF"          , 0 },
            { "deletedRatioAllowed" , 0 },
        };

        public SqlCreationAttr(XmlDocument container) : base(container)
        {   
        }

        public SqlCreationAttr(SqlFileObject file)
            : this(SchemaNamespace.CreateSecureDoc())
        {
            Extract(file, null);
        }

        protected override IDictionary<string, object> Defaults { get { return s_sqlDefaults; } }

        internal void SetMaxMembers(int count)
        {
            MaxMembers = count;
        }

        /// <summary>
        /// The parent argument is not read, so only the two copied values can differ from the
        /// defaults.
        /// </summary>
        public void Extract(SqlFileObject file, ISqlFileDef parent)
        {
            WaitForRecord = file.WaitForRecord; 
            MaxMembers    = file.MaxMembers;
            CreateDoc();
        }
    }
}
