/*
 * Converts between local chars and the peer's bytes in two stages: the user's Encoding does the
 * char/byte work, and a table indexed by byte value remaps each byte. U+FFFF and U+0000 are pinned
 * to bytes 0xFF and 0x00. PeerEncoder encodes and then remaps, while PeerDecoder remaps and then
 * decodes, using a scratch buffer kept between calls.
 */
namespace CYRIVO.DataGate.DataLink {
	using System;
	using System.Text;

	internal class TrueCharTranslator : CharTranslator {
		public TrueCharTranslator(DataLink dl, Encoding encoding, byte[] PeertoMy, byte[] MytoPeer) : base(dl, new PeerEncoder(encoding, MytoPeer), new PeerDecoder(encoding, PeertoMy)) {
			this.ExtBuffer(1024);
		}
		/// <summary>
		/// Reuses copyee's Encoder and Decoder under a different DataLink; ReConstruct relies on
		/// this.
		/// </summary>
		TrueCharTranslator(TrueCharTranslator copyee, DataLink dl) : base(dl, copyee.Encoder, copyee.Decoder) {
		}
		public override CharTranslator ReConstruct(DataLink dl) {
			return new TrueCharTranslator(this, dl);
		}

		private class PeerEncoder : Encoder {
			private readonly byte[] m_trans;
			private readonly Encoder m_encoder;

			public PeerEncoder(Encoding userEncoding, byte[] aToETable) {
				m_encoder = userEncoding.GetEncoder();
				m_trans = aToETable;
			}

			public override int GetByteCount(char[] aChars, int offset, int cChars, bool bFlush) {
				return m_encoder.GetByteCount(aChars, offset, cChars, bFlush);
			}


			public override int GetBytes(char[] aChars, int oChars, int cChars, byte[] aBytes, int oBytes, bool bFlush) {
				int cBytes = m_encoder.GetBytes(aChars, oChars, cChars, aBytes, oBytes, bFlush);
				for (int i = 0; i < cBytes; i++) {
					aBytes[i + oBytes] = m_trans[aBytes[i + oBytes] & 0xFF];
					if (aChars[i + oChars] == '\uffff') {
						aBytes[i + oBytes] = (byte)0xff;
					} else if (aChars[i + oChars] == '\x00') {
						aBytes[i + oBytes] = (byte)0x00;
					}
				}
				return cBytes;
			}
		}

		private class PeerDecoder : Decoder {
			private byte[] m_buf;
			private readonly byte[] m_trans;
			private readonly Decoder m_decoder;

			public PeerDecoder(Encoding userEncoding, byte[] eToATable) {
				m_trans = eToATable;
				m_decoder = userEncoding.GetDecoder();
				m_buf = new byte[0];
			}

			// Return the # of Chars returned via the convert process given the length of the source (cBytes).
			public override int GetCharCount(byte[] aBytes, int oBytes, int cBytes) { 
				return m_decoder.GetCharCount(aBytes, oBytes, cBytes);
			}

			// Convert from the host/DataGate Bytes to Chars
			public override int GetChars(byte[] aBytes, int oBytes, int cBytes, char[] aChars, int oChars) { 
				// The buffer only grows, and each call overwrites just its first cBytes bytes.
				if (m_buf.Length < cBytes) 
					m_buf = new byte[cBytes];
				int cChars;
				for (int i = 0; i < cBytes; i++)
					m_buf[i] = m_trans[aBytes[i + oBytes] & 0xFF];
				cChars = m_decoder.GetChars(m_buf, 0, cBytes, aChars, oChars); // decode using .Net decoder
				// Checks the remapped byte, not the input byte. If the table maps input x to 0xFF,
				// char i becomes U+FFFF.
				for (int i = 0; i < cBytes; i++)
					if (m_buf[i] == 0xFF)
						aChars[i + oChars] = '\uffff';
					else if (m_buf[i] == 0x00)
						aChars[i + oChars] = '\x00';
				return cChars;
			}
		}
	}
}
