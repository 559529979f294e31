/*
 * A DataLink over a plain stream instead of a channel to a DataGate server. It lets the DataLink
 * serializers (print file definitions and attributes, program parameters of data areas) write to
 * and read from the binary columns of the SQL Server provider. Both directions use the same byte
 * order, character translation and protocol level, so what one adapter writes another reads.
 */
using System.IO;
using System.Text;
using System.Threading;

using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.DataLink;

namespace CYRIVO.DataGate.ADO
{
    internal class SqlDataLinkAdapter : DataLink.DataLink
    {
        private readonly bool m_leaveOpen;

        /// <summary>
        /// With leaveOpen the stream stays open when the adapter is disposed.
        /// </summary>
        public SqlDataLinkAdapter(Stream stream, Encoding enc, CancellationToken ct, bool leaveOpen)
            : base(enc, null, ct)
        {
            Accessor = stream;
            m_leaveOpen = leaveOpen;
            Translator = new FalseCharTranslator(this, enc);
            ByteOrderer = new ByteOrderIgnorer(this);
            PeerVersion = CurrentVersion;
            PeerZPRep = DecNumZPRep.Default;
        }

        protected Stream Accessor { get; private set; }

        public override DataLink.DataLink Reset()
        {
            return new SqlDataLinkAdapter(Accessor, TextEncoding, Canceler, m_leaveOpen);
        }

        internal override int GetByte()
        {
            int b = Accessor.ReadByte();
            if (b < 0)
                throw new EndOfStreamException();
            return b;
        }

        public override void GetBytes(byte[] b, int offset, int len)
        {
            while (len > 0)
            {
                int read = Accessor.Read(b, offset, len);
                if (read <= 0)
                    throw new EndOfStreamException();
                offset += read;
                len -= read;
            }
        }

        internal override void GetDontCareBytes(int len)
        {
            if (len > 0)
                GetBytes(new byte[len], 0, len);
        }

        internal override void PutByte(int b)
        {
            Accessor.WriteByte((byte)b);
        }

        public override void PutBytes(byte[] b, int offset, int len)
        {
            Accessor.Write(b, offset, len);
        }

        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing && !m_leaveOpen)
                Accessor?.Dispose();
            Accessor = null;
            base.Dispose(isDisposing);
        }
    }
}
