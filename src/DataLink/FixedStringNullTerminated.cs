/*
 * Reads a length-prefixed run of characters from a DataLink and exposes it as a string with
 * trailing NUL characters removed. The base class builds that string on the first ToString call
 * and caches it for later calls.
 */
using System;
using System.Diagnostics;

namespace CYRIVO.DataGate.DataLink {
  /// <summary>
  /// Class to read and/or write UCS-2 character codes
  /// </summary>
  internal abstract class StringNullTerminated {
    string m_val;
		protected abstract string GetString();
    public StringNullTerminated() {
      m_val = null;
    }
    public override string ToString() {
      if (m_val == null) {
        m_val = GetString();
      }
      return m_val;
    }
  }

	/// <summary>
	/// Class to read and/or write a fixed length character code
	/// </summary>
	internal class FixedStringNullTerminated : StringNullTerminated, Serializeable {
    char[] m_charBuffer;
		internal FixedStringNullTerminated() : base() {
		}

    protected override string GetString() {
      int lastBlankIndex = m_charBuffer.Length;
      // Only trailing NULs are trimmed; NULs inside the text stay, and an all-NUL buffer gives an
      // empty string.
      while (lastBlankIndex > 0 && m_charBuffer[lastBlankIndex - 1] == '\0') {
        lastBlankIndex--;
      }
      return new string(m_charBuffer, 0, lastBlankIndex);
    }
		// We're just a reader for now...
		#region Serializeable Members
		public void Write(DataLink dl) {
			throw new NotSupportedException();
		}

    public void Read(DataLink dl) {
      int len = dl.GetLong();
      System.Diagnostics.Debug.Assert(m_charBuffer == null || m_charBuffer.Length == len);
      // The buffer is reused when the incoming length matches and reallocated otherwise.
      if (m_charBuffer == null || m_charBuffer.Length != len) {
        m_charBuffer = new char[len];
      }
      dl.GetChars(m_charBuffer, 0, m_charBuffer.Length);
    }
    #endregion
  }


}
