using System;
using System.Collections;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Net.Security;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.DataGate.DataLink
{
	/// <summary>
	/// One TCP connection shared by three subchannels, each with its own inbound queue; the current
	/// socket helper can be swapped for TLS or Negotiate helpers mid-session.
	/// </summary>
	internal class MplxChannel : ISocketAsyncUser, IDisposable
	{
		private ISocketAsyncHelper m_helper;
		private readonly object    m_authenticationLock;
		private readonly BlockingCollection<MsgPacket>[] m_bcin;

		public event EventHandler	Disposed;

		public MplxChannel(MsgPacketPool msgPacketPool, ICancelerProvider cp)
		{
			MsgPacketPool = msgPacketPool;
			Security   = new ChannelSecurity();
			// Three inbound queues, indexed by packet SubChannel; an index of 3 or more throws.
			m_bcin     = new BlockingCollection<MsgPacket>[3];
			for(int i=0; i < m_bcin.Length; i++)
			{
				var bq = new MsgPacketQ();
				m_bcin[i] = new BlockingCollection<MsgPacket>(bq);
			}
			m_authenticationLock = new object();
			CancelerProvider     = cp;
		}

		public ICancelerProvider CancelerProvider { get; }
		private CancellationToken Canceler => CancelerProvider.Canceler;
		public MsgPacketPool    MsgPacketPool { get; }
		public ChannelSecurity  Security      { get; private set; }

		/// <summary>
		/// Order matters: secure streams and their proxy go first, then the base stream, then the
		/// socket, and the helper last.
		/// </summary>
		private static void CloseHelpers(ISocketAsyncHelper helper)
		{
			// incl any SSL Streams
			if(helper is SocketAsyncSecureHelper secureHelper)
			{
				secureHelper.DetachStream()?.Dispose();
				secureHelper.Proxy.Dispose();
			}
			helper.Stream.Dispose();

			var client    = helper.Client;
			if(client != null)
			{
				try
				{
					// Shutdown can throw on a socket the peer already dropped; Close must still
					// run.
					client.Client?.Shutdown(SocketShutdown.Both);
				}
				catch(SocketException)
				{ /* things often go sideways when Shutting Down */ }
				client.Close();
			}
			helper.Dispose();
		}

		public void Close()
		{
			// The atomic swap makes Close run its teardown once even if called concurrently; later
			// calls see null and do nothing.
			var helper = Interlocked.Exchange(ref m_helper, null);
			if(helper != null)
			{
				// Completing the queues first wakes blocked Receive callers before the socket goes
				// away.
				StopSendingAndReceiving();
				CloseHelpers(helper);
				Disposed?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Ends the connection as Close does, but raises no Disposed, so the channel's users stay in
		/// place; what is queued is dropped. It follows a cancelled exchange, whose reply would
		/// otherwise be read as the next call's: later calls find the queues complete and fail.
		/// </summary>
		public void Abort()
		{
			var helper = Interlocked.Exchange(ref m_helper, null);
			StopSendingAndReceiving();
			if(helper != null)
				CloseHelpers(helper);
			foreach(var q in m_bcin)
				while(q.TryTake(out var mp))
					MsgPacketPool.Return(ref mp);
		}

		public void InitialOpen(TcpClient s, ICancelerProvider cp)
		{
			InsecureOpen(s, cp);
		}

		private void InsecureOpen(TcpClient s, ICancelerProvider cp1)
		{
			ReplaceCurrentHelperAndReceive(s, cp1, (c,cp) => new StreamAsyncHelper(c, this, cp));
		}

		public void SendAndSslReopen(MsgPacket msgPacket, int subchannel, SslOptions sslOpts, string sslCertName)
		{
			// Asking for no SSL on a helper that is not a plain stream reopens insecurely instead
			// of layering.
			if(sslOpts == SslOptions.None && !(m_helper is StreamAsyncHelper))
			{ // not supported
				InsecureOpen(m_helper.Client, CancelerProvider);
				return;
			}

			// From here the current helper is assumed to be a StreamAsyncHelper; any other type
			// gives a null pushHelper.
			var pushHelper  = m_helper as StreamAsyncHelper;
			var proxyStream = new ProxyStream(pushHelper, this, subchannel);
			pushHelper.User = proxyStream;
			var client      = pushHelper.Client;
			// Copy message to avoid modifying client state
			var mp = MsgPacketPool.Get(msgPacket.MsgLength);
			Array.Copy(msgPacket.Msg.Array, mp.Msg.Array, msgPacket.MsgLength);
			// Note that the original message, and server response
			// will go over the underlying StreamAsyncHelper
			// rather than a proxy helper
			SendWith(pushHelper, mp).AsyncWaitHandle.WaitOne(Canceler);;		// don't care about any error return

			// server is ready to proceed with SSL
			ReplaceCurrentHelperAndReceive(client, CancelerProvider, (c,cp) => new SslAsyncHelper(c, proxyStream, this, sslOpts, sslCertName, cp));
		}

		public void NegotiateAuthPush(int subchannel, string server, string spn, ProtectionLevel level, bool bAuthenticateOnly)
		{
			var pushHelper = m_helper;
			if(pushHelper == null)
			{
				// m_helper is null on this path, so this line throws NullReferenceException.
				InsecureOpen(m_helper.Client, CancelerProvider);
				return;
			}

			// Any earlier security layer must finish its handshake before a new one is stacked on
			// top of it.
			if(pushHelper is ISecurityProtocolSocketHelper securityProtocolHelper)
				securityProtocolHelper.EnsureAuthenticated();

			var proxyStream = new ProxyStream(pushHelper, this, subchannel);
			pushHelper.User   = proxyStream;
			var client        = pushHelper.Client;
			var negotiateHelper = ReplaceCurrentHelper(client, CancelerProvider,
			                                           (c,cp)
			                                               => new NegotiateAsyncHelper(c, proxyStream, this, server, spn, level, cp)) as NegotiateAsyncHelper;
			// Blocks until Negotiate finishes, so the branch below can read the protection result.
			negotiateHelper.EnsureAuthenticated();
			if(negotiateHelper.IsProtectedStream && !bAuthenticateOnly && negotiateHelper.MessageSecurityAvailable)
			{
				// transition directly to message based authentication
				// neither side sends the Message with embedded server response used to
				// obtain AuthenticateResult as both sides know it has succeeded with the Initialize Request/Response
				pushHelper.DetachStream(); // preserve stream across transition
				negotiateHelper.StartReceive(MsgPacketPool.Get());
			}
			else
			{ // received a response from AS that will be used to terminate communication over the chanell
				// transition back to that channel
				var helper = proxyStream.DetachHelper();
				// The original helper is handed back to this channel so its packets reach the
				// subchannel queues again.
				helper.User = this;
				ReplaceCurrentHelperAndReceive(client, CancelerProvider, (tc,c) => helper);
				negotiateHelper.DetachStream();
				negotiateHelper.Dispose();
			}
		}

		/// <summary>
		/// Sends a single DataGate server message packet over a socket
		/// after the initial exchange of messages over a secure channel.
		/// Per the DataGate protocol semantics, presumes the channel has
		/// been re-opened and that the TcpClient passed is the insecure connection.
		/// Some authentication negotiations result in falling back to an insecure
		/// connection followed by a message to the server, before re-opening
		/// and proceeding with the communication intended over an authenticated channel.
		/// </summary>
		/// <param name="msg">DataGate message to send</param>
		/// <returns>Current TcpClient for use in DgcConnect</returns>
		public TcpClient InsecureReopenAndSend(MsgPacket msg)
		{
			// With no security layer active there is nothing to tear down; the current socket is
			// returned unchanged.
			if(!(m_helper is ISecurityProtocolSocketHelper helper))
				return m_helper.Client;
			// The secure stack is torn down only once the server closes its side, then plain
			// receiving restarts on the same socket.
			var client    = InsecureReopen(helper);
			var mp        = MsgPacketPool.Get(msg.MsgLength);
			Array.Copy(msg.Msg.Array, mp.Msg.Array, msg.MsgLength);
			Send(ref mp);
			return client;
		}

		public TcpClient InsecureReopen(ISecurityProtocolSocketHelper stack)
		{
			var client = stack.Client;
			stack.WaitForServerCloseAndDispose();
			InsecureOpen(client, CancelerProvider);
			return client;
		}

		/// <summary>
		/// Sets the new helper without starting a receive; callers that still need a handshake
		/// start receiving later.
		/// </summary>
		private ISocketAsyncHelper ReplaceCurrentHelper(TcpClient s, ICancelerProvider cp,Func<TcpClient, ICancelerProvider, ISocketAsyncHelper> helperGen)
		{
			var newHelper = helperGen(s, cp);
			m_helper = newHelper;
			if(m_helper is SocketAsyncSecureHelper secureHelper)
			{
				secureHelper.AuthenticationCompleted += SecureHelperAuthCompleted;
				// The handshake may have ended before the handler was attached, so the event would
				// never fire; apply the update now.
				if(secureHelper.AuthStream.IsAuthenticated)
				{ // SSL negotiation complete, mid-message
					SecureHelperAuthCompleted(secureHelper, EventArgs.Empty);
				}
			}
			return newHelper;
		}

		private void SecureHelperAuthCompleted(object sender, EventArgs e)
		{
			var secureHelper = sender as SocketAsyncSecureHelper;
			// Unsubscribes so each helper updates Security only once.
			secureHelper.AuthenticationCompleted -= SecureHelperAuthCompleted;
			UpdateChannelSecurity(secureHelper);
		}

		private void UpdateChannelSecurity(SocketAsyncSecureHelper secureHelper)
		{
			// Serialises swaps of Security when handshake completions overlap.
			lock(m_authenticationLock)
			{
				var oldSecurity = Security;
				Security = new AuthenticateStreamChannelSecurity(secureHelper);
				if(secureHelper.AuthStream is SslStream)
				{  // SSL is Authentication (maintained), Negotiate (negotiated above) is not
					// SSL keeps the identity already established; only Negotiate sets a new one.
					Security.IsAuthenticated = oldSecurity.IsAuthenticated;
					Security.AuthenticationType = oldSecurity.AuthenticationType;
					Security.SpnegoAuthID       = oldSecurity.SpnegoAuthID;
				}
			}
		}

		private ISocketAsyncHelper ReplaceCurrentHelperAndReceive(TcpClient s, ICancelerProvider cp, Func<TcpClient, ICancelerProvider, ISocketAsyncHelper> helperGen)
		{
			var newHelper = ReplaceCurrentHelper(s, cp, helperGen);
			newHelper.StartReceive(MsgPacketPool.Get());
			return newHelper;
		}

		// -- ISocketAsyncUser member --
		bool ISocketAsyncUser.TryTake(int key, out MsgPacket msg)
		{
			// A timeout of zero polls without blocking.
			return m_bcin[key].TryTake(out msg, 0, Canceler);
		}

		void ISocketAsyncUser.Return(ref MsgPacket pkt)
		{
			if(pkt != null)
				MsgPacketPool.Return(ref pkt);
		}

		void ISocketAsyncUser.IOFailure(object h, MsgPacketEventArgs e)
		{
			// Failure is delivered as a packet on the queue, so readers waiting on Receive see the
			// exception rather than hang.
			var mp  = e?.MsgPacket ?? MsgPacketPool.Get();
			var ex1 = e?.Exception;
			var ex2 = e?.MsgPacket?.IOException;
			var ex  = new List<Exception>(2);
			if(ex1 != null) ex.Add(ex1);
			if(ex2 != null) ex.Add(ex2);
			string exMsg;
			if(ex.Count < 1)
			{
				ex.Add(new InvalidProgramException(MiscMessages.MplxChannel_IOFailure_General));
			}
			if(ex.Count == 1)
				mp.IOException = ex[0];
			else
			{
				// aggregate exceptions not supported in our dlls; create container exception
				var exMsgTemplate = MiscMessages.MplxChannel_IOFailure_AggregateFormat;
				var provider  = MiscMessages.Culture;      // this structure assumed consumed by clients in local culture
				exMsg         = string.Format(provider, exMsgTemplate, MiscMessages.MplxChannel_IOFailure_General);
				// Two causes are wrapped in one container so both reach the reader.
				mp.IOException = new AggregateException(exMsg, ex);
			}
			QueueMessage(mp);
		}

		int ISocketAsyncUser.ProcessPacket(MsgPacket packet, int cBytesRead, out int cRemaining, out bool bEndReading)
		{
			bEndReading = false;
			var cBytes = packet.Size;
			// Packets smaller than 16 bytes are read up to 16 first, presumably the header; later
			// the full MsgLength is awaited. Example: Size 10 gives cRemaining 6.
			var minPacketSize = cBytes < 16 ? 16 : packet.MsgLength;
			cRemaining  = minPacketSize - cBytes;
			return packet.MsgLength;
		}

		private void QueueMessage(MsgPacket mp)
		{
			// This should only happen when ChannelShutdown has been called
			try
			{
				// After CompleteAdding, Add throws InvalidOperationException; the packet is
				// dropped.
				var bcin = m_bcin[(int)mp.SubChannel];
				if(!bcin.IsAddingCompleted)
					bcin.Add(mp, Canceler);
			}
			catch(InvalidOperationException) { }
		}

		void ISocketAsyncUser.ReceiveComplete(object h, MsgPacketEventArgs e, out MsgPacket nxtPacket)
		{
			var mp = e.MsgPacket;
			// An auto-open read arrives on subchannel 0 but belongs to subchannel 1.
			if(mp.SubChannel == 0 && mp.OpenAccess)
				mp.SubChannel = 1;		// It's an auto-open read
			QueueMessage(mp);
			nxtPacket = MsgPacketPool.Get();
		}

		void ISocketAsyncUser.SendComplete(object h, MsgPacketEventArgs e)
		{
			var msgPacket = e.MsgPacket;
			MsgPacketPool.Return(ref msgPacket);
		}

		private void StopSendingAndReceiving()
		{
			foreach(var q in m_bcin)
				q.CompleteAdding();
		}

		public IAsyncResult Send(ref MsgPacket mp)
		{
			try
			{
				var helper = m_helper;
				MsgPacket send = mp;
				// The caller's reference is cleared so ownership passes to the send path; the pool
				// reclaims the packet on completion.
				mp = null;
				return SendWith(helper, send);
			}
			catch when (m_helper==null)
			{ // harmless, if ungainly, conditions during Close
				return AsyncResult.CompletedResult;
			}
		}

		private IAsyncResult SendWith(ISocketAsyncHelper helper_p, MsgPacket mp)
		{
			try
			{
				return helper_p.StartSend(mp);
			}
			catch(NullReferenceException)
			{ // Close() nulled m_helper - harmless
				return AsyncResult.CompletedResult;
			}
		}

		public MsgPacket Receive(int key) => m_bcin[key].Take(Canceler);

		public int Receive(out MsgPacket mp)
		{
			// Returns the index of the queue the packet came from, which is the subchannel.
			return BlockingCollection<MsgPacket>.TakeFromAny(m_bcin, out mp, Canceler);
		}

		// IDisposable Support
		public void Dispose()
		{
			Dispose(true);
		}
		protected void Dispose(bool bIsDisposing)
		{
			if(bIsDisposing)
			{
				Close();
			}
		}

		/// <summary>
		/// Collection with FIFO semantics backing each subchannel's BlockingCollection.
		/// Note that ConcurrentQueue enumeration fits our needs for debugging info.
		/// https://msdn.microsoft.com/en-us/library/dd267265(v=vs.110).aspx
		/// </summary>
		class MsgPacketQ : IProducerConsumerCollection<MsgPacket>, IEnumerable<MsgPacket>
		{
			readonly ConcurrentQueue<MsgPacket> m_msgQueue;

			public MsgPacketQ() : this(Enumerable.Empty<MsgPacket>())
			{ }

			public MsgPacketQ(IEnumerable<MsgPacket> collection)
			{
				m_msgQueue = new ConcurrentQueue<MsgPacket>(collection);
				SyncRoot = new object();
			}

			public bool TryAdd(MsgPacket item)
			{
				m_msgQueue.Enqueue(item);
				return true;
			}

			public bool TryTake(out MsgPacket item)
			{
				return m_msgQueue.TryDequeue(out item);
			}

			public void CopyTo(MsgPacket[] array, int index)
			{
				lock(SyncRoot)
				{
					m_msgQueue.CopyTo(array, index);
				}
			}

			public MsgPacket[] ToArray()
			{
				MsgPacket[] ret = null;
				lock(SyncRoot)
				{
					ret = m_msgQueue.ToArray();
				}
				return ret;
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

			public IEnumerator<MsgPacket> GetEnumerator()
			{
				ConcurrentQueue<MsgPacket> tmp = null;
				lock(SyncRoot)
				{
					// Enumerates a copy so debugging views never see concurrent changes.
					tmp = new ConcurrentQueue<MsgPacket>(m_msgQueue);
				}
				return tmp.GetEnumerator();
			}

			public bool IsSynchronized { get { return true; } }
			public object SyncRoot { get; }

			// ICollection: Count and ICollection: CopyTo is a pass-thru to the encapulated collection
			public int Count { get { return m_msgQueue.Count; } }
			public void CopyTo(Array array, int index)
			{
				lock(SyncRoot)
				{
					((ICollection)m_msgQueue).CopyTo(array, index);
				}
			}
		}
	}
}
