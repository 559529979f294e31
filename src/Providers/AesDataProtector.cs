/*
 * Wraps streams in AES encryption and decryption using a framed layout: the IV is written in
 * clear, and inside the ciphertext come a 4-byte nonce length, the nonce bytes, and then the
 * caller's data. MakeEncoder gets the IV from the IV provider and asks the nonce provider for the
 * bytes to embed. MakeDecoder reads the IV back, decrypts the nonce and passes it to the same
 * provider in Read mode. Encoder and decoder must share the key and the nonce convention, and both
 * use the one Aes object that Dispose clears.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CYRIVO.DataGate.Providers
{
    internal class AesDataProtector : IDisposable, IStreamTransformerFactory
    {
        /// <summary>
        /// Called with Write to obtain the nonce to embed, and with Read to receive the decrypted
        /// nonce; the segment is passed by ref so the Write call can supply it.
        /// </summary>
        public delegate void NonceProvider(CryptoStreamMode mode, ref ArraySegment<byte> data);

        /// <summary>
        /// Default provider: it embeds a zero-length nonce when writing and ignores the nonce when
        /// reading.
        /// </summary>
        private static void NullNonceProvider(CryptoStreamMode mode, ref ArraySegment<byte> data)
        {
            if (mode == CryptoStreamMode.Write)
            {
                data = new ArraySegment<byte>(Array.Empty<byte>());
            }
        }

        /// <summary>
        /// Both sides check against this, so an oversized nonce fails at encode time rather than
        /// producing a stream the decoder rejects.
        /// </summary>
        public const int MaxNonceSize = 255;
        private static string s_algoProvider;

        private Aes m_algo;
        private RandomNumberGenerator m_rng;
        private readonly bool m_ownsRng;
        private readonly Action<byte[]> m_ivProvider;
        private readonly NonceProvider m_nonceProvider;

        /// <summary>
        /// Chained constructor bodies run first and reset m_ownsRng to false, so the ownership flag
        /// has to be set here, after them.
        /// </summary>
        public AesDataProtector() : this(RandomNumberGenerator.Create())
        {
            m_ownsRng = true;
        }

        /// <summary>
        /// The three-argument constructor clears m_rng before this body runs, so the generator is
        /// stored here to let Dispose find it.
        /// </summary>
        public AesDataProtector(RandomNumberGenerator rng) : this(a => rng.GetBytes(a), NullNonceProvider)
        {
            m_rng = rng;
        }

        public AesDataProtector(Action<byte[]> ivProvider, NonceProvider nonceProvider) : this(null, ivProvider, nonceProvider)
        {
        }

        public AesDataProtector(byte[] key, Action<byte[]> ivProvider, NonceProvider nonceProvider)
        {
            m_algo = Aes.Create(AlgorithmProvider);
            // Without a key, the Aes object's own generated key is used, and that key stays inside
            // this instance.
            if (key != null) { m_algo.Key = key; }
            m_ivProvider = ivProvider;
            m_nonceProvider = nonceProvider;

            m_ownsRng = false;
            m_rng = null;
        }

        public static string AlgorithmProvider
        {
            get
            {
                if (s_algoProvider == null)
                {
                    // Cached after the first call; in FIPS-only mode the CSP-backed implementation
                    // is chosen, otherwise the managed one.
                    s_algoProvider = CryptoConfig.AllowOnlyFipsAlgorithms
                        ? "System.Security.Cryptography.AesCryptoServiceProvider"
                        : "System.Security.Cryptography.AesManaged";
                }
                return s_algoProvider;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            if (m_algo != null)
            {
                // Regenerating the key before disposal replaces the key bytes held by the Aes
                // object; an object that is already disposed is tolerated.
                try { m_algo.GenerateKey(); m_algo.Dispose(); }
                catch (ObjectDisposedException) { }
                finally { m_algo = null; }
            }

            if (m_rng != null)
            {
                // A generator passed in by the caller is left open; only one created by the
                // parameterless constructor is disposed.
                try { if (m_ownsRng) { m_rng.Dispose(); } }
                finally { m_rng = null; }
            }
        }

        public Stream MakeEncoder(Stream ostream)
        {
            // AES has a 128-bit block, so the IV is 16 bytes and is written to the output before
            // any ciphertext.
            var iv = new byte[m_algo.BlockSize / 8];
            m_ivProvider(iv);
            ostream.Write(iv, 0, iv.Length);

            var encryptor = m_algo.CreateEncryptor(m_algo.Key, iv);
            var cs = new DisposingCryptoStream(ostream, encryptor, CryptoStreamMode.Write);
            {
                // leaveOpen is true so that disposing the writer flushes the nonce header into the
                // crypto stream without closing it; the caller then writes payload through the
                // returned stream.
                using (var writer = new BinaryWriter(cs, Encoding.UTF8, true))
                {
                    var nonceBytes = default(ArraySegment<byte>);
                    m_nonceProvider(CryptoStreamMode.Write, ref nonceBytes);
                    if (nonceBytes.Count > MaxNonceSize) { throw new OverflowException("nonce too big"); }
                    // Written as a 4-byte little-endian Int32, so an empty nonce produces 00 00 00
                    // 00 ahead of the payload.
                    writer.Write(nonceBytes.Count);
                    writer.Write(nonceBytes.Array, nonceBytes.Offset, nonceBytes.Count);
                }
            }
            return cs;
        }

        public Stream MakeDecoder(Stream istream)
        {
            var iv = new byte[m_algo.BlockSize / 8];
            // A single Read may return fewer bytes than the IV length, so read until it is full.
            for (int read = 0; read < iv.Length;)
            {
                int n = istream.Read(iv, read, iv.Length - read);
                if (n <= 0) { throw new EndOfStreamException(); }
                read += n;
            }

            var decryptor = m_algo.CreateDecryptor(m_algo.Key, iv);
            var cs = new DisposingCryptoStream(istream, decryptor, CryptoStreamMode.Read);
            {
                using (var reader = new BinaryReader(cs, Encoding.UTF8, true))
                {
                    var nonceBytesLength = reader.ReadInt32();
                    // A wrong key or corrupt input decrypts to an arbitrary integer, so negative
                    // or over-limit lengths are rejected before any allocation.
                    if (0 > nonceBytesLength || nonceBytesLength > MaxNonceSize) { throw new InvalidDataException("nonce too big"); }
                    var nonceBytes = reader.ReadBytes(nonceBytesLength);
                    // ReadBytes returns fewer bytes at end of stream instead of throwing.
                    if (nonceBytes.Length != nonceBytesLength) { throw new EndOfStreamException(); }
                    var nonce = new ArraySegment<byte>(nonceBytes);
                    // The provider sees the decrypted nonce here, before the caller reads any
                    // payload.
                    m_nonceProvider(CryptoStreamMode.Read, ref nonce);

                }
            }
            return cs;
        }
    }
}
