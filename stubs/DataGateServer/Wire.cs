// Stands in for the DataGate server: packet framing and field codec of the wire protocol,
// written from what src/DataLink sends and reads (16-byte header, big-endian length,
// little-endian integers and UTF-16LE characters once negotiated, or one byte a character in
// the alternate code page that the open's follow-up turns on).
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DataGateServer
{
    /// <summary>An error reply: status bit 0x01 with number, class and text.</summary>
    sealed class DgError : Exception
    {
        public readonly int Number;
        public DgError(int number, string text = null) : base(text ?? ("error " + number)) { Number = number; }
        public int Class => Number < 50 ? 1 : Number < 100 ? 2 : Number < 200 ? 3 : Number / 100 == 6 ? 7 : Number / 100 == 8 ? 12 : 0;
    }

    static class Err
    {
        public const int UNKNOWN = 1, NOTIMPL = 2, INVARG = 8, INVALIDCREDS = 855, DUPKEY = 101, NOTFND = 103, RECDEL = 104,
            EOF = 106, BUSYREC = 108, NOCURR = 116, BADFRMT = 125, BADSRC = 501, OBJNOTFND = 601, DNOTFND = 602,
            FNOTFND = 603, MNOTFND = 604, DUPOBJ = 606, BUSYOBJ = 681;
    }

    /// <summary>One connection's packet reader and reply writer.</summary>
    sealed class Wire
    {
        const int Hdr = 16, MaxPacket = 65535;
        readonly Stream m_stream;
        byte[] m_in = new byte[MaxPacket];
        int m_len, m_pos;
        readonly MemoryStream m_out = new MemoryStream();

        public byte MsgId => m_in[2];
        public byte Status => m_in[3];
        public byte Format => m_in[4];
        public int Left => m_len - m_pos;

        public Wire(Stream stream) { m_stream = stream; }

        /// <summary>The session's characters: UTF-16, or a single-byte alternate code page.</summary>
        public Encoding Text = Encoding.Unicode;

        /// <summary>The lock all connections share: let go while this one waits for the network.</summary>
        public object Gate;

        void Unlocked(Action io)
        {
            bool held = Gate != null && Monitor.IsEntered(Gate);
            if (held) Monitor.Exit(Gate);
            try { io(); } finally { if (held) Monitor.Enter(Gate); }
        }

        /// <summary>Reads the next whole packet; false when the peer closed the socket.</summary>
        public bool Next()
        {
            if (!Fill(0, Hdr)) return false;
            m_len = (m_in[0] << 8) | m_in[1];
            if (m_len < Hdr) throw new InvalidDataException("bad packet length " + m_len);
            if (!Fill(Hdr, m_len - Hdr)) return false;
            m_pos = Hdr;
            return true;
        }

        bool Fill(int offset, int count)
        {
            while (count > 0)
            {
                int n = 0;
                Unlocked(() => n = m_stream.Read(m_in, offset, count));
                if (n <= 0) return false;
                offset += n; count -= n;
            }
            return true;
        }

        // ---- field readers; a request longer than one packet continues in the next packet
        /// <summary>When set, every byte read is copied here as well.</summary>
        public MemoryStream Recording;

        public void Bytes(byte[] dst, int offset, int count)
        {
            int start = offset, total = count;
            while (count > 0)
            {
                if (m_pos >= m_len && !Next()) throw new EndOfStreamException();
                int n = Math.Min(count, m_len - m_pos);
                Buffer.BlockCopy(m_in, m_pos, dst, offset, n);
                m_pos += n; offset += n; count -= n;
            }
            Recording?.Write(dst, start, total);
        }
        public byte[] Bytes(int count) { var b = new byte[count]; Bytes(b, 0, count); return b; }
        public void Skip(int count) { Bytes(count); }
        public byte U8() { var b = Bytes(1); return b[0]; }
        public short I16() { var b = Bytes(2); return BitConverter.ToInt16(b, 0); }
        public int I32() { var b = Bytes(4); return BitConverter.ToInt32(b, 0); }
        public int BigI32() { var b = Bytes(4); return (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3]; }
        public string Chars(int n) => n <= 0 ? "" : Text.GetString(Bytes(Text.IsSingleByte ? n : 2 * n));
        /// <summary>DgStringWrap and its Name/Path/Text forms: i32 (n+1), n chars, a NUL char.</summary>
        public string Str() { int n = I32(); if (n < 1) throw new InvalidDataException("bad string length"); var s = Chars(n - 1); Chars(1); return s; }
        /// <summary>PersistStrWrap: i32 n, n chars.</summary>
        public string Persist() => Chars(I32());
        /// <summary>A fixed char buffer, cut at the first NUL.</summary>
        public string Fixed(int n) { var s = Chars(n); int z = s.IndexOf('\0'); return z < 0 ? s : s.Substring(0, z); }

        // ---- reply writers
        public void Begin() { m_out.SetLength(0); }
        public void PutU8(int v) { m_out.WriteByte((byte)v); }
        public void PutI16(int v) { m_out.Write(BitConverter.GetBytes((short)v), 0, 2); }
        public void PutI32(int v) { m_out.Write(BitConverter.GetBytes(v), 0, 4); }
        public void PutBigI32(int v) { PutU8(v >> 24); PutU8(v >> 16); PutU8(v >> 8); PutU8(v); }
        public void PutBytes(byte[] b) { m_out.Write(b, 0, b.Length); }
        public void PutBytes(byte[] b, int offset, int count) { m_out.Write(b, offset, count); }
        public void PutChars(string s) { var b = Text.GetBytes(s); m_out.Write(b, 0, b.Length); }
        public void PutStr(string s, int max = -1)
        {
            s = s ?? "";
            if (max >= 0 && s.Length > max) s = s.Substring(0, max);
            PutI32(s.Length + 1); PutChars(s + "\0");
        }
        public void PutFixed(string s, int n)
        {
            s = s ?? "";
            if (s.Length > n) s = s.Substring(0, n);
            PutChars(s.PadRight(n, '\0'));
        }
        public int OutLength => (int)m_out.Length;

        /// <summary>Sends the built payload as one reply, split into packets when it is long.</summary>
        public void Send(int msgId, int format, int status = 0)
        {
            var data = m_out.GetBuffer();
            int total = (int)m_out.Length, pos = 0;
            do
            {
                int n = Math.Min(total - pos, MaxPacket - Hdr);
                Packet(msgId, status, format, data, pos, n);
                pos += n;
            } while (pos < total);
        }

        /// <summary>
        /// Sends the payload as a stream (enumerations): every packet but the last has status 0x02
        /// and is acknowledged by the client; a packet without 0x02 from the client ends it early.
        /// </summary>
        public void SendStreamed(int msgId, int chunk = MaxPacket - Hdr)
        {
            var data = m_out.ToArray();
            int pos = 0;
            while (data.Length - pos > chunk)
            {
                Packet(msgId, 0x02, 0, data, pos, chunk);
                pos += chunk;
                if (!Next() || (Status & 0x02) == 0) return;
            }
            Packet(msgId, 0, 0, data, pos, data.Length - pos);
        }

        public void SendError(int msgId, int format, DgError e)
        {
            Begin();
            PutI32(e.Number); PutI32(0); PutI32(e.Class);
            PutI32(e.Message.Length); PutChars(e.Message);
            Send(msgId, format, 0x01);
        }

        void Packet(int msgId, int status, int format, byte[] data, int offset, int count)
        {
            var p = new byte[Hdr + count];
            p[0] = (byte)(p.Length >> 8); p[1] = (byte)p.Length;
            p[2] = (byte)msgId; p[3] = (byte)status; p[4] = (byte)format;
            Buffer.BlockCopy(data, offset, p, Hdr, count);
            Unlocked(() => m_stream.Write(p, 0, p.Length));
        }
    }
}
