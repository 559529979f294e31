using System;

using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;

namespace CYRIVO.DataGate.Client {
	/// <summary>
	/// Internal use only - Class used to open files
	/// </summary>
	internal static class FileFactory {

		/// <summary>
		/// Internal - Resolve the file pathname
		/// </summary>
		private static string ResolvePathName(IFileObject fileObject) {
			// The resolved name is trimmed before the prefix test, so leading blanks do not hide
			// it.
			string pathName = ((IFileObject) fileObject).ResolvePathName().Trim();
			// A path that is still given by library list cannot be opened, so it is reported as
			// not found.
			if (pathName.ToUpperInvariant().StartsWith("*LIBL", StringComparison.Ordinal))
				throw new dgException(dgErrorNumber.dgEaNOTFND);
			return pathName;
		}

		/// <summary>
		/// Return a db (dataset) object for the specified object
		/// </summary>
		/// <param name="fileObject">A IFileObject. The only ones that are not supported are OLE Printer Files.</param>
		/// <returns>A db (AdgDataSet) object</returns>
		public static AdgDataSet NewDataSet(IFileObject fileObject) {

			// Called only for its check; the path is not used afterwards, but an unresolved *LIBL
			// path throws here.
			ResolvePathName(fileObject);

			if (fileObject.AdgSubType == AdgSubTypes.OlePrint) throw new dgException(dgErrorNumber.dgEcINVFILETYPE);
			return fileObject.GetAdgDataSet(DataSetOptions.FieldsAsAttributes);
		}

		/// <summary>
		/// Create a IFileData object for the specified object
		/// </summary>
		internal static IFileData NewFileData(IFileObject fileObject, string MemberName, AccessMode mode, FileOpenAttr openAttr, ref AdgDataSet ds) {
			string pathName = ResolvePathName(fileObject);

			// The provider is created first and may assign ds through the reference, and the file
			// is opened afterwards with the resolved path.
			IFileData result = fileObject.Connection.SourceProvider.MakeFileDataProvider(fileObject, MemberName, mode, openAttr, ref ds);
			result.Open(pathName, MemberName, mode, openAttr, fileObject);
			return result;
		}

		internal static IFileData NewFileData(IFileObject fileObject, string MemberName,
			AccessMode mode, FileOpenAttr openAttr,
			ref AdgDataSet ds, string QueryFile, string Query, string[] QueryKeys, KeyUsages[] QueryUsages) {

			string pathName = ResolvePathName(fileObject);
			IFileData result = fileObject.Connection.SourceProvider.MakeFileDataProvider(fileObject, MemberName, mode, openAttr, ref ds);
			// Same order as above; the query file, query text, keys and key usages go with ds to
			// Open.
			result.Open(pathName, MemberName, mode, openAttr, fileObject, QueryFile, Query, QueryKeys, QueryUsages, ds);
			return result;
		}
	}
}
