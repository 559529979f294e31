using System;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CYRIVO.DataGate.DataLink
{
	// This class works just like a normal network stream, except that it wraps around the network stream's input side
	internal class ProxyNetworkStream : NetworkStream, ISocketAsyncUser
	{
		public ProxyNetworkStream(Socket s, ISocketAsyncHelper proxy, ISocketAsyncUser errorUser) : base(s, false)
		{
			m_helper = proxy;
			m_user = errorUser;

			// This is a temporary stream; We read from the socket into a memorystream and then return Read data from the
			// memory stream.
			m_buffer = new MemoryStream(8192);
			m_bufferSync = new AutoResetEvent(false);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				if (m_bufferSync != null)
				{
					m_bufferSync.Dispose();
					m_bufferSync = null;
				}
			base.Dispose(disposing);
		}

		int Read(Func<int> reader, Func<int> baseReader, Func<int> endOfStream)
			{
			if (m_buffer == null)	// boo!
				return baseReader();

			Monitor.Enter(m_buffer);

			// hang out till we see some data or the helper is exhausted
			while (m_buffer.Length - m_buffer.Position < 1 && m_helper != null && !m_helper.Exhausted)
			{
				Monitor.Exit(m_buffer);
				if (m_bufferSync == null)
					return endOfStream();

				m_bufferSync.WaitOne(200);
				Monitor.Enter(m_buffer);
			}

			int	C = reader();
				
				// if the async helper is exhausted, we're out of luck...
			var	sal = m_helper as SocketAsyncHelper;
			if (sal != null && sal.Exhausted)
			{
				m_helper.Dispose();
				m_helper = null;
			}
			Monitor.Exit(m_buffer);
			return C;
			}

		public override int Read(byte[] buffer, int offset, int size)
		{
			return Read(() => m_buffer.Read(buffer, offset, size), () => base.Read(buffer, offset, size), () => 0);
		}

		public override int ReadByte()
		{
			return Read(() => m_buffer.ReadByte(), () => base.ReadByte(), () => -1);
		}

		class ReadAsyncResult : IAsyncResult
		{
			Task<int>	m_inner;
			object m_state;

			public ReadAsyncResult(Task<int> inner, object state)
			{
				this.m_inner = inner;
				this.m_state = state;
			}

			public object AsyncState { get { return m_state; } }
			public int Result { get { return m_inner.Result; } }
			public System.Threading.WaitHandle AsyncWaitHandle { get { return ((IAsyncResult)m_inner).AsyncWaitHandle; } }
			public bool CompletedSynchronously { get { return ((IAsyncResult)m_inner).CompletedSynchronously; } }
			public bool IsCompleted { get { return m_inner.IsCompleted; } }
		}

		public override sealed System.IAsyncResult BeginRead(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
		{
			if (m_buffer == null)	// again!!
				return base.BeginRead(buffer, offset, size, callback, state);

			var	readTask = Task<int>.Factory.StartNew(() => {
				int	result = Read(buffer, offset, size);

					// workaround!  Looks like there's a race condition with Begin Read on a Monitor...
				if (result < 1)
					result = base.Read(buffer, offset, size);

				return result;
				});

			var	res = new ReadAsyncResult(readTask, state);

			readTask.ContinueWith(t => callback(res));

			return res;
		}

		public override int EndRead(System.IAsyncResult asyncResult)
		{
			if (!(asyncResult is ReadAsyncResult))
				return base.EndRead(asyncResult);

			int result = ((ReadAsyncResult)asyncResult).Result;
			var	buf = m_buffer;
			if (buf != null)
				lock (buf)
				{
					if (m_helper == null && buf.Length - buf.Position < 1)	// helper has been exhausted and there's no more data?
					{
						m_buffer = null;
						buf.Dispose();		// kill the stream
					}
				}
			return result;
		}

		public void ReceiveComplete(object o, MsgPacketEventArgs args, out MsgPacket newPacket)
		{
			if (args.RawByteCount < 1)
			{
				var realArgs = new MsgPacketEventArgs(args.MsgPacket, args.RawByteCount, new CYRIVO.DataGate.Common.dgException(CYRIVO.DataGate.Common.dgErrorNumber.dgEssSCHANNELNEG));
				m_user.IOFailure(o, realArgs);
			}

			lock (m_buffer)		// m_buffer == NULL when the stream has been closed!
			{
				if (m_bufferSync != null)	// when will this ever be null?
				{
					long pos = m_buffer.Position;
					if (m_buffer.Length + args.RawByteCount > m_buffer.Capacity)	// going to have to make room?
						m_buffer.Capacity =	(int)(m_buffer.Length + args.RawByteCount + 1024);

					m_buffer.Position = m_buffer.Length;
					m_buffer.Write(args.MsgPacket.Msg, 0, args.RawByteCount);
					m_buffer.Position = pos;
					m_bufferSync.Set();

					// if the async helper is exhausted, we're out of luck...
					var	sal = m_helper as SocketAsyncHelper;
					if (sal != null && sal.Exhausted)
					{
						m_helper.Dispose();
						m_helper = null;
					}
				}
			}
			m_user.SendComplete(o, args);
			newPacket = null;
		}

		public void SendComplete(object o, MsgPacketEventArgs args)
		{
			m_user.SendComplete(o, args);
		}

		public void IOFailure(object o, MsgPacketEventArgs args)
		{
			m_user.IOFailure(o, args);
		}

		ISocketAsyncHelper	m_helper;
		ISocketAsyncUser	m_user;
		MemoryStream		m_buffer;
		AutoResetEvent		m_bufferSync;
	}
}
