/*
 * Moves a database member's records to and from XML inside a data element, reporting progress and
 * errors through the XML context it is given. On export, DumpDataAsXml opens the member for
 * arrival-sequence reading and streams records until end of file. A record that fails to format
 * makes it close the file, reopen it and seek past that record, looping until no reposition is
 * needed. On import, ReadXmlCreate adds one record per XML child element and, after a failure
 * while records are flowing, reopens the target and carries on with the next element. Both
 * directions share a nested RecordCounter whose ten-second timer reports either new progress or a
 * stall.
 */
namespace CYRIVO.DataGate.Client {
    using CYRIVO.DataGate.Common;
    using System;
    using System.Data;
    using System.Security.Principal;
    using System.Security.AccessControl;
    using System.Text;
    using System.Xml;
    using System.Xml.XPath;
    using System.Timers;
    using System.Linq;
    using System.IO;
    /// <summary>
    /// Helper bound to one member object; its static DumpDataAsXml is also called by MergeMember
    /// once for each real member of a file.
    /// </summary>
    internal class MemberHelper<T> : AdgObjectHelper<T> where T : AdgObject , IMember {
        /// <summary>
        /// Each pass of the outer do-loop is one open of the file. A FormatException while reading
        /// stores the record number after the bad one, the finally block closes the adapter, and
        /// the next pass seeks there. A dgException other than end-of-file, or any other exception,
        /// flushes the writer and propagates. End of file ends the loop normally.
        /// </summary>
        internal static void DumpDataAsXml(IMember mbr, XmlWriter writer, WriteXmlContext ctx) {
            // -1 means start from the first record; otherwise it is the record to resume at.
            // Example: a format error at RRN 41 sets this to 42, and the next pass seeks to 42.
            Int64   recordNumber = -1;
            Boolean repositionNeeded = false;

            StringBuilder fileName;
            StringBuilder memberName;
            // The file and member names from the member's path are used to open the adapter on
            // every pass.
            PathUtil.SplitName(mbr.ToString(), out fileName, out memberName);

            FileAdapter fa = null;
            // The first callback fires when records advanced since the last tick. The second fires
            // when none did: it reports a stall while an adapter is open, or a close once the
            // finally block has set fa back to null.
            using ( var pacer = new RecordCounter( 
                        (o,e) => {
                            var counter = o as RecordCounter;
                            ctx.InfoL1(mbr, XmlInfoMsgType.ReadInterimRecordCount, mbr.ToString(), counter.Counted, counter.Total);
                        },
                        (o,e) => {
                            var counter = o as RecordCounter;
                            if ( fa != null)
                                ctx.InfoL1(mbr, XmlInfoMsgType.ReadInterimRecordCountStall,  mbr.ToString(), counter.Counted, counter.Total);
                            else
                                ctx.InfoL1(mbr, XmlInfoMsgType.ReadInterimRecordCountClose,  mbr.ToString());
                        })
            ) {
                // Total only appears in messages; it comes from the member's active record count.
                pacer.Total = mbr.ActiveRecords;

                do  {
                    repositionNeeded = false;

                    // Set up a shared read with 'arrival sequence' options...
                    fa = new FileAdapter(mbr.Connection, fileName.ToString(), memberName.ToString());
                    fa.AccessMode = AccessMode.Read | AccessMode.Arrival;
                    fa.OpenAttributes.BlockingFactor = -1; // aggregate records until client says to flush
                    AdgDataSet pseudoHost = null;

                    // Set only on error paths, so the finally block flushes what was already
                    // written before the exception leaves or the loop restarts.
                    Boolean     flushWriter = false;
                    try
                    {
                        // Use the context's file opener when supplied. Otherwise, use OpenNewAdgDataSet
                        if (ctx.FileOpener != null)
                            pseudoHost = ctx.FileOpener (fa);
                        else
                            fa.OpenNewAdgDataSet(out pseudoHost);

                        // When resuming past the last record there is nothing left to read.
                        // Returning here still runs finally, which disposes the adapter and,
                        // because repositionNeeded was cleared at the top of the pass, reports the
                        // final count.
                        if ( recordNumber >= fa.RecordCount ) return;

                        // A resumed pass seeks to the saved record; only the first pass logs the
                        // begin message.
                        if ( recordNumber > -1 ) fa.SeekRRN(SeekMode.Equal, recordNumber);
                        else ctx.InfoL2(mbr, XmlInfoMsgType.BeginWriteMemberRecords);

                        // Starts the timer and marks that records are flowing. The FormatException
                        // handler treats a failure as a bad record only while this is true.
                        pacer.Update = true;
                        // Reads until ReadSequential throws. End of file arrives as a dgException
                        // with dgEaEOF, which is swallowed below, so the loop has no other exit.
                        for ( ;  pacer.Update ; ) {
                            fa.ReadSequential(writer, pseudoHost, ReadSequentialMode.Next, LockRequest.NoLock);
                            pacer.Count();
                        }
                    }
                    catch ( System.FormatException fx ) {
                        // A format error raised before reading began, while opening or seeking, is
                        // not counted and ends the pass without a reposition.
                        if ( pacer.Update ) {
                            flushWriter = true;

                            pacer.Skip();
                            // This is the 1-based position of the bad record among all records
                            // seen: 10 read plus this first skip gives 11.
                            var bad = pacer.Counted + pacer.Skipped;

                            // Without SkipBadData, the context's error handler decides what
                            // happens; a Cancel response aborts the export with a DataException
                            // that wraps the format error.
                            if (!ctx.IsSet(XmlOptions.SkipBadData) ) {
                                var cea = ctx.GetErrorL1Response(mbr, fx, XmlInfoMsgType.ReadRecordDataError, bad, mbr.ToString());
                                if ( cea.Cancel ) throw new DataException(cea.Message, fx);
                            }
                            else ctx.Warning(mbr, fx, XmlInfoMsgType.ReadRecordDataError, bad, mbr.ToString());

                            // source data errors set the file pointer to EOF! reset it to skip the bad record. 
                            // But we can't reset a serial [green screen/serial printer] file
                            repositionNeeded = fa.AccessMode.HasFlag(AccessMode.Arrival) && fa.RRN != -1;
                            // Resume at the record after the failing one. When repositioning is
                            // impossible, the export of this member ends after a warning.
                            if ( repositionNeeded ) recordNumber = fa.RRN + 1;
                            else
                                ctx.Warning(mbr, fx, XmlInfoMsgType.AbandonMemberExport);
                        }
                    }
                    catch ( CYRIVO.DataGate.Common.dgException x) {
                        // End of file is the normal way the read loop finishes, so it is swallowed
                        // without a flush.
                        if ( x.Error != CYRIVO.DataGate.Common.dgErrorNumber.dgEaEOF ) {
                            flushWriter = true;
                            throw;
                        }
                    }
                    catch {
                        flushWriter = true;
                        throw;
                    }
                    finally {
                        // Counts are reported only on the final pass. A pass that will be retried
                        // stays silent, and Counted and Skipped keep accumulating across passes in
                        // the shared pacer.
                        if ( flushWriter ) writer.Flush();
                        if ( !repositionNeeded ) ctx.InfoL1(mbr, XmlInfoMsgType.ReadRecordCount, pacer.Counted, pacer.Total );
                        if ( pacer.Skipped > 0 && !repositionNeeded ) {
                            ctx.InfoL1(mbr, XmlInfoMsgType.ReadRecordErrorCount, pacer.Skipped);
                        }
                        // Disposing fa and setting it to null on every pass makes the stall
                        // callback report a close, and makes the next pass open a fresh adapter.
                        // Setting Update to false stops the timer between passes.
                        fa.Dispose();
                        fa = null;
                        pacer.Update = false;
                    }
                } while ( repositionNeeded );
            }
        }

        public MemberHelper(T member) : base(member) { }

        public override AdgObjectElement SchemaID {
            get { return MbrObjectElement.Default; }
        }

        /// <summary>
        /// Splits the path twice: first into a prefix and its last segment, then that prefix again.
        /// The path minus its last two segments is passed to the new context, and Root is set
        /// empty.
        /// </summary>
        internal WriteXmlContext GetWriteXmlContext(XmlOptions options, XmlCancelEventHandler hndlr, OpenFileAdapterDelegate opener) 
        {
            StringBuilder remainder, fileName;

            PathUtil.SplitName( this.HelpedObject.m_pathname, out remainder, out fileName );
            StringBuilder vguess;
            PathUtil.SplitName(remainder.ToString(), out vguess, out remainder);

            var ctx = new WriteXmlContext( options, vguess.ToString(), hndlr, opener ) { Root = string.Empty };
            return ctx;
        }

        
        /// <summary>
        /// Always writes a data element. It stays empty unless WithData is set, in which case the
        /// member's records are dumped into it.
        /// </summary>
        public void WriteXmlContent (XmlWriter writer, WriteXmlContext ctx) {
            writer.WriteStartElement("data");
            if (ctx.IsSet(XmlOptions.WithData)) {
                // From a connected source, dump data to xml.

                // Open the source's data file for shared read

                var mbr = this.HelpedObject;
                DumpDataAsXml(mbr, writer, ctx);
            }

            writer.WriteEndElement(); // data
            ctx.InfoDbg(HelpedObject, XmlInfoMsgType.EndWriteMember);
        }

        /// <summary>
        /// Returns false when the base rejects the element. When the context names a member, only
        /// that member's content is read, matching the last path segment without regard to case.
        /// The value *FIRST is replaced by the first member seen, so later members are read only if
        /// they have that same name.
        /// </summary>
        public override bool ReadXmlAttributes(XmlReader reader, string newName, ReadXmlContext ctx) {
            if ( !base.ReadXmlAttributes(reader, newName, ctx) ) 
                return false;

            bool doContent = true;

            if ( !string.IsNullOrEmpty( ctx.Member ) ) {
                // Member set as a command line arg
                StringBuilder remainder, memberName;
                PathUtil.SplitName(this.HelpedObject.m_pathname, out remainder, out memberName);
                newName = memberName.ToString();

                if ( ctx.Member == "*FIRST") ctx.Member = newName;
                doContent = newName.Equals(ctx.Member, StringComparison.OrdinalIgnoreCase);
            }
            return doContent;
        } 

        // If we want to read into this already created object,
        // place it in this OnCreate override
        public override void ReadXmlCreate(XmlReader reader, ReadXmlContext ctx) {
            // Is member read into an already created object, or actually created here?
            // (As opposed to MergeMemberHelper)
            if ( ctx.IsSet(XmlOptions.CreateObjects) && DatabaseSupportsMultiMember ) base.ReadXmlCreate(reader, ctx);

            // A data element that is empty, or that appears while WithData is off, is skipped
            // whole; otherwise its child elements are written to the member as records.
            if (reader.IsStartElement("data")) {
                if (!ctx.IsSet(XmlOptions.WithData) || reader.IsEmptyElement) {
                    reader.Skip();
                }
                else {
                    // Steps past the data start tag so the reader sits on the first record
                    // element.
                    reader.ReadStartElement();

                    FileAdapter fa = null;

                    StringBuilder file, member;
                    PathUtil.SplitName(this.HelpedObject.ToString(), out file, out member);

                    // Used in messages. It becomes the adapter's file/member name once the adapter
                    // is created, so errors raised before that report the object path instead.
                    var targetPath = this.HelpedObject.ToString();

                    // The same progress/stall pair as export. The stall callback reports a close
                    // once fa is null, which happens after a batch completes.
                    using ( var pacer = new RecordCounter( 
                        (o,e) => {
                            var counter = o as RecordCounter;
                            ctx.InfoL1(this.HelpedObject, XmlInfoMsgType.WriteInterimRecordCount, this.HelpedObject.ToString(), counter.Counted, counter.Total);
                        },
                        (o,e) => {
                            var counter = o as RecordCounter;
                            if ( fa != null)
                                ctx.InfoL1(this.HelpedObject, XmlInfoMsgType.WriteInterimRecordCountStall,  this.HelpedObject.ToString(), counter.Counted, counter.Total);
                            else
                                ctx.InfoL1(this.HelpedObject, XmlInfoMsgType.WriteInterimRecordCountClose, targetPath );
                        })
                    ) {
                        bool     retry;
                        // Each pass opens the target for cached writing and adds records until no
                        // start element remains. A failure while adding sets retry, so the next
                        // pass reopens the file and continues with the following XML element.
                        do {
                            bool flushWriter = false;
                            retry = false;
                            bool dirtyFile = false; // If not, no error message and record count if this member was empty

                            pacer.Update = false;

                            try {
                                // Databases without multi-member support are opened by file name
                                // alone; the others by file and member.
                                if ( !this.DatabaseSupportsMultiMember ) fa = new FileAdapter(this.HelpedObject.Connection, file.ToString());
                                else fa = new FileAdapter(this.HelpedObject.Connection, file.ToString(), member.ToString());
                                using (fa) {
                                    targetPath = fa.FileName + "/" + fa.MemberName;
                                    fa.AccessMode = AccessMode.WriteCache;
                                    fa.OpenAttributes.BlockingFactor = -1; // aggregate records until client says to flush
                                    AdgDataSet pseudoHost;
                                    fa.OpenNewAdgDataSet(out pseudoHost);

                                    // Whether the adapter is a bulk writer decides, after an
                                    // error, if a batch error is reported instead of a record
                                    // count.
                                    dirtyFile = fa.IsBulkWriter;

                                    pacer.Update = true;

                                    ctx.InfoL2(this.HelpedObject, XmlInfoMsgType.BeginReadRecords);

                                    // Each child element is one record; the loop ends when the
                                    // reader is no longer on a start element, as at the closing
                                    // data tag.
                                    while ( reader.IsStartElement() ) { // record
                                        fa.AddRecord(reader, pseudoHost);
                                        pacer.Count();
                                        reader.Skip();
                                    }
                                // using here, to implement data access XmlWriter.Close 
                                // (even if our adapter gave up reading/writing due to exception( )
                                }
                                fa = null;  // Batch completed normaly. Null out in case inner finally
                                pacer.Update = false;
                            } catch (Exception ex) {
                                flushWriter = true;
                                XmlCancelEventArgs cea = null;

                                // A failure after records began flowing, with the adapter still
                                // assigned, counts as a record error and causes a retry. Any other
                                // failure, such as opening, is an open error and does not retry.
                                // In both cases only a Cancel response aborts with a
                                // DataException; a warning under SkipBadData lets the work go on.
                                if ( pacer.Update && fa != null) {
                                    retry = true;
                                    pacer.Skip();
                                    if ( ex is System.FormatException && ctx.IsSet(XmlOptions.SkipBadData))
                                    {
                                        // The record position is skipped plus counted: 5 added
                                        // plus this first skip gives 6.
                                        ctx.Warning(this.HelpedObject, ex, XmlInfoMsgType.AddRecordDataError, pacer.Skipped + pacer.Counted, Path.GetFileName(this.HelpedObject.ToString()), targetPath);
                                    } else {
                                        cea = ctx.GetErrorL1Response(this.HelpedObject, ex, XmlInfoMsgType.AddRecordError, pacer.Skipped + pacer.Counted, Path.GetFileName(this.HelpedObject.ToString()), targetPath);
                                    }
                                } else 
                                    cea = ctx.GetErrorL1Response(this.HelpedObject, ex, XmlInfoMsgType.AddDataOpenError, targetPath);

                                if ( cea != null && cea.Cancel) 
                                    throw new DataException(cea.Message, ex);
                            }
                            finally {
                                // Clean-up the XML if it was a field error
                                if ( flushWriter )
                                    if ( retry && reader.IsStartElement() ) reader.Skip();
                                    else
                                        while(reader.LocalName != "data") 
                                            reader.Skip();

                                // Summary messages come only on the final pass, and a member that
                                // received no records and had no error reports nothing.
                                if ( !retry && (pacer.Counted > 0 || flushWriter)) {
                                    // After an error on a bulk-writing adapter, a batch error
                                    // message replaces the added-record count.
                                    if ( flushWriter && dirtyFile )
                                        ctx.InfoL1(this.HelpedObject, XmlInfoMsgType.AddRecordBatchErrorCount, 
                                            Path.GetFileName(this.HelpedObject.ToString()), targetPath);
                                    else 
                                        ctx.InfoL1(this.HelpedObject, XmlInfoMsgType.AddRecordCount, pacer.Counted, Path.GetFileName(this.HelpedObject.ToString()), targetPath);
                                }
                                if ( pacer.Skipped > 0 && !retry)
                                    ctx.InfoL1(this.HelpedObject, XmlInfoMsgType.AddRecordErrorCount, pacer.Skipped);
                            }
                        } while ( retry );
                    }

                    // Consumes the closing data tag; the add loop, or the cleanup loop in finally,
                    // leaves the reader on it.
                    reader.ReadEndElement();    // </data>
                }
            }
            ctx.InfoDbg(HelpedObject, XmlInfoMsgType.EndReadMemberContent);
        }
        /// <summary>
        /// Counts handled and skipped records. While Update is true, a timer raises one of two
        /// callbacks every ten seconds: progress if Counted changed since the previous tick, stall
        /// otherwise. The timer raises its event on a thread-pool thread, alongside the thread that
        /// is counting.
        /// </summary>
        class RecordCounter : IDisposable {

            private volatile int m_cHandled;
            private volatile int m_cSkipped;
            /// <summary>
            /// Holds the Counted value seen at the previous tick; only the timer handler reads or
            /// writes it.
            /// </summary>
            private int m_cHandledPriorUpdate = 0;
            private System.Timers.Timer m_t;

            private readonly EventHandler m_progress;
            private readonly EventHandler m_stall;

            public RecordCounter(EventHandler progressCB, EventHandler stallCB)
            {
                this.m_progress = progressCB;
                this.m_stall = stallCB;
                // The timer is created disabled; the Update property starts and stops it.
                this.m_t = new System.Timers.Timer( TimeSpan.FromSeconds(10).TotalMilliseconds ) { Enabled = false };

                this.m_t.Elapsed += t_Elapsed;
            }

            void t_Elapsed(object sender, ElapsedEventArgs e)
            {
                // Sample cCounted at beginning of elapse, so it can't get ahead of reporting 
                // and so that the check below reflects any updates after this capture.
                var cCurrentHandled = this.m_cHandled;
                // Chooses progress when the count moved since the last tick, stall otherwise.
                // Example: samples of 120 and then 120 again raise stall.
                var eventHandler = m_cHandledPriorUpdate != cCurrentHandled ? m_progress : m_stall;
                if (eventHandler != null)
                    eventHandler(this, EventArgs.Empty);

                // Stored after the callback runs, so the next tick compares against this sample.
                m_cHandledPriorUpdate = cCurrentHandled;
            }

            public bool Update {
                get { return this.m_t.Enabled; }
                // Setting true starts the timer, and the first tick comes one interval, ten
                // seconds, later; setting false stops further ticks.
                set { if ( value != m_t.Enabled ) this.m_t.Enabled = value; }
            }
            public Int64 Total { get; set; }

            public Int64 Counted { get { return m_cHandled; } }
            public Int64 Skipped { get { return m_cSkipped; } }

            public void Count() { m_cHandled++; }
            public void Skip() { m_cSkipped++; }

            // Logic to dispose of the timer field and nothing else
            public void Dispose() {
                if ( m_t != null ) {
                    m_t.Dispose();
                    m_t = null; // Catch usage errors
                }
            }
        }
    }
}
