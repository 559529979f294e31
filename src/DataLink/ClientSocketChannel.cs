/*
 * Opens a client TCP connection for the channel and hands it to the multiplexing layer. Open
 * normalizes the host and port, then blocks on ConnectAsync under the channel's cancellation
 * token. ConnectAsync resolves the name through CancelableTask, gets a connected socket from
 * SocketConnectAsync, and swaps it into the TcpClient held in m_socket. Any failure disposes and
 * clears m_socket, and socket errors are rethrown as dgException with a mapped error number. Close
 * and the finalizer both go through Dispose, which releases m_socket before the base channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace CYRIVO.DataGate.DataLink
{
    #region Client Channel Derivations

    internal class ClientSocketChannel : Channel
    {
        private const int DefaultPort = 5042;

        internal ClientSocketChannel(Common.ICancelerProvider cp) : base(cp)
        { }

        ~ClientSocketChannel()
        {
            Dispose(false);
        }

        /// <summary>
        /// Created in Open, its underlying Socket is replaced by ConnectAsync; null after Dispose
        /// or a failed Open.
        /// </summary>
        private TcpClient m_socket;

        public void Open(string host, int port)
        {
            // "*LOCAL" in any letter case becomes the IPv4 loopback address, and port 0 selects
            // DefaultPort.
            if ("*LOCAL".Equals(host, StringComparison.OrdinalIgnoreCase)) host = "127.0.0.1";
            if (port == 0) port = ClientSocketChannel.DefaultPort;

            try
            {
                m_socket = new TcpClient();
                try
                {
                    // The connect runs on the thread pool while the caller blocks; if the token
                    // fires first, Wait throws OperationCanceledException, which the outer catch
                    // cleans up after and rethrows unchanged.
                    Task.Run(async () => await ConnectAsync(host, port)).Wait(Canceler);
                }
                catch (AggregateException aex) when (aex.Flatten().InnerExceptions.OfType<System.Net.Sockets.SocketException>().Any())
                {
                    // The first SocketException is unwrapped from the flattened aggregate so the
                    // outer catch can translate it into a product error code; aggregates without
                    // one propagate as they are.
                    throw aex.Flatten().InnerExceptions.OfType<System.Net.Sockets.SocketException>().First();
                }
                // The socket reaches the multiplexing layer only once connected; if InitialOpen
                // throws, the same cleanup runs.
                MplxChannel.InitialOpen(m_socket, CancelerProvider);
            }
            catch (Exception ex)
            {
                m_socket.Dispose();
                m_socket = null;
                var socketEx = ex as System.Net.Sockets.SocketException;
                if (socketEx != null)
                {
                    // Codes with no mapping (dgEUNKNOWN) fall back to dgEiSOCKETIO, and the
                    // original exception is kept as the inner one.
                    var dge = SocketError.GetDgError(socketEx.ErrorCode);
                    if (dge == Common.dgErrorNumber.dgEUNKNOWN) dge = Common.dgErrorNumber.dgEiSOCKETIO;
                    throw new Common.dgException(dge, socketEx);
                }
                throw;
            }
        }

        #region DNS Resolution

        /// <summary>
        /// Resolve the host to its IP addresses (observing cancellation), call SocketConnectAsync with them
        /// and attach the connected socket to the TcpClient.
        /// </summary>
        private async Task<int> ConnectAsync(string host, int port)
        {
            // The lookup is raced against cancellation. An empty result is reported as
            // HostNotFound, so Open maps it like any other socket error.
            var addresses = await CancelableTask(() => Dns.GetHostAddressesAsync(host), Canceler).ConfigureAwait(false);
            if (addresses.Length < 1) throw new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.HostNotFound);

            var socket = await SocketConnectAsync(addresses, port).ConfigureAwait(false);
            if (socket == null || !socket.Connected) throw new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.NotConnected);
            // The TcpClient's own unconnected socket is swapped for the connected one and then
            // disposed so it is not leaked.
            var deadSocket = m_socket.Client;
            m_socket.Client = socket;
            deadSocket?.Dispose();

            return 0;
        }

        /// <summary>
        /// Split the incoming addresses into 2 enumerations of IPAddress objects based on AddressFamily (InterNetworkV6 and InterNetwork)
        /// and try to connect to them, the IPv6 ones first, then the IPv4 ones.
        /// </summary>
        /// <param name="addresses">Addresses to attempt connecting to</param>
        /// <param name="port">Port to connect to</param>
        private Task<Socket> SocketConnectAsync(IEnumerable<IPAddress> addresses, int port)
        {
            if (addresses == null || !addresses.Any())
            {
                throw new ArgumentException("Cannot be null or empty.", "addresses");
            }
            var ipAddrsV6 = addresses.Where(ip => ip.AddressFamily == AddressFamily.InterNetworkV6);
            var ipAddrsV4 = addresses.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork);

            //Attempt to determine if the system only supports IPv4
            var trialSocket = new Socket(SocketType.Stream, ProtocolType.Tcp);

            var addressesToTry = trialSocket.DualMode
                ? ipAddrsV6.Concat(ipAddrsV4)
                : ipAddrsV6.Where(a => a.IsIPv4MappedToIPv6).Select(a => a.MapToIPv4()).Concat(ipAddrsV4).Distinct();

            //Setup the task result
            var tcs = new TaskCompletionSource<Socket>();

            //Always make sure to observe the CancellationToken
            var cancellationReg = Canceler.Register(() => tcs.TrySetCanceled());

            try
            {
                // With nothing left to try, the task faults with AddressFamilyNotSupported instead of
                // attempting a connect.
                if (!addressesToTry.Any())
                {
                    trialSocket.Dispose();
                    // No "compatible" IP addresses to try.  So we violate the UNIX paradigm and complain....
                    tcs.TrySetException(new SocketException((int)System.Net.Sockets.SocketError.AddressFamilyNotSupported));
                    return tcs.Task;
                }
                // OK.  We got our IP Addresses all tidily organized for the connection call,
                // so we now call the Socket.BeginConnect() async version.
                // In the AsyncCallback we take the Socket from the async state and call EndConnect().
                // If that succeeds, the socket becomes the task result; otherwise the trial socket
                // is disposed and the task is canceled or faulted with the exception.
                trialSocket.BeginConnect(addressesToTry.ToArray(), port, iar =>
                {
                    try
                    {
                        // The trial socket arrives as the async state; on success that same socket
                        // becomes the task result and is owned by ConnectAsync from then on.
                        var sock = iar.AsyncState as Socket;
                        sock.EndConnect(iar);
                        tcs.TrySetResult(sock);
                    }
                    catch (OperationCanceledException)
                    {
                        trialSocket.Dispose();
                        tcs.TrySetCanceled();
                    }
                    catch (Exception ex)
                    {
                        trialSocket.Dispose();
                        tcs.TrySetException(ex);
                    }
                }, trialSocket);
                return tcs.Task;
            }
            finally
            {
                cancellationReg.Dispose();
            }
        }

        #endregion

        public override void Close()
        {
            Dispose(true);
        }

        /// <summary>
        /// m_socket is null-checked and then cleared, so a second call only reaches base.Dispose.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            m_socket?.Dispose();
            m_socket = null;
            base.Dispose(isDisposing);
        }

        /// <summary>
        /// Returns proc's result, or throws TaskCanceledException if the token fires first. A
        /// losing proc task is abandoned rather than stopped, and the registration is released on
        /// exit either way.
        /// </summary>
        private static async Task<T> CancelableTask<T>(Func<Task<T>> proc, CancellationToken c)
        {
            var tcs = new TaskCompletionSource<T>();
            using (c.Register(() => tcs.TrySetCanceled()))
            {
                var firstCompleted = await Task.WhenAny(proc(), tcs.Task).ConfigureAwait(false);
                // Awaiting the winning task a second time surfaces its result or its exception.
                return await firstCompleted.ConfigureAwait(false);
            }
        }
    }
    #endregion
}
