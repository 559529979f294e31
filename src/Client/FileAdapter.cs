/*
 * Wraps one member of a server database file and forwards every record operation to a data handle:
 * reads, adds, changes, deletes, seeks, locks, formats and print attributes. Path, member,
 * connection, access mode and open attributes can change only while the adapter is closed, and it
 * counts as open exactly while m_file is set. Open, OpenNewAdgDataSet and OpenSimpleQuery first
 * run PrepareParms, which validates, opens the connection and checks the license, then ask
 * FileFactory for the handle; every later record call goes straight to it. The file object is
 * built from connection and path, and the adapter disposes it only when it built it. Close and
 * Dispose drop the handle and release both.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;

using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;

namespace CYRIVO.DataGate.Client
{
	/// <summary>
	/// Handles the reading and writing of individual members within a Database file.
	/// </summary>
	public class FileAdapter : IDisposable
	{
		#region Private fields
		/// <summary>
		/// True when this adapter built FileObject itself and must dispose it; false for a file
		/// object handed in by the caller, which stays the caller's to dispose.
		/// </summary>
		private bool m_ownsFileObject;
		/// <summary>
		/// Member to open; it may hold the placeholder "*first", which the MemberName getter
		/// replaces with the real name once the adapter is open.
		/// </summary>
		private string m_membername;
		private string m_query;
		private string m_queryFile;
		/// <summary>
		/// Path kept while there is no file object (no connection yet); FileName returns it then,
		/// and the Connection setter builds the file object from it.
		/// </summary>
		private string m_interimPath;
		/// <summary>
		/// Key names and usages from the last OpenSimpleQuery call that supplied keys; they stay
		/// set across later calls.
		/// </summary>
		private string[] m_queryKeyNames;
		private AccessMode m_accessmode;
		private FileOpenAttr m_openattributes;
		/// <summary>
		/// Handle to the opened member; it is non-null exactly while the adapter is open, and every
		/// record operation goes through it.
		/// </summary>
		private IFileData m_file;
		private KeyUsages[] m_queryKeyUsage;
		#endregion

		#region Public fields and properties
		/// <summary>
		/// Indicates the open status of the file adapter
		/// </summary>
		public enum AdapterStatus
		{
			/// <summary>
			/// File is closed
			/// </summary>
			Closed,
			/// <summary>
			/// File is open
			/// </summary>
			Open
		}
		#region Obsolete
		/// <summary>
		/// Resets the object or attributes to the default state.
		/// </summary>
		[System.Obsolete("This function is no longer supported. It remains here for backward compatibility only.")]
		public void ResetDevAttr(PrintDevAttr attr)
		{
			AdgTrace.Line();
			// This method only checks that the adapter is open, throwing dgEaINVBFOPEN otherwise;
			// it changes no state.
			if (m_file == null)
			{
				throw new dgException(dgErrorNumber.dgEaINVBFOPEN);
			}
		}
		#endregion

		/// <summary>
		/// Gets the status of the FileAdapter.
		/// </summary>
		/// <value>
		/// If the FileAdapter is logically connected to a file the "It's status is Open".
		/// If not, the property value is "its status is closed".
		/// </value>
		public AdapterStatus Status
		{
			get
			{
				// Open means an Open call has produced a data handle and Dispose has not yet
				// cleared it; having a file object alone does not count.
				if (m_file != null) return AdapterStatus.Open;
				else return AdapterStatus.Closed;
			}
		}

		/// <summary>
		/// Gets or sets the FileName.
		/// </summary>
		/// <value>
		/// Contains the pathname of the database file.
		/// When a new value is assigned, the current Status must be "Closed" 
		/// an adg.BusyObjectException will be thrown otherwise.
		/// </value>
		public string FileName
		{
			get
			{
				// With a file object, its string form is used as the path; without one, the path
				// stored by the setter or constructor is returned.
				if (FileObject != null) return FileObject.ToString();
				else return m_interimPath;
			}
			set
			{
				AdgTrace.Line(value);
				if (Status == AdapterStatus.Open) throw new dgException(dgErrorNumber.dgEmBUSYOBJ);
				// The comparison ignores case, so assigning "LIB/FILE" over "lib/file" does
				// nothing and keeps the existing file object.
				if (!string.Equals(FileName, value, StringComparison.OrdinalIgnoreCase))
				{
					m_interimPath = value;
					if (FileObject != null)
					{
						// The connection must be read before disposal, because Connection is taken
						// from the file object being replaced.
						AdgConnection cn = Connection;
						if (m_ownsFileObject) FileObject.Dispose();
						FileObject = AdgFactory.NewFile(cn, m_interimPath);
					}
					// A newly built file object belongs to this adapter; with no connection, only
					// m_interimPath changes and the Connection setter builds the object later.
					m_ownsFileObject = FileObject != null;
				}
			}
		}

		/// <summary>
		/// Gets or sets the MemberName.
		/// </summary>
		/// <value>
		/// Contains the member name for the current member.
		/// When a new value is assigned, the current Status must be "Closed" 
		/// a FileDataApiException::BusyObject will be thrown otherwise.
		/// If a null or empty string is assigned a value of "*FIRST" is
		/// automatically assigned.
		/// </value>
		public string MemberName
		{
			get
			{
				// The "*FIRST" placeholder, in any case including the "*first" default, is swapped
				// for the member name the open handle reports, and the swap is cached; an empty
				// reported name leaves the placeholder.
				if ((Status == AdapterStatus.Open) && (string.Compare(m_membername, "*FIRST", StringComparison.OrdinalIgnoreCase) == 0))
				{
					var mbrName = m_file.MemberName;
					if (!string.IsNullOrEmpty(mbrName))
						m_membername = mbrName;
				}
				return m_membername;
			}
			set
			{
				AdgTrace.Line(value);
				// Renaming while open is allowed only when the handle is a print file; any other
				// open handle throws dgEmBUSYOBJ.
				if (!(m_file is CYRIVO.DataGate.DataLink.NetPrintFile) && (Status == AdapterStatus.Open)) throw new dgException(dgErrorNumber.dgEmBUSYOBJ);
				m_membername = value;
			}
		}

		/// <summary>
		/// Gets or sets the AccessMode.
		/// </summary>
		/// <value>
		/// Contains the access mode of the database file. <see cref="AccessMode" />
		/// When a new value is assigned, the current Status must be "Closed" 
		/// a FileDataApiException::BusyObject will be thrown otherwise.
		/// The default value is AccessMode.Read
		/// </value>
		public AccessMode AccessMode
		{
			get
			{
				return m_accessmode;
			}
			set
			{
				AdgTrace.Line(value);
				// The access mode is passed to the factory at open time, so it cannot change while
				// a handle exists.
				if (Status == AdapterStatus.Open) throw new dgException(dgErrorNumber.dgEmBUSYOBJ);
				m_accessmode = value;
			}
		}

		/// <summary>
		/// Gets or sets the OpenAttributes.
		/// </summary>
		/// <value>
		/// OpenAttributes are used to open a file adapter with specific attributes.
		/// When a new value is assigned, the current Status must be "Closed" 
		/// a FileDataApiException::BusyObject will be thrown otherwise.
		/// </value>
		public FileOpenAttr OpenAttributes
		{
			get
			{
				return m_openattributes;
			}
			set
			{
				AdgTrace.Line();
				if (Status == AdapterStatus.Open) throw new dgException(dgErrorNumber.dgEmBUSYOBJ);
				m_openattributes = value;
			}
		}

		/// <summary>
		/// Gets or sets the dgConnection associated with this object.
		/// </summary>
		/// <value>
		/// Sets the dgConnection for the current member.
		/// When a new value is assigned, the current Status must be "Closed" 
		/// a BusyObject will be thrown otherwise.
		/// </value>
		/// <remarks>
		/// If the new connection is different than the existing connection,
		/// then a new internal api object is created to reflect the new connection.
		/// </remarks>
		public AdgConnection Connection
		{
			get
			{
				// This is null when no file object exists, and PrepareParms rejects that with
				// dgEINVARG.
				return FileObject?.Connection;
			}
			set
			{
				AdgTrace.Line(value);
				if (Status == AdapterStatus.Open) throw new dgException(dgErrorNumber.dgEmBUSYOBJ);
				if (value != Connection)
				{
					// The current path is saved before the file object that supplies it is
					// disposed, so the replacement object, or FileName after assigning null, keeps
					// the same path.
					m_interimPath = FileName;
					if (m_ownsFileObject && FileObject != null) FileObject.Dispose();
					// Assigning null drops the file object entirely; FileName then falls back to
					// m_interimPath.
					FileObject = (value == null) ? null : AdgFactory.NewFile(value, m_interimPath);
					m_ownsFileObject = FileObject != null;
				}
			}
		}

		/// <summary>
		/// Gets the underlying file object
		/// </summary>
		public IFileObject FileObject
		{
			get; private set;
		}

		/// <summary>
		/// Gets the RecordCount.
		/// </summary>
		/// <value>
		/// Contains the number of records in the underlying database file.
		/// To properly call this member the adapter class must be open, 
		/// a FileDataApiException::BadOpen will be thrown otherwise.
		/// </value>
		public long RecordCount
		{
			get
			{
				// The adapter must be open; m_file is used without a null check.
				return m_file.RecordCount;
			}
		}

		#endregion

		#region Constructors & finalizers
		/// <summary>
		/// Class constructor
		/// </summary>
		public FileAdapter()
			: this((AdgConnection)null)
		{
		}

		/// <summary>
		/// Class constructor
		/// </summary>
		/// <param name="cn">IdgConnection to use</param>
		public FileAdapter(AdgConnection cn)
			: this(cn, null, null)
		{
		}

		/// <summary>
		/// Class constructor
		/// </summary>
		/// <param name="cn">IdgConnection to use</param>
		/// <param name="FileName">Default file name</param>
		public FileAdapter(AdgConnection cn, string FileName)
			: this(cn, FileName, "*first")
		{
		}

		/// <summary>
		/// Contructor
		/// </summary>
		/// <param name="cn">Connection overrides connection in file path</param>
		/// <param name="FileNamePm">Can be null</param>
		/// <param name="MemberNamePm">Can be null or "*FIRST"</param>
		/// <remarks>
		/// Creates a disconnected object. Needed connection parameter is passed in
		/// later when an Adg Open function is called.
		/// </remarks>
		public FileAdapter(AdgConnection cn, string FileNamePm, string MemberNamePm)
			: this(cn != null ? AdgFactory.NewFile(cn, FileNamePm) : null, MemberNamePm)
		{
			// The chained constructors have already stored the file object and member; when cn is
			// null no file object was built, and the path waits in m_interimPath.
			AdgTrace.Line(cn, FileNamePm, MemberNamePm);
			// This overrides the false set by the chained constructor, so a file object built here
			// from cn is owned and disposed with the adapter.
			m_ownsFileObject = FileObject != null;
			m_interimPath = FileNamePm;
		}
		/// <summary>
		/// Contructor
		/// </summary>
		/// <param name="fileObject">File object</param>
		/// <param name="memberName">member name or *first</param>
		/// <param name="openAttr">open attrubutes to apply</param>
		/// <param name="mode">read/write mode</param>
		/// <remarks>
		/// Creates a disconnected object. Needed connection parameter is passed in
		/// later when an Adg Open function is called.
		/// </remarks>
		private FileAdapter(IFileObject fileObject, string memberName, FileOpenAttr openAttr, AccessMode mode)
		{
			// Shared initializer; the public overloads pass a new FileOpenAttr and AccessMode.Read
			// as defaults.
			FileObject = fileObject;
			m_membername = memberName;
			m_openattributes = openAttr;
			m_accessmode = mode;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="fileObject">File object</param>
		/// <param name="memberName">member name or *first</param>
		public FileAdapter(IFileObject fileObject, string memberName)
			: this (fileObject, memberName, new FileOpenAttr(), AccessMode.Read)
		{
			// A file object passed in by the caller is never disposed by this adapter.
			m_ownsFileObject = false;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="fileObject">File object</param>
		public FileAdapter(IFileObject fileObject)
			: this(fileObject, "*first")
		{
		}

        /// <summary>
        /// Destructor
        /// </summary>
        ~FileAdapter()
        {
            // On the finalizer path nothing is sent on the link.
            Dispose(false);
        }
		#endregion

		#region Public functions

		/// <summary>
		/// Closes the logical connection to the database member.
		///  No need to use try/catch around this one.
		/// </summary>
		public void Close()
		{
			// Closing is full disposal: the handle is released, and an owned file object is
			// disposed too.
			this.Dispose();
		}

        #region IDisposable Support

        /// <summary>
        /// Frees all of the resources associated with the object.
        /// No need for "try block" for this function caller.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposal logic
        /// </summary>
        /// <param name="isDisposing">true if disposing iaw interface, false if from finalizer</param>

        protected virtual void Dispose(bool isDisposing)
        {
            // The handle is captured and the field cleared before disposal, so Status reads Closed
            // even if disposal throws.
            var tmpFile = m_file;

            // Disposes the data handle first, then the file object, but only when this adapter
            // created it.
            void disposeLocal()
            {
                tmpFile?.Dispose();
                if (m_ownsFileObject)
                {
                    FileObject?.Dispose();
                }
            }

            m_file = null;

            // As in AccessFile, only an explicit Dispose or Close closes the server file; the
            // finalizer path must not touch the link.
            if (isDisposing)
            {
                disposeLocal();
            }
        }
        #endregion

        /// <summary>
        ///Validates the adapter state, opens the connection if needed and
        ///checks the license for the number of allowed database files.
        /// </summary>
        void PrepareParms()
		{
			// The checks run before any server work: an open adapter throws dgEmBUSYOBJ, and an
			// empty path or missing connection throws dgEINVARG; a missing file object is caught
			// too, since Connection comes from it.
			AdgTrace.Line(FileName, m_membername);
			if (Status == AdapterStatus.Open) throw new dgException(dgErrorNumber.dgEmBUSYOBJ);
			if (string.IsNullOrEmpty(FileName)) throw new dgException(dgErrorNumber.dgEINVARG);
			if (Connection == null) throw new dgException(dgErrorNumber.dgEINVARG);
			///Open the connection if it's closed
			FileObject.EnsureConnectionOpened();
			
			///If no member name has been specified, default to *FIRST
			if (string.IsNullOrEmpty(m_membername)) m_membername = "*first";
			// The license check runs last, after the connection is open, and throws when another
			// file open is not allowed.
			this.Connection.License.ThrowOnInvalidFileOpen();
		}

		/// <summary>
		///Creates an AdgDataSet with the proper name and tables based on
		///file definitions. This function does not imply that the adapter
		///class gets physically opened to the database file.
		/// </summary>
		/// <returns>Returns an AdgDataSet</returns>
		public AdgDataSet CreateDataSet()
		{
			// This does the same validation, connection opening and license check as an open, but
			// leaves m_file null, so the adapter stays Closed.
			PrepareParms();
			return FileFactory.NewDataSet(FileObject);
		}

		/// <summary>
		///Opens the adapter to read/write a database file using an AdgDataSet.
		/// </summary>
		/// <param name="ds">
		///Passes and returns an AdgDataSet object. The AdgDataSet will be
		///created if it is null. If not it will be resused after any needed format
		///switching takes place.
		/// </param>
		public void OpenNewAdgDataSet(out AdgDataSet ds)
		{
			PrepareParms();
			// Nulling ds makes the factory build a new dataset, which reaches the caller through
			// the out parameter.
			ds = null;
			m_file = FileFactory.NewFileData(FileObject,
				m_membername,
				m_accessmode,
				m_openattributes,
				ref ds);
		}

		/// <summary>
		///Opens the adapter to read/write a database file using an AdgDataSet.
		/// </summary>
		/// <param name="ds">
		///Passes AdgDataSet created by DataSet()
		/// </param>
		public void Open(AdgDataSet ds)
		{
			PrepareParms();
			// The caller's dataset is handed to the factory to be reused after any format
			// switching.
			m_file = FileFactory.NewFileData(FileObject,
				m_membername,
				m_accessmode,
				m_openattributes,
				ref ds);
		}

		/// <summary>
		/// Opens the member through a query; keyNames and keyFlags are parallel arrays, so keyNames
		/// {"A","B"} needs exactly two flags.
		/// </summary>
		public void OpenSimpleQuery(ref AdgDataSet ds, string queryFile, string query, string[] keyNames, KeyUsages[] keyFlags)
		{
			if (keyNames != null)
			{
				// Keys are optional, but when they are given, the flags must be present and of
				// equal length.
				if (keyFlags == null || (keyNames.Length != keyFlags.Length))
					throw new ArgumentException(Properties.MiscMessages.FileAdapter_OpenQBadKeys, "keyNames");
			}

			if (query == null || queryFile == null)
				throw new ArgumentException(Properties.MiscMessages.FileAdapter_OpenQBadQuery, "query");

			if (keyNames != null)
			{
				for (int i = 0; i < keyNames.Length; i++)
				{
					// Each key name must be non-empty; for {"CUST", ""} the error message names
					// index 1.
					if (keyNames[i] == null || keyNames[i].Length == 0)
						throw new ArgumentException(string.Format(Properties.MiscMessages.Culture, Properties.MiscMessages.FileAdapter_OpenQKeySpecFmt, i), "keyNames");
				}
			}

			// The query is stored before PrepareParms, so it is kept even if the busy or argument
			// checks there throw.
			m_query = query;
			m_queryFile = queryFile;

			// When keyNames is null, the fields keep the keys from an earlier call, and those are
			// passed to the factory.
			if (keyNames != null)
			{
				m_queryKeyNames = keyNames;
				m_queryKeyUsage = keyFlags;
			}

			PrepareParms();

			// ds is reset so the factory builds the dataset and returns it to the caller through
			// ref.
			ds = null;
			m_file = FileFactory.NewFileData(FileObject,
				m_membername,
				m_accessmode,
				m_openattributes,
				ref ds,
				m_queryFile,
				m_query,
				m_queryKeyNames,
				m_queryKeyUsage);
		}

		/// <summary>
		///Adds a record to an opened member.
		/// </summary>
		/// <param name="ds">AdgDataSet containing a copy of the data structure of the record  format.
		/// Currently added to member.
		/// </param>
		public void AddRecord(AdgDataSet ds)
		{
			// The null check comes before tracing because the trace reads ds.DataSetName.
			if (ds == null) throw new ArgumentNullException("ds");
			AdgTrace.Line(ds.DataSetName); 
			// Like every record call, this needs an open adapter, since m_file is used without a
			// null check.
			m_file.AddRecord(ds);
		}

		/// <summary>
		/// Add record from a data source, based on DatasetName matching format name
		/// </summary>
		/// <param name="xr">XML Source of XSV document</param>
		/// <param name="ds">dataset to fill from XML</param>
		/// <remarks><see cref="IFileData.AddRecord(XmlReader, AdgDataSet)"/></remarks>
		public void AddRecord(XmlReader xr, AdgDataSet ds)
		{
			if (ds == null) throw new ArgumentNullException("ds");
			AdgTrace.Line(ds.DataSetName);
			m_file.AddRecord(xr, ds);
		}

		/// <summary>
		///Adds a record to an opened member. This version of
		///AddRecord accepts a default appIndicator array.
		/// </summary>
		/// <param name="ds">AdgDataSet containing a copy of the data structure of the record  format.
		/// Currently added to member.
		/// </param>
		/// <param name="appIndicators">char[] Sets appIndicators
		/// </param>
		public void AddRecord(AdgDataSet ds, char[] appIndicators)
		{
			if (ds == null) throw new ArgumentNullException("ds");
			AdgTrace.Line(ds.DataSetName);
			m_file.AddRecord(ds, appIndicators);
		}
		/// <summary>
		///Change current record.
		/// </summary>
		/// <param name="ds">AdgDataSet containing a copy of the data structure of the record  format.
		/// Currently added to member.
		/// </param>
		public void ChangeCurrent(AdgDataSet ds)
		{
			if (ds == null) throw new ArgumentNullException("ds");
			AdgTrace.Line(ds.DataSetName);
			m_file.ChangeCurrent(ds);
		}

		/// <summary>
		///Changes the record indicated by RRN. 
		/// <remarks>
		/// The record must
		///be "locked" prior to performing this function. 
		/// </remarks>
		/// </summary>
		/// <param name="ds">passes the buffer that contains the updated record.</param>
		/// <param name="RRN">is the RRN of a record to update.</param>
		public void ChangeRRN(AdgDataSet ds, long RRN)
		{
			if (ds == null) throw new ArgumentNullException("ds");
			AdgTrace.Line(ds.DataSetName, RRN);
			// The long RRN is narrowed to int before it is passed on; the record must already be
			// locked.
			m_file.ChangeRRN(ds, (int)RRN);
		}

		/// <summary>
		///Verify key existence.
		/// </summary>
		/// <param name="KeyTable">passes key to verify.
		/// </param>
		public void CheckKey(AdgKeyTable keyTable)
		{
			AdgTrace.Line(keyTable);
			m_file.CheckKey(keyTable);
		}

		/// <summary>
		///Delete all records in a member (file).
		/// </summary>
		public void DeleteAllRecords()
		{
			AdgTrace.Line();
			m_file.DeleteAllRecords();
		}

		/// <summary>
		///Deletes the current record. 
		/// </summary>
		public void DeleteCurrent()
		{
			AdgTrace.Line();
			m_file.DeleteCurrent();
		}

		/// <summary>
		///Deletes record associated with key. 
		/// </summary>
		public void DeleteKey(AdgKeyTable keyTable)
		{
			AdgTrace.Line(keyTable);
			m_file.DeleteKey(keyTable);
		}

		/// <summary>
		///Deletes a range of records based on the "last key".
		/// <remarks>
		/// If the "last key" contains less than the full number of fields, only
		/// those fields contained are used to qualify the value.  
		/// </remarks>
		/// </summary>
		public void DeleteRange(AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast)
		{
			AdgTrace.Line(firstKey, rangeFirst, lastKey, rangeLast);
			m_file.DeleteRange(firstKey, rangeFirst, lastKey, rangeLast);
		}

		/// <summary>
		///Deletes record based on RRN. 
		/// <remarks>
		/// The record must
		///be "locked" prior to performing this function. 
		/// </remarks>
		/// </summary>
		/// <param name="RRN"></param>
		public void DeleteRRN(long RRN)
		{
			AdgTrace.Line(RRN);
			// The RRN is narrowed to int as in ChangeRRN, and the record must already be locked.
			m_file.DeleteRRN((int)RRN);
		}

		/// <summary>
		///Special Function for MemberVOpenDelete
		/// </summary>
		public void ForceEOD()
		{
			AdgTrace.Line();
			// Uses the member name and open attributes stored for this adapter.
			m_file.ForceEOD(m_membername, m_openattributes);
		}

		/// <summary>
		///Read a record by key. No encoding for MRT system format.
		/// </summary>
		/// <value>
		/// If the record is found the function returns the buffer.
		/// </value>
		/// <param name="ds">buffer that receives database record(s)
		/// </param>
		/// <param name="mode">read mode
		/// </param>
		/// <param name="lr">lock mode
		/// </param>
		/// <param name="keyTable">key by which to read.
		/// </param>
		public void ReadRandomKey(AdgDataSet ds, ReadRandomMode mode, LockRequest lr, AdgKeyTable keyTable)
		{
			if (ds == null) throw new ArgumentNullException("ds");
			AdgTrace.Line(ds.DataSetName, mode, lr, keyTable);
			m_file.ReadRandomKey(ds, mode, lr, keyTable);
		}

		/// <summary>
		///Read a record by RRN. No encoding for MRT system format.
		/// </summary>
		/// <param name="ds">buffer that receives database record(s)
		/// </param>
		/// <param name="mode">read mode
		/// </param>
		/// <param name="lr">lock mode
		/// </param>
		/// <param name="RRN">rrn to read
		/// </param>
		public void ReadRandomRRN(AdgDataSet ds, ReadRandomMode mode, LockRequest lr, long RRN)
		{
			if (ds == null) throw new ArgumentNullException("ds");
			AdgTrace.Line(ds.DataSetName, mode, lr, RRN);
			// The long RRN is narrowed to int before the read.
			m_file.ReadRandomRRN(ds, mode, lr, (int)RRN);
		}

		/// <summary>
		///Read a range of records. No encoding for MRT system format.
		/// </summary>
		/// <value>
		/// If the range is not empty then it returns the first record buffer 
		/// in the result set.
		/// </value>
		/// <param name="ds">buffer that receives database record(s)
		/// </param>
		/// <param name="mode">range mode
		/// </param>
		/// <param name="lr">lock mode
		/// </param>
		/// <param name="firstKey">lo key to start
		/// </param>
		/// <param name="rangeFirst">range mode  (I = inclusive, E = exclusive)
		/// </param>
		/// <param name="lastKey">hikey to end range
		/// </param>
		/// <param name="rangeLast">range mode  (I = inclusive, E = exclusive)
		/// </param>
		public void ReadRange(AdgDataSet ds, RangeMode mode, LockRequest lr, AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast)
		{
			if (ds == null) throw new ArgumentNullException("ds");
			AdgTrace.Line(ds.DataSetName, mode, lr, firstKey, rangeFirst, lastKey, rangeLast);
			m_file.ReadRange(ds, mode, lr, firstKey, rangeFirst, lastKey, rangeLast);
		}

		/// <summary>
		/// This version of ReadSequential writes an XML document
		/// directly on its xr (XmlWriter) parm.
		/// </summary>
		/// <param name="xw"></param>
		/// <param name="ds"></param>
		/// <param name="mode"></param>
		/// <param name="lr"></param>
		internal void ReadSequential(XmlWriter xw, AdgDataSet ds, ReadSequentialMode mode, LockRequest lr)
		{
			if (ds == null) throw new ArgumentNullException("ds");
			AdgTrace.Line(ds.DataSetName, mode, lr);
			// This overload writes the records to xw as XML, using ds for the format.
			m_file.ReadSequential(xw, ds, mode, lr);
		}
		/// <summary>
		///Sequential Read.
		/// </summary>
		/// <param name="ds">buffer that receives database record.
		/// </param>
		/// <param name="mode">read mode.
		/// </param>
		/// <param name="lr">lock mode.
		/// </param>
		public void ReadSequential(AdgDataSet ds, ReadSequentialMode mode, LockRequest lr)
		{
			if (ds == null) throw new ArgumentNullException("ds");
			AdgTrace.Line(ds.DataSetName, mode, lr);
			m_file.ReadSequential(ds, mode, lr);
		}

		/// <summary>
		///Sequential Read Equal.
		/// </summary>
		/// <param name="ds">buffer that receives database record.
		/// </param>
		/// <param name="mode">read mode.
		/// </param>
		/// <param name="lr">lock mode.
		/// </param>
		/// <param name="keyTable">Key Table to be used for this read.
		/// </param>
		public void ReadSequentialEqual(AdgDataSet ds, ReadEqualMode mode, LockRequest lr, AdgKeyTable keyTable)
		{
			if (ds == null) throw new ArgumentNullException("ds");
			AdgTrace.Line(ds.DataSetName, mode, lr, keyTable);
			m_file.ReadSequentialEqual(ds, mode, lr, keyTable);
		}

		/// <summary>
		///Releases resources associated with current record..
		/// </summary>
		public void ReleaseCurrent()
		{
			AdgTrace.Line();
			m_file.ReleaseCurrent();
		}

		/// <summary>
		///Releases resources associated with a record (rrn).
		/// </summary>
		/// <param name="lr">The only LockRequest flags are read and write.</param>
		/// <param name="RRN">RRN of the record.</param>
		public void ReleaseRRN(LockRequest lr, long RRN)
		{
			AdgTrace.Line(lr, RRN);
			// lr must have at least one bit of LockRequest.ReadWrite set; a request with neither
			// bit throws dgEINVARG before the handle is called.
			if ((lr & LockRequest.ReadWrite) == 0)
			{
				throw new dgException(dgErrorNumber.dgEINVARG);
			}
			m_file.ReleaseRRN(lr, (int)RRN);
		}

		/// <summary>
		///Reuse record by RRN. No encoding for MRT system format.
		/// </summary>
		/// <param name="ds">buffer that receives database record(s)
		/// </param>
		/// <param name="RRN">passes the RRN to reuse.
		/// </param>
		public void ReuseRRN(AdgDataSet ds, long RRN)
		{
			if (ds == null) throw new ArgumentNullException("ds");
			AdgTrace.Line(ds.DataSetName, RRN);
			// The long RRN is narrowed to int before the handle is called.
			m_file.ReuseRRN(ds, (int)RRN);
		}

		/// <summary>
		///Seek record by key. No encoding for MRT system format.
		/// </summary>
		/// <param name="mode">seek mode.
		/// </param>
		/// <param name="keyTable">key by which to contintue search.
		/// </param>
		public void SeekKey(SeekMode mode, AdgKeyTable keyTable)
		{
			AdgTrace.Line(mode, keyTable);
			m_file.SeekKey(mode, keyTable);
		}

		/// <summary>
		///Seek a range of records.
		///No encoding for MRT system format.
		/// </summary>
		/// <param name="mode">range mode
		/// </param>
		/// <param name="lr">lock mode
		/// </param>
		/// <param name="firstKey">lo key to start
		/// </param>
		/// <param name="rangeFirst">range mode  (I = inclusive, E = exclusive)
		/// </param>
		/// <param name="lastKey">hikey to end range
		/// </param>
		/// <param name="rangeLast">range mode  (I = inclusive, E = exclusive)
		/// </param>
		public void SeekRange(RangeMode mode, AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast)
		{
			AdgTrace.Line(mode, firstKey, rangeFirst, lastKey, rangeLast);
			m_file.SeekRange(mode, firstKey, rangeFirst, lastKey, rangeLast);
		}

		/// <summary>
		///Seek record by RRN. No encoding for MRT system format.
		/// </summary>
		/// <param name="mode">seek mode.
		/// </param>
		/// <param name="RRN">passes the RRN to seek from.
		/// </param>
		public void SeekRRN(SeekMode mode, long RRN)
		{
			AdgTrace.Line(mode, RRN);
			m_file.SeekRRN(mode, (int)RRN);
		}

		#endregion

		#region Public Database Modifieable Format Name functions

		///<summary>
		///CurrentFormatIndex: i386/AMD64
		/// </summary>
		/// <value>returns an integer
		/// </value>
		/// </summary>
		public int CurrentFormatIndex
		{
			get
			{
				// The format properties return 0 while the adapter is closed instead of throwing.
				return (m_file != null) ? m_file.CurrentFormatIndex : 0;
			}
		}
		/// <summary>
		///FormatRequested: i386/AMD64
		/// </summary>
		/// <value>returns an integer
		/// </value>
		/// </summary>
		public int FormatRequested
		{
			get
			{
				return (m_file != null) ? m_file.FormatRequested : 0;
			}
		}
		/// <summary>
		///FormatToUse: i386/AMD64
		/// </summary>
		/// <value>returns an integer
		/// </value>
		/// </summary>
		public int FormatToUse
		{
			get
			{
				return (m_file != null) ? m_file.FormatToUse : 0;
			}
		}
		/// <summary>
		///Resets default format id. 
		/// </summary>
		public void ResetFormat()
		{
			AdgTrace.Line();
			if (m_file == null)
			{
				// Unlike record calls, the format calls check for an open adapter and throw
				// dgEaINVBFOPEN.
				throw new dgException(dgErrorNumber.dgEaINVBFOPEN);
			}
			m_file.ResetFormat();
		}
		///<summary>
		///Sets the format id. 
		/// </summary>
		public void SetFormat(string Format)
		{
			AdgTrace.Line(Format);
			if (m_file == null)
			{
				throw new dgException(dgErrorNumber.dgEaINVBFOPEN);
			}
			m_file.SetFormat(Format);
		}
		/// <summary>
		///Gets the ith format name. 
		/// </summary>
		public string GetFormatName(int i)
		{
			AdgTrace.Line(i);
			if (m_file == null)
			{
				throw new dgException(dgErrorNumber.dgEaINVBFOPEN);
			}
			return m_file.GetFormatName(i);
		}
		#endregion

		#region Public DB properties
		#region Database general properties

		/// <summary>
		///ExactSeek Mode  returns bool: i386/AMD64
		/// </summary>
		public bool ExactSeek
		{
			get
			{
				// A closed adapter reports false.
				return m_file != null && m_file.ExactSeek;
			}
		}

		/// <summary>
		///LibraryName returns string: i386/AMD64
		/// </summary>
		public string LibraryName
		{
			get
			{
				// Null while the adapter is closed.
				return m_file?.LibraryName;
			}
		}
		#endregion
		#region Database Attributes
		public long FileLength
		{
			get
			{
				// 0 while the adapter is closed.
				return (m_file == null) ? 0 : m_file.FileLength;
			}
		}
		/// <summary>
		///Returns the Relative Record Number or the physical record number.
		/// </summary>
		public long RRN
		{
			get
			{
				// 0 while the adapter is closed.
				return (m_file != null) ? m_file.RRN : 0;
			}
		}
		#endregion
		#endregion

		#region Public functions I want handler functions to call
		public Hashtable ExtendedResults
		{
			get
			{
				// Null while closed; otherwise it holds the handle's extra results, including the
				// print-file entry read by GetPrintProperties.
				return m_file?.ExtendedResults;
			}
		}

		/// <summary>
		/// Get print properties of this file. Only valid if the file is a print file. Returns
		/// an object used to describe what the print file contains. clsNetPropertiesMembers is the class
		/// used to contain this information. All duties performed by this function.
		///
		///    </description>
		///
		///    <parameters>
		/// </paramref>the record format of the record description the caller wants.</param>
		///</parameters>
		///<returns
		///<see ref="clsNetPropertiesData">, [property][format] = value.
		/// </returns>

		///<exception>bad open if you are not a print file.</exception>
		public IPrintProperties GetPrintProperties(string format)
		{
			if (m_file == null)
			{
				throw new dgException(dgErrorNumber.dgEaINVBFOPEN);
			}
			var results = ExtendedResults;
			// Only a print-file handle stores the "NetPrintFile" entry; a missing entry throws
			// dgEcINVFILETYPE, and a value that is not a PrintFile yields null.
			if (results.ContainsKey("NetPrintFile"))
				return (results["NetPrintFile"] as CYRIVO.DataGate.Common.PrintFile)?.GetPrintProperties(format);
			else
				throw new dgException(dgErrorNumber.dgEcINVFILETYPE);
		}

		/// <summary>
		///Reset printer attributes. 
		/// </summary>
		public void ResetPrintAttr()
		{
			AdgTrace.Line();
			if (m_file == null)
			{
				throw new dgException(dgErrorNumber.dgEaINVBFOPEN);
			}
			// Print attributes are reset using the stored member name and open attributes.
			m_file.ResetPrintAttr(m_membername, m_openattributes);
		}
		#endregion

		public bool IsBulkWriter
		{
			get
			{
				// A type test on the handle; it is false while the adapter is closed.
				return (this.m_file is IBulkWriter);
			}
		}
	}
}
