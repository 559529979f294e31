/*
 * Moves character data across a DataLink in two wire formats. DgCharWrap and its fixed-buffer
 * subclasses always send and receive exactly the buffer size in chars: short values are padded
 * with NUL, long ones truncated, and a read ends at the first NUL. DgStringWrap and its subclasses
 * send a length that counts a trailing NUL, then the chars, then that NUL; a maxSize of -1 means
 * no limit. The static Get and Put helpers build a temporary wrapper, run Read or Write once, and
 * return the text.
 */
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Common.Util;
using System;
using System.IO;

namespace CYRIVO.DataGate.DataLink
{
    internal class DgCharWrap : Serializeable
    {
        /// <summary>
        /// For DgCharWrap this is the exact char count on the wire; DgStringWrap reuses it as the
        /// maximum string length, with -1 meaning unbounded.
        /// </summary>
        readonly int m_size;

        internal DgCharWrap(int size)
        {
            m_size = size;
        }

        internal DgCharWrap(char[] dgchars, int size)
            : this(size)
        {
            Value = dgchars;
        }
        public virtual void Read(DataLink dataLink)
        {

            char[] wrkBuf = new char[m_size];

            // The full m_size chars are consumed even for short text, so the stream stays aligned
            // with the fixed-size field.
            dataLink.GetChars(wrkBuf, 0, m_size);

            int size = 0;

            // Cuts at the first NUL: with m_size 4 and "ab\0\0", size ends at 2; without a NUL,
            // all m_size chars are kept.
            for (; size < m_size; size++)
            {
                if (wrkBuf[size] == '\0')
                    break;
            }

            Value = new char[size];

            Array.Copy(wrkBuf, 0, Value, 0, size);

        }

        public virtual void Write(DataLink dataLink)
        {
            // With m_size 5 and Value "abc", three chars are written and then two NULs; with Value
            // longer than m_size, the extra chars are dropped.
            int actualSize = Math.Min(m_size, Value.Length);
            dataLink.PutChars(Value, 0, actualSize, false);
            for (int i = actualSize; i < m_size; i++)
                dataLink.PutChar('\0', (i + 1) == m_size);
        }

        internal char[] Value { get; set; }

        internal int Length { get { return m_size; } }

        public override string ToString()
        {
            return new string(Value);
        }
    }

    internal class DgStringWrap : DgCharWrap
    {
        internal DgStringWrap()
            : this(String.Empty)
        {
        }

        /// <summary>
        /// A maxSize of -1 disables the length check in Read and the truncation in Write.
        /// </summary>
        internal DgStringWrap(string dgchars)
            : this(dgchars, -1)
        {
        }

        internal DgStringWrap(char[] dgchars, int maxSize)
            : base(maxSize)
        {
            Value = dgchars;
        }

        internal DgStringWrap(string dgchars, int maxSize)
            : this(dgchars.ToCharArray(), maxSize)
        {
        }

        public override void Read(DataLink dataLink)
        {
            int size = dataLink.GetLong();
            // The received length includes the terminator, so 1 means an empty string; with
            // NameWrap's limit of 31, the largest length accepted is 32.
            if (size < 1 || (Length != -1 && size - 1 > Length))
                throw new InvalidDataException("Invalid string length received: " + size);
            Value = new char[size - 1];
            dataLink.GetChars(Value, 0, Value.Length);
            dataLink.GetChar(); // throw away terminating zero
        }

        public override void Write(DataLink dataLink)
        {
            int size = Value.Length;
            if (Length != -1)
                size = Math.Min(Length, Value.Length);
            // For "abc" this sends 4, then a, b, c, then the NUL.
            dataLink.PutLong(size + 1);
            dataLink.PutChars(Value, 0, size, false);

            dataLink.PutChar('\0', true);
        }

        public override string ToString()
        {
            string rv = new string(Value);
            // Text after any embedded NUL is dropped, so "ab\0cd" yields "ab".
            int pos = ClrStringHelpers.IndexOfOrdinal(rv, '\0');
            if (pos > -1)
                rv = rv.Remove(pos);
            return rv;
        }

        internal static string Get(DataLink dl)
        {
            var x = new DgStringWrap(String.Empty);
            x.Read(dl);
            return x.ToString();
        }

        internal static void Put(DataLink dl, string strVal)
        {
            var x = new DgStringWrap(strVal);
            x.Write(dl);
        }
    }

    internal class NameBufWrap : DgCharWrap
    {
        internal NameBufWrap()
            : base(Constants.NameSize)
        {
        }
        internal NameBufWrap(string dgname)
            : base(dgname.ToCharArray(), Constants.NameSize)
        {
        }
    }

    internal class Name512BufWrap : DgCharWrap
    {
        internal Name512BufWrap()
            : base(Constants.Name512Size)
        {
        }
        internal Name512BufWrap(string dgname)
            : base(dgname.ToCharArray(), Constants.Name512Size)
        {
        }

    }


    internal class NameWrap : DgStringWrap
    {
        internal NameWrap(string dgname)
            : base(dgname, 31)
        {
        }

        internal static string Get(DataLink dl)
        {
            var x = new NameWrap(String.Empty);
            x.Read(dl);
            return x.ToString();
        }

        internal static void Put(DataLink dl, string value)
        {
            var x = new NameWrap(value);
            x.Write(dl);
        }
    }

    internal class PathWrap : DgStringWrap
    {
        /// <summary>
        /// Paths over 255 chars are truncated on write and rejected on read.
        /// </summary>
        internal PathWrap(string dgpath)
            : base(dgpath, 255)
        {
        }

        internal static string Get(DataLink dl)
        {
            var x = new PathWrap(String.Empty);
            x.Read(dl);
            return x.ToString();
        }

        internal static void Put(DataLink dl, string path)
        {
            var x = new PathWrap(path);
            x.Write(dl);
        }
    }
}
