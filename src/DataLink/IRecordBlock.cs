/*
 * Declares a record byte buffer with separate read and write offsets, filled from or flushed to a
 * DataLink.
 */
namespace CYRIVO.DataGate.DataLink {
	interface IRecordBlock {
		bool IsValidForRead { get; }
		bool IsValidForWrite { get; }
		byte[] Bytes { get; }
		int CurrentReadOffset { get; } 
		int CurrentWriteOffset { get; }
		void FlushBuffer( DataLink dl );
		void FillBuffer( int cRecords,int cFirstKeyBytes,DataLink dl );
	}
}
