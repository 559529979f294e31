namespace CYRIVO.DataGate.DataLink
{
    using Client.Properties;
    using Common;
    using System;
    using System.Net.Security;

    /** ChannelStream
	 */
    internal class ChannelIOStream : IOpenAccessReader, IOpenAccessWriter, IDisposable
    {

        internal void NegotiateAuthPush(string server, string spn, ProtectionLevel level, bool bAuthenticateOnly)
        {
            m_mplxChannel.NegotiateAuthPush(m_subChannel, server, spn, level, bAuthenticateOnly);
        }

        #region private datamembers ----------------------------

        readonly MplxChannel m_mplxChannel;         // channel this chanStream uses to do reads or writes
        MsgPacket m_msgPacket = null;               // Unit of input or output
        System.IO.MemoryStream m_msgStream = null; // used to read from or write to packet's msg (msg part of packet)
        readonly int m_subChannel;
        /// <summary>
        /// Seven-byte telnet record header sent by PutDS; byte 5 is replaced by the caller's flags
        /// on each write.
        /// </summary>
        readonly static internal byte[] s_telnetHeader = new byte[7] { (byte)0x12, (byte)0xA0, (byte)0x0, (byte)0x0, (byte)0x4, (byte)0x0, (byte)0x0 };  // set up start deviceSetting record
        bool m_prepared;
        #endregion

        #region Dispose() -- IDisposable implementation -------------------------------

        /// <summary>
        /// Releases all resources held by this
        /// <see cref="CYRIVO.DataGate.DataLink.ChannelIOStream"/> instance.
        /// Effectively equivalent to IDisposable.Dispose().
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Releases the message stream held by this
        /// <see cref="CYRIVO.DataGate.DataLink.ChannelIOStream"/> instance.
        /// </summary>
        /// <param name="bIsDisposing">
        /// <c>true</c> when called from <see cref="CYRIVO.DataGate.DataLink.ChannelIOStream.Dispose()"/>.
        /// </param>
        /// <seealso cref="CYRIVO.DataGate.DataLink.ChannelIOStream.Dispose()"/>
        protected virtual void Dispose(bool bIsDisposing)
        {
            if (m_msgStream != null)
            {
                m_msgStream.Dispose();
                m_msgStream = null;
            }
        }

        #endregion

        #region constructor/binary operators

        internal ChannelIOStream(MplxChannel channel) : this(channel, 0) { }

        internal ChannelIOStream(MplxChannel channel, int subChannel)
        {
            m_mplxChannel = channel;
            m_subChannel = subChannel;
            m_prepared = false;
        }

        internal ChannelIOStream(ChannelIOStream source, int subChannel) : this(source.m_mplxChannel, subChannel) { }

        // only used to upgrade from an ioStream to an openAccess stream
        internal void XferTo(ChannelIOStream target)
        {
            target.m_msgPacket = this.m_msgPacket;
            target.m_msgStream = this.m_msgStream;
            this.m_msgPacket = null;
            this.m_msgStream = null;
            this.m_prepared = false;
        }
        #endregion

        #region properties -----------------------------------------

        public int iFormat => m_msgPacket.iFormat;

        MsgPacket.StatusFlags StatusFlags => (MsgPacket.StatusFlags)m_msgPacket.Status;
        /// <summary>
        /// Indicates if the current message has an error.
        /// </summary>
        /// <value><c>true</c> if the current message has an error flag set; otherwise, <c>false</c>.</value>
        public bool MessageStatusError => (StatusFlags & MsgPacket.StatusFlags.Error) == MsgPacket.StatusFlags.Error;

        /// <summary>
        /// Indicates if the current message has a telnet device setting.
        /// </summary>
        /// <value><c>true</c> if the current message has a telnet flag set; otherwise, <c>false</c>.</value>
        public bool MessageStatusTelnet => (StatusFlags & MsgPacket.StatusFlags.Telnet) == MsgPacket.StatusFlags.Telnet;

        /// <summary>
        /// Indicates if the current message has an OpenAccess flag.
        /// </summary>
        /// <value><c>true</c> if the current message has an OpenAccess flag set; otherwise, <c>false</c>.</value>
        public bool MessageStatusOpenAccess => (StatusFlags & MsgPacket.StatusFlags.OpenAccess) == MsgPacket.StatusFlags.OpenAccess;

        /// <summary>
        /// Gets the sub channel of the current message.
        /// </summary>
        /// <value>The sub channel.</value>
        public int MessageSubChannel => m_msgPacket.SubChannel;

        /// <summary>
        /// Gets the ID of the current message.
        /// </summary>
        /// <value>The message ID.<seealso cref="Common.MsgID"/></value>
        public MsgID MsgID => (MsgID)m_msgPacket.MsgID;

        /// <summary>
        /// Gets index indicating the current message formatting.
        /// </summary>
        /// <value>The index for message formatting.<seealso cref=" Common.MsgType"/></value>
        public int FormatIndex => m_msgPacket.iFormat;
        #endregion

        #region public methods  --------------------------------

        /// <summary>
        /// Get/set if we are in streaming mode. Streaming mode means that an eventual rec
        /// will be required to continue sending/reading. This is used when we populate/parse
        /// datasets for data set updates.
        /// </summary>
        public bool StreamingMode
        {
            get
            {
                return m_msgPacket != null && m_msgPacket.StreamingMode;
            }
            set
            {
                // Throws a null reference if no packet is held; call Prepare or Receive first.
                m_msgPacket.StreamingMode = value;
            }
        }

        /// <summary>
        /// Prepare output stream with the provided message ID.
        /// </summary>
        /// <param name="msgID">ID of message to prepare.</param>
        public virtual void PrepareMsgID(MsgID msgID)
        {
            // A packet still in streaming mode must be ended before a new message starts on this
            // stream.
            if (m_msgPacket != null && m_msgPacket.StreamingMode)
                throw new dgException(dgErrorNumber.dgECHANBUSY);

            Prepare();

            m_msgPacket.MsgID = (byte)msgID;
        }

        /// <summary>
        /// Prepare output stream with the provided message ID and
        /// message formatting index.
        /// </summary>
        /// <param name="msgID">ID of message to prepare.</param>
        /// <param name="iFormat">
        /// Message formatting index of message to prepare <seealso cref="Common.MsgType"/>.
        /// </param>
        public virtual void PrepareMsgID(MsgID msgID, int iFormat)
        {
            PrepareMsgID(msgID);
            m_msgPacket.iFormat = (byte)iFormat;
        }

        /// <summary>
        /// Prepare output stream with the provided numeric result.
        /// </summary>
        /// <param name="result">Message representing result of the request/operation.</param>
        public virtual void PrepareResult(int result)
        {
            // Bit 0 of the status byte carries the result: cleared for zero, set for any other
            // value.
            Prepare();
            int newStatus;
            if (result == 0)
                newStatus = ((byte)StatusFlags & 0xFE);
            else
                newStatus = ((byte)StatusFlags | 0x01);
            m_msgPacket.Status = (byte)newStatus;
        }

        /// <summary>
        /// Prepare output stream with the provided numberic result and
        /// message formatting index.
        /// </summary>
        /// <param name="result">Message representing result of the 
        /// request/operation.</param>
        /// <param name="iFormat">
        /// Message formatting index of message to prepare <seealso cref="Common.MsgType"/>.
        /// </param>
        public virtual void PrepareResult(int result, int iFormat)
        {
            this.PrepareResult(result);
            m_msgPacket.iFormat = (byte)iFormat;
        }

        /// <summary>
        /// Number of bytes available in the current input stream
        /// before the end of message is reached.
        /// </summary>
        internal virtual int BytesAvailableThisPacket {
            get {
                if (m_msgPacket != null) {
                    // Message length minus read position; bytes 0 to 15 of the packet are the
                    // header.
                    return m_msgPacket.MsgLength - (int)m_msgStream.Position;
                } else return 0;
            }
        }

        /// <summary>
        /// Receive next available message from DataGate.
        /// </summary>
        public virtual void Receive()
        {
            try
            {
                this.ReceiveAndThrowOnIOStreamException();
            }
            catch (ChannelIOStreamException)
            {
                // An I/O failure leaves the connection unusable, so the whole multiplexed channel
                // is closed before rethrowing.
                m_mplxChannel.Close();
                throw;
            }
            catch (OperationCanceledException)
            {
                // A cancelled read leaves the rest of the reply unread, so the connection ends too.
                m_mplxChannel.Abort();
                throw;
            }
        }

        /// <summary>
        /// Receive next available message from DataGate.
        /// </summary>
        /// <exception cref="ChannelIOStreamException">
        /// Thrown whenever an unrecoverable underlying IOException condition exists, likely due to the
        /// expected service having exited, or the channel has otherwise experienced an unrecoverable error.
        /// </exception>
        public void ReceiveAndThrowOnIOStreamException()
        {
            if (m_msgPacket != null)
                m_mplxChannel.MsgPacketPool.Return(ref m_msgPacket);  // return used packet from previous chain

            m_msgPacket = m_mplxChannel.Receive(m_subChannel);
            if (m_msgPacket.IOException != null)
            {
                throw new ChannelIOStreamException(m_msgPacket.IOException);
            }

            NewMemoryStream(m_msgPacket.Msg.Array, m_msgPacket.Msg.Offset, m_msgPacket.Msg.Count);

            // Reading starts at byte 16, past the packet header.
            m_msgStream.Position = 16;  // set position past msgID and length bytes
        }

        /// <summary>
        /// Flushes the packet buffer to DataGate. Called internally by get/put byte routines
        /// when needed.
        /// </summary>
        /// <remarks>
        /// This is useful for writing large datasets or input to a call.
        /// If called appropriately, minimal to no buffering is required.
        /// </remarks>
        public void Flush()
        {
            this.SendImpl();
        }

        /// <summary>
        /// Causes all buffered outbound data to be sent to DataGate directly. The call
        /// blocks until the write completes fully.
        /// </summary>
        public void HardFlush()
        {
            // Waits for the send to finish or until cancellation is requested.
            SendImpl().AsyncWaitHandle.WaitOne(m_mplxChannel.CancelerProvider.Canceler);
        }

        System.IAsyncResult SendImpl()
        {
            System.IAsyncResult ret;
            // Without a prepared packet there is nothing to send, so a completed result is
            // returned.
            if (!m_prepared)
            {
                // Completed, but no-op.
                ret = AsyncResult.CompletedResult;
            }
            else
            {
                // The write position is the message length; the short cast limits a message to
                // 32767 bytes.
                m_msgPacket.MsgLength = (short)m_msgStream.Position;
                m_msgPacket.ExtendToMsgLength();
                ret = m_mplxChannel.Send(ref m_msgPacket);
                // Send takes the packet by ref, so the stream must be prepared again before
                // writing.
                m_prepared = false;
            }
            return ret;
        }

        public int ReadByte()
        {
            int ret = -1;

            // At end of data DrawFromStream returns before calling this, so ret keeps its -1.
            DrawFromStream(1, (c) => {
                ret = (c > 0)
                    ? m_msgStream.ReadByte()
                    : c;
                return 1;
            });

            return ret;
        }

        public int Read(byte[] b, int offset, int count)
        {
            return DrawFromStream(count, (c) => {
                // Read copies in chunks that may span packets; offset advances so each chunk lands
                // after the last.
                m_msgStream.Read(b, offset, c);
                offset += c;
                return c;
            });
        }

        /// <summary>
        /// Receives first available input packet, but doesn't check its type.
        /// </summary>
        internal virtual int ReceiveAny()
        {
            if (m_msgPacket != null)
                m_mplxChannel.MsgPacketPool.Return(ref m_msgPacket);  // return used packet from a previous chain

            int bTransferEncrypted = m_mplxChannel.Receive(out m_msgPacket);
            if (m_msgPacket.IOException != null)
            {
                // if it's bad, don't even attempt to salvage.
                m_mplxChannel.Close();
                throw new ChannelIOStreamException(m_msgPacket.IOException);
            }

            NewMemoryStream(m_msgPacket.Msg.Array, m_msgPacket.Msg.Offset, m_msgPacket.Msg.Count);

            m_msgStream.Position = 16; // set position past msgID and length bytes
            return bTransferEncrypted;
        }

        internal void GetDS(out byte[] ds, out int iBegin, out int dsLength)
        {
            ds = m_msgStream.GetBuffer();
            int iMyPos = (int)m_msgStream.Position;

            // Record layout: two big-endian length bytes, then a 9-byte header included in that
            // length, so the data starts 9 bytes past the length and is 9 bytes shorter.
            iBegin = iMyPos + 9;
            dsLength = (ds[iMyPos] << 8 & 0xFF00 | ds[iMyPos + 1] & 0xFF) - 9;
            // The stream is moved to the message end, so the whole record counts as consumed.
            m_msgStream.Position = m_msgPacket.MsgLength;

            // Check to see if we have 0xFF characters embedded that we need to replace
            if (m_msgPacket.MsgLength > dsLength + 16 + 9 + 2)
            {
                int i = 16;
                int j = i;
                int iEndOfDS = m_msgPacket.MsgLength - 3;
                do
                {
                    // j trails i; after the first 0xFF everything is shifted left, dropping one
                    // 0xFF of each doubled pair up to the last three bytes.
                    if (ds[i] == 255)
                    {
                        i++;
                        do
                        {
                            ds[j++] = ds[i++];
                            if (ds[i] == 255) i++;
                        } while (i <= iEndOfDS);
                    }
                    else
                    {
                        i++;
                        j++;
                    }
                } while (i < iEndOfDS);
            }
        }

        /// <summary>
        /// Calls sipper with chunk sizes no larger than what is left in the current packet, pulling
        /// new packets as needed. The loop stops when count bytes are taken or at end of data, so
        /// sipper must return a positive count.
        /// </summary>
        int DrawFromStream(int count, Func<int, int> sipper)
        {
            int bytesCopiedIntoBuffer = 0;
            while (count > bytesCopiedIntoBuffer)
            {
                int readCount = CurrentInputCopyCount(count);
                if (readCount == EOFFLAG)
                    return bytesCopiedIntoBuffer > 0 ? bytesCopiedIntoBuffer : EOFFLAG;

                // Copies the smallest of the Current buffer.
                readCount = Math.Min(readCount, count - bytesCopiedIntoBuffer);
                bytesCopiedIntoBuffer += sipper(readCount);
            }
            return bytesCopiedIntoBuffer;
        }

        public void Skip(int count)
        {
            DrawFromStream(count, (c) => {
                m_msgStream.Seek(c, System.IO.SeekOrigin.Current);
                return c;
            });
        }

        public bool HasMessage => m_msgPacket != null;

        void NewMemoryStream(byte[] buf, int offs, int count)
        {
            if (m_msgStream != null)
                m_msgStream.Dispose();
            // Wraps the packet's own array with a visible buffer, so GetBuffer returns it and
            // writes go straight into the packet.
            m_msgStream = new System.IO.MemoryStream(buf, offs, count, true, true);
        }

        #endregion private methods -------------------------------

        /// <summary>
        /// Reuses the held packet or takes one from the pool, clears it, ensures at least 8192
        /// bytes, and places the write position after the 16-byte header.
        /// </summary>
        public void Prepare()
        {
            if (m_msgPacket == null)
                m_msgPacket = m_mplxChannel.MsgPacketPool.Get();

            m_msgPacket.Clear();
            m_msgPacket.EnsureCapacity(c_defaultChannelBufferSize);
            var msgSegment = m_msgPacket.Msg;
            NewMemoryStream(msgSegment.Array, msgSegment.Offset, m_msgPacket.Capacity);
            m_msgStream.Position = 16;
            m_msgPacket.SubChannel = (byte)m_subChannel;
            m_prepared = true;
        }

        const int c_defaultChannelBufferSize = 8192;


        const int EOFFLAG = -1;
        private int CurrentInputCopyCount(int bytesRequestedCount)
        {
            // On an exhausted packet, a non-streaming one goes back to the pool; a streaming one
            // first sends an empty packet so the peer sends the next one.
            long bytesLeft = m_msgPacket.MsgLength - m_msgStream.Position;
            // Need a new packet?
            if (bytesLeft <= 0)
            {
                if (!m_msgPacket.StreamingMode)
                    m_mplxChannel.MsgPacketPool.Return(ref m_msgPacket);
                else
                {
                    Prepare();
                    try { Flush(); }
                    catch (dgException ex) { throw ex.InnerException; }
                }

                Receive();
                bytesLeft = m_msgPacket.MsgLength - m_msgStream.Position;
                // An empty packet after receiving marks end of data.
                if (bytesLeft <= 0)
                    return EOFFLAG;
            }

            return bytesLeft >= bytesRequestedCount ? bytesRequestedCount : (int)bytesLeft;
        }

        private int CurrentOutputCopyCount(int len)
        {
            // First check to see if we need a new packet. 
            // Blocks until all bytes are written if we fill a packet
            if (m_msgStream.Position >= m_msgStream.Capacity)
            {
                // In streaming mode the peer answers each full packet; if its reply ends
                // streaming, the write stops with EndOfStreamException.
                bool needEnd = m_msgPacket.StreamingMode;
                bool restream = needEnd;

                HardFlush();

                if (restream)
                {
                    Receive();
                    restream = m_msgPacket.StreamingMode;
                }

                Prepare();

                if (needEnd && !restream)
                    throw new System.IO.EndOfStreamException();
            }

            var bytesLeft = m_msgStream.Capacity - m_msgStream.Position;
            // Copies no more than what fits in the current packet.
            int copyCount = (int)Math.Min(len, bytesLeft);
            return copyCount;
        }

        public void Write(byte[] b, int off, int len)
        {
            if (!m_prepared)
                throw new System.IO.IOException(MiscMessages.ChannelOutputStream_NotPreparedExc);

            int pos = 0;
            // Each pass fills at most the rest of the packet; CurrentOutputCopyCount flushes full
            // packets between passes.
            while (len > 0)
            {
                int copyCount;
                try
                {
                    copyCount = CurrentOutputCopyCount(len);
                }
                catch (System.IO.EndOfStreamException)
                {
                    // Break if the Channel is out of Stream mode.
                    break;
                }

                // Write to packet's buffer and update counters and offsets
                m_msgStream.Write(b, off + pos, copyCount);
                pos += copyCount;
                len -= copyCount;
            }
        }

        public void WriteByte(byte b)
        {
            if (!m_prepared)
                throw new System.IO.IOException(MiscMessages.ChannelOutputStream_NotPreparedExc);

            // First check to see if we need a new packet
            //  Blocks until all bytes are written if we fill a packet
            if (m_msgStream.Position >= m_msgStream.Capacity)
            {
                this.HardFlush();  // block and send the current one
                Prepare();                        // set up a new packet
            }

            m_msgStream.WriteByte(b);
        }

        /// <summary>
        /// A negative dsLength writes only a 2-byte length of 2 and no record.
        /// </summary>
        internal void PutDS(byte[] aOutDs, int dsLength, byte TelnetFlags)
        {
            if (dsLength < 0)
            {
                int lenNoDS = 2;
                WriteByte((byte)(lenNoDS >> 8));
                WriteByte((byte)lenNoDS);
            }
            else
            {
                // Length covers the data, the 7-byte header and the 2-byte 0xFF 0xEF trailer; the
                // packet adds the 16-byte header and the 2 length bytes.
                int dsLengthWHeader = dsLength + s_telnetHeader.Length + 2; // 2 bytes overhead
                int lenPacket = dsLengthWHeader + 16 + 2;    // Full Message length
                                                             // (for us + 2 bytes overhead)

                bool normal = false;
                do
                {
                    // Assume we can get all of this in one buffer. Maybe we will die due to double 0xFF
                    if (lenPacket + 10 > m_msgStream.GetBuffer().Length)
                    {
                        Prepare();
                        m_msgPacket.ResizeAndClearHeader(lenPacket + 10);

                        var msgSegment = m_msgPacket.Msg;
                        NewMemoryStream(msgSegment.Array, msgSegment.Offset, msgSegment.Count);
                        lenPacket = dsLengthWHeader + 16 + 2;
                    }

                    byte msgLenHigh = (byte)(dsLengthWHeader >> 8);
                    WriteByte(msgLenHigh); if (msgLenHigh == 0xFF) { lenPacket++; WriteByte(msgLenHigh); }
                    byte msgLenLow = (byte)dsLengthWHeader;
                    WriteByte(msgLenLow); if (msgLenLow == 0xFF) { lenPacket++; WriteByte(msgLenLow); }

                    Write(s_telnetHeader, 0, 5);
                    WriteByte(TelnetFlags);
                    Write(s_telnetHeader, 6, 1);

                    for (int i = 0; i < dsLength; i++)
                    {
                        WriteByte(aOutDs[i]);
                        if (aOutDs[i] == 0xFF)
                        {
                            if (++lenPacket > m_msgStream.GetBuffer().Length)
                                break;
                            WriteByte(aOutDs[i]);
                        }
                    }

                    if (lenPacket <= m_msgStream.GetBuffer().Length)
                    {
                        WriteByte(0xFF);
                        WriteByte(0xEF);
                        normal = true;
                    }
                } while (!normal);
            }

            // The packet is always marked for the telnet sub-channel, even for the empty record.
            m_msgPacket.SubChannel = (int)Channel.SubChannels.Telnet;
        }

        /// <summary>
        /// Performs a last flush, opens the channel stream to SSL encryption, using the
        /// named certificate and sends the last packet.
        /// </summary>
        /// <param name="sslOpts">SSL options that will override and/or be passed to the DataGate service.</param>
        /// <param name="sslCertName">The name of the (remote or local) certificate that the DataGate service
        /// and client will authenticate against.</param>
        public void FlushAndInitSsl(SslOptions sslOpts, string sslCertName)
        {
            if (m_prepared)
            {
                m_msgPacket.MsgLength = (short)m_msgStream.Position;
                m_msgPacket.ExtendToMsgLength();
                // The packet is handed to the multiplexed channel along with the switch to SSL and
                // is not kept here, so this stream must prepare a new one.
                m_mplxChannel.SendAndSslReopen(m_msgPacket, m_subChannel, sslOpts, sslCertName);
                m_msgPacket = null;
                m_prepared = false;
            }
        }

        /// <summary>
        /// Performs a last flush, closes SSL encryption on the channel, and reverts to plain text mode, and
        /// sends the last packet in plaintext.
        /// </summary>
        public void CloseSslAndFlush()
        {
            if (m_prepared)
            {
                m_msgPacket.MsgLength = (short)m_msgStream.Position;
                m_msgPacket.ExtendToMsgLength();
                m_mplxChannel.InsecureReopenAndSend(m_msgPacket);
                m_msgPacket = null;
                m_prepared = false;
            }
        }
    } // class ChannelIOStream
}
