namespace CYRIVO.DataGate.DataLink {
    using CYRIVO.DataGate.Client.Properties;
    using CYRIVO.Services;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Authentication;
    using System.Threading;
    using System.Threading.Tasks;
    using CYRIVO.DataGate.Common;
	
	/// <summary>
	/// Holds send and receive requests that arrive before authentication finishes and replays them
	/// in arrival order afterwards.
	/// </summary>
	internal abstract class SocketAsyncSecureHelper : StreamAsyncHelper, ISecurityProtocolSocketHelper {
		#region Authentication Members
		/// <summary>
		/// null means authentication has not finished, true succeeded, false failed; once set it is
		/// never reset here.
		/// </summary>
		private bool? m_isAuthenticated; 
		private Task m_authTask;
		private readonly object m_authenticationCycleLock = new object();
		readonly Queue<MsgWaiter> m_waitingForAuth;
		struct MsgWaiter {
			public MsgPacket m_waiter;
			public bool m_isForSend;
		}
		#endregion Authentication Members

		#region ctor
		/// <summary>
		/// To be used for Authenticated Streams (e.g. NegotiateStream) Proxy is an inner ProxyStream.
		/// </summary>
		public SocketAsyncSecureHelper (TcpClient client, 
			ISocketAsyncUser user,
			ProxyStream proxyStream,
			AuthenticatedStream authStream, ICancelerProvider cp)
			:base(client, authStream, user, cp) {
			m_waitingForAuth = new Queue<MsgWaiter>(2);
			m_isAuthenticated = null;
			this.Proxy = proxyStream;
			m_proxyWrappedStream = proxyStream.InnerStream;
			m_authTask = null;
            // Starts signalled so the first send passes the write gate.
            m_writeComplete = new AutoResetEvent(true);
		}
		#endregion ctor

		#region StreamCTN
		public override Stream DetachStream() {
			// Hands the stream under the proxy to the caller; later calls return null.
			Stream stream = m_proxyWrappedStream;
			m_proxyWrappedStream = null;
			return stream;
		}
		private Stream m_proxyWrappedStream;
		#endregion StreamCTN

		#region Proxy
		public ProxyStream Proxy { get; }

		#region authentication done event
		public event EventHandler AuthenticationCompleted;
		#endregion
		#endregion Proxy

        #region WaitHandle Fixation
        AutoResetEvent m_writeComplete;
        #endregion WaitHandle Fixation

		#region ISecurityProtocolSocket

        #region OP Helpers
		public bool IsProtectedStream { get { return AuthStream.IsAuthenticated && (AuthStream.IsEncrypted || AuthStream.IsSigned); } }

		#region IStreamWrapperProtocol
		public AuthenticatedStream AuthStream { get { return (Stream as AuthenticatedStream); } }
		#endregion IStreamWrapperProtocol
		#endregion OP Helpers

		#region IAsyncSocketProtocol
		public sealed override void StartReceive (MsgPacket mp) {
			IAsyncResult ia;
			// When true, the packet was queued and will be received after authentication.
			if (!AuthenticateIfNecessary(mp, isForSend:false, asyncResult: out ia))
			    base.StartReceive(mp);
		}

		public sealed override IAsyncResult StartSend(MsgPacket mp) {
			IAsyncResult ia;
			if (AuthenticateIfNecessary(mp, isForSend: true, asyncResult:out ia))
				return ia;

            Task<MsgPacket> resultTask = null;
            var writeGate = m_writeComplete;
            // Serializes sends: each waits for the previous one to finish or for cancellation.
            if (writeGate != null) writeGate.WaitOne(Canceler);
            try {
                resultTask = base.StartSend(mp) as Task<MsgPacket>;
            }
            catch {
                // Release the gate on a synchronous failure, or every later send would block.
                m_writeComplete?.Set();
                throw;
            }
            /* Release write gate unless nested Send() */ resultTask.ContinueWith(t => m_writeComplete?.Set());
		    return resultTask;
		}
		#endregion IAsyncSocketProtocol
		#endregion ISecurityProtocolSocket

		#region Authentication
        public bool EnsureAuthenticated() {
            // Fast path without the lock once the outcome is known.
            if (m_isAuthenticated.HasValue) return m_isAuthenticated.Value;
            IAsyncResult ia = null;
            lock (m_authenticationCycleLock) {
                if (m_isAuthenticated == null) {
                    if (m_authTask == null) {
                        IAsyncResult auth;
                        AuthenticateIfNecessaryImpl(mp: null, isForSend: false, block: false, asyncResult: out auth);
                        // A task must exist after starting authentication; otherwise there is
                        // nothing to wait on.
                        if (m_authTask == null) throw new InvalidOperationException();
                    }
                    ia = m_authTask;
                }
            }
            // Waiting happens outside the lock because the completion path needs the same lock.
            if (ia != null && !ia.IsCompleted) ia.AsyncWaitHandle.WaitOne(Canceler);
		    // A cancelled or failed attempt leaves the state null, which reads as false.
		    return m_isAuthenticated.GetValueOrDefault();
		}
        protected virtual bool AuthenticateIfNecessary (MsgPacket mp, bool isForSend, out IAsyncResult asyncResult) {
			if (m_isAuthenticated.HasValue) {
				asyncResult = null;
				return false;
			}

			lock (m_authenticationCycleLock) {
				return AuthenticateIfNecessaryImpl(mp, isForSend, block: false, asyncResult: out asyncResult);
			}
		}

		private bool AuthenticateIfNecessaryImpl(MsgPacket mp, bool isForSend, bool block, out IAsyncResult asyncResult) {
			if (m_isAuthenticated.HasValue || AuthStream.IsAuthenticated) {
				// We should never reach this, but just in case...
				asyncResult = null;
				return false;
			}

			// Packets are queued before the task starts so completion cannot miss them.
			if (mp != null) m_waitingForAuth.Enqueue(new MsgWaiter { m_waiter = mp, m_isForSend = isForSend });

			if (m_authTask == null) {

                // Clean-up after the authentication attempt is complete
				m_authTask = Task.Run(async () => {
					try {
						await AuthenticateAsClientAsync();
					}
					catch (Exception ex) {
						// With nothing queued there is nobody to notify, so the failure surfaces
						// through the task.
						MsgPacket mpFirst;
						lock (m_authenticationCycleLock) {
							if (!m_waitingForAuth.Any()) throw; // blow like all the OTHER Async failure modes
							mpFirst = m_waitingForAuth.First().m_waiter;
						}
						User.IOFailure(this, new MsgPacketEventArgs(mpFirst, 0, ex)); // Pump to UI
						return;
					}
					AuthenticationComplete();
				}, Canceler).ContinueWith(_ => { // this is the cleanup back to Nulll in its own continuation
					lock (m_authenticationCycleLock) {
						m_authTask = null;
					}
				});
			}

		    if (block) { m_authTask.Wait(Canceler); }

			// We were passed a user's MsgPacket (MTE) to send or receive, but authentication is not complete
			//  - stored it for restarting when authentication is done
			//  - it will be processed in AuthenticationComplete()
			//  - return true to FAKE the caller out, so that they don't actually send/receive
			asyncResult = m_authTask; // Represent this choice point of held-in-wings user mp request waiting for auth...
			// True only when a packet was queued, telling the caller not to do the I/O itself.
			return mp != null;
		}
		protected abstract Task<int> AuthenticateAsClientAsync();
		protected abstract void ValidateAuthentication();
		protected abstract override EndOfStreamException GetEosException();

		private void AuthenticationComplete() {
			lock (m_authenticationCycleLock) {
				try {
					ValidateAuthentication();
					while (m_waitingForAuth.Any())   // stored in AuthenticateIfNecessary if authentication was not completed
					{
						var set = m_waitingForAuth.Dequeue();   // dequeue earliest to maintain chronological order
                        // Each queued send is awaited before the next so the wire order matches
                        // the queue order.
                        if (set.m_isForSend) base.StartSend(set.m_waiter).AsyncWaitHandle.WaitOne(Canceler);
                        else base.StartReceive(set.m_waiter);
                    }
                    m_isAuthenticated = true;
				}
				catch (Exception ex) when (ex is AuthenticationException || ex is ArgumentException || ex is InvalidOperationException || ex is NotSupportedException || ex is ObjectDisposedException || ex is InvalidCredentialException || ex is AbandonedMutexException || ex is System.IO.IOException) {
                    // Queued packets stay queued and unsent; only the first is reported with the
                    // failure.
                    m_isAuthenticated = false;    // don't restart queued I/O
                    MsgPacket mpFirst = m_waitingForAuth.Any() ? m_waitingForAuth.First().m_waiter : null; // Ping a TMT() in an extreme case only of a Dispose() coming as we are Authenticating
                    User.IOFailure(this, new MsgPacketEventArgs(m:mpFirst, cRawBytes: 0, e: ex)); 
                }
            }
			// Raised outside the lock, after success or handled failure.
			this.AuthenticationCompleted?.Invoke(this, EventArgs.Empty);
		}

		#endregion Authentication
        
        #region Dispose
        protected override void Dispose(bool bIsDisposing) {
            if (bIsDisposing) {
                // Swap to null first so concurrent senders stop using the gate before it is
                // disposed.
                var writeGate = Interlocked.Exchange(ref m_writeComplete, null);
                if (writeGate != null) {
                    // Gives an in-flight send up to 50 ms to release the gate before disposal.
                    writeGate.WaitOne(50);     // wait for SWR or SendMsgPackedBlock() to occur not that at AM it is an out going TargetMessageException or an incoming IOFailure
                    writeGate.Dispose();
                }
            }
            base.Dispose(bIsDisposing);
        }
        #endregion
    }

}
