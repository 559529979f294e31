/*
 * Fixed-length byte buffer that is serialized raw: Read fills all of Value from the link, and
 * Write sends all of Value.
 */
namespace CYRIVO.DataGate.DataLink {
	class ByteArray : Serializeable {
		//-------

		//--------
		internal ByteArray(int length) {
			Value = new byte[length];
		}
		//--------
		internal byte[] Value { get; }

		//--------
		// Serializeable {{
		//--------
		public void Read(DataLink dataLink) {
			dataLink.GetBytes(Value, 0, Value.Length);
		}
		//--------
		public void Write(DataLink dataLink) {
			dataLink.PutBytes(Value, 0, Value.Length);
		}
		// }} Serializeable
	}
}
