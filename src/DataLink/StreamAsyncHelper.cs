using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.DataLink;
using Properties = CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.DataGate.DataLink
{
    /// <summary>
    /// This class encapsulates the handling of Async sockets.
    /// 
    /// This class is an applied use of the template method pattern ( http://en.wikipedia.org/wiki/Template_method_pattern ). 
    /// In this case the abstract base class is this class, and AuthenticatingSyncHelper and SslAsyncHelper override
    /// methods to augment (but not replace) behavior in this class.
    /// </summary>
    internal class StreamAsyncHelper : ISocketAsyncHelper, IDisposable, ICancelerProvider
    {
        ManualResetEvent m_needsDispose;
        CancellationTokenSource m_disposeCanceler;
        CancellationTokenSource m_linkedTokenSource;

        /// <summary>
        /// Template version of GetByteRead.
        /// </summary>
        internal static int GetByteReadReturn( byte[] buf, int offset, int cBytes )
        {
            return cBytes == 1 ? buf[offset] : -1; // If we read 1 byte, return it, or else return EOF.
        }

        internal static async Task<int> ReadByteWithBufferAsync( Stream stream, byte[] buf, int offset, CancellationToken ct )
        {
            var unread = buf;
            var unr_off = offset;
            var cBytes = await stream.ReadAsync( buf, offset, 1, ct ).ConfigureAwait( false );
            return GetByteReadReturn( unread, unr_off, cBytes );
        }

        internal static async Task<int> ReadByteAsync( Stream stream, CancellationToken ct )
        {
            return await ReadByteWithBufferAsync( stream, new byte[1], 0, ct ).ConfigureAwait( false );
        }

        protected virtual async Task StartSendHelperAsync( MsgPacket mp )
        {
            var sendBuffer = mp.Msg;
            await Stream.WriteAsync( sendBuffer.Array, sendBuffer.Offset, sendBuffer.Count, Canceler ).ConfigureAwait( false );
        }

        /// <summary>
        /// Reads the requested bytes into the packet, processes them, and reports a complete packet to the user.
        /// 
        /// <para>If the packet is not yet complete, the remaining bytes are read before returning.  Once a packet is received
        /// and the user has not marked it as full, the next receive is started.</para>
        /// </summary>
        private async Task<int> StartReceiveImplInternalAsync( MsgPacket mp, int cBytesRequested )
        {
            int cBytesRead = 0;
            // Read the bytes.
            try
            {
                mp.EnsureCapacity( mp.Size + cBytesRequested ); // Need this because up a layer, we are using socket receive packet sizes that don't fit in an uint16.
                var msg = mp.Msg;
                cBytesRead = await Stream.ReadAsync( msg.Array, msg.Count, cBytesRequested, Canceler ).ConfigureAwait( false );
            }
            catch (ObjectDisposedException)
            {
                // The stream was closed or disposed.  Connection's already gone.
                return 0;
            }

            mp.ExtendOrTruncate( cBytesRead );

            // If there are 0 bytes, fire IOFailure.
            if (cBytesRead < 1)
            {
                var exEos = GetEosException();
                User.IOFailure( this, new MsgPacketEventArgs( mp, cBytesRead, exEos ) );
                if (m_needsDispose != null)
                {
                    // Signal anyone waiting for the server to close the connection.
                    m_needsDispose.Set();
                }
                return 0;
            }

            // Process data we just read.
            bool bIsFull;
            int cMoreToRead;
            int cPacketBytes = User.ProcessPacket( mp, cBytesRead, out cMoreToRead, out bIsFull );

            if (cMoreToRead > 0)
            {
                // cMoreToRead is set when the packet is not yet complete, so finish out the rest of it.
                await StartReceiveImplInternalAsync( mp, cMoreToRead ).ConfigureAwait( false );
                return cPacketBytes;
            }

            MsgPacket mpDone;
            User.ReceiveComplete( this, new MsgPacketEventArgs( mp, cPacketBytes ), out mpDone );
            if (!bIsFull)
            {
                // Start the next packet unless the user marked this one as full.
                StartReceive( mpDone );
            }

            return cPacketBytes;
        }

        private static bool WaitUnlessDisposed<T>( ref T waitHandle, int waitTimeoutInMillis = 500 ) where T: WaitHandle
        {
            bool bDisposed;
            while (true)
            {
                try
                {
                    bool? nullableIsSignaled = waitHandle?.WaitOne( waitTimeoutInMillis );

                    // A null handle means we have already been disposed.
                    if (!nullableIsSignaled.HasValue)
                    {
                        bDisposed = true;
                        break;
                    }

                    if (!nullableIsSignaled.Value)
                    {
                        continue;
                    }

                    bDisposed = false;
                }
                catch (System.ObjectDisposedException)
                {
                    // This happens if while we are waiting the helper is disposed.
                    bDisposed = true;
                }
                break;
            }

            return bDisposed;
        }

        public StreamAsyncHelper(TcpClient c, Stream s, ISocketAsyncUser user, ICancelerProvider cp)
        {
            this.Client = c;
            User = user;
            Stream = s;
            m_needsDispose = new ManualResetEvent( false );
            CancelerProvider = cp;
            m_disposeCanceler = new CancellationTokenSource();
            m_linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource( m_disposeCanceler.Token, CancelerProvider.Canceler );
        }

        public StreamAsyncHelper(TcpClient c, ISocketAsyncUser user, ICancelerProvider cp) : this(c, new NetworkStream(c.Client), user, cp) { }

        public TcpClient Client { get; protected set; }

        public Stream Stream { get; private set; }

        public ICancelerProvider CancelerProvider { get; }

        public CancellationToken Canceler { get { return m_linkedTokenSource.Token; } }

        public virtual Stream DetachStream()
        {
            var s = Stream;
            Stream = null;
            return s;
        }

        public ISocketAsyncUser User { get; set; }

        public virtual IAsyncResult StartSend( MsgPacket mp )
        {
            return Task.Run( async () =>
            {
                try
                {
                    await StartSendHelperAsync( mp );

                    // We may have been closed since we sent the bytes.
                    if (Stream != null)
                    {
                        User.SendComplete( this, new MsgPacketEventArgs( mp, mp.MsgLength ) );
                    }
                }
                catch (Exception e)
                {
                    // We don't want to throw to SocketAsyncSecureHelper.EndSend since it doesn't handle AuthenticatingSyncHelper.EndSend's events in an
                    // elegant manner (the event is attempted to be fabricated syncrhronously, which will throw a ComponentModel.InvalidEnumArgumentException).
                    // So here we stay on the same pathway.
                    User.IOFailure( this, new MsgPacketEventArgs( mp, 0, e ) );
                }

                // We need to return an IAsyncResult for the caller to call EndSend on, so just give it mp since it is currently unused by all overrides.
                return mp;
            }, Canceler );
        }

        /// <summary>
        /// Starts receiving the next packet on a background task.  Failures are reported to the user through IOFailure.
        /// </summary>
        public virtual void StartReceive( MsgPacket mp )
        {
            Debug.Assert( mp.Msg.Array != null );
            mp.Clear();

            Func<Task> a = async () =>
            {
                try
                {
                    await StartReceiveImplInternalAsync( mp, 16 );
                }
                catch (Exception e)
                {
                    User.IOFailure( this, new MsgPacketEventArgs( mp, 0, e ) );
                }
            };

            Task.Run( a, Canceler );
        }

        protected virtual EndOfStreamException GetEosException()
        {
            return new EndOfStreamException( Properties.MiscMessages.SocketAsyncHelper_EOS );
        }

        public void WaitForServerCloseAndDispose()
        {
            WaitUnlessDisposed( ref m_needsDispose );
            Dispose();
        }

        public void Dispose()
        {
            Dispose( true );
        }

        protected virtual void Dispose(bool bIsDisposing)
        {
            Debug.Assert( bIsDisposing, "Unexpected finalizer call" );

            if (bIsDisposing)
            {
                CancellationTokenSource cts = Interlocked.Exchange( ref m_disposeCanceler, null );
                if (cts != null)
                {
                    cts.Cancel();
                    cts.Dispose();
                    m_linkedTokenSource.Dispose();
                }
                ManualResetEvent mre = Interlocked.Exchange( ref m_needsDispose, null );
                if (mre != null)
                {
                    mre.Set();
                    mre.Dispose();
                }
            }
        }
    }
}
