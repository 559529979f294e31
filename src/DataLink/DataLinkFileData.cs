/*
 * Abstract base for record-level file operations carried out over a ClientDataLink: opening,
 * reading, adding, changing, deleting, seeking and releasing records. Every operation and accessor
 * is left to subclasses; this base only holds the link, checks it before each use and builds the
 * lock guard. Subclasses reach the link through the DataLink property, which throws
 * ObjectDisposedException once this object or the link itself has been disposed. Dispose runs the
 * subclass cleanup first and then forgets the link.
 */
namespace CYRIVO.DataGate.DataLink
{
    using System;
    using System.Collections;
    using System.Diagnostics.CodeAnalysis;
    using CYRIVO.DataGate.Client;
    using CYRIVO.DataGate.Common;
    using CYRIVO.DataGate.Common.Util;
    using CYRIVO.DataGate.Providers;
    using System.Xml;

    internal abstract class DataLinkFileData : IDataLinkFileData, IFileData, IDisposable
    {
        /// <summary>
        /// Null once this object is disposed; the DataLink accessor reports that as disposal of
        /// this type.
        /// </summary>
        private ClientDataLink m_dl;

        #region Construction/Destruction

        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        public DataLinkFileData(ClientDataLink dl)
        {
            this.m_dl = dl;
        }
        #endregion
        #region ResetDevAttr

        public abstract void ResetDevAttr(PrintDevAttr attr);

        #endregion
        #region IDataLinkFileData

        /// <summary>
        /// The two checks give different messages: the subclass type name when this object is
        /// disposed, "DataLink" when the link has been.
        /// </summary>
        protected ClientDataLink DataLink
        {
            get
            {
                if (this.m_dl == null)
                    throw new ObjectDisposedException(this.GetType().Name);
                if (this.m_dl.IsDisposed)
                    throw new ObjectDisposedException("DataLink");
                return m_dl;
            }
        }

        /// <summary>
        /// Takes the link's monitor only while the guard is built. The guard object then carries
        /// the protection for the caller's using block. When disposed, the DataLink accessor
        /// throws ObjectDisposedException.
        /// </summary>
        protected IDisposable Lock { get { ClientDataLink dl = this.DataLink; lock (dl) { return new SyncGuard<DataLink>(dl); } } }

        /// <summary>
        /// Called with true from Dispose while the link is still reachable, so a subclass can still
        /// send closing messages.
        /// </summary>
        protected abstract void Dispose(Boolean bIsDisposing);

        public abstract IMarshaller CurrentMarshaller { get; set; }

        public abstract void Open(String filePath, String memberName, AccessMode mode, FileOpenAttr openAttr, IFileObject fileAttr,
                                  String queryFile, String query, String[] queryKeys, KeyUsages[] queryKeyUsages, AdgDataSet ds);

        public abstract void Open(System.String filePath, System.String memberName,
                            CYRIVO.DataGate.Common.AccessMode mode, FileOpenAttr openAttr, IFileObject fileAttr);

        public abstract void Close();
        public abstract FileAttr CurrentFileAttr { get; }

        public abstract bool EOF { get; }

        /// <summary>
        /// Clearing the link after the subclass cleanup makes every later DataLink access throw,
        /// and a second Dispose call runs the subclass cleanup again.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            this.m_dl = null;
        }

        #region AddRecord

        public abstract void AddRecord(AdgDataSet ds);

        /// <summary>
        /// Takes the record's data from an XmlReader alongside the data set.
        /// </summary>
        public abstract void AddRecord(XmlReader xr, AdgDataSet ds);

        public abstract void AddRecord(AdgDataSet ds, char[] appIndicators);

        #endregion

        #region ChangeCurrent
        public abstract void ChangeCurrent(AdgDataSet ds);

        public abstract void ChangeRRN(AdgDataSet ds, int RRN);

        #endregion

        #region CheckKey

        public abstract void CheckKey(AdgKeyTable keyTable);

        #endregion

        #region DeleteAllRecords
        public abstract void DeleteAllRecords();

        #endregion

        #region Delete

        public abstract void DeleteCurrent();
        public abstract void DeleteKey(AdgKeyTable keyTable);
        public abstract void DeleteRange(AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast);
        public abstract void DeleteRRN(int RRN);
        #endregion

        #region Force EOD
        public abstract void ForceEOD(string memberName, CYRIVO.DataGate.Providers.FileOpenAttr openAttr);

        #endregion

        #region ReadRandom

        public abstract void ReadRandomKey(AdgDataSet ds, ReadRandomMode mode, LockRequest lr, AdgKeyTable keyTable);
        public abstract void ReadRandomRRN(AdgDataSet ds, ReadRandomMode mode, LockRequest lr, int RRN);

        #endregion

        #region ReadRange

        public abstract void ReadRange(AdgDataSet ds, RangeMode mode, LockRequest lr, AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast);

        #endregion

        #region ReadSequential
        /// <summary>
        /// This overload writes what it reads to an XmlWriter instead of only the data set.
        /// </summary>
        public abstract void ReadSequential(XmlWriter xw, AdgDataSet ds, ReadSequentialMode mode, LockRequest lr);

        public abstract void ReadSequential(AdgDataSet ds, ReadSequentialMode mode, LockRequest lr);
        public abstract void ReadSequentialEqual(AdgDataSet ds, ReadEqualMode mode, LockRequest lr, AdgKeyTable keyTable);

        #endregion

        #region ReleaseCurrent
        public abstract void ReleaseCurrent();

        #endregion
        #region ReleaseRRN
        public abstract void ReleaseRRN(LockRequest lr, int RRN);
        #endregion
        #region ReuseRRN

        public abstract void ReuseRRN(AdgDataSet ds, int RRN);

        #endregion

        #region Seek

        public abstract void SeekKey(SeekMode mode, AdgKeyTable keyTable);
        public abstract void SeekRange(RangeMode mode, AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast);
        public abstract void SeekRRN(SeekMode mode, System.Int32 RRN);
        

        #endregion

        #region ResetPrintAttr
        public abstract void ResetPrintAttr(string memberName, CYRIVO.DataGate.Providers.FileOpenAttr openAttr);
        #endregion

        #endregion

        #region Accessors

        public abstract bool ExactSeek { get; }
        public abstract String LibraryName { get; }
        public abstract UInt32 FileLength { get; }
        public abstract int RecordCount { get; }
        public abstract int RRN { get; }

        /// <summary>
        /// CurrentFormatIndex, FormatRequested and FormatToUse are separate values; the link's own
        /// FormatIndex is what Call returns after each reply.
        /// </summary>
        public abstract Int32 CurrentFormatIndex { get; }
        public abstract Int32 FormatRequested { get; }
        public abstract Int32 FormatToUse { get; }
        public abstract String GetFormatName(Int32 iFormat);
        public abstract void ResetFormat();
        public abstract void SetFormat(String Format);

        public abstract Hashtable ExtendedResults { get; }
        public abstract String FileName { get; }
        public abstract String MemberName { get; }

        #endregion
    }
}
