using System;
using System.Net.Sockets;
using System.IO;

namespace CYRIVO.DataGate.DataLink {
	interface ISocketAsyncHelper : IDisposable, CYRIVO.DataGate.Common.ICancelerProvider {
		TcpClient Client { get; }
		Stream DetachStream();
		Stream Stream { get; }
		IAsyncResult StartSend( MsgPacket mp );
		void StartReceive( MsgPacket mp );
		ISocketAsyncUser User { get; set; }
	}

	interface ISocketAsyncUser : IDisposable {
		// Called when a complete packet has been scooped out of the recv stream.
		// Returns the number of bytes "required" to process the packet.
		// If the return value exceeds the packet read length, then a packet
		// read in the destination packet (of size cBytesRead) will
		// be an incomplete packet and this method will be called again -- until all
		// bytes needed to process that packet are read.
		// cBytesToRead counts the number of remaining bytes required to complete
		// subsequent packets.  
		// If the packet is invalid, we will call IOFailure.
		// The stopReadLoop says the SocketAsyncHelper will stop processing the bytes just
		// processed through this method.  The user will have to call the recv loop after
		// deciding what to do.
		int ProcessPacket( MsgPacket m, int cBytesRead, out int cBytesToRead, out bool stopReadLoop );

		// Sometimes a reply will flow back on the read thread that is directed
		// to a request on the write thread.  In thoses cases the key can be 
		// used to "take" the packet from the user thread and process it.
		bool TryTake( int key, out MsgPacket pkt );

		// Returns an unprocessed packet back to the user's control
		void Return( ref MsgPacket pkt );

		// Notifies that a packet is ready for further processing.  Returns a packet to keep receiving (or null if it will the callee will handle it)
		void ReceiveComplete( object o, MsgPacketEventArgs args, out MsgPacket forNextRecv );

		// Tells the user a send is complete and gives back the packet for churn.
		void SendComplete( object o, MsgPacketEventArgs args );

		// Tells the user something bad happened.  Here's the packet that got
		// us excited.
		void IOFailure( object o, MsgPacketEventArgs args );
	}
}
