/*
 * Least-significant-byte-first counterpart of ByteOrderFixer, with the same ByteOrderer members.
 * They read and write 16-, 32- and 64-bit integers through the DataLink one byte at a time, or
 * inside a caller's array, putting the low byte at the lowest position. IsSwapping reports true,
 * and ReConstruct binds a new instance of this order to another DataLink.
 */
using System;

namespace CYRIVO.DataGate.DataLink {
	/**
     * ByteOrderIgnorer
     */
	internal class ByteOrderIgnorer : ByteOrderer {
		readonly DataLink m_dataLink;
		#region ByteOrderIgnorer Constructor -----------------------------------

		internal ByteOrderIgnorer(DataLink dataLink) {
			m_dataLink = dataLink;
		}

		#endregion

	    #region Methods --------------------------------------------------------------------

		public override bool IsSwapping {
			get { return true; }
		}

		/// <summary>
		/// The shift climbs from 0, so the low byte goes out first: PutLong(0x01020304) sends 04 03
		/// 02 01.
		/// </summary>
		void PutNum(Int64 Num, ByteOrderer.ByteLengths byteSize) {
			for (int shift = 0;  shift < (int)byteSize*8;  shift += 8)
			{
				m_dataLink.PutByte((byte)(Num>>shift));
			}
		}
		public override void PutLongLong(Int64 LongLong) {
			PutNum(LongLong, ByteOrderer.ByteLengths.LongLong);
		}
		public override void PutLong(Int32 Long) {
			PutNum(Long, ByteOrderer.ByteLengths.Long);
		}
		/// <summary>
		/// Each byte read lands at the next higher shift, so the first byte read becomes the low
		/// byte of the result.
		/// </summary>
		Int64 GetNum(ByteOrderer.ByteLengths byteSize) {
			Int64 Num = 0;
			for (int shift = 0;  shift < (int)byteSize*8;  shift += 8) {
				Int32 val = m_dataLink.GetByte();
				Num += (Int64)val<<shift;
			}
			return Num;
		}
		public override Int64 GetLongLong() {
            return GetNum(ByteOrderer.ByteLengths.LongLong);
		}
		public override Int32 GetLong() {
			return (Int32)GetNum(ByteOrderer.ByteLengths.Long);
		}
		public override Int64 GetLongLong(byte[] b, int offset) {
			// Starts from the highest-addressed byte, offset+7, and shifts left before adding each
			// lower one, so b[offset] ends up as the low byte.
			return
			  (((((((((((((((+ (long)b[offset+7])<<8)
			  + b[offset+6])<<8)
			  + b[offset+5])<<8)
			  + b[offset+4])<<8)
			  + b[offset+3])<<8)
			  + b[offset+2])<<8)
			  + b[offset+1])<<8)
			  + b[offset]);
		}

		public override Int32 GetLong(byte[] b, int offset) {
			return (((((( + b[offset+3])<<8)
			  + b[offset+2])<<8)
			  + b[offset+1])<<8)
			  + b[offset];
		}

		public override void PutLongLong(Int64 l, byte[] b, int offset) {
			b[offset]   = (byte) l;				l >>= 8;
			b[offset+1] = (byte) l;				l >>= 8;
			b[offset+2] = (byte) l;				l >>= 8;
			b[offset+3] = (byte) l;				l >>= 8;
			b[offset+4] = (byte) l;				l >>= 8;
			b[offset+5] = (byte) l;				l >>= 8;
			b[offset+6] = (byte) l;				l >>= 8;
			b[offset+7] = (byte) l;
		}

		public override void PutLong(int l, byte[] b, int offset) {
			b[offset]   = (byte) l;				l >>= 8;
			b[offset+1] = (byte) l;				l >>= 8;
			b[offset+2] = (byte) l;				l >>= 8;
			b[offset+3] = (byte) l;
		}

		public override void PutShort(Int32 s) {
			PutNum(s, ByteOrderer.ByteLengths.Short);
		}

		public override Int32 GetShort() {
			// Narrowed to Int16, as in the big-endian orderer, so bytes FE FF come back as -2.
			return (Int16) GetNum(ByteOrderer.ByteLengths.Short);
		}

		public override Int32 GetShort(byte[] b, int offset) {
			// Unlike the big-endian version, both bytes are joined first and the whole 16-bit
			// value is cast to Int16, so FE FF still yields -2.
			return (Int16) (b[offset+1]<<8 | b[offset]);
		}
		public override void PutShort(int l, byte[] b, int offset) {
			b[offset]   = (byte) l;				l >>= 8;
			b[offset+1] = (byte) l;
		}
		public override ByteOrderer ReConstruct(DataLink dl) {
			return new ByteOrderIgnorer(dl);
		}
	    #endregion
	}
}
