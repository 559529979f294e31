/*
 * Forwards every record operation on one opened file to the server and keeps only a little
 * client-side state. Each request sends the server-side file handle first, then the operation's
 * parameters. The FormatState context is set before the request, and the format index the call
 * returns becomes the new current index. CurrentMarshaller must be assigned before any record or
 * key operation, because it builds the data-set, key and XML wrappers those operations fill and
 * send. Every public operation runs inside the object's Lock, so one request and its reply are
 * never interleaved with another on the same link.
 */
using System;
using System.Data;
using System.Collections;
using System.Xml;

using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Providers;

namespace CYRIVO.DataGate.DataLink
{
    /// <summary>
    /// Holds the state of one open server file: its handle, its attributes, its record-format state
    /// and the wrappers that turn data sets, key tables and XML into message payloads. An instance
    /// is usable for records only between a successful Open and Close.
    /// </summary>
    internal class AccessFile : DataLinkFileData
    {
        #region Constructors

        /// <summary>
        /// Starts with an empty handle and EOF cleared; nothing is sent to the server until Open is
        /// called.
        /// </summary>
        internal AccessFile(ClientDataLink dataLink)
            : base(dataLink)
        {
            m_hProxyFile = new NetHandle();
            m_eof = false;
        }

        /// <summary>
        /// The finalizer calls Dispose(false), which sends nothing, so the server file is closed
        /// only by an explicit Close or Dispose.
        /// </summary>
        ~AccessFile()
        {
            Dispose(false);
        }
        #endregion

        /// <summary>
        /// Server-side handle of the opened file; filled from the open reply and written first in
        /// every later request.
        /// </summary>
        private readonly NetHandle m_hProxyFile;
        /// <summary>
        /// Attributes of the opened file; null before Open and after Close, and Close uses that
        /// null to decide whether a close message is still owed.
        /// </summary>
        private FileAttr m_openFileAttr;
        /// <summary>
        /// Tracks the requested, usable and current record format; it is created in Open with the
        /// file's format count, so record calls before Open have no format state.
        /// </summary>
        private FormatState m_formatState;
        /// <summary>
        /// The five wrappers below are rebuilt together whenever CurrentMarshaller is assigned and
        /// stay null until then.
        /// </summary>
        private NetXmlWriter m_xwWrapper;
        private NetXmlReader m_xrWrapper;
        private NetDataSet m_dataSetWrapper;
        /// <summary>
        /// Two key wrappers are kept so range calls can serialize the first and last key of a range
        /// at the same time.
        /// </summary>
        private NetKeyTable m_firstKeyWrapper;
        private NetKeyTable m_lastKeyWrapper;
        /// <summary>
        /// Created on the first feedback request and reused; each feedback property refreshes it
        /// from the server before reading one field.
        /// </summary>
        private NetAccessFeedback m_axFeedback;
        /// <summary>
        /// Set only in the catch blocks of the sequential and range reads, to whether the server
        /// reported end of file.
        /// </summary>
        private bool m_eof;

        #region Public AccessFile members

        /// <summary>
        /// Device attributes don't apply to a record file, so this always throws dgEaINVFTOP.
        /// </summary>
        public override void ResetDevAttr(PrintDevAttr attr)
        {
            throw new dgException(dgErrorNumber.dgEaINVFTOP);
        }

        /// <summary>
        /// With no query file, this is a plain open. Otherwise it opens the file through a query,
        /// and the server sends back the resulting file attributes, which replace whatever the file
        /// object held.
        /// </summary>
        public override void Open(string filePath, string memberName, AccessMode mode, 
                        FileOpenAttr openAttr, IFileObject fileObj, string queryFile,
                        string query, string[] queryKeys, KeyUsages[] queryUsages, AdgDataSet ds)
        {
            // A null queryFile is the only test that picks the plain open; query, queryKeys and ds
            // are then ignored.
            if(queryFile == null)
            {
                // Simple open it via msgID 41 or 174...
                Open(filePath, memberName, mode, openAttr, fileObj);
            }
            else
            {
                // Query openstead...
                using (this.Lock)
                {
                    // Query opens need a peer at or above this protocol version; older servers get
                    // dgEOLDSERVER before anything is sent.
                    if((int)DataLink.PeerVersion < 67108873)
                        throw new dgException(dgErrorNumber.dgEOLDSERVER);
                    
                    // Stays 0 when no query keys are given, so the server is told to expect no key
                    // entries and QueryKeyWrap writes none.
                    int queryKeyLength = 0;

                    // The new keys are applied to the caller's FileObject before the request,
                    // which means fileObj must be a FileObject or the cast throws.
                    if(queryKeys != null)
                    {
                        ((FileObject) fileObj).FileAttr.SetNewKeys(queryKeys, queryUsages);
                        queryKeyLength = queryKeys.Length;
                    }

                    // The request sends path, member, access mode, open attributes, query file
                    // name, query text, the key count and then one name-and-usage pair per key, in
                    // exactly that order.
                    DataLink.Call(MsgID.OpenSimpleQueryFile, 0, delegate(DataLink dl)
                                                                    {
                                                                        PathWrap.Put(dl, filePath);
                                                                        NameWrap.Put(dl, memberName);
                                                                        ByteWrap.Put(dl, (byte)mode);
                                                                        (new OpenAttr(openAttr)).Write(dl);

                                                                        NameWrap.Put(dl, queryFile);
                                                                        (new ExpressionTextWrap(query)).Write(dl);
                                                                        IntWrap.Put(dl, queryKeyLength);

                                                                        (new QueryKeyWrap(queryKeys, queryUsages)).Write(dl);
                                                                    },
                                     delegate(DataLink dl)
                                         {
                                             // The reply holds the handle first, then the file
                                             // attributes, which are read into a fresh FileAttr
                                             // rather than the file object's copy.
                                             m_hProxyFile.Read(dl);
                                             
                                              m_openFileAttr = new FileAttr();

                                             NetFileAttr fileAttrW = new NetFileAttr(m_openFileAttr);

                                             fileAttrW.Read(dl);
                                         },
                                     null);
                    // The marshaller is told about the new keys only after the server's attributes
                    // arrive, because SetNewKeys takes those attributes; this needs
                    // CurrentMarshaller to have been assigned already.
                    if (queryKeys != null)
                    {
                        CurrentMarshaller.SetNewKeys(m_openFileAttr, ds);
                    }

                    // The format state is sized from the server's attribute set, for example three
                    // record formats give a FormatState over indexes 0 to 2.
                    m_formatState = new FormatState(m_openFileAttr.FormatAttrs.Length);
                }
            }
        }

        /// <summary>
        /// Opens the file without a query and keeps the caller's file attributes as the open file's
        /// attributes.
        /// </summary>
        public override void Open(string filePath, string memberName, AccessMode mode, 
                        FileOpenAttr openAttr, IFileObject fileObj)
        {
            using (this.Lock)
            {
                // Peers below this version only understand OpenFile; newer ones get
                // OpenFileNoAttr, whose reply carries only the handle.
                var msgID = ((int)DataLink.PeerVersion < 67108889) ? MsgID.OpenFile : MsgID.OpenFileNoAttr;

                DataLink.Call(msgID, 0, delegate(DataLink dl)
                                            {
                                                PathWrap.Put(dl, filePath);
                                                NameWrap.Put(dl, memberName);
                                                ByteWrap.Put(dl, (byte)mode);
                                                (new OpenAttr(openAttr)).Write(dl);
                                            },
                                 delegate(DataLink dl)
                                 {
                                     m_hProxyFile.Read(dl);
                                     // An OpenFile reply also carries file attributes; they are
                                     // read into a throwaway FileAttr so the reply is fully
                                     // consumed, and the caller's attributes are kept instead.
                                     if (msgID == MsgID.OpenFile)
                                     {
                                         NetFileAttr fileAttrW = new NetFileAttr(new FileAttr());
                                         fileAttrW.Read(dl);
                                     }
                                 },
                                 null);

                // Assigned only after the call returns, so if the open fails m_openFileAttr stays
                // as it was and Close will not send a close for it.
                m_openFileAttr = ((FileObject)fileObj).FileAttr;

                m_formatState = new FormatState(m_openFileAttr.FormatAttrs.Length);
            }
        }

        /// <summary>
        /// Sends CloseFile with the handle once and then clears the attributes, so a second Close,
        /// or Dispose after Close, sends nothing.
        /// </summary>
        public override void Close()
        {
            using (this.Lock)
            {

                if(m_openFileAttr != null)
                {
                    DataLink.CallOutParms(MsgID.CloseFile, 0, m_hProxyFile.Write, null);

                    m_openFileAttr = null;
                }
            }
        }

        /// <summary>
        /// Only explicit disposal closes the file; the finalizer path must not touch the link.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            if(isDisposing)
            {
                Close();
            }
        }

        #endregion
        #region Property overrides

        /// <summary>
        /// Reflects only the last failed sequential or range read; it is not refreshed by any other
        /// call.
        /// </summary>
        public override bool EOF
        {
            get { return m_eof; }
        }

        /// <summary>
        /// The getter returns null until a marshaller is set. The setter replaces all five wrappers
        /// at once, so none of them keeps an older marshaller.
        /// </summary>
        public override IMarshaller CurrentMarshaller
        {
            get { return m_dataSetWrapper == null ? null : m_dataSetWrapper.Marshaller; }
            set
            {
                m_dataSetWrapper = new NetDataSet(value);
                m_firstKeyWrapper = new NetKeyTable(value);
                m_lastKeyWrapper = new NetKeyTable(value);
                m_xwWrapper = new NetXmlWriter(value);
                m_xrWrapper = new NetXmlReader(value);
            }
        }

        public override FileAttr CurrentFileAttr
        {
            get { return m_openFileAttr; }
        }

        public ClientDataLink CurrentDataLink
        {
            get { return DataLink; }
        }

        //
        // Properties that use AccessFeedback
        //

        public override bool ExactSeek
        {
            // Each read of this property sends GetAccessFeedback with the current format index and
            // returns one field of the reply.
            get
            {
                using (this.Lock)
                {
                    if (m_axFeedback == null)
                        m_axFeedback = new NetAccessFeedback();

                    DataLink.Call(MsgID.GetAccessFeedback, m_formatState.CurrentFormatIndex,
                                     m_hProxyFile.Write, m_axFeedback.Read);

                    return m_axFeedback.ExactSeek;
                }
            }
        }

        /// <summary>
        /// Like ExactSeek, this always asks the server afresh; the cached feedback object is only a
        /// reusable buffer.
        /// </summary>
        public override string LibraryName
        {
            get
            {
                using (this.Lock)
                {
                    if (m_axFeedback == null)
                        m_axFeedback = new NetAccessFeedback();

                    DataLink.Call(MsgID.GetAccessFeedback, m_formatState.CurrentFormatIndex,
                                     m_hProxyFile.Write, m_axFeedback.Read);
                    return m_axFeedback.LibraryName;
                }
            }
        }

        public override string FileName
        {
            get
            {
                using (this.Lock)
                {
                    if (m_axFeedback == null)
                        m_axFeedback = new NetAccessFeedback();

                    DataLink.Call(MsgID.GetAccessFeedback, m_formatState.CurrentFormatIndex,
                                     m_hProxyFile.Write, m_axFeedback.Read);
                    return m_axFeedback.FileName;
                }
            }
        }

        public override string MemberName
        {
            get
            {
                using (this.Lock)
                {
                    if (m_axFeedback == null)
                        m_axFeedback = new NetAccessFeedback();

                    DataLink.Call(MsgID.GetAccessFeedback, m_formatState.CurrentFormatIndex,
                                     m_hProxyFile.Write, m_axFeedback.Read);
                    return m_axFeedback.MemberName;
                }
            }
        }

        //
        // Properties that use FileFeedback (no support for FileFeedback at this time)
        //

        public override uint FileLength
        {
            // Sets the read context and asks the server for the length, then casts the returned
            // int to uint.
            get
            {
                using (this.Lock)
                {
                    IntWrap fileLengthW = new IntWrap(0);

                    m_formatState.SetContextForRead();
                    DataLink.Call(MsgID.GetFileLength, m_formatState.CurrentFormatIndex,
                                     m_hProxyFile.Write, fileLengthW.Read);

                    return (uint)fileLengthW.Value;
                }
            }
        }

        /// <summary>
        /// Unlike the other feedback properties, this one sets the read context before asking, so
        /// the returned RRN follows the format state used for reads.
        /// </summary>
        public override int RRN
        {
            get
            {
                using (this.Lock)
                {
                    if (m_axFeedback == null)
                        m_axFeedback = new NetAccessFeedback();

                    m_formatState.SetContextForRead();
                    DataLink.Call(MsgID.GetAccessFeedback, m_formatState.CurrentFormatIndex, 
                                    m_hProxyFile.Write, m_axFeedback.Read);
                    return m_axFeedback.RRN;
                }
            }
        }

        /// <summary>
        /// Asks the server every time; nothing is cached, so two reads can differ if records were
        /// added in between.
        /// </summary>
        public override int RecordCount
        {
            get
            {
                using (this.Lock)
                {
                    IntWrap recordCountW = new IntWrap(0);

                    m_formatState.SetContextForRead();
                    DataLink.Call(MsgID.GetRecordCount, m_formatState.CurrentFormatIndex,
                                     m_hProxyFile.Write, recordCountW.Read);
                    return recordCountW.Value;
                }
            }
        }

        #endregion
        #region Public AccessFile methods

        /// <summary>
        /// Derives a record format index from an XML element name by dropping its first three
        /// characters and parsing the rest as an integer.
        /// </summary>
        internal static int GetXmlReaderFormatIndex(XmlReader xr)
        {
            try
            {
                // For example, an element name of any three characters followed by "12" gives
                // format index 12.
                return XmlConvert.ToInt32(xr.Name.Remove(0, 3));
            }
            catch (Exception e)
            {
                // Names shorter than three characters or with a non-numeric tail both end up here,
                // wrapped as an XmlException that keeps the original error.
                throw new System.Xml.XmlException("Invalid format element name '" + xr.Name + "'.", e);
            }
        }

        /// <summary>
        /// Adds one record from XML; the element name chooses the format, so it must follow the
        /// three-character-plus-index naming parsed above.
        /// </summary>
        public override void AddRecord(XmlReader xr, AdgDataSet ds)
        {
            using (this.Lock)
            {
                // The format is set from the XML before the write context is prepared, so the
                // index sent with AddRecord is the one the element names.
                m_formatState.SetFormat(GetXmlReaderFormatIndex(xr));
                m_formatState.SetContextForWrite();

                m_formatState.CurrentFormatIndex =
                    DataLink.CallOutParms(MsgID.AddRecord, m_formatState.CurrentFormatIndex,
                                             delegate(DataLink dl)
                                                 {
                                                     m_hProxyFile.Write(dl);
                                                     m_xrWrapper.SetBuffer(xr);
                                                     m_xrWrapper.Write(dl);
                                                 }, null);
            }
        }

        /// <summary>
        /// Adds the record held in ds using the current write format and sends it through the
        /// data-set wrapper.
        /// </summary>
        public override void AddRecord(AdgDataSet ds)
        {
            using (this.Lock)
            {
                m_formatState.SetContextForWrite();
                // The data set is stamped with the format index that goes out with the request, so
                // the record fields are serialized for that format.
                ds.NewFormatIndex = m_formatState.CurrentFormatIndex;

                // The index returned by the call becomes the current format index for later
                // requests.
                m_formatState.CurrentFormatIndex =
                    DataLink.CallOutParms(MsgID.AddRecord, m_formatState.CurrentFormatIndex,
                                             delegate(DataLink dl)
                                                 {
                                                     m_hProxyFile.Write(dl);
                                                     m_dataSetWrapper.SetBufferAndFormat(ds).Write(dl);
                                                 }, null);
            }
        }
        
        /// <summary>
        /// Delegates to AddRecord(ds); appIndicators is not sent to the server.
        /// </summary>
        public override void AddRecord(AdgDataSet ds, char[] appIndicators)
        {
            AddRecord(ds);
        }

        /// <summary>
        /// Sends a whole block of records in one AddRecordArray request and checks that the server
        /// reports adding all of them. Unlike the other operations, it does not take Lock itself.
        /// </summary>
        internal void AddRecordArray(RecordBlock recs)
        {
            // Both counts stay null unless the write and read delegates actually run, which lets
            // the check below tell a sent request from one that never reached serialization.
            int? cToAdd = null;
            int? cAdded = null;

            // The request sends the handle, a zero int, the record count as a short and then the
            // block's raw bytes through BlockFlusher.
            DataLink.Call(MsgID.AddRecordArray,
                            delegate(DataLink dl)
                            {
                                // Captured here so the count checked afterwards is the one
                                // actually sent; a count above short range would not survive the
                                // short cast.
                                cToAdd = recs.RecordCount;

                                m_hProxyFile.Write(dl);
                                IntWrap.Put(dl, 0);
                                ShortWrap.Put(dl, (short) cToAdd);

                                (new BlockFlusher(recs)).Write(dl);
                            },
                            delegate(DataLink dl)
                            {
                                // The reply holds only the number of records the server added.
                                cAdded = ShortWrap.Get(dl);                               
                            }, 
                            null);

            // Without a recorded request count there is nothing to compare, so no error is raised
            // here.
            if(cToAdd != null)
            {
                // A missing reply count counts as zero added; a reply equal to or above the
                // request count passes.
                if(cAdded == null || cAdded < cToAdd)
                {
                    // Yeah it's weird if cAdded > cToAdd, whatever...
                    int cRecsBad = (int) cToAdd;
                    // For example, 10 requested and 7 added gives 3, and the message reads fewer
                    // records (3) than requested (10).
                    if(cAdded != null)
                        cRecsBad -= (int) cAdded;
                    
                    throw new System.IO.IOException("The database added fewer " +
                                    String.Format("records ({0}) than requested ({1}).", cRecsBad, cToAdd));
                }
            }

            return;
        }

        /// <summary>
        /// Replaces the current record, the one last read or positioned on, with the contents of ds
        /// in the current write format.
        /// </summary>
        public override void ChangeCurrent(AdgDataSet ds)
        {
            using (this.Lock)
            {
                m_formatState.SetContextForWrite();
                ds.NewFormatIndex = m_formatState.CurrentFormatIndex;

                m_formatState.CurrentFormatIndex =
                    DataLink.CallOutParms(MsgID.ChangeCurrent, m_formatState.CurrentFormatIndex,
                                          delegate(DataLink dl)
                                              {
                                                  m_hProxyFile.Write(dl);
                                                  m_dataSetWrapper.SetBufferAndFormat(ds).Write(dl);
                                              }, null);
            }
        }

        /// <summary>
        /// Replaces the record at the given relative record number; the RRN is sent before the
        /// record data.
        /// </summary>
        public override void ChangeRRN(AdgDataSet ds, int RRN)
        {
            using (this.Lock)
            {
                m_formatState.SetContextForWrite();
                ds.NewFormatIndex = m_formatState.CurrentFormatIndex;

                m_formatState.CurrentFormatIndex =
                    DataLink.CallOutParms(MsgID.ChangeRRN, m_formatState.CurrentFormatIndex,
                                          delegate(DataLink dl)
                                              {
                                                  m_hProxyFile.Write(dl);
                                                  IntWrap.Put(dl, RRN);

                                                  m_dataSetWrapper.SetBufferAndFormat(ds).Write(dl);
                                              }, null);
            }
        }

        /// <summary>
        /// Asks the server to check a key, sending the partial key length so a prefix of the key
        /// can be checked. Peers below the version threshold get dgEOLDSERVER.
        /// </summary>
        public override void CheckKey(AdgKeyTable keyTable)
        {
            using (this.Lock)
            {
                if((int) DataLink.PeerVersion < 134285824)
                    throw new dgException(dgErrorNumber.dgEOLDSERVER);

                m_formatState.SetContextForRead();
                m_firstKeyWrapper.SetBufferAndFormat(keyTable, m_formatState.CurrentFormatIndex);

                m_formatState.CurrentFormatIndex =
                    DataLink.CallOutParms(MsgID.CheckKeyBuf, m_formatState.CurrentFormatIndex,
                                              delegate(DataLink dl)
                                              {
                                                  m_hProxyFile.Write(dl);
                                                  m_firstKeyWrapper.Write(dl);
                                                  // PartialKeyLength comes from the key wrapper after
                                                  // SetBufferAndFormat, so it must be read after the
                                                  // buffer is set, as here inside the write delegate.
                                                  ShortWrap.Put(dl, (short) m_firstKeyWrapper.PartialKeyLength);
                                              }, null);
            }
        }

        /// <summary>
        /// Deletes every record in the file with a single request carrying only the handle.
        /// </summary>
        public override void DeleteAllRecords()
        {
            using (this.Lock)
            {
                m_formatState.SetContextForWrite();
                m_formatState.CurrentFormatIndex = DataLink.CallOutParms(MsgID.DeleteAllRecords,
                                                                              m_formatState.CurrentFormatIndex,
                                                                              m_hProxyFile.Write, null);
            }
        }
            
        /// <summary>
        /// Deletes the record the file is positioned on; it needs an earlier read or seek to have
        /// set that position.
        /// </summary>
        public override void DeleteCurrent()
        {
            using (this.Lock)
            {
                m_formatState.SetContextForWrite();
                m_formatState.CurrentFormatIndex = DataLink.CallOutParms(MsgID.DeleteCurrent,
                                                                              m_formatState.CurrentFormatIndex,
                                                                              m_hProxyFile.Write, null);
            }
        }

        /// <summary>
        /// Deletes by key. A full key is sent to the server directly, while a partial key is
        /// handled by reading the first matching record with a write lock and then deleting it as
        /// the current record.
        /// </summary>
        public override void DeleteKey(AdgKeyTable keyTable)
        {
            using (this.Lock)
            {
                // A key with fewer parts than the key table has columns is partial; for example 1
                // of 2 key columns takes the emulated path.
                if(keyTable.KeyPartCount < keyTable.DataTable.Columns.Count)
                {
                    // We're trying to do a partial key delete...the new call can't
                    //  do that so we have to emulate it...
                    GenericDataLinkDataSet recordBuffer = 
                        new GenericDataLinkDataSet(m_openFileAttr, 
                                                        DataSetOptions.FieldsAsAttributes);
                    using (recordBuffer)
                    {
                        // ReadRandomKeyInternal and DeleteCurrent take this object's Lock again
                        // while it is already held here, and the read must succeed first so
                        // DeleteCurrent removes the matched record.
                        ReadRandomKeyInternal(recordBuffer, ReadRandomMode.Equal,       
                                LockRequest.Write, keyTable);
                        DeleteCurrent();
                    } // Leaving using disposes recordBuffer...
                }
                else
                {
                    // Normal delete via keys...
                    m_formatState.SetContextForWrite();
                    // Full-key path: only the handle and the serialized key are sent, with no
                    // partial length.
                    m_firstKeyWrapper.SetBufferAndFormat(keyTable, m_formatState.CurrentFormatIndex);

                    m_formatState.CurrentFormatIndex =
                        DataLink.CallOutParms(MsgID.DeleteKeyBuf, m_formatState.CurrentFormatIndex,
                                              delegate(DataLink dl)
                                                  {
                                                      m_hProxyFile.Write(dl);
                                                     m_firstKeyWrapper.Write(dl);
                                                  }, null);
                }
            }
        }

        /// <summary>
        /// Deletes all records in a key range; LastKeyParms resolves a SameAsFirst range end before
        /// anything is sent.
        /// </summary>
        public override void DeleteRange(AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast)
        {
            LastKeyParms lkp;

            using (this.Lock)
            {
                if((int) DataLink.PeerVersion < 67108891)
                    throw new dgException(dgErrorNumber.dgEOLDSERVER);

                // Built after the version check so an unsupported peer fails first; it throws
                // dgEINVARG for SameAsFirst with an excluded first key.
                lkp = new LastKeyParms(firstKey, rangeFirst, lastKey, rangeLast);

                m_formatState.SetContextForWrite();
                m_firstKeyWrapper.SetBufferAndFormat(firstKey, m_formatState.CurrentFormatIndex);
                m_lastKeyWrapper.SetBufferAndFormat(lkp.LastKey, m_formatState.CurrentFormatIndex);

                m_formatState.CurrentFormatIndex =
                    DataLink.CallOutParms(MsgID.DeleteRange, m_formatState.CurrentFormatIndex, 
                                              delegate(DataLink dl)
                                                  {
                                                      m_hProxyFile.Write(dl);
                                                     m_firstKeyWrapper.Write(dl);
                                                     // Each key is sent with its key part count and its
                                                     // include/exclude flag, first key then last key.
                                                     ShortWrap.Put(dl, (short) firstKey.KeyPartCount);
                                                     ByteWrap.Put(dl, (byte) rangeFirst);
                                                     m_lastKeyWrapper.Write(dl);
                                                     ShortWrap.Put(dl, (short) lkp.LastKey.KeyPartCount);
                                                     ByteWrap.Put(dl, (byte) lkp.RangeLast);
                                                  }, null);
            }
        }

        /// <summary>
        /// Deletes the record at the given relative record number.
        /// </summary>
        public override void DeleteRRN(int RRN)
        {
            using (this.Lock)
            {
                m_formatState.SetContextForWrite();
                m_formatState.CurrentFormatIndex = DataLink.CallOutParms(MsgID.DeleteRRN,
                                                                              m_formatState.CurrentFormatIndex,
                                                                              delegate(DataLink dl)
                                                                              {
                                                                                  m_hProxyFile.Write(dl);
                                                                                  IntWrap.Put(dl, RRN);
                                                                              }, null);
            }
        }

        /// <summary>
        /// Sends SyncFile with the file handle only; memberName and openAttr are not sent, so the
        /// file must be open.
        /// </summary>
        public override void ForceEOD(string memberName, FileOpenAttr openAttr)
        {
            using (this.Lock)
            {
                // I'm pretty sure there's no way to do this outside of a file
                // open (well, you could close, reopen, then sync the EOF pointer).
                // Not sure if that's what the RUI version does, it so use CallOutParms...
                m_formatState.SetContextForWrite();
                m_formatState.CurrentFormatIndex = DataLink.CallOutParms(MsgID.SyncFile,
                                                                              m_formatState.CurrentFormatIndex,
                                                                              m_hProxyFile.Write, null);
            }
        }
        
        /// <summary>
        /// Rejects a null data set before locking, so public callers always receive the record; the
        /// internal variant allows null.
        /// </summary>
        public override void ReadRandomKey(AdgDataSet ds, ReadRandomMode mode, LockRequest lr, AdgKeyTable keyTable)
        {
            if(ds == null)
                throw new dgException(dgErrorNumber.dgEINVARG);

            ReadRandomKeyInternal(ds, mode, lr, keyTable);
        }

        /// <summary>
        /// Reads one record by key under the given read mode and lock request and fills ds from the
        /// reply.
        /// </summary>
        private void ReadRandomKeyInternal(AdgDataSet ds, ReadRandomMode mode, LockRequest lr, AdgKeyTable keyTable)
        {
            using (this.Lock)
            {
                m_formatState.SetContextForRead();
                m_firstKeyWrapper.SetBufferAndFormat(keyTable, m_formatState.CurrentFormatIndex);

                // The request sends the handle, mode, lock request, key and partial key length;
                // the reply is a single record.
                m_formatState.CurrentFormatIndex =
                    DataLink.Call(MsgID.ReadRandKeyBuf, m_formatState.CurrentFormatIndex,
                                     delegate(DataLink dl)
                                         {
                                             m_hProxyFile.Write(dl);
                                             ByteWrap.Put(dl, (byte)mode);
                                             ByteWrap.Put(dl, (byte)lr);
                                             m_firstKeyWrapper.Write(dl);
                                             ShortWrap.Put(dl, (short)m_firstKeyWrapper.PartialKeyLength);
                                         },
                                     delegate(DataLink dl)
                                     {
                                         // A null ds is replaced by a temporary generic data set
                                         // built from the open file's attributes, so the reply is
                                         // still consumed from the link.
                                         ds = ds ?? new GenericDataLinkDataSet(m_openFileAttr, 
                                                DataSetOptions.FieldsAsAttributes);

                                         m_dataSetWrapper.SetBufferAndFormat(ds).Read(dl);
                                     },
                                     null);
            }
        }

        /// <summary>
        /// Reads one record by relative record number into ds.
        /// </summary>
        public override void ReadRandomRRN(AdgDataSet ds, ReadRandomMode mode, LockRequest lr, int RRN)
        {
            using (this.Lock)
            {
                m_formatState.SetContextForRead();

                // The read delegate is created from SetBufferAndFormat(ds).Read, so ds is bound to
                // the wrapper before the request is sent, not when the reply arrives.
                m_formatState.CurrentFormatIndex =
                    DataLink.Call(MsgID.ReadRandRRN, m_formatState.CurrentFormatIndex,
                                     delegate(DataLink dl)
                                         {
                                             m_hProxyFile.Write(dl);
                                             ByteWrap.Put(dl, (byte)mode);
                                             ByteWrap.Put(dl, (byte)lr);
                                             IntWrap.Put(dl, RRN);
                                         },
                                     m_dataSetWrapper.SetBufferAndFormat(ds).Read, null);
            }
        }

        /// <summary>
        /// Reads a single record from a key range. RangeMode is sent so the server can pick which
        /// end of the range to take.
        /// </summary>
        public override void ReadRange(AdgDataSet ds, RangeMode mode, LockRequest lr,
                                       AdgKeyTable firstKey, RangeFirst rangeFirst,
                                       AdgKeyTable lastKey, RangeLast rangeLast)
        {
            LastKeyParms lkp;

            using (this.Lock)
            {
                if((int) DataLink.PeerVersion < 67108891)
                    throw new dgException(dgErrorNumber.dgEOLDSERVER);

                // Resolves the last key first, so a SameAsFirst range reads records matching the
                // first key, inclusive.
                lkp = new LastKeyParms(firstKey, rangeFirst, lastKey, rangeLast);

                m_formatState.SetContextForRead();
                m_firstKeyWrapper.SetBufferAndFormat(firstKey, m_formatState.CurrentFormatIndex);
                m_lastKeyWrapper.SetBufferAndFormat(lkp.LastKey, m_formatState.CurrentFormatIndex);

                //
                // This is the single-shot read range, so open flags won't have FIFOREC or LIFOREC set...
                //  in that case the RMODE will determine which one we take...
                //
                m_formatState.CurrentFormatIndex =
                    DataLink.Call(MsgID.ReadRangeOneRecord, m_formatState.CurrentFormatIndex,
                                     delegate(DataLink dl)
                                         {
                                             m_hProxyFile.Write(dl);
                                             ByteWrap.Put(dl, (byte)mode);
                                             ByteWrap.Put(dl, (byte)lr);
                                             m_firstKeyWrapper.Write(dl);
                                             ShortWrap.Put(dl, (short)firstKey.KeyPartCount);
                                             ByteWrap.Put(dl, (byte)rangeFirst);
                                             m_lastKeyWrapper.Write(dl);
                                             ShortWrap.Put(dl, (short)lkp.LastKey.KeyPartCount);
                                             ByteWrap.Put(dl, (byte)lkp.RangeLast);
                                         },
                                     m_dataSetWrapper.SetBufferAndFormat(ds).Read, null);
            }
        }

        /// <summary>
        /// Reads the next record in the given direction and writes it as XML to xw; ds is not used.
        /// </summary>
        public override void ReadSequential(XmlWriter xw, AdgDataSet ds, ReadSequentialMode mode, LockRequest lr)
        {
            using (this.Lock)
            {
                try
                {
                    // The writer is bound before the request so the reply is written straight into
                    // xw by the wrapper's Read.
                    m_xwWrapper.SetBuffer(xw);

                    m_formatState.SetContextForRead();
                    m_formatState.CurrentFormatIndex =
                        DataLink.Call(MsgID.ReadSeq, m_formatState.CurrentFormatIndex,
                                         delegate(DataLink dl)
                                             {
                                                 m_hProxyFile.Write(dl);
                                                 ByteWrap.Put(dl, (byte)mode);
                                                 ByteWrap.Put(dl, (byte)lr);
                                             },
                                         m_xwWrapper.Read, null);
                }
                catch (dgException e)
                {
                    // Any dgException updates the EOF flag, end of file setting it and other
                    // errors clearing it, and is then rethrown unchanged.
                    m_eof = (e.Error == dgErrorNumber.dgEaEOF);
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads the next record in the given direction into ds, keeping the data set's own format
        /// binding rather than applying a new one.
        /// </summary>
        public override void ReadSequential(AdgDataSet ds, ReadSequentialMode mode, LockRequest lr)
        {
            using (this.Lock)
            {
                try
                {
                    m_formatState.SetContextForRead();
                    // SetBuffer(ds) is evaluated when the delegate is created, so ds is attached
                    // before the request goes out.
                    m_formatState.CurrentFormatIndex =
                        DataLink.Call(MsgID.ReadSeq, m_formatState.CurrentFormatIndex,
                                         delegate(DataLink dl)
                                             {
                                                 m_hProxyFile.Write(dl);
                                                 ByteWrap.Put(dl, (byte)mode);
                                                 ByteWrap.Put(dl, (byte)lr);
                                             },
                                         m_dataSetWrapper.SetBuffer(ds).Read, null);
                }
                catch (dgException e)
                {
                    m_eof = (e.Error == dgErrorNumber.dgEaEOF);
                    throw;
                }
            }
        }

        /// <summary>
        /// Writes ds into the slot at the given relative record number through ReuseRRN, stamping
        /// ds with the current write format first.
        /// </summary>
        public override void ReuseRRN(AdgDataSet ds, int RRN)
        {
            using (this.Lock)
            {
                m_formatState.SetContextForWrite();
                ds.NewFormatIndex = m_formatState.CurrentFormatIndex;
                m_formatState.CurrentFormatIndex = DataLink.CallOutParms(MsgID.ReuseRRN,
                                                                              m_formatState.CurrentFormatIndex,
                                                                              delegate(DataLink dl)
                                                                                  {
                                                                                      m_hProxyFile.Write(dl);
                                                                                      IntWrap.Put(dl, RRN);
                                                                                      m_dataSetWrapper.SetBufferAndFormat(ds).Write(dl);
                                                                                  }, null);
            }
        }
            
        /// <summary>
        /// Fills a record block with as many sequential records as the server sends in one reply,
        /// optionally asking the server to resynchronize at the block's first key and sync RRN.
        /// </summary>
        internal void ReadSequentialRecordArray(RecordBlock rawBytes, ReadSequentialMode mode, 
                                                LockRequest lr, bool syncServer)
        {
            using (this.Lock)
            {
                // Peers below this version have no ReadSeqEx and get dgEOLDSERVER.
                if((int) DataLink.PeerVersion < 67108868)
                    throw new dgException(dgErrorNumber.dgEOLDSERVER);

                try
                {
                    m_formatState.SetContextForRead();
                    m_formatState.CurrentFormatIndex =
                        DataLink.Call(MsgID.ReadSeqEx, m_formatState.CurrentFormatIndex,
                                         delegate(DataLink dl)
                                             {
                                                 m_hProxyFile.Write(dl);
                                                 ByteWrap.Put(dl, (byte)mode);
                                                 ByteWrap.Put(dl, (byte)lr);
                                                 // The block's byte size and record capacity bound
                                                 // how much the server may return in one reply.
                                                 IntWrap.Put(dl, rawBytes.Bytes.Length);
                                                 ShortWrap.Put(dl, (short)rawBytes.RecordCapacity);
                                                 // Only peers above this version read the sync flag
                                                 // byte, so it is omitted for older ones to keep the
                                                 // message layout they expect.
                                                 if ((int)DataLink.PeerVersion > 67108896)
                                                 {
                                                     ByteWrap.Put(dl, (byte)(syncServer ? 1 : 0));
                                                 }
                                                 (new ByteArrayWrap(rawBytes.FirstKey)).Write(dl);
                                                 // Without syncServer the key length goes out as 0,
                                                 // so the key bytes are sent but carry no sync
                                                 // position.
                                                 ShortWrap.Put(dl, (short)(syncServer ? rawBytes.FirstKeyByteCount : 0));
                                                 // The sync RRN is always sent, whatever syncServer
                                                 // is.
                                                 IntWrap.Put(dl, rawBytes.SyncRRN);           
                                             },
                                         delegate(DataLink dl)
                                             {
                                                 // The reply starts with the record count and the
                                                 // used byte length as shorts, followed by the new
                                                 // first key and then the records.
                                                 int recs = ShortWrap.Get(dl);
                                                 int bufferLength = ShortWrap.Get(dl);
                                                 ByteArrayWrap firstKeyWrapper = new ByteArrayWrap(rawBytes.FirstKey);
                                                 // Newer peers send a first key as long as the full
                                                 // key of the reply's record format, so only that
                                                 // many bytes of FirstKey are read.
                                                 if ((int)DataLink.PeerVersion > 67108896)
                                                 {
                                                     int fIdx = dl.FormatIndex;
                                                     // dl.FormatIndex is the format of the reply, and it
                                                     // picks which format's full key length applies.
                                                     int fullKeyLength = CurrentFileAttr.FormatAttrs[fIdx].FullKeyLength;
                                                     firstKeyWrapper = new ByteArrayWrap(rawBytes.FirstKey, 0, fullKeyLength);
                                                 }
                                                 firstKeyWrapper.Read(dl);
                                                 // FillBuffer takes the record count, the byte length
                                                 // and the link, so the block reflects exactly what
                                                 // the reply contained.
                                                 rawBytes.FillBuffer(recs, bufferLength, dl);
                                             }, 
                                         null);
                }
                catch (dgException e)
                {
                    // On failure the block is reset to zero records so callers never see stale
                    // records from an earlier fill.
                    rawBytes.FillBuffer(0, 0, DataLink);
                    m_eof = (e.Error == dgErrorNumber.dgEaEOF);
                    throw;
                }
            }
        }

        /// <summary>
        /// Fills a record block from a key range in one request, the block counterpart of
        /// ReadRange.
        /// </summary>
        internal void ReadRangeRecordArray(RecordBlock rawBytes,
                                            RangeMode mode, LockRequest lr,
                                            AdgKeyTable firstKey, RangeFirst rangeFirst,
                                            AdgKeyTable lastKey, RangeLast rangeLast)
        {
            using (this.Lock)
            {
                if((int) DataLink.PeerVersion < 67108891)
                    throw new dgException(dgErrorNumber.dgEOLDSERVER);

                // Only First and Last are accepted here; any other mode throws dgEINVARG before
                // anything is sent.
                if(mode != RangeMode.Last && mode != RangeMode.First)
                    throw new dgException(dgErrorNumber.dgEINVARG);

                // A SameAsFirst request with an included first key turns into an inclusive range
                // of one key value.
                LastKeyParms lkp = new LastKeyParms(firstKey, rangeFirst, lastKey, rangeLast);

                m_formatState.SetContextForRead();
                m_firstKeyWrapper.SetBufferAndFormat(firstKey, m_formatState.CurrentFormatIndex);
                m_lastKeyWrapper.SetBufferAndFormat(lkp.LastKey, m_formatState.CurrentFormatIndex);

                try
                {
                    m_formatState.CurrentFormatIndex =
                        DataLink.Call(MsgID.ReadRange, m_formatState.CurrentFormatIndex,
                                         delegate(DataLink dl)
                                             {
                                                 m_hProxyFile.Write(dl);
                                                 ByteWrap.Put(dl, (byte)mode);
                                                 ByteWrap.Put(dl, (byte)lr);
                                                 m_firstKeyWrapper.Write(dl);
                                                 ShortWrap.Put(dl, (short) firstKey.KeyPartCount);
                                                 ByteWrap.Put(dl, (byte) rangeFirst);
                                                 m_lastKeyWrapper.Write(dl);
                                                 ShortWrap.Put(dl, (short) lkp.LastKey.KeyPartCount);
                                                 ByteWrap.Put(dl, (byte) lkp.RangeLast);

                                                 // Buffer size and capacity go after the range
                                                 // description so the server can limit the reply to
                                                 // what the block holds.
                                                 IntWrap.Put(dl, rawBytes.Bytes.Length);
                                                 ShortWrap.Put(dl, (short)rawBytes.RecordCapacity);   
                                             },
                                         delegate(DataLink dl)
                                             {
                                                 int recs = ShortWrap.Get(dl);
                                                 int bufferLength = ShortWrap.Get(dl);
                                                 (new ByteArrayWrap(rawBytes.FirstKey)).Read(dl);

                                                 rawBytes.FillBuffer(recs, bufferLength, dl);
                                             }, 
                                         null);
                }
                catch (dgException e)
                {
                    // As with sequential block reads, the block is emptied before the error is
                    // recorded and rethrown.
                    rawBytes.FillBuffer(0, 0, DataLink);
                    m_eof = (e.Error == dgErrorNumber.dgEaEOF);
                    throw;
                }
            }
        }

        /// <summary>
        /// Positions on the next record whose key equals keyTable, sending a sync key and RRN the
        /// server can resume from. The record itself is not read here, and this method does not
        /// take Lock.
        /// </summary>
        internal void ReadSequentialEqual(ReadEqualMode mode, LockRequest lr, AdgKeyTable keyTable, 
                                            byte[] SyncKey, int SyncKeyLength, int SyncKeyRRN)
        {
            // With no sync key, a zero-filled key of the file's largest full key length is sent
            // with length 0 and RRN 0, so no sync position is requested.
            if (SyncKey == null)
            {
                SyncKey = new byte[CurrentFileAttr.MaxFullKeyLength];
                SyncKeyLength = 0;
                SyncKeyRRN = 0;
            }
            try
            {
                m_formatState.SetContextForRead();
                m_firstKeyWrapper.SetBufferAndFormat(keyTable, m_formatState.CurrentFormatIndex);
                // A positive partial length is sent as is; 0 becomes -1, so for example a length
                // of 4 goes out as 4 and a length of 0 goes out as -1.
                var firstKeyLength = (short)(m_firstKeyWrapper.PartialKeyLength > 0 ? m_firstKeyWrapper.PartialKeyLength : -1);

                // The reply has no read delegate; any record data the server sends stays on the
                // link for the caller to read.
                m_formatState.CurrentFormatIndex =
                    DataLink.CallOutParms(MsgID.ReadSeqEqual, m_formatState.CurrentFormatIndex,
                                             delegate(DataLink dl)
                                                 {
                                                     m_hProxyFile.Write(dl);
                                                     ByteWrap.Put(dl, (byte)mode);
                                                     ByteWrap.Put(dl, (byte)lr);
                                                     m_firstKeyWrapper.Write(dl);
                                                     ShortWrap.Put(dl, firstKeyLength);

                                                     (new ByteArrayWrap(SyncKey)).Write(dl);
                                                     ShortWrap.Put(dl, (short)SyncKeyLength);
                                                     IntWrap.Put(dl, SyncKeyRRN);                                                    
                                                 }, null);
            }
            catch (dgException e)
            {
                // Not found is reported as end of file, so callers looping over equal keys stop on
                // EOF and m_eof is set in both cases.
                if (e.Error == dgErrorNumber.dgEaNOTFND)
                    e.Error = dgErrorNumber.dgEaEOF;
		        m_eof = (e.Error == dgErrorNumber.dgEaEOF);
                throw;
            }
        }

        /// <summary>
        /// Positions with the internal overload and then reads the record from the link into ds,
        /// both under one Lock so no other request can slip between them.
        /// </summary>
        public override void ReadSequentialEqual(AdgDataSet ds, ReadEqualMode mode, 
                                LockRequest lr, AdgKeyTable keyTable)
        {
            using (this.Lock)
            {
                // Passing a null sync key selects the no-sync defaults of the internal overload.
                ReadSequentialEqual(mode, lr, keyTable, null, 0, 0);

                // The data set is read straight from DataLink after the call returns, so this must
                // directly follow the positioning request.
                m_dataSetWrapper.SetBufferAndFormat(ds).Read(DataLink);
            }
        }

        /// <summary>
        /// Releases the lock on the current record; it runs with the read context, unlike
        /// ReleaseRRN.
        /// </summary>
        public override void ReleaseCurrent()
        {
            using (this.Lock)
            {
                m_formatState.SetContextForRead();
                m_formatState.CurrentFormatIndex = 
                    DataLink.CallOutParms(MsgID.ReleaseCurrent, m_formatState.CurrentFormatIndex, m_hProxyFile.Write, null);
            }
        }

        /// <summary>
        /// Releases the lock the given request type holds on the record at the given RRN.
        /// </summary>
        public override void ReleaseRRN(LockRequest lr, int RRN)
        {
            using (this.Lock)
            {
                m_formatState.SetContextForWrite();
                m_formatState.CurrentFormatIndex =
                    DataLink.CallOutParms(MsgID.ReleaseRRN, m_formatState.CurrentFormatIndex,
                                              delegate(DataLink dl)
                                                  {
                                                      m_hProxyFile.Write(dl);
                                                      ByteWrap.Put(dl, (byte)lr);
                                                      IntWrap.Put(dl, RRN);
                                                  }, null);
            }
        }

        /// <summary>
        /// Positions on a key without reading a record; the partial key length allows positioning
        /// on a key prefix.
        /// </summary>
        public override void SeekKey(SeekMode mode, AdgKeyTable keyTable)
        {
            using (this.Lock)
            {
                m_formatState.SetContextForRead();
                m_firstKeyWrapper.SetBufferAndFormat(keyTable, m_formatState.CurrentFormatIndex);

                m_formatState.CurrentFormatIndex =
                    DataLink.CallOutParms(MsgID.SeekKeyBuf, m_formatState.CurrentFormatIndex,
                                              delegate(DataLink dl)
                                                  {
                                                      m_hProxyFile.Write(dl);
                                                      ByteWrap.Put(dl, (byte)mode);
                                                      m_firstKeyWrapper.Write(dl);
                                                      ShortWrap.Put(dl, (short)m_firstKeyWrapper.PartialKeyLength);
                                                  }, null);
            }
        }

        /// <summary>
        /// Positions on a key range without reading; range ends are resolved by LastKeyParms as in
        /// ReadRange.
        /// </summary>
        public override void SeekRange(RangeMode mode,
                                       AdgKeyTable firstKey, RangeFirst rangeFirst,
                                       AdgKeyTable lastKey, RangeLast rangeLast)
        {
            LastKeyParms lkp;

            using (this.Lock)
            {
                if((int) DataLink.PeerVersion < 67108891)
                    throw new dgException(dgErrorNumber.dgEOLDSERVER);

                lkp = new LastKeyParms(firstKey, rangeFirst, lastKey, rangeLast);

                m_formatState.SetContextForRead();
                m_firstKeyWrapper.SetBufferAndFormat(firstKey, m_formatState.CurrentFormatIndex);
                m_lastKeyWrapper.SetBufferAndFormat(lkp.LastKey, m_formatState.CurrentFormatIndex);

                m_formatState.CurrentFormatIndex =
                    DataLink.CallOutParms(MsgID.SeekRange, m_formatState.CurrentFormatIndex,
                                             delegate(DataLink dl)
                                                 {
                                                    m_hProxyFile.Write(dl);
                                                    ByteWrap.Put(dl, (byte)mode);
                                                    m_firstKeyWrapper.Write(dl);
                                                    ShortWrap.Put(dl, (short)firstKey.KeyPartCount);
                                                    ByteWrap.Put(dl, (byte)rangeFirst);
                                                    m_lastKeyWrapper.Write(dl);
                                                    ShortWrap.Put(dl, (short)lkp.LastKey.KeyPartCount);
                                                    ByteWrap.Put(dl, (byte)lkp.RangeLast);
                                                 }, null);
            }
        }

        /// <summary>
        /// Positions on a relative record number without reading.
        /// </summary>
        public override void SeekRRN(SeekMode mode, int RRN)
        {
            using (this.Lock)
            {
                m_formatState.SetContextForRead();
                m_formatState.CurrentFormatIndex =
                    DataLink.CallOutParms(MsgID.SeekRRN, m_formatState.CurrentFormatIndex,
                                              delegate(DataLink dl)
                                                  {
                                                      m_hProxyFile.Write(dl);
                                                      ByteWrap.Put(dl, (byte)mode);
                                                      IntWrap.Put(dl, RRN);
                                                  }, null);
            }
        }

        //
        // Misc stuff
        //

        public override int CurrentFormatIndex
        {
            get { return m_formatState.CurrentFormatIndex; }
        }
        public override int FormatRequested
        {
            get { return m_formatState.FormatRequested; }
        }
        public override int FormatToUse
        {
            get { return m_formatState.FormatToUse; }
        }
        /// <summary>
        /// Indexes at or beyond the open file's format count throw dgEINVARG; valid ones return
        /// that format's name.
        /// </summary>
        public override string GetFormatName(int iFormat)
        {
            if(iFormat >= m_openFileAttr.FormatAttrs.Length)
            {
                throw new dgException(dgErrorNumber.dgEINVARG);
            }

            return m_openFileAttr.FormatAttrs[iFormat].Name;
        }

        /// <summary>
        /// Resets the local format state and, for files with several formats, tells the server too.
        /// </summary>
        public override void ResetFormat()
        {
            using (this.Lock)
            {
                // The local reset always happens, even when no message is sent afterwards.
                m_formatState.ResetFormat();

                // Don't set format in DataLink if only one...
                if(m_formatState.FormatCount <= 1)
                    return;

                // The reset request is sent with format index 0 and its returned index becomes
                // current.
                m_formatState.CurrentFormatIndex = DataLink.CallOutParms(MsgID.ResetFormat, 0,
                                                                              m_hProxyFile.Write, null);
            }
        }

        /// <summary>
        /// Looks up the format by name and records the choice locally; no message is sent until the
        /// next record call.
        /// </summary>
        public override void SetFormat(string Format)
        {
            using (this.Lock)
            {
                // A name not found among the open file's formats gives a negative index and throws
                // dgEaBADFRMT.
                int iFormat = m_openFileAttr.FormatIndexOf(Format);
                if(iFormat < 0)
                {
                    throw new dgException(dgErrorNumber.dgEaBADFRMT);
                }

                m_formatState.SetFormat(iFormat);
            }
        }

        /// <summary>
        /// Returns a new empty table on every read, so changes to it are never kept.
        /// </summary>
        public override Hashtable ExtendedResults
        {
            get { return new Hashtable(); }
        }

        /// <summary>
        /// Print attributes don't apply to a record file, so this always throws dgEaINVFTOP.
        /// </summary>
        public override void ResetPrintAttr(string memberName, FileOpenAttr attr)
        {
            throw new dgException(dgErrorNumber.dgEaINVFTOP);
        }
        #endregion

        #region Local file utility helpers

        #region QueryKeyWrap
        /// <summary>
        /// Serializes query key names and usages as a name followed by one usage byte per key.
        /// </summary>
        private class QueryKeyWrap : Serializeable
        {
            public QueryKeyWrap(string[] keyNames, KeyUsages[] keyUsages)
            {
                KeyNames = keyNames;
                KeyUsages = keyUsages;
            }

            /// <summary>
            /// Preallocates arrays of cKeys entries for Read to fill; Read needs these arrays,
            /// since it writes into them by index.
            /// </summary>
            public QueryKeyWrap(int cKeys)
            {
                KeyNames = new string[cKeys];
                KeyUsages = new KeyUsages[cKeys];
            }            

            // Client fills these in we pass them to the server...
            public string[] KeyNames { get; private set; }
            public KeyUsages[] KeyUsages { get; private set; }

            #region Write
            /// <summary>
            /// Writes nothing when KeyNames is null, matching the key count of 0 sent by the query
            /// open.
            /// </summary>
            public void Write(DataLink dataLink)
            {
                if (KeyNames == null)
                    return;
                
                // KeyUsages must be at least as long as KeyNames, or indexing it throws.
                for (int i = 0; i < KeyNames.Length; i++)
                {
                    NameWrap.Put(dataLink, KeyNames[i]);
                    ByteWrap.Put(dataLink, (byte)KeyUsages[i]);
                }
            }
            #endregion
            #region Read
            /// <summary>
            /// Reads exactly KeyNames.Length pairs; the count must be known beforehand through the
            /// cKeys constructor.
            /// </summary>
            public void Read(DataLink dataLink)
            {
                for (int i = 0; i < KeyNames.Length; i++)
                {
                    KeyNames[i] = NameWrap.Get(dataLink);
                    KeyUsages[i] = (KeyUsages) ByteWrap.Get(dataLink);
                }
            }
            #endregion
        }
        #endregion

        /// <summary>
        /// Lets a RecordBlock go out as a request payload by flushing its raw bytes to the link; it
        /// is write-only.
        /// </summary>
        private class BlockFlusher : Serializeable
        {
            private readonly RecordBlock m_block;

            public BlockFlusher(RecordBlock block)
            {
                m_block = block;
            }

            public void Write(DataLink dataLink)
            {
                m_block.FlushBuffer(dataLink);
            }

            public void Read(DataLink dataLink)
            {
                // Blocks are never read back through this wrapper; replies are filled through
                // RecordBlock.FillBuffer instead.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Resolves the last key and last-end mode of a key range before it is sent, shared by
        /// range reads, seeks and deletes.
        /// </summary>
        internal class LastKeyParms
        {
            public AdgKeyTable LastKey { get; private set; }
            public RangeLast RangeLast { get; private set; }

            /// <summary>
            /// Computes the RangeLast desired in some cases and throws an exception in others.
            /// </summary>
            /// <param name="firstKey">First key in the read range.</param>
            /// <param name="rangeFirst">Include or exclude first.</param>
            /// <param name="lastKey">Last value in key for read range.</param>
            /// <param name="rangeLast">Include or exclude last.</param>
            public LastKeyParms(AdgKeyTable firstKey, RangeFirst rangeFirst,
                                AdgKeyTable lastKey, RangeLast rangeLast)
            {
                // Any explicit RangeLast is used as given together with the caller's lastKey.
                if (rangeLast != RangeLast.SameAsFirst)
                {
                    LastKey = lastKey;
                    RangeLast = rangeLast;
                }
                // That means lastKey == null for these last two...
                else if (rangeFirst == RangeFirst.Include)
                {
                    // SameAsFirst with an included first key becomes an inclusive range from
                    // firstKey to firstKey, that is, records with exactly that key.
                    RangeLast = Common.RangeLast.Include;
                    LastKey = firstKey;
                }
                // else if (rangeFirst == RangeFirst.Exclude) means the last key in the
                //  file, which I don't allow anymore...
                else throw new dgException(dgErrorNumber.dgEINVARG);
            }
        }
        #endregion
    }
}
