/*
 * Backs the data gate's file interface with an ADO.NET connection that the caller supplies and
 * keeps owning. The five-argument Open is the only member that acts: it moves the shared
 * connection to another database, builds a command on it and moves it back, then throws; Dispose
 * releases that command. Record reads, writes, seeks, locks and most properties throw a dgException
 * with dgENOTIMPL. Only EOF, CurrentFileAttr
 * and CurrentFormatIndex return values, and those come from fields or constants.
 */
using System;
using System.Collections;
using System.Data;
using System.Text;
using System.Xml;

using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;

namespace CYRIVO.DataGate.SqlServer {
	/// <summary>
	/// Any class that holds an IFileData can use this one, but it must catch dgException around
	/// nearly every call.
	/// </summary>
	class SqlFile : IFileData, IDisposable {
		/// <summary>
		/// Nothing in this class assigns this field. The Open parameters named fileAttr are a
		/// different IFileObject value and hide this field inside those methods.
		/// </summary>
		private FileAttr      fileAttr;
		/// <summary>
		/// Set to false in the constructor, and no other code in this class changes it.
		/// </summary>
		private bool          eof;
		/// <summary>
		/// Built by the five-argument Open while the connection is switched to the requested
		/// database. Released by Dispose.
		/// </summary>
		private IDbCommand    command;
		/// <summary>
		/// Supplied by the caller. Nothing in this class opens or closes it.
		/// </summary>
		private IDbConnection connection;

		/// <summary>
		/// Takes the connection as given. Open calls ChangeDatabase on it, so it must already be
		/// open by then.
		/// </summary>
		public SqlFile(IDbConnection cn) {
			connection = cn;
			eof        = false;
		}

		/// <summary>
		/// The finalizer passes false so that a disposal path never touches other managed objects
		/// during finalization.
		/// </summary>
		~SqlFile() {
			Dispose(false);
		}

		/// <summary>
		/// Close and Dispose both end in Dispose(true), so callers can use either one.
		/// </summary>
		public void Close() {
			Dispose();
		}

		public void Dispose() {
			Dispose(true);
		}

		/// <summary>
		/// Disposal releases the command and leaves the connection as it is.
		/// </summary>
		protected virtual void Dispose(bool isDisposing) {
			if (isDisposing && command != null) {
				command.Dispose();
				command = null;
			}
		}

		public void AddRecord(AdgDataSet ds) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public void AddRecord(XmlReader rdr, AdgDataSet ds) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public void AddRecord(AdgDataSet ds, char[] appIndicators) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public void ChangeCurrent(AdgDataSet ds) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public void ChangeRRN(AdgDataSet ds, int RRN) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public void CheckKey(AdgKeyTable keyTable) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		/// <summary>
		/// Returns the private field. Because nothing here sets it, it returns null.
		/// </summary>
		public FileAttr CurrentFileAttr {
			get {
				return fileAttr;
			}

		}
		/// <summary>
		/// Always 0, whatever format was asked for.
		/// </summary>
		public int CurrentFormatIndex {
			get {
				return 0;
			}

		}
		public void DeleteAllRecords() {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public void DeleteCurrent() {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public void DeleteKey(AdgKeyTable keyTable) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public void DeleteRange(AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public void DeleteRRN(int RRN) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		/// <summary>
		/// Gives the stored flag, which is false from construction on.
		/// </summary>
		public bool EOF {
			get {
				return eof;
			}

		}
		/// <summary>
		/// Reading this property throws, so callers can't use it to find out whether a seek was
		/// exact.
		/// </summary>
		public bool ExactSeek {
			get {
				throw new dgException(dgErrorNumber.dgENOTIMPL);

			}

		}
		public string LibraryName {
			get {
				throw new dgException(dgErrorNumber.dgENOTIMPL);

			}

		}
		public Hashtable ExtendedResults {
			get {
				throw new dgException(dgErrorNumber.dgENOTIMPL);

			}

		}
		public uint FileLength {
			get {
				throw new dgException(dgErrorNumber.dgENOTIMPL);

			}

		}
		public void ForceEOD(string memberName, FileOpenAttr openAttr) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public int FormatRequested {
			get {
				throw new dgException(dgErrorNumber.dgENOTIMPL);

			}

		}
		public int FormatToUse {
			get {
				throw new dgException(dgErrorNumber.dgENOTIMPL);

			}

		}
		public string GetFormatName(int iFormat) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		/// <summary>
		/// Throws at once and never touches the connection, unlike the five-argument overload.
		/// </summary>
		public void Open(string filePath, string memberName, AccessMode mode, FileOpenAttr openAttr, IFileObject fileAttr, string queryFile, string query, string[] queryKeys, KeyUsages[] queryKeyUsages, AdgDataSet ds) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public void Open(string filePath, string memberName, AccessMode mode, FileOpenAttr openAttr, IFileObject fileAttr) {
			StringBuilder temp1, temp2;
			// The path is split into two builders. Only the first is used below, as the database
			// name.
			PathUtil.SplitName(filePath, out temp1, out temp2);

			// This switch changes the database on the shared connection; the previous database
			// is restored before the exception below.
			string previousDatabase = connection.Database;
			connection.ChangeDatabase(PathUtil.TrimSeparators(temp1.ToString()));
			// If ChangeDatabase throws, this line is skipped and command keeps its earlier value.
			if (command != null) command.Dispose();
			command = connection.CreateCommand();
			connection.ChangeDatabase(previousDatabase);
			// Open always ends with this exception, so callers never get a usable open file from
			// it.
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public void ReadRandomKey(AdgDataSet ds, ReadRandomMode mode, LockRequest lr, AdgKeyTable keyTable) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public void ReadRandomRRN(AdgDataSet ds, ReadRandomMode mode, LockRequest lr, int RRN) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public void ReadRange(AdgDataSet ds, RangeMode mode, LockRequest lr, AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public void ReadSequential(XmlWriter xw, AdgDataSet ds, ReadSequentialMode mode, LockRequest lr) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		/// <summary>
		/// Sequential reads throw, and the EOF flag is never moved by them.
		/// </summary>
		public void ReadSequential(AdgDataSet ds, ReadSequentialMode mode, LockRequest lr) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public void ReadSequentialEqual(AdgDataSet ds, ReadEqualMode mode, LockRequest lr, AdgKeyTable keyTable) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public int RecordCount {
			get {
				throw new dgException(dgErrorNumber.dgENOTIMPL);

			}

		}
		public void ReleaseCurrent() {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public void ReleaseRRN(LockRequest lr, int RRN) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public void ResetDevAttr(PrintDevAttr attr) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public void ResetPrintAttr(string memberName, FileOpenAttr attr) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public void ResetFormat() {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public void ReuseRRN(AdgDataSet ds, int RRN) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public int RRN {
			get {
				throw new dgException(dgErrorNumber.dgENOTIMPL);

			}

		}
		public string FileName {
			get {
				throw new dgException(dgErrorNumber.dgENOTIMPL);

			}

		}
		public string MemberName {
			get {
				throw new dgException(dgErrorNumber.dgENOTIMPL);

			}

		}
		/// <summary>
		/// Key, range and RRN seeks all throw the same dgENOTIMPL error.
		/// </summary>
		public void SeekKey(SeekMode mode, AdgKeyTable keyTable) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public void SeekRange(RangeMode mode, AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		public void SeekRRN(SeekMode mode, int RRN) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
		/// <summary>
		/// The format name given here is not stored, so CurrentFormatIndex still returns 0.
		/// </summary>
		public void SetFormat(string Format) {
			throw new dgException(dgErrorNumber.dgENOTIMPL);

		}
	}
}
