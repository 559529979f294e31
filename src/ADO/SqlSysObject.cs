/*
 * Base of the provider's own configuration tables in master (the library list table and the
 * system value store). The derived class names the table in its constructor; such an object
 * cannot be created, listed or exported like a library object.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.ADO
{
    internal abstract class SqlSysObject : SqlObject
    {
        protected SqlSysObject(AdgConnection cn, string path, IDbTransaction transaction)
            : base(cn, path, AdgObjectTypes.Catalog, transaction)
        {
            // The attributes are known, so no GetAttr query runs for a table that may not exist
            // yet.
            m_objectAttr = new ObjectAttr { ObjectID = 0, SqlType = 'T', SubType = AdgSubTypes.System };
            m_isSystemObject = true;
        }

        /// <summary>
        /// The names are set by the derived constructor, not parsed from the path.
        /// </summary>
        protected override void ParseSqlNames()
        {
        }

        protected override void Createx()
        {
            throw new dgException(dgErrorNumber.dgENOTIMPL);
        }

        public override IEnumerable<IAdgObject> ChildObjects
        {
            get { return Enumerable.Empty<IAdgObject>(); }
        }

        public override AdgObjectElement SchemaID
        {
            get { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        }
    }
}
