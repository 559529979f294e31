/*
 * Carries one client side of a request/reply exchange with a server over a shared Channel. A
 * caller prepares a message ID, a writer delegate fills in the outgoing parameters, and
 * SndRcvParms then loops over incoming messages. Open-access and 5250 data-stream messages go to
 * their handlers and the loop continues, until an ordinary reply arrives for the reader delegate
 * to consume. Each exchange holds the instance's monitor and installs a private
 * SynchronizationContext, so a reentrant call on the same link is rejected. Disposing, directly or
 * when the channel raises Disposed, detaches the channel and drops the translator and byte-order
 * helpers.
 */
namespace CYRIVO.DataGate.DataLink
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Text;
    using System.Threading;
    using CYRIVO.DataGate.Client;
    using CYRIVO.DataGate.Common;
    using CYRIVO.DataGate.Common.Util;
    using CYRIVO.DataGate.Providers;
    using CYRIVO.DataGate.Client.Properties;

    internal abstract class DataLink : IDataLinkProps, ICancelerProvider, IDisposable
    {
        /// <summary>
        /// Invoked with the same stream as input and output whenever a reply loop meets an
        /// open-access message.
        /// </summary>
        private OpenAccessRpg m_openAccessRpg;
        /// <summary>
        /// Null means this link is disposed (see IsDisposed); ResetImpl swaps it out atomically so
        /// only one caller closes the channel.
        /// </summary>
        private Channel m_channel;
        #region Construction/Destruction

        public abstract DataLink Reset();

        /// <summary>
        /// A fresh guard is made for every exchange; the Windows variant is used on every platform
        /// because its Context falls back to the base wait when kernel32 is unavailable.
        /// </summary>
        private static RpcSync NewRpcSync(DataLink dl)
        {
            return new RpcSyncWindows(dl);
        }

        #region Construction [internal protected]
        internal static ProtoLevel CurrentVersion { get { return ProtoLevel.Ver8_3_2; } }
        #endregion
        #region Copy constructor

        //  We have to share the TCP stream, and other structures create a new DataLink for each execution.
        // We copy the current DataLink, instantiate its TCP stream such that it will be shared, and
        //  wire it properly.

        protected DataLink(DataLink copyee)
        {
            // Assigning through the property subscribes this copy to the shared channel's Disposed
            // event, so disposing the channel disposes every link that shares it.
            this.Channel = copyee.Channel;
            this.CodePageID = copyee.CodePageID;
            this.PeerCodePageID = copyee.PeerCodePageID;
            this.PeerAltCodePageID = copyee.PeerAltCodePageID;
            this.PeerDeviceCodePageID = copyee.PeerDeviceCodePageID;
            this.PeerVersion = copyee.PeerVersion;
            this.PeerZPRep = copyee.PeerZPRep;
            this.Exchange5250 = copyee.Exchange5250;
            this.m_openAccessRpg = copyee.m_openAccessRpg;
            this.TextEncoding = copyee.TextEncoding;
            // The byte orderer and translator are rebuilt with this instance as argument rather
            // than shared, so each copy gets its own; every other value is copied as is.
            this.ByteOrderer = copyee.ByteOrderer.ReConstruct(this);
            this.Translator = copyee.Translator.ReConstruct(this);
            this.SupportsMultiMember = copyee.SupportsMultiMember;
            this.PeerSslLevel = copyee.PeerSslLevel;
            this.Canceler = copyee.Canceler;
        }
        #endregion
        #region Client connect constructor
        internal DataLink(Encoding enc, IExchange5250 exchange, CancellationToken ct)
        {
            // With no channel yet, IsDisposed reports true until a subclass assigns one.
            this.Channel = null;
            this.TextEncoding = enc;
            this.CodePageID = enc.CodePage;
            this.Exchange5250 = exchange;
            this.m_openAccessRpg = null;
            // Peer settings start at zero, false or Unavailable and are changed only through their
            // protected internal setters.
            this.PeerVersion = (ProtoLevel)0;
            this.PeerCodePageID = 0;
            this.PeerAltCodePageID = 0;
            this.PeerDeviceCodePageID = 0;
            this.PeerSslLevel = ServerSslLevel.Unavailable;
            this.SupportsMultiMember = false;
            this.Canceler = ct;
        }
        #endregion
        #region Accessors

        internal OpenAccessRpg OpenAccessRpg
        {
            get { return this.m_openAccessRpg; }
            set
            {
                this.m_openAccessRpg = value;
                // Channel must already be assigned, since starting the open-access stream
                // dereferences it.
                Channel.StartOAStream();
            }
        }
        #endregion
        #region FormatMarshallingOK

        // Does peer support param marshalling level?
        public bool FormatMarshallingLevelOK(ProtoLevel compiledPeerLevel)
        {
            // The compiled level and the peer's run-time level must fall on the same side of
            // Ver8_3_0_3: a level compiled at Ver8_3_0_3 or later needs a peer above Ver8_3_0_2,
            // an earlier one needs a peer below Ver8_3_0_3; for example a Ver8_3_0_2 compile
            // against a Ver8_3_2 peer returns false.
            if (compiledPeerLevel >= ProtoLevel.Ver8_3_0_3)
            {
                // Peer run-time level must be at least ProtoLevel.Ver8_3_0_3
                if (this.PeerVersion > ProtoLevel.Ver8_3_0_2)
                    return true;
            }
            else if (this.PeerVersion < ProtoLevel.Ver8_3_0_3)
                return true;
            return false;
        }
        #endregion
        #endregion

        #region Client rpc
        /// <summary>
        /// Sends a bare shutdown message with a hard flush and closes the multiplexed channel
        /// without waiting for any reply.
        /// </summary>
        internal void Shutdown()
        {
            lock (this)
            {
                Channel.IOStream.PrepareMsgID(MsgID.Shutdown);
                Channel.IOStream.HardFlush();
                Channel.MplxChannel.Close();
            }
        }

        #region Emmethod: MsgID msgID[, int iFormat][, WriterDelegate outParms][, ReaderDelegate inParms]
        /// <summary>
        /// The Call/CallOutParms/CallInParms overloads all funnel into the two full Call methods,
        /// substituting NullWriter or NullReader for the side they omit; the int-returning ones
        /// pass a format number and return FormatIndex.
        /// </summary>
        internal int Call(MsgID msgID, HandleExceptionDelegate exceptionDelegate = null)
        {
            return CallOutParms(msgID, 0, NullWriter, exceptionDelegate);
        }

        internal int CallOutParms(MsgID msgID, int iFormat, WriterDelegate outParms, HandleExceptionDelegate exceptionDelegate = null)
        {
            return Call(msgID, iFormat, outParms, NullReader, exceptionDelegate);
        }

        internal int CallInParms(MsgID msgID, int iFormat, ReaderDelegate inParms, HandleExceptionDelegate exceptionDelegate = null)
        {
            return Call(msgID, iFormat, NullWriter, inParms, exceptionDelegate);
        }

        internal void CallOutParms(MsgID msgID, WriterDelegate outParms, HandleExceptionDelegate exceptionDelegate = null)
        {
            Call(msgID, outParms, NullReader, exceptionDelegate);
        }

        internal void CallInParms(MsgID msgID, ReaderDelegate inParms, HandleExceptionDelegate exceptionDelegate = null)
        {
            Call(msgID, NullWriter, inParms, exceptionDelegate);
        }

        internal void Call(MsgID msgID, WriterDelegate outParms, ReaderDelegate inParms, HandleExceptionDelegate exceptionDelegate = null)
        {
            lock (this)
            {
                Channel.IOStream.PrepareMsgID(msgID);
                SndRcvParms(outParms, inParms, exceptionDelegate);
            }
        }

        /// <summary>
        /// The monitor is reentrant, so SndRcvParms taking the same lock again does not deadlock;
        /// FormatIndex is read inside it, after the reply has been received.
        /// </summary>
        internal int Call(MsgID msgID,
                                 int iFormat,
                                 WriterDelegate outParms,
                                 ReaderDelegate inParms,
                                HandleExceptionDelegate exceptionDelegate = null)
        {
            lock (this)
            {
                this.Channel.IOStream.PrepareMsgID(msgID, iFormat);
                SndRcvParms(outParms, inParms, exceptionDelegate);
                return this.FormatIndex;
            }
        }
        #endregion 

        #region SndRcvParms helpers
        /// <summary>
        /// Takes neither the lock nor the sync context, so a caller must already hold both, as
        /// SndRcvParms does.
        /// </summary>
        internal void UnsafeSndRcvParms(WriterDelegate outParms, ReaderDelegate inParms, HandleExceptionDelegate exceptionHandler)
        {
            try
            {
                // The writer runs before the first flush, so its parameters travel in the message
                // that PrepareMsgID started.
                outParms(this);

                while (true)
                {
                    // Flushing at the top of each pass sends the original request the first time
                    // and any answer a handler prepared on later passes.
                    Channel.IOStream.Flush();

                    try
                    {
                        Channel.IOStream.ReceiveAny();
                    }
                    catch (ArgumentException)
                    {
                        // Both stream failures are reported as a lost connection; only the channel
                        // stream exception keeps its inner cause.
                        throw new dgException(dgErrorNumber.dgEiCONNLOST);
                    }
                    catch (ChannelIOStreamException ex)
                    {
                        throw new dgException(dgErrorNumber.dgEiCONNLOST, ex.InnerException);
                    }

                    // On error status the extended error is read from the reply and thrown unless
                    // the handler accepts it; returning here skips inParms either way.
                    if (Channel.IOStream.MessageStatusError)
                    {
                        HandleExtendedError(exceptionHandler);
                        return;
                    }

                    if (Channel.IOStream.MessageStatusOpenAccess)
                    {
                        ChannelIOStream oaStream = Channel.IOStream;

                        // A message on sub-channel 1 is moved to the dedicated open-access stream;
                        // any other sub-channel lets the handler work on the main IO stream.
                        if (Channel.IOStream.MessageSubChannel == 1)
                        {
                            oaStream = Channel.OpenAccessStream;
                            Channel.IOStream.XferTo(oaStream);
                        }

                        // The handler reads and writes on one stream; its output is flushed, then
                        // the loop waits for the next message, which may still be the real reply.
                        m_openAccessRpg(oaStream, oaStream);
                        oaStream.Flush();
                        continue;
                    }

                    if (Channel.IOStream.MessageStatusTelnet)
                    {
                        byte[] input;
                        int inLen, inOffset;
                        // A 5250 data stream is passed to Exchange5250DS and its output is sent
                        // back only when outLen is nonzero; either way the loop keeps waiting.
                        Channel.IOStream.GetDS(out input, out inLen, out inOffset);
                        byte[] output;
                        int outLen;
                        byte reqID;
                        Exchange5250.Exchange5250DS(inLen, ref input, inOffset, out output, out outLen, out reqID);
                        if (outLen != 0)
                        {
                            Channel.IOStream.Prepare();
                            Channel.IOStream.PutDS(output, outLen, reqID);
                        }
                        continue;
                    }

                    // Any other status is the reply to this request.
                    break;
                }

                // The reader sees the reply only after all interleaved messages are served. An
                // IOException is swallowed when the current message is Shutdown, so a server
                // shutdown ends the call quietly.
                inParms(this);
            }
            catch (IOException) when (Channel.IOStream.HasMessage && Channel.IOStream.MsgID == MsgID.Shutdown)
            {
                // ignore
            }
            catch (OperationCanceledException)
            {
                // The cancelled exchange's reply may still come: the connection ends here, so no
                // later call reads it as its own.
                Channel.MplxChannel.Abort();
                throw;
            }
        }

        /// <summary>
        /// The guard is disposed by the using block even when the exchange throws, so the caller's
        /// synchronization context is restored on every exit path.
        /// </summary>
        internal void SndRcvParms(WriterDelegate outParms, ReaderDelegate inParms, HandleExceptionDelegate eHandler = null)
        {
            lock (this)
            using (RpcSync sync = NewRpcSync(this))
            {
                // Validate installs this link's Context and throws if the caller is already inside
                // an exchange on the same link.
                sync.Validate();
                UnsafeSndRcvParms(outParms, inParms, eHandler);
            }
        }
        #endregion

        #region SndRcvParms helpers
        internal virtual int FormatIndex
        {
            get { return this.Channel.IOStream.FormatIndex; }
        }

        /// <summary>
        /// Reads the error reply in wire order: error number, device and error class as longs
        /// through the ByteOrderer, then a null-terminated message text.
        /// </summary>
        private dgException FormatErrorInfo()
        {
            int number = this.GetLong();
            int dev = this.GetLong();
            int errClass = this.GetLong();

            FixedStringNullTerminated msgBuff = new FixedStringNullTerminated();
            msgBuff.Read(this);

            return new dgException((dgErrorNumber)number, dev, (dgErrorClass)errClass, null, msgBuff.ToString());
        }

        /// <summary>
        /// Returns true only when a callback exists and answers true; a null callback or a null
        /// answer yields false, which makes HandleExtendedError throw.
        /// </summary>
        private bool TryHandleExtendedError(HandleExceptionDelegate cb, out dgException e)
        {
            e = FormatErrorInfo();

            bool? b;
            if (cb == null) b = null;
            else b = cb(e);

            return b != null && b.GetValueOrDefault();
        }

        protected void HandleExtendedError(HandleExceptionDelegate cb = null)
        {
            // pass our extended error to handler originally supplied by user call
            dgException threadEx;
            if (!TryHandleExtendedError(cb, out threadEx))
                throw threadEx;
        }
        #endregion
        #endregion

        #region Primitive reads/writes
        /// <summary>
        /// Writes big-endian regardless of ByteOrderer; PutByte keeps the low 8 bits, so 0x01020304
        /// goes out as 01 02 03 04.
        /// </summary>
        protected void PutHtoNL(int Long)
        {
            PutByte(Long >> 24);
            PutByte(Long >> 16);
            PutByte(Long >> 8);
            PutByte(Long);
        }

        /// <summary>
        /// Inverse of PutHtoNL: bytes 01 02 03 04 read back as 0x01020304.
        /// </summary>
        protected int GetNtoHL()
        {
            int b0 = GetByte();
            int b1 = GetByte();
            int b2 = GetByte();
            int b3 = GetByte();
            return (b0 << 24) + (b1 << 16) + (b2 << 8) + b3;
        }

        /// <summary>
        /// Reads one character through the translator and widens it to int.
        /// </summary>
        internal virtual int GetChar()
        {
            char[] chars = new char[1];
            this.Translator.ReadChars(chars, 0, 1);
            return chars[0];
        }

        internal virtual void GetChars(char[] c, int offset, int len)
        {
            this.Translator.ReadChars(c, offset, len);
        }

        /// <summary>
        /// Raw bytes go straight to the IO stream; only multi-byte numbers use the ByteOrderer and
        /// characters the translator.
        /// </summary>
        internal virtual int GetByte()
        {
            return this.Channel.IOStream.ReadByte();
        }

        public virtual void GetBytes(byte[] b, int offset, int len)
        {
            this.Channel.IOStream.Read(b, offset, len);
        }

        internal virtual void GetShorts(short[] s, int offset, int len)
        {
            this.ByteOrderer.GetShorts(s, offset, len);
        }

        internal virtual int GetShort()
        {
            return this.ByteOrderer.GetShort();
        }

        internal virtual void GetLongs(int[] longs, int offset, int len)
        {
            this.ByteOrderer.GetLongs(longs, offset, len);
        }

        internal virtual int GetLong()
        {
            return this.ByteOrderer.GetLong();
        }

        /// <summary>
        /// The flush flag goes to the translator; the overloads without it always pass true.
        /// </summary>
        internal virtual void PutChar(int c, bool flush)
        {
            char[] chars = new char[1];
            chars[0] = (char)c;
            this.Translator.WriteChars(chars, 0, 1, flush);
        }

        internal virtual void PutChar(int c)
        {
            PutChar(c, true);
        }

        internal virtual void PutChars(char[] c, int offset, int len, bool flush)
        {
            this.Translator.WriteChars(c, offset, len, flush);
        }

        internal virtual void PutChars(char[] c, int offset, int len)
        {
            PutChars(c, offset, len, true);
        }

        internal virtual void PutByte(int b)
        {
            this.Channel.IOStream.WriteByte((byte)b);
        }

        public virtual void PutBytes(byte[] b, int offset, int len)
        {
            this.Channel.IOStream.Write(b, offset, len);
        }

        internal virtual void PutShort(int s)
        {
            this.ByteOrderer.PutShort(s);
        }

        internal virtual void PutShorts(short[] s, int offset, int len)
        {
            this.ByteOrderer.PutShorts(s, offset, len);
        }

        internal virtual void PutLong(int Long)
        {
            this.ByteOrderer.PutLong(Long);
        }

        internal virtual void PutLongs(int[] longs, int offset, int len)
        {
            this.ByteOrderer.PutLongs(longs, offset, len);
        }

        /// <summary>
        /// Discards len bytes of the incoming message without copying them anywhere.
        /// </summary>
        internal virtual void GetDontCareBytes(int len)
        {
            this.Channel.IOStream.Skip(len);
        }
        #endregion

        #region Close/Dispose
        public virtual void Close()
        {
            Dispose();
        }

        public virtual void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            ResetImpl(isDisposing);
        }

        /// <summary>
        /// When closeChannel is true, unsubscribing before Close keeps the channel's Disposed event
        /// from calling back into Dispose; m_channel is already null by then in any case.
        /// </summary>
        protected virtual void ResetImpl(bool closeChannel)
        {
            Channel channel = Interlocked.Exchange(ref m_channel, null);
            if (closeChannel && channel != null)
            {
                channel.Disposed -= HandleChannelDisposed;
                channel.Close();
            }
            // Once these are cleared, reads and writes of numbers or characters through this link
            // have no helper to use.
            this.Translator = null;
            this.ByteOrderer = null;
            this.PeerZPRep = null;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Moves the Disposed subscription from the old channel to the new one; reassigning the
        /// same channel returns early, so the handler is never added twice.
        /// </summary>
        public Channel Channel
        {
            get { return m_channel; }
            protected internal set
            {
                if (ReferenceEquals(m_channel, value))
                    return;
                if (m_channel != null)
                    m_channel.Disposed -= HandleChannelDisposed;
                m_channel = value;
                if (m_channel != null)
                    m_channel.Disposed += HandleChannelDisposed;
            }
        }

        /// <summary>
        /// A disposed channel disposes this link too, so IsDisposed turns true for every link
        /// sharing it.
        /// </summary>
        private void HandleChannelDisposed(object sender, EventArgs e)
        {
            Dispose();
        }

        public CharTranslator Translator { get; protected internal set; }

        public ByteOrderer ByteOrderer { get; protected internal set; }

        protected internal Encoding TextEncoding { get; set; }

        public DecNumZPRep PeerZPRep { get; protected internal set; }

        protected internal IExchange5250 Exchange5250 { get; set; }

        public ProtoLevel PeerVersion { get; protected internal set; }

        protected internal int CodePageID { get; set; }

        public int PeerCodePageID { get; protected internal set; }

        public int PeerAltCodePageID { get; protected internal set; }

        public int PeerDeviceCodePageID { get; protected internal set; }

        protected internal ServerSslLevel PeerSslLevel { get; set; }

        protected internal bool SupportsMultiMember { get; set; }

        public bool IsDisposed
        {
            get { return this.Channel == null; }
        }

        /// <summary>
        /// Returns a fresh no-op delegate on every read, used where a call has no parameters to
        /// write or read.
        /// </summary>
        internal static WriterDelegate NullWriter
        {
            get { return new WriterDelegate(dl => { }); }
        }

        internal static ReaderDelegate NullReader
        {
            get { return new ReaderDelegate(dl => { }); }
        }

        /// <summary>
        /// Set from the construction token, shared by copies, and replaceable only through
        /// SetCanceler.
        /// </summary>
        public CancellationToken Canceler { get; private set; }

        protected internal void SetCanceler(CancellationToken ct)
        {
            this.Canceler = ct;
        }
        #endregion

        /// <summary>
        /// The import searches for kernel32 only in the system directory.
        /// </summary>
        private static class NativeMethods
        {
            [System.Runtime.InteropServices.DefaultDllImportSearchPathsAttribute(System.Runtime.InteropServices.DllImportSearchPath.System32)]
            [System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true, ExactSpelling = true)]
            public static extern UInt32 WaitForMultipleObjects(UInt32 nCount, IntPtr[] lpHandles, Boolean bWaitAll, UInt32 dwMilliseconds);
        }

        /// <summary>
        /// Scoped guard for one exchange: Validate starts the protection and Dispose ends it; the
        /// base Dispose does nothing.
        /// </summary>
        private abstract class RpcSync : IDisposable
        {
            protected DataLink m_parent;

            public abstract void Validate();

            public RpcSync(DataLink dl)
            {
                m_parent = dl;
            }

            public void Dispose()
            {
                Dispose(true);
            }

            protected virtual void Dispose(bool bIsDisposing)
            {
            }
        }

        private class RpcSyncWindows : RpcSync
        {
            /// <summary>
            /// Whatever context was current when Validate ran, possibly null, restored on Dispose.
            /// </summary>
            private SynchronizationContext m_callerContext;

            /// <summary>
            /// Two contexts are equal when built for the same DataLink reference, which lets
            /// Validate recognise an exchange already running on that link.
            /// </summary>
            private class Context : SynchronizationContext, IEquatable<Context>
            {
                const int WAIT_ABANDONED_0 = 0x00000080;
                private const uint WAIT_FAILED = 0xFFFFFFFF;
                private const int WAIT_TIMEOUT = 0x0102;

                private readonly DataLink m_dataLink;

                public Context(DataLink dl)
                {
                    m_dataLink = dl;
                    // Requesting wait notification routes blocking waits on a thread where this
                    // context is current through the Wait override.
                    SetWaitNotificationRequired();
                }

                public override int Wait(IntPtr[] waitHandles, bool waitAll, int millisecondsTimeout)
                {
                    // kernel32 exists only on Windows; elsewhere (Mono) the base class does the wait.
                    if (Environment.OSVersion.Platform != PlatformID.Win32NT) return base.Wait(waitHandles, waitAll, millisecondsTimeout);
                    // waitAll picks between waiting for all handles and returning on the first
                    // signalled one.
                    return waitAll ? WaitAll(waitHandles, millisecondsTimeout) : WaitAny(waitHandles, millisecondsTimeout);
                }

                private int WaitAll(IntPtr[] waitHandles, int msTimeout)
                {
                    // A timeout of -1 becomes 0xFFFFFFFF after the cast, the infinite wait;
                    // results in the abandoned range raise AbandonedMutexException, WAIT_FAILED
                    // raises Win32Exception carrying the last error, and anything else is returned
                    // as the index or timeout code.
                    UInt32 check = NativeMethods.WaitForMultipleObjects((UInt32)waitHandles.Length, waitHandles, true, (UInt32)msTimeout);

                    if (check >= WAIT_ABANDONED_0 && check < WAIT_ABANDONED_0 + waitHandles.Length)
                    {
                        throw new AbandonedMutexException();
                    }
                    if (check == WAIT_FAILED)
                    {
                        throw new Win32Exception();
                    }
                    if (check == WAIT_TIMEOUT)
                    {
                        return WAIT_TIMEOUT;
                    }

                    return (int)check;
                }

                private int WaitAny(IntPtr[] waitHandles, int msTimeout)
                {
                    UInt32 check = NativeMethods.WaitForMultipleObjects((UInt32)waitHandles.Length, waitHandles, false, (UInt32)msTimeout);

                    if (check >= WAIT_ABANDONED_0 && check < WAIT_ABANDONED_0 + waitHandles.Length)
                    {
                        // The abandoned handle's index is the offset from WAIT_ABANDONED_0: with
                        // three handles, a result of 0x82 gives index 2.
                        int idx = (int)check - WAIT_ABANDONED_0;
                        if (idx >= 0 && idx < waitHandles.Length)
                        {
                            throw new AbandonedMutexException(idx, null);
                        }
                        throw new AbandonedMutexException();
                    }

                    if (check == WAIT_FAILED)
                    {
                        throw new Win32Exception();
                    }

                    return (int)check;
                }

                public Boolean Equals(Context other)
                {
                    // A null other compares m_dataLink with null instead of throwing.
                    return ReferenceEquals(m_dataLink, other != null ? other.m_dataLink : null);
                }

                public override Boolean Equals(Object obj)
                {
                    return Equals(obj as Context);
                }

                public override int GetHashCode()
                {
                    if (m_dataLink != null)
                        return m_dataLink.GetHashCode();
                    else
                        return 0;
                }
            }


            public RpcSyncWindows(DataLink dl)
                    : base(dl)
            {
                // wait to do wireup until client calls Validate()
                this.m_callerContext = null;
            }

            public override void Validate()
            {
                // something is wrong if caller already had this link's context in place
                Context ctx = new Context(m_parent);

                // Keeps whatever context the caller had, of any kind, so Dispose can restore it.
                m_callerContext = SynchronizationContext.Current;
                if (m_callerContext != null && ctx.Equals(m_callerContext))
                {
                    // Clearing the parent makes Dispose skip restoring, so the outer exchange's
                    // context stays current after the exception.
                    m_parent = null;
                    throw new ApplicationException(MiscMessages.RpcSync_Reentrancy);
                }

                // From here until Dispose, waits on this thread go through the Context override.
                SynchronizationContext.SetSynchronizationContext(ctx);
            }

            protected override void Dispose(bool bIsDisposing)
            {
                // A non-null parent marks that Validate installed a context; clearing it makes a
                // second Dispose a no-op.
                if (m_parent != null)
                {
                    // put caller context back in effect
                    m_parent = null;
                    SynchronizationContext.SetSynchronizationContext(m_callerContext);
                }
                base.Dispose(bIsDisposing);
            }
        }
    }
}
