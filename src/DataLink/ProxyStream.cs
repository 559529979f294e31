/*
 * The stream a security layer (SslStream, NegotiateStream) is built on while the channel switches
 * to it. It carries the handshake and the later traffic straight over the stream of the helper
 * that was current (the plain socket stream, or the SSL stream under Negotiate). That helper
 * still has one receive pending when the proxy becomes its user; the bytes of that receive come
 * first, its read loop then stops, and every later read goes to the inner stream itself.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.DataGate.DataLink
{
    internal class ProxyStream : Stream, ISocketAsyncUser
    {
        private ISocketAsyncHelper m_helper;
        private readonly ISocketAsyncUser m_outer;
        private readonly int m_subchannel;
        private readonly CancellationToken m_canceler;
        // Set once the helper's pending receive has ended; its bytes wait in m_pending.
        private readonly ManualResetEventSlim m_innerStopped = new ManualResetEventSlim(false);
        private readonly object m_lock = new object();
        private byte[] m_pending;
        private int m_oPending;
        private Exception m_innerError;

        public ProxyStream(ISocketAsyncHelper helper, ISocketAsyncUser outer, int subchannel)
        {
            m_helper = helper;
            m_outer = outer;
            m_subchannel = subchannel;
            m_canceler = helper.Canceler;
            InnerStream = helper.Stream;
        }

        /// <summary>
        /// The stream under the proxy; it stays open when the proxy is disposed.
        /// </summary>
        public Stream InnerStream { get; }

        /// <summary>
        /// The helper the proxy stands on (null once detached).
        /// </summary>
        public ISocketAsyncHelper AsyncHelper { get { return m_helper; } }

        /// <summary>
        /// Gives the helper back to the channel, which becomes its user again.
        /// </summary>
        public ISocketAsyncHelper DetachHelper()
        {
            return Interlocked.Exchange(ref m_helper, null);
        }

        #region Stream

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }

        public override void Flush() { InnerStream.Flush(); }

        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            return InnerStream.FlushAsync(cancellationToken);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            InnerStream.Write(buffer, offset, count);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return InnerStream.WriteAsync(buffer, offset, count, cancellationToken);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            m_innerStopped.Wait(m_canceler);
            int cTaken;
            if (TakePending(buffer, offset, count, out cTaken))
                return cTaken;
            return InnerStream.Read(buffer, offset, count);
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            if (!m_innerStopped.IsSet)
                await Task.Run(() => m_innerStopped.Wait(m_canceler), cancellationToken).ConfigureAwait(false);
            int cTaken;
            if (TakePending(buffer, offset, count, out cTaken))
                return cTaken;
            return await InnerStream.ReadAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Serves the bytes of the helper's last receive first; its failure is thrown once they
        /// are gone.
        /// </summary>
        private bool TakePending(byte[] buffer, int offset, int count, out int cTaken)
        {
            lock (m_lock)
            {
                cTaken = 0;
                if (m_pending != null)
                {
                    cTaken = Math.Min(count, m_pending.Length - m_oPending);
                    Array.Copy(m_pending, m_oPending, buffer, offset, cTaken);
                    m_oPending += cTaken;
                    if (m_oPending == m_pending.Length)
                        m_pending = null;
                    return true;
                }
                if (m_innerError != null)
                    throw new IOException(MiscMessages.SocketAsyncHelper_EOS, m_innerError);
                return false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                m_innerStopped.Dispose();
            base.Dispose(disposing);
        }

        #endregion

        #region ISocketAsyncUser

        /// <summary>
        /// Whatever the helper read is raw stream data: it is taken as it is and the read loop
        /// stops, so that the inner stream has one reader only.
        /// </summary>
        int ISocketAsyncUser.ProcessPacket(MsgPacket m, int cBytesRead, out int cBytesToRead, out bool stopReadLoop)
        {
            cBytesToRead = 0;
            stopReadLoop = true;
            return m.Size;
        }

        void ISocketAsyncUser.ReceiveComplete(object o, MsgPacketEventArgs args, out MsgPacket forNextRecv)
        {
            var mp = args.MsgPacket;
            var msg = mp.Msg;
            lock (m_lock)
            {
                m_pending = new byte[msg.Count];
                Array.Copy(msg.Array, msg.Offset, m_pending, 0, msg.Count);
                m_oPending = 0;
                if (m_pending.Length == 0)
                    m_pending = null;
            }
            m_outer.Return(ref mp);
            forNextRecv = null;
            m_innerStopped.Set();
        }

        bool ISocketAsyncUser.TryTake(int key, out MsgPacket pkt)
        {
            return m_outer.TryTake(key, out pkt);
        }

        void ISocketAsyncUser.Return(ref MsgPacket pkt)
        {
            m_outer.Return(ref pkt);
        }

        void ISocketAsyncUser.SendComplete(object o, MsgPacketEventArgs args)
        {
            m_outer.SendComplete(o, args);
        }

        /// <summary>
        /// A failed receive ends the proxy's reads with that failure, and the channel's reader of
        /// this subchannel gets it as well.
        /// </summary>
        void ISocketAsyncUser.IOFailure(object o, MsgPacketEventArgs args)
        {
            lock (m_lock)
                m_innerError = args?.Exception ?? new EndOfStreamException(MiscMessages.SocketAsyncHelper_EOS);
            m_innerStopped.Set();
            if (args?.MsgPacket != null)
                args.MsgPacket.SubChannel = (byte)m_subchannel;
            m_outer.IOFailure(o, args);
        }

        #endregion
    }
}
