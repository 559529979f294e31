using System;
using System.Security.Cryptography;
using System.IO;

namespace CYRIVO.DataGate.Common
{
  internal class DgSHA : HashAlgorithm
  {
    #region Constants

    /// <summary>
    /// Input is consumed in 64-byte blocks; the length trailer occupies bytes 60 to 63 of the last
    /// block.
    /// </summary>
    const int CMsgBlockBytes = 64;

    #endregion

    #region Data

    /// <summary>
    /// Round constants, selected by i / 20, so each one serves 20 of the 80 steps.
    /// </summary>
    private readonly static uint[] s_addKonst = new uint[] { 0x5a827999, 0x6ed9eba1, 0x8f1bbcdc, 0xca62c1d6 };

    /// <summary>
    /// Holds the actual message passed to this algorithm.
    /// </summary>
    private MemoryStream m_input;

    /// <summary>
    /// Holds a copy of no more than one message block's worth of data (64 bytes) from the message.
    /// </summary>
    private MemoryStream m_msgStream;

    /// <summary>
    /// True when we've placed the one bit at the end of a message.
    /// </summary>
    private bool m_onePad;

    /// <summary>
    /// True when all of the data has been read from the input stream. 
    /// </summary>
    private bool m_eof;

    #endregion

    #region Constructors 

    public DgSHA()
    {
      m_input = null;
      m_msgStream = null;
    }

    #endregion

    #region Cleanup

    /// <summary>
    /// This is the Dispose functionality for HashAlgorithm. By convention
    /// only when disposing is true should we clean up our IDisposable members.
    /// </summary>
    /// <param name="disposing">
    /// Only when disposing is true should we clean up our IDisposable members.
    /// </param>
    protected override void Dispose(bool disposing)
    {
      // Each field is cleared before it is disposed, so a second Dispose call finds null and skips
      // it.
      MemoryStream copy = m_input;
      m_input = null;
      if (copy != null)
        ((IDisposable)copy).Dispose();

      copy = m_msgStream;
      m_msgStream = null;

      if (copy != null)
        ((IDisposable)copy).Dispose();

      base.Dispose(disposing);
    }

    #endregion

    #region Algorithm

    /// <summary>
    /// Valid for Rotor 1 to 31. The arithmetic shift of mask selects the top Rotor+1 bits, and the
    /// shift by 32 - Rotor keeps only the top Rotor of them. Example: 0x80000001 rotated by 5 gives
    /// 0x20 | 0x10 = 0x30.
    /// </summary>
    private static UInt32 RotateLeft(UInt32 Rotee, Int32 Rotor)
    {
      int mask = unchecked((int)0x80000000);
      UInt32 topBits = (UInt32)((UInt32)Rotee & (mask >> Rotor));
      return (UInt32)((Rotee << Rotor) | (topBits >> (32 - Rotor)));
    }

    /// <summary>
    /// Runs 80 steps over one 64-byte block starting from RegPm and returns the new registers. The
    /// caller adds them into the running digest, and RegPm itself is not changed.
    /// </summary>
    private DgSHA.MessageDigest DigestBlock(byte[] Block, DgSHA.MessageDigest RegPm)
    {
      DgSHA.MessageDigest RegRes = new DgSHA.MessageDigest();
      RegRes.AssignmentOp(RegPm);
      DgSHA.MessageDigest Temp = new DgSHA.MessageDigest();
      UInt32[] W = new UInt32[80];

      for (int i = 0; i < 80; i++)
      {
        int StepRange = i / 20;
        UInt32 AddKonst = s_addKonst[StepRange];
        UInt32 BFunc = 0;

        switch (StepRange)
        {
          case 0:
            BFunc = (RegRes.B & RegRes.C) | ((~RegRes.B) & RegRes.C);
            break;
          case 1:
            BFunc = RegRes.B ^ RegRes.C ^ RegRes.D;
            break;
          case 2:
            BFunc = (RegRes.B & RegRes.C) | (RegRes.B & RegRes.D) | (RegRes.C & RegRes.D);
            break;
          case 3:
            BFunc = RegRes.B ^ RegRes.C ^ RegRes.D;
            break;
          default:
            break;
        }

        // The first 16 words are read big-endian from the block, and later words are derived from
        // earlier ones. This means W must be filled in order of i.
        if (i < 16)
        {
          // In Visual C# converting each of these to uint before shifting prevents sign extension.
          int offset = i * 4;
          W[i] =
            (((UInt32)Block[offset]) << 24) +
            (((UInt32)Block[offset + 1]) << 16) +
            (((UInt32)Block[offset + 2]) << 8) +
            Block[offset + 3];
        }
        else
          W[i] = W[i - 16] ^ W[i - 14] ^ W[i - 8] ^ W[i - 3];

        // Every Temp field is computed from RegRes before RegRes is overwritten, so all five
        // registers advance together.
        Temp.A = DgSHA.RotateLeft(RegRes.A, 5) + BFunc + RegRes.E + W[i] + AddKonst;
        Temp.B = RegRes.A;
        Temp.C = DgSHA.RotateLeft(RegRes.B, 30);
        Temp.D = RegRes.C;
        Temp.E = RegRes.D;

        RegRes.AssignmentOp(Temp);
      }

      return RegRes;
    }

    /// <summary>
    /// Fills msgBlock with the next block. A short read is zero-filled and gets the single 0x80
    /// marker, and if more than 8 bytes remain free the length is written and m_eof is set.
    /// Example: 3 input bytes give m0 m1 m2 0x80, then zeros, then 00 00 00 03. With 60 bytes the
    /// marker goes at index 60, no length fits, and one more all-zero block carries the length.
    /// Empty input gives 0x80 at index 0 and a length of 0.
    /// </summary>
    private bool ReadMsgBlock(byte[] msgBlock)
    {
      if (!m_eof)
      {
        int bytes = m_msgStream.Read(msgBlock, 0, CMsgBlockBytes);

        if (bytes != CMsgBlockBytes)
        {
          for (int i = bytes; i < CMsgBlockBytes; i++)
            msgBlock[i] = 0;

          // m_onePad ensures the marker goes into only the first short block, never the extra
          // trailer-only block.
          if (!m_onePad)
          {
            msgBlock[bytes] = 128;
            m_onePad = true;
          }
          if (CMsgBlockBytes - bytes > 8)
          {
            // The length is the byte count cast to int, stored big-endian in 4 bytes, so input is
            // limited to int range.
            int len = (int)m_input.Length;
            msgBlock[63] = (byte)(len & 0xFF);
            len >>= 8;
            msgBlock[62] = (byte)(len & 0xFF);
            len >>= 8;
            msgBlock[61] = (byte)(len & 0xFF);
            len >>= 8;
            msgBlock[60] = (byte)(len & 0xFF);

            m_eof = true;
          }
        }
      }

      return !m_eof;
    }

    public override void Initialize()
    {
      m_input = new MemoryStream();
    }

    /// <summary>
    /// Initialize must run first, otherwise m_input is null and this throws.
    /// </summary>
    protected override void HashCore(byte[] aBytes, int ibStart, int cbSize)
    {
      if (m_input == null)
        throw new InvalidOperationException(CYRIVO.DataGate.Client.Properties.MiscMessages.DgSHA_NotInitialized);

      m_input.Write(aBytes, ibStart, cbSize);
    }

    protected override byte[] HashFinal()
    {
      MessageDigest Digest = new MessageDigest();
      Digest.A = 0x67452301;
      Digest.B = 0xEFCDAB89;
      Digest.C = 0x98BADCFE;
      Digest.D = 0x10325476;
      Digest.E = 0xC3D2E1F0;

      // The padding state is reset here so HashFinal restarts from the beginning of the buffered
      // input.
      m_msgStream = new MemoryStream(m_input.GetBuffer(), 0, (int)m_input.Length);
      m_onePad = false;
      m_eof = false;

      byte[] msgBlock = new byte[CMsgBlockBytes];

      // At least one block is always digested, even for empty input.
      while (!m_eof)
      {
        this.ReadMsgBlock(msgBlock);
        Digest.IncrementOp(DigestBlock(msgBlock, Digest));
      }

      return Digest.GetDigest();
    }

    /// <summary>Gets the size, in bits, of the computed hash code.</summary>
    /// <returns>The size, in bits, of the computed hash code.</returns>
    public override int HashSize { get { return 160; } }

    #endregion

    #region Helper classes

    /// <summary>
    /// Class private to SHA that holds a message digest
    /// </summary>
    private class MessageDigest
    {
      #region Data

      public UInt32 A;
      public UInt32 B;
      public UInt32 C;
      public UInt32 D;
      public UInt32 E;

      #endregion

      #region operators

      public static MessageDigest operator +(MessageDigest lhs, MessageDigest rhs)
      {
        MessageDigest rslt = new MessageDigest();
        rslt.A = lhs.A + rhs.A;
        rslt.B = lhs.B + rhs.B;
        rslt.C = lhs.C + rhs.C;
        rslt.D = lhs.D + rhs.D;
        rslt.E = lhs.E + rhs.E;
        return rslt;
      }

      #endregion

      #region Methods

      public void AssignmentOp(MessageDigest md)
      {
        A = md.A;
        B = md.B;
        C = md.C;
        D = md.D;
        E = md.E;
      }

      public void IncrementOp(MessageDigest rhs)
      {
        MessageDigest rslt = this + rhs;
        this.AssignmentOp(rslt);
      }

      /// <summary>
      /// Each register is written low byte first, so the 20 bytes are A to E in little-endian
      /// order.
      /// </summary>
      public byte[] GetDigest()
      {
        byte[] rslt = new byte[20];

        IntToBytes(rslt, 0, this.A);
        IntToBytes(rslt, 4, this.B);
        IntToBytes(rslt, 8, this.C);
        IntToBytes(rslt, 12, this.D);
        IntToBytes(rslt, 16, this.E);

        return rslt;
      }

      private static void IntToBytes(byte[] aBytes, int offset, UInt32 val)
      {
        aBytes[offset] = (byte)(val & 0xff);
        val >>= 8;
        aBytes[offset + 1] = (byte)(val & 0xff);
        val >>= 8;
        aBytes[offset + 2] = (byte)(val & 0xff);
        val >>= 8;
        aBytes[offset + 3] = (byte)(val & 0xff);
      }

      #endregion
    }

    #endregion

  }
}
