using System;
using System.Net.Sockets;
using System.IO;
using System.Threading;

namespace CYRIVO.DataGate.DataLink
{
	internal class SocketAsyncHelper : ISocketAsyncHelper
	{
		private class SocketAsyncEventArgsPool : System.IDisposable
		{
			private static SocketAsyncEventArgs NewSAEA(System.EventHandler<SocketAsyncEventArgs> ioCompletion)
			{
				var	saea = new SocketAsyncEventArgs();
				saea.Completed += new System.EventHandler<SocketAsyncEventArgs>(ioCompletion);
				return saea;
			}

			ObjectPool<SocketAsyncEventArgs> freePool;

			public SocketAsyncEventArgsPool(System.EventHandler<SocketAsyncEventArgs> ioCompletion)
			{
				freePool = new ObjectPool<SocketAsyncEventArgs>(() => NewSAEA(ioCompletion));
			}

			public SocketAsyncEventArgs Get()
			{
				var	saea = freePool.GetObject();
				return saea;
			}

			public void Return(ref SocketAsyncEventArgs saea)
			{
				freePool.PutObject(saea);
			}

			public void Dispose()
			{
				while (freePool.Any())
				{
					var	saea = freePool.GetObject();
					saea.Dispose();
				}
			}
		} // SocketAsyncEventArgsPool

		SocketAsyncEventArgsPool	saeaPool;
		ISocketAsyncUser			user;

		public SocketAsyncHelper(TcpClient s, ISocketAsyncUser user)
		{
			this.saeaPool = new SocketAsyncEventArgsPool(InternalIOCompleted);
			this.Client = s;
			this.user = user;
			m_ops = 0;
		}

		public TcpClient Client { get; private set; }

		public ISocketAsyncUser User { get { return user; } set { user = value; } }

		public bool RawMode { get; set; }

		// assumes mp.Msg is a messagge of *exactly* right size!!!!
		public void StartSend(MsgPacket mp)
		{
			var sockArgs = saeaPool.Get();

			sockArgs.AcceptSocket = Client.Client;
			sockArgs.SetBuffer(mp.Msg, 0, mp.MsgLength);
			sockArgs.UserToken = mp;
			Interlocked.Increment(ref m_ops);
			if (!sockArgs.AcceptSocket.SendAsync(sockArgs))
				ProcessSend(sockArgs);
		}

		private void InternalIOCompleted(object o, SocketAsyncEventArgs e)
		{
			switch (e.LastOperation)
			{
				case SocketAsyncOperation.Receive:
					{
						ProcessReceive(e);
						break;
					}
				case SocketAsyncOperation.Send:
					{
						ProcessSend(e);
						break;
					}
				default:
					{
						throw new System.ArgumentException("Unknown asynchronous multiplex channel operation.");
					}
			}
		}

		private void ProcessSend(SocketAsyncEventArgs saea)
		{
			var	mp = saea.UserToken as MsgPacket;

			try
			{
				if (saea.SocketError != SocketError.Success || saea.BytesTransferred == 0)
				{
					user.IOFailure(this, new MsgPacketEventArgs(mp, saea.BytesTransferred, null));
					saeaPool.Return(ref saea);
					return;
				}

				int cToWrite = mp.MsgLength - saea.Offset - saea.BytesTransferred;
				if (cToWrite > 0)
				{
					saea.SetBuffer(saea.Offset + saea.BytesTransferred, cToWrite);
					Interlocked.Increment(ref m_ops);
					if (!saea.AcceptSocket.SendAsync(saea))
						ProcessSend(saea);
					return;
				}

				user.SendComplete(this, new MsgPacketEventArgs(mp, saea.BytesTransferred));
				saeaPool.Return(ref saea);
			}
			finally
			{
				Interlocked.Decrement(ref m_ops);
			}
		}

		public void StartReceive(MsgPacket mp)
		{
			var	mpRead = saeaPool.Get();

			mpRead.AcceptSocket	= Client.Client;
			ReceiveMessage(mpRead, mp, 0, 16);
		}

		void ReceiveMessage(SocketAsyncEventArgs sockArgs, MsgPacket mp, int offset, int count)
		{
			sockArgs.SetBuffer(mp.Msg, offset, count);
			sockArgs.UserToken = mp;
			Interlocked.Increment(ref m_ops);
			if (!sockArgs.AcceptSocket.ReceiveAsync(sockArgs))
				ProcessReceive(sockArgs);
		}

		private void ProcessReceive(SocketAsyncEventArgs saea)
		{
			MsgPacket mp = saea.UserToken as MsgPacket;

			if (!RawMode)	// non-raw? that is framed fixed-sized MsgPacket mode?
			{
				// sometimes BytesTransferred is 0?! These appear to be okay,
				// but if we keep looping on these, we'll hang!
				if (saea.SocketError != SocketError.Success || saea.BytesTransferred == 0)
				{
					Exception ex = null;
					if (saea.SocketError != SocketError.Success)
						ex = new SocketException((int)saea.SocketError);
					else if (saea.BytesTransferred == 0)	// no writing side we can reach?
						ex = new EndOfStreamException(CYRIVO.DataGate.Client.Properties.MiscMessages.SocketAsyncHelper_EOS);

					Interlocked.Decrement(ref m_ops);
					user.IOFailure(this, new MsgPacketEventArgs(mp, saea.BytesTransferred, ex));
					saeaPool.Return(ref saea);
					return;
				}
			}

			if (RawMode)	// not using MsgPackets at all in raw mode?
			{
				try
				{
					if (saea.BytesTransferred == 0)
					{
						var ex = new EndOfStreamException(CYRIVO.DataGate.Client.Properties.MiscMessages.SocketAsyncHelper_EOS);
						user.IOFailure(this,new MsgPacketEventArgs(mp, saea.BytesTransferred, ex));
						return;
					}
				
					MsgPacket newPacket;
					user.ReceiveComplete(this, new MsgPacketEventArgs(mp, saea.BytesTransferred), out newPacket);
				}
				finally
				{
					Interlocked.Decrement(ref m_ops);
					saeaPool.Return(ref saea);
				}
			}
			else
				ProcessBytesRead(saea, mp, saea.Offset, saea.BytesTransferred);
		}

		private void ProcessBytesRead(SocketAsyncEventArgs saea, MsgPacket mp, int offset, int bytesRead)
		{
			try
			{
				// Determine the number of bytes remaining to read this packet.
				// If we don't have at least MsgPacket.MSG_HDR_SIZE bytes, we need to read till we get that
				// minimum
				int cEOM = offset + bytesRead;
				int cBytesToRead;

				// getting header?
				if (cEOM < MsgPacket.MSG_HDR_SIZE)
					cBytesToRead = MsgPacket.MSG_HDR_SIZE - cEOM;
				else
					// getting rest of packet (at least MsgPacket.MSG_HDR_SIZE bytes received at this point)
					cBytesToRead = mp.MsgLength - cEOM;

				if (cBytesToRead > 0)	// if don't got the whole packet, keep reading
				{
					mp.ExtendSize(cBytesToRead + cEOM);
					ReceiveMessage(saea, mp, cEOM, cBytesToRead);	// recursion by calling ReceiveMessage again
					return;
				}

				// Packet completed; indicate reception complete
				MsgPacket newMP;
				user.ReceiveComplete(this, new MsgPacketEventArgs(mp, bytesRead), out newMP);	// report on packet

				try
				{
					ReceiveMessage(saea, newMP, 0, MsgPacket.MSG_HDR_SIZE);	// recursion?  start receiving next packet

					// socket channel may have been shut down?
				}
				catch (System.InvalidOperationException ex)	// report these exceptions
				{
					Interlocked.Decrement(ref m_ops);
					user.IOFailure(this, new MsgPacketEventArgs(newMP, 0, ex));
					saeaPool.Return(ref saea);
				}
			}
			finally
			{
				Interlocked.Decrement(ref m_ops);
			}
		}

		int	m_ops;

		public bool Exhausted	{ get { return Interlocked.CompareExchange(ref m_ops, 0, 0) == 0; } }
		public void Dispose()
		{
			saeaPool.Dispose();
		}
	}
}
