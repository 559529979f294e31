/*
 * Decodes an access-feedback reply from a DataLink into a record number, an exact-seek flag and,
 * for peers at 7.1 or later, counted library, file and member names. The type is read-only,
 * because Write throws.
 */
using System;
using System.Text;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink
{
	class NetAccessFeedback : Serializeable
	{
		private readonly int[] m_buf;
		readonly char[] m_formatName;

		/// <summary>
		/// Bit tested in the second long read; for example, flags 0x0003 make ExactSeek true and
		/// 0x0002 makes it false.
		/// </summary>
		const int DgAF_ExactSeek = 0x0001;

		public NetAccessFeedback()
		{
			m_buf = new int[2];
			m_formatName = new char[Constants.NameSize];
		}

		public int    RRN  { get { return m_buf[0]; } }
		public bool ExactSeek { get { return (m_buf[1] & DgAF_ExactSeek) != 0; }}


		public string LibraryName { get; private set; }
		public string FileName    { get; private set; }
		public string MemberName  { get; private set; }


		public void Write(DataLink dl)
		{
			throw new NotSupportedException();
		}

		public void Read(DataLink dl)
		{
			// The wire order is two longs (RRN, then flags), a fixed-size format name and 12
			// skipped bytes, and the version-gated strings follow only after these.
			dl.GetLongs(m_buf, 0, m_buf.Length);
			dl.GetChars(m_formatName, 0, Constants.NameSize);
			dl.GetDontCareBytes(12);

			// DG v7.1 additions
			// Seems like this should be null-terminated without the length field,
			// but the Feedback message was reportedly left in an incomplete state, which we won't rely on
			if(dl.PeerVersion >= ProtoLevel.Ver7_1)
			{
                LibraryName = GetCountedString(dl);
            }
			if(dl.PeerVersion >= ProtoLevel.Ver8_0)
			{
				FileName = GetCountedString(dl);
				MemberName = GetCountedString(dl);
			}
        }

		/// <summary>
		/// Reads a long length, then that many chars in chunks of at most NameSize, and drops the
		/// last char read. A length of 5 yields 4 chars, a length of 1 yields an empty string, and
		/// zero or less reads nothing more.
		/// </summary>
		private static string GetCountedString(DataLink dl)
		{
			int len = dl.GetLong();
			if(len <= 0)
				return string.Empty;
			var sb = new StringBuilder();
			var chunk = new char[Constants.NameSize];
			for(int remaining = len; remaining > 0; )
			{
				int n = Math.Min(remaining, chunk.Length);
				dl.GetChars(chunk, 0, n);
				sb.Append(chunk, 0, n);
				remaining -= n;
			}
			return sb.ToString(0, len - 1);
		}
	}
}
