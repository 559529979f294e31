/*
 * Serializes a class-info definition to and from a DataLink stream as a series of length-prefixed
 * fields. Write sends ClsidOrType, then a one-byte LibraryType, then LibName and EncodedPropData,
 * and Read takes them back in the same order. For COM and DotNetAssemblySysWinforms the identifier
 * is sent as the 16 raw bytes of a Guid, the library name goes through PersistStrWrap, and the
 * property data is sent as the bytes decoded from its Base64 text. For every other library type,
 * each of the three values is sent as UTF-8 text.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink
{
    class NetClassInfoDef : ClassInfoDef, Serializeable
    {
        /// <summary>
        /// Sets the largest buffer ReadCountedBytes allocates before data arrives, so a huge
        /// declared count does not allocate the whole array at once.
        /// </summary>
        private const int ReadChunkSize = 0x10000;

        public NetClassInfoDef(XmlNode container) : base(container) { }

        /// <summary>
        /// Reads a long byte count, then copies that many bytes into a MemoryStream through a chunk
        /// of at most 64 KiB. For example, a count of 150000 is read as 65536, 65536 and then 18928
        /// bytes. A count of zero returns an empty array and never calls GetBytes.
        /// </summary>
        private static byte[] ReadCountedBytes(DataLink dl)
        {
            long len = dl.GetLong();
            // Rejects negative counts and counts that do not fit an int before any buffer is
            // allocated.
            if (len < 0 || len > int.MaxValue)
                throw new InvalidDataException("Invalid byte count in class info data.");
            int remaining = (int)len;
            byte[] chunk = new byte[Math.Min(remaining, ReadChunkSize)];
            using (MemoryStream ms = new MemoryStream(chunk.Length))
            {
                while (remaining > 0)
                {
                    int n = Math.Min(remaining, chunk.Length);
                    dl.GetBytes(chunk, 0, n);
                    ms.Write(chunk, 0, n);
                    remaining -= n;
                }
                return ms.ToArray();
            }
        }

        public void Write(DataLink dl)
        {
            byte[] tinyBuff;
            // For these two library types, ClsidOrType must parse as a Guid, or Guid.Parse throws
            // FormatException.
            if (LibraryType == Common.ApxLibraryTypes.COM || LibraryType == Common.ApxLibraryTypes.DotNetAssemblySysWinforms)
            {
                Guid Guid = Guid.Parse(ClsidOrType);
                tinyBuff = Guid.ToByteArray();
            }
            else
            {
                char[] c = ClsidOrType.ToCharArray();
                Encoder encoder = Encoding.UTF8.GetEncoder();
                tinyBuff = new byte[encoder.GetByteCount(c, 0, c.Length, true)];
                encoder.GetBytes(c, 0, c.Length, tinyBuff, 0, true);
            }
            // Each field is written as a long byte count followed by the bytes, which is the shape
            // ReadCountedBytes expects.
            dl.PutLong(tinyBuff.Length);
            dl.PutBytes(tinyBuff, 0, tinyBuff.Length);

            // The type byte comes after the identifier, so a reader must buffer the identifier
            // before it knows how to decode it.
            dl.PutByte((byte)LibraryType);

            if (LibraryType == Common.ApxLibraryTypes.COM || LibraryType == Common.ApxLibraryTypes.DotNetAssemblySysWinforms)
            {
                PersistStrWrap pzs = new PersistStrWrap(LibName);
                pzs.Write(dl);

                byte[] buff;

                // Here EncodedPropData holds Base64 text, and the decoded raw bytes are sent; Read
                // turns them back into Base64.
                buff = Convert.FromBase64String(EncodedPropData);
                dl.PutLong(buff.Length);
                dl.PutBytes(buff, 0, buff.Length);
            }
            else
            {
                char[] c = LibName.ToCharArray();
                Encoder encoder = Encoding.UTF8.GetEncoder();
                byte[] buff = new byte[encoder.GetByteCount(c, 0, c.Length, true)];
                encoder.GetBytes(c, 0, c.Length, buff, 0, true);
                dl.PutLong(buff.Length);
                dl.PutBytes(buff, 0, buff.Length);

                // In this branch the property text is sent as UTF-8 with no Base64 step. The same
                // encoder is reused, and each call passes flush true, so no state carries over
                // from the library name.
                c = EncodedPropData.ToCharArray();
                buff = new byte[encoder.GetByteCount(c, 0, c.Length, true)];
                encoder.GetBytes(c, 0, c.Length, buff, 0, true);
                dl.PutLong(buff.Length);
                dl.PutBytes(buff, 0, buff.Length);
            }
        }
        public void Read(DataLink dl)
        {
            // Reads the identifier bytes first, because the type byte that says how to decode them
            // follows on the wire.
            byte[] tinyBuff = ReadCountedBytes(dl);
            LibraryType = (Common.ApxLibraryTypes)dl.GetByte();

            if (LibraryType == Common.ApxLibraryTypes.COM || LibraryType == Common.ApxLibraryTypes.DotNetAssemblySysWinforms)
            {
                // The Guid byte-array constructor accepts exactly 16 bytes and throws
                // ArgumentException for any other length.
                Guid guid = new Guid(tinyBuff);
                ClsidOrType = guid.ToString();
            }
            else
            {
                Decoder decoder = Encoding.UTF8.GetDecoder();
                char[] c = new char[decoder.GetCharCount(tinyBuff, 0, tinyBuff.Length)];
                decoder.GetChars(tinyBuff, 0, tinyBuff.Length, c, 0);
                ClsidOrType = new string(c);
            }

            // The order must match Write: library name first, then property data.
            if (LibraryType == Common.ApxLibraryTypes.COM || LibraryType == Common.ApxLibraryTypes.DotNetAssemblySysWinforms)
            {
                PersistStrWrap pzs = new PersistStrWrap();
                pzs.Read(dl);
                LibName = pzs.ToString();
                byte[] buff = ReadCountedBytes(dl);
                EncodedPropData = Convert.ToBase64String(buff, 0, buff.Length);
            }
            else
            {
                Decoder decoder = Encoding.UTF8.GetDecoder();
                byte[] buff = ReadCountedBytes(dl);
                char[] c = new char[decoder.GetCharCount(buff, 0, buff.Length)];
                decoder.GetChars(buff, 0, buff.Length, c, 0);
                LibName = new string(c);
                buff = ReadCountedBytes(dl);
                c = new char[decoder.GetCharCount(buff, 0, buff.Length)];
                decoder.GetChars(buff, 0, buff.Length, c, 0);
                EncodedPropData = new string(c);
            }
        }
    }
}
