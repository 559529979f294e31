/*
 * Declares a byte reader offering single-byte and ranged reads, flushing and receiving.
 */
namespace CYRIVO.DataGate.DataLink {
	public interface IOpenAccessReader {
		void Flush();
		int ReadByte();
		int Read( byte[] inBuf, int iBegin, int cBytes );
        void Receive();
	}
}
