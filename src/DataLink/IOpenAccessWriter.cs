/*
 * Declares a byte writer with a preparation step, single-byte and ranged writes, and flushing.
 */
namespace CYRIVO.DataGate.DataLink {
	public interface IOpenAccessWriter {
		void Flush();
		void Prepare();
		void WriteByte( byte b );
		void Write( byte[] inBuf, int iBegin, int cBytes );
	}
}
