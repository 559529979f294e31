/*
 * Converts between SecureString contents and plain char arrays, strings and streams, and derives a
 * per-process SHA-256 digest of a SecureString. Reads go through SecureStringSafeBuffer, which
 * copies the string into unmanaged memory that is zeroed when freed. InputStream exposes that
 * memory as a read-only UnmanagedMemoryStream of UTF-16 bytes, and disposing the stream disposes
 * the buffer. GetSecureHash mixes in a value cached once in s_procid, so its digests agree only
 * within one process run.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;

namespace CYRIVO.DataGate.Client.Common
{
	using CYRIVO.DataGate.Common;
	using Util = CYRIVO.DataGate.Common.Util;

	static class SecureStringHelper
	{

		public static BinaryReader ToUnsecureStream(this SecureString This)
		{
			// The stream yields two bytes per character, so Unicode encoding makes ReadChar return
			// the characters as stored.
			return new BinaryReader(new InputStream(This), System.Text.Encoding.Unicode);
		}

		public static char[] ToUnsecureChars(this SecureString This) => This.ToUnsecureChars(0, This.Length);

		public static char[] ToUnsecureChars(this SecureString This, int offset, int length)
		{
			if (offset < 0 || length < 0) throw new System.ArgumentException(nameof(length));
			// Example: Length 5 with offset 3 and length 2 passes, but offset 3 and length 3
			// throws.
			if (offset + length > This.Length) throw new System.ArgumentOutOfRangeException(nameof(offset));
			using (var chars = new SecureStringEnumerable(This))
				return (from ch in chars
						select ch).Skip(offset).Take(length).ToArray();
		}

		public static string ToUnsecureString(this SecureString This)
		{
			var chars = This.ToUnsecureChars();

			var retVal = new string(chars);

			// This wipes only the intermediate array; the returned string is ordinary managed
			// memory and stays readable until it is collected.
			Array.Clear(chars, 0, chars.Length);

			return retVal;
		}

		public static SecureString AsSecureString(this char[] chars)
		{
			SecureString appendChar(SecureString ss, char c)
			{
				ss.AppendChar(c);
				return ss;
			}
			// Aggregate appends every char to the seed, and the result selector returns a Copy
			// because the using block disposes the seed itself. An empty array yields an empty
			// copy.
			using (var empty = new SecureString())
				return chars.Aggregate(empty, appendChar, (acc => acc.Copy()));
		}

		public static SecureString AppendZeroes(this SecureString ss, int count)
		{
			if (ss == null) throw new ArgumentNullException(nameof(ss));
			for (int i = 0; i < count; i++) ss.AppendChar('\0');
			return ss;
		}

		public static SecureString Init(this SecureString This, int count) => This.Init(0, count);

		/// <summary>
		/// Ensures count '\0' characters from offset onward, padding as needed. Example: Length 3,
		/// offset 5, count 2 pads to 5, overwrites nothing and appends 2, giving Length 7. Length
		/// 10, offset 2, count 3 overwrites positions 2 to 4 and appends none.
		/// </summary>
		public static SecureString Init(this SecureString This, int offset, int count)
		{
			if (This == null) throw new ArgumentNullException(nameof(This));
			if (This.Length < offset)
				AppendZeroes(This, offset - This.Length);
			int i = 0;
			for (; i < count && This.Length > offset + i; i++)
				This.SetAt(offset + i, '\0');
			AppendZeroes(This, count - i);
			return This;
		}

		private static int? s_procid = null;
		private static int ProcId
		{
			get
			{
				// The value is computed once and cached; a zero id is replaced by four random
				// bytes.
				if (!s_procid.HasValue) {
					s_procid = Util.CurrentProcess.Id;
					if (s_procid == 0) { // Process.Id may have thrown exception
						byte[] nonceBytes = BitConverter.GetBytes(0);
						using (RandomNumberGenerator rnumGen = RandomNumberGenerator.Create())
							rnumGen.GetBytes(nonceBytes);
						s_procid = BitConverter.ToInt32(nonceBytes, 0);
					}
				}

				return s_procid.Value;
			}
		}




		/// <summary>
		/// The digest input is built from, in this list order, the qualifier, the core library
		/// assembly name plus ProcId, the UTF-16 bytes of obj, and this helper's assembly name, all
		/// read through Util.InputStreamAggregator. Because ProcId is part of the input, equal
		/// strings give equal digests only within the same process.
		/// </summary>
		public static byte[] GetSecureHash(this SecureString obj, Stream qualifier = null)
		{
			// If we don't have an existing realized qualifier we can use the null stream which will be the same each time
			qualifier = qualifier ?? Stream.Null;
			if (qualifier.Length > int.MaxValue) throw new ArgumentOutOfRangeException(nameof(qualifier));

			byte[] dgasmidHash;
			using (var ms = new MemoryStream())
			using (var bw = new BinaryWriter(ms)) {
				bw.Write(typeof(string).Assembly.FullName);     // Stable across the life of the process
				bw.Write(ProcId);												// Different each time we fire up, but fixed
				bw.Flush();
				// GetBuffer can be longer than the data written, so only the first Position bytes
				// are kept.
				dgasmidHash = ms.GetBuffer().Take((int)ms.Position).ToArray();
			}

			byte[] oldhashmsg;
			using (var ms = new MemoryStream())
			using (var bw = new BinaryWriter(ms)) {
				var type = typeof(SecureStringHelper); // Assembly whose name doesn't change over the course of the assembly's life cycle.
				bw.Write(type.Assembly.FullName);
				bw.Flush();
				oldhashmsg = ms.GetBuffer().Take((int)ms.Position).ToArray();
			}

			var inputs = new[] {
				((int)qualifier.Length, (Func<Stream>)(() => {
					// Math.Max keeps the buffer size at least 1, since Stream.Null has length 0.
					var buffsize = Math.Max(1, (int)qualifier.Length);
					return new BufferedStream(qualifier, buffsize);
				})),
				(dgasmidHash.Length, (Func<Stream>)(() => {
					return new MemoryStream(dgasmidHash);
				})),
				(obj.Length, (Func<Stream>)(() => {
					return new InputStream(obj);
				})),
				(oldhashmsg.Length, (Func<Stream>)(() => {
					return new MemoryStream(oldhashmsg);
				}))
			};
			using(var sha = new SHA256CryptoServiceProvider())
			using (var aggregate = new Util.InputStreamAggregator(inputs)) {
				return sha.ComputeHash(aggregate);
			}
		}
		//////////////////////////////////////////////////////////////////////////////
		//Nested Class Definitions

		class InputStream : UnmanagedMemoryStream
		{
			private readonly SafeBuffer m_buffer;

			private InputStream(SafeBuffer buffer)
				: base(buffer, 0, (long)buffer.ByteLength, FileAccess.Read)
			{
				m_buffer = buffer;
			}

			public InputStream(SecureString str) :
				this(new SecureStringSafeBuffer(str))
			{ }

			~InputStream() { Dispose(false); }

			protected override void Dispose(bool disposing)
			{
				if (disposing)
					m_buffer.Dispose();
				base.Dispose(disposing);
			}
		}


	}


	/// <summary>
	/// Holds a CoTaskMem copy of a SecureString's UTF-16 characters. With updateOnDispose, the
	/// possibly edited memory is copied back into the source string on dispose.
	/// </summary>
	class SecureStringSafeBuffer : SafeBuffer
	{
		private SecureString m_retRef;

		public SecureStringSafeBuffer(SecureString s) : this(s, false) { }
		public SecureStringSafeBuffer(SecureString s, bool updateOnDispose) : base(true)
		{
			if (s == null) throw new ArgumentNullException(nameof(s));
			if (updateOnDispose && s.IsReadOnly())
				throw new ArgumentException(Properties.MiscMessages.SecureStringSafeBuffer_UpdateNotAllowed, nameof(updateOnDispose));
			SetHandle(Marshal.SecureStringToCoTaskMemUnicode(s));
			// ByteLength becomes Length times two, which InputStream uses as its stream length.
			Initialize<char>((uint)s.Length);
			if (updateOnDispose)
				m_retRef = s;
		}
		public bool IsReadOnly => (m_retRef == null);

		protected override void Dispose(bool disposing)
		{
			// Clearing first makes the appended characters replace the old contents instead of
			// following them.
			if (disposing && !IsReadOnly) {
				// "Abuse" this for an in place memory edit by marshalling it back to the input
				// secure string, which must be cleared first.
				m_retRef.Clear();
				using(var ss = new SecureStringEnumerable(this, false)) {
					foreach (var c in ss)
						m_retRef.AppendChar(c);
				}
				m_retRef = null;
			}

			base.Dispose(disposing);
		}
		protected override bool ReleaseHandle()
		{
			try
			{
				// This zeroes the unmanaged copy before freeing it, and the handle is reset either
				// way.
				Marshal.ZeroFreeCoTaskMemUnicode(handle);
				return true;
			}
			catch (SystemException) {
				return false;
			} finally {
				SetHandle(IntPtr.Zero);
			}
		}
	}
}
