/*
 * Carries text as two bytes per character, both on the DataLink stream and through the Encoder and
 * Decoder passed to the CharTranslator base. Byte order comes from the link's ByteOrderer, so the
 * same class serves either order.
 */
using System;
using CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.DataGate.DataLink
{
  internal class Ucs2Translator : CharTranslator
  {
    #region Construction

    public Ucs2Translator(DataLink dl)
      : base(dl, new Ucs2Encoder(dl.ByteOrderer), new Ucs2Decoder(dl.ByteOrderer))
    { }

    #endregion

    #region Encoding/Decoding (DataLink codepage-independent)

    /// <summary>
    /// The width is fixed, so 10 chars always need 20 bytes, with no surrogate or flush state.
    /// </summary>
    public override int GetMaxEncodedByteCount(int cChars)
    { return cChars * 2; }

    /// <summary>
    /// Reads cChars 16-bit values from the link in sequence and stores them from offset on, so
    /// aChars must hold at least offset + cChars elements.
    /// </summary>
    public override void ReadChars(char[] aChars, int offset, int cChars)
    {
      for (int i = 0; i < cChars; i++)
        aChars[i+offset] = (char) this.DataLink.GetShort();
    }

    /// <summary>
    /// Each char goes out as one PutShort, in array order.
    /// </summary>
    public override void WriteChars(char[] aChars, int off, int len, bool bFlush)
    {
      for (int i = 0; i < len; i++)
        this.DataLink.PutShort(aChars[i+off]);
    }

    /// <summary>
    /// Builds a fresh translator on dl, so its encoder and decoder use that link's ByteOrderer.
    /// </summary>
    public override CharTranslator ReConstruct(DataLink dl)
    { return new Ucs2Translator(dl); }

    private class Ucs2Encoder : System.Text.Encoder
    {
      private readonly ByteOrderer m_byteOrderer;

      public Ucs2Encoder(ByteOrderer bo)
      { m_byteOrderer = bo; }

      public override int GetByteCount(char[] chars, int index, int count, bool flush)
      {
        if (chars == null)
          throw new ArgumentNullException("chars");
        if (index < 0 || count < 0 || chars.Length < index + count)
          throw new ArgumentOutOfRangeException(MiscMessages.Generic_InvalidArrayRegionParameters);

        return count * 2;
      }

      public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex, bool flush)
      {
        if (chars == null)
          throw new ArgumentNullException("chars");
        if (bytes == null)
          throw new ArgumentNullException("bytes");
        if (charIndex < 0 || charCount < 0 || byteIndex < 0
            || chars.Length < charIndex + charCount || bytes.Length < byteIndex)
          throw new ArgumentOutOfRangeException(MiscMessages.Generic_InvalidArrayRegionParameters);

        // For example, charCount 3 at byteIndex 4 needs bytes.Length of at least 10, or an
        // OverflowException is thrown; the loop then writes at offsets 4, 6 and 8.
        int byteLen = charCount * 2;
        if (bytes.Length < byteIndex + byteLen)
          throw new OverflowException();

        // i steps through byte offsets two at a time, so i / 2 selects the matching char.
        for (int i = 0; i < byteLen; i += 2)
          m_byteOrderer.PutShort(chars[(i / 2) + charIndex], bytes, i + byteIndex);

        return byteLen;
      }
    }

    private class Ucs2Decoder : System.Text.Decoder
    {
      private readonly ByteOrderer m_byteOrderer;

      public Ucs2Decoder(ByteOrderer bo)
      { m_byteOrderer = bo; }

      public override int GetCharCount(byte[] bytes, int index, int count)
      {
        if (bytes == null)
          throw new ArgumentNullException("bytes");
        if (index < 0 || count < 0 || bytes.Length < index + count)
          throw new ArgumentOutOfRangeException(MiscMessages.Generic_InvalidArrayRegionParameters);

        // An odd count drops its last byte, so 5 bytes give 2 chars.
        return count / 2;
      }

      public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
      {
        if (bytes == null)
          throw new ArgumentNullException("bytes");
        if (chars == null)
          throw new ArgumentNullException("chars");
        if (byteIndex < 0 || byteCount < 0 || charIndex < 0
            || bytes.Length < byteIndex + byteCount || chars.Length < charIndex)
          throw new ArgumentOutOfRangeException(MiscMessages.Generic_InvalidArrayRegionParameters);

        // This rounds down the same way as GetCharCount: with byteCount 5, only the first four
        // bytes from byteIndex are read and the fifth is not decoded.
        int charLen = byteCount / 2;
        if (chars.Length < charIndex + charLen)
          throw new OverflowException();

        for (int i = 0; i < charLen; i++)
          chars[i + charIndex] = (char) m_byteOrderer.GetShort(bytes, i * 2 + byteIndex);

        return charLen;
      }
    }
    #endregion
  }
}
