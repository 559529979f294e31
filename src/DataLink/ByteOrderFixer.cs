/*
 * Reads and writes 16-, 32- and 64-bit integers most significant byte first. It works either
 * through the DataLink one byte at a time with PutByte/GetByte, or directly inside a caller's byte
 * array at an offset. ByteOrderIgnorer offers the same ByteOrderer members in the opposite order,
 * and ReConstruct returns a new instance of this order bound to another DataLink.
 */
namespace CYRIVO.DataGate.DataLink {
	using System;

	/**
     * ByteOrderFixer
     */
	internal class ByteOrderFixer : ByteOrderer {
		readonly DataLink m_dataLink;
		#region ByteOrderFixer Constructor -----------------------------------

		internal ByteOrderFixer(DataLink dataLink) {
			m_dataLink = dataLink;
		}

		#endregion

	    #region Methods --------------------------------------------------------------------

		public override bool IsSwapping {
			get { return false; }
		}

		/// <summary>
		/// The enum's integer value is taken as the byte count, and the shift walks down from the
		/// top byte, so PutLong(0x01020304) sends 01 02 03 04.
		/// </summary>
		void PutNum(Int64 Num, ByteOrderer.ByteLengths byteSize) {
			for (int shift = ((int)byteSize-1) * 8;  shift > -1; shift -= 8)
			{
				m_dataLink.PutByte((byte) (Num >> shift));
			}
		}

		public override void PutLongLong(Int64 Long) {
			PutNum(Long, ByteOrderer.ByteLengths.LongLong);
		}

		public override void PutLong(Int32 Long) {
			PutNum(Long, ByteOrderer.ByteLengths.Long);
		}

		/// <summary>
		/// Adds in each byte from the top shift downward; for Long, bytes FF FF FF FF give
		/// 0xFFFFFFFF in the Int64, which GetLong's cast to Int32 turns into -1.
		/// </summary>
		Int64 GetNum(ByteOrderer.ByteLengths byteSize) {
			Int64 Num = 0;
			for (int shift = ((int)byteSize-1)*8;  shift > -1; shift -= 8) {
				Int32 val = m_dataLink.GetByte();
				Num += ((Int64)val<<shift);
			}
			return Num;
		}

		public override Int64 GetLongLong() {
            return GetNum(ByteOrderer.ByteLengths.LongLong);
		}
		public override Int64 GetLongLong(byte[] b, int offset) {
			// Builds the value from offset up to offset+7, shifting the running total left by 8
			// before each add; the first cast to long keeps all 64 bits in play.
			return
			  ((((((((((((((( + (long)b[offset])<<8)
			  + b[offset+1])<<8)
			  + b[offset+2])<<8)
			  + b[offset+3])<<8)
			  + b[offset+4])<<8)
			  + b[offset+5])<<8)
			  + b[offset+6])<<8)
			  + b[offset+7]);
		}
		public override Int32 GetLong() {
            return (Int32)GetNum(ByteOrderer.ByteLengths.Long);
		}
		public override Int32 GetLong(byte[] b, int offset) {
			return (((((( + b[offset])<<8)
			  + b[offset+1])<<8)
			  + b[offset+2])<<8)
			  + b[offset+3];
		}

		public override void PutLongLong(Int64 l, byte[] b, int offset) {
			b[offset+7] = (byte) (l);			l >>= 8;
			b[offset+6] = (byte) (l);			l >>= 8;
			b[offset+5] = (byte) (l);			l >>= 8;
			b[offset+4] = (byte) (l);			l >>= 8;
			b[offset+3] = (byte) (l);			l >>= 8;
			b[offset+2] = (byte) (l);			l >>= 8;
			b[offset+1] = (byte) (l);			l >>= 8;
			b[offset]   = (byte) l;
		}
		public override void PutLong(int l, byte[] b, int offset) {
			b[offset+3] = (byte) (l);			l >>= 8;
			b[offset+2] = (byte) (l);			l >>= 8;
			b[offset+1] = (byte) (l);			l >>= 8;
			b[offset]   = (byte) l;
		}
		public override void PutShort(Int32 s) {
			PutNum(s, ByteOrderer.ByteLengths.Short);
		}
		public override Int32 GetShort() {
            // The 2-byte result is narrowed to Int16, so FF FE comes back as -2, not 65534.
            return (Int16)GetNum(ByteOrderer.ByteLengths.Short);
		}
		public override Int32 GetShort(byte[] b, int offset) {
			// Only the shifted high byte is cast to Int16, so it alone carries the sign, and the
			// low byte is added afterwards: FF FE gives -256 + 254 = -2.
			return (Int16) (( + b[offset])<<8) + b[offset+1];
		}
		public override void PutShort(int l, byte[] b, int offset) {
			b[offset+1] = (byte) (l);			l >>= 8;
			b[offset]   = (byte) l;
		}
		public override ByteOrderer ReConstruct(DataLink dl) {
			return new ByteOrderFixer(dl);
		}
	    #endregion
	}
}
