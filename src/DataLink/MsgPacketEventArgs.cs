namespace CYRIVO.DataGate.DataLink {
	using System;
	using System.Diagnostics.CodeAnalysis;

	/**
	 * MsgPacketEventArgs constructs an event carrying a returned MsgPacket from an ISocketAsyncDelegate.
	 */
	internal class MsgPacketEventArgs : System.EventArgs {
		/// <summary>
		/// Exception is set when the packet failed; RawByteCount is the byte count carried with it,
		/// zero in the authentication failure paths.
		/// </summary>
		public MsgPacketEventArgs (MsgPacket m, int cRawBytes, Exception e = null) {
			MsgPacket = m;
			Exception = e;
			RawByteCount = cRawBytes;
		}

		public int RawByteCount { get; private set; }
		public MsgPacket MsgPacket { get; private set; }
		public System.Exception Exception { get; private set; }
	}
}
