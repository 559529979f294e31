/*
 * Abstract base for moving text over a DataLink. It pairs the link with an Encoder and a Decoder
 * and converts between chars and bytes through one reusable scratch buffer, using
 * DataLink.GetBytes and PutBytes for the bytes.
 */
namespace CYRIVO.DataGate.DataLink {
    using System;
    using System.Text;
	/*	CharTranslator  */
	internal abstract class CharTranslator {
        #region private data member
        byte[] m_aXlatBytes;
        #endregion

		#region constructor and ReConstruct method

		public CharTranslator(DataLink dl, Encoder enc, Decoder dec)  {
			m_aXlatBytes = Array.Empty<byte>();
			this.DataLink = dl;
			Encoder = enc;
			Decoder = dec;
		}

        public abstract CharTranslator ReConstruct(DataLink dl);

		#endregion

		#region DataLink and Encoder/Decoder properties

		protected DataLink DataLink { get; }

        public virtual int GetMaxEncodedByteCount(int cChars) {
            return cChars;
        }
        public Encoder Encoder { get; }

		public Decoder Decoder { get; }

		#endregion


		protected byte[] ExtBuffer(int cBytes) {
			if (m_aXlatBytes.Length < cBytes) {
                // Grows by half again, so asking for 10 bytes from an empty buffer allocates 15; a
                // buffer that is already large enough is kept and returned as is.
                m_aXlatBytes = new byte[cBytes + cBytes / 2];   // grow the buffer too
            }
            return m_aXlatBytes;
		}
		public virtual void ReadChars(char[] aChars, int offset, int cChars) {
			// Reads exactly cChars bytes, so this default assumes one byte per character, matching
			// GetMaxEncodedByteCount.
			ExtBuffer(cChars);
			DataLink.GetBytes(m_aXlatBytes, 0, cChars);
			Decoder.GetCharCount(m_aXlatBytes, 0, cChars);
			Decoder.GetChars(m_aXlatBytes, 0, cChars, aChars, offset);
		}
		public void WriteChars(char[] aChars, int off, int len) {
			WriteChars(aChars, off, len, true);
		}
        public virtual void WriteChars(char[] aChars, int off, int len, bool bFlush) {
			// bFlush is passed to the Encoder; with false it may hold back a partial character,
			// such as a lone high surrogate, for the next call.
			int bytes = Encoder.GetByteCount(aChars, off, len, bFlush);
            ExtBuffer(bytes);
			Encoder.GetBytes(aChars, off, len, m_aXlatBytes, 0, bFlush);
			DataLink.PutBytes(m_aXlatBytes, 0, bytes);
		}
	} // class CharTranslator
}
