/*
 * Builds SQL-backed gateway objects for an AdgConnection. Most typed New methods pass a null
 * transaction to the static GetNewObject, which maps the object type to its SQL class, and then
 * cast the result. NewSystemValue is the only method here that can begin a transaction, and only
 * when asked and the connection is open.
 */
using System;
using System.Data;

using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.ADO {
	internal class SqlAdgFactory : IAdgFactory {
		public static IAdgObject GetNewObject(AdgConnection cn, AdgObjectTypes type, string path, IDbTransaction transaction) {
			// Types other than these four return null, so the typed casts in callers also yield
			// null rather than throwing.
			switch (type) {
				case AdgObjectTypes.DataArea:
					return new SqlDataArea(cn, path, AdgSubTypes.Unknown, transaction);
				case AdgObjectTypes.Directory:
					return new SqlDirectory(cn, path, transaction);
				case AdgObjectTypes.File:
					return new SqlFileObject(cn, path, transaction);
				case AdgObjectTypes.Member:
					return new SqlMember(cn, path, SqlMemberMode.Unknown, transaction);
				default:
					return null;
			}
		}
		public IDataArea NewDataArea(AdgConnection cn, string PathName, AdgSubTypes DataAreaType) {
			// The cast holds because the DataArea case always builds a SqlDataArea; its subtype
			// starts as Unknown and is replaced here.
			SqlDataArea newObj = (SqlDataArea)SqlAdgFactory.GetNewObject(cn, AdgObjectTypes.DataArea, PathName, null);
			newObj.SetType(DataAreaType);
			return newObj;
		}
		public IDirectory NewDirectory(AdgConnection cn, string PathName) { return (IDirectory)GetNewObject(cn, AdgObjectTypes.Directory, PathName, null); }
		public IFileObject NewFile(AdgConnection cn, string PathName) { return (IFileObject)GetNewObject(cn, AdgObjectTypes.File, PathName, null); }
		public ILibraryList NewLibraryList(AdgConnection cn) { return new SqlLibl(cn, null); }
		public IMember NewMember(AdgConnection cn, string PathName) { return (IMember)SqlAdgFactory.GetNewObject(cn, AdgObjectTypes.Member, PathName, null); }
		public IAdgObject NewObject(AdgConnection cn, AdgObjectTypes type, string path) { return GetNewObject(cn, type, path, null); }
		public ISystemValue NewSystemValue(AdgConnection cn, bool withNewTransaction) {
			IDbTransaction transaction = null;
			if (withNewTransaction) {
				if (cn.State != ConnectionState.Open) {
					throw new InvalidOperationException("Connection must be open to create a transaction.");
				}
				// The transaction is begun on the provider's underlying SqlConnection at
				// ReadCommitted and named "NewSystemValue".
				transaction = (cn.SourceProvider as SqlSource).SqlConnection.BeginTransaction(IsolationLevel.ReadCommitted, "NewSystemValue");
			}
			return new SqlSysVal(cn, transaction);
		}
		public IServerLicense ServerLicense(AdgConnection cn) {
			return new SqlServerLicense(cn);
		}
	}
}
