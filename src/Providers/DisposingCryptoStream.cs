using System;
using System.IO;
using System.Security.Cryptography;

namespace CYRIVO.DataGate.Providers
{
    /// <summary>
    /// The default <see cref="CryptoStream"/> doesn't dispose of its underlying transform object,
    /// which keeps a handle until finalized and Garbage Collected. This class works around this,
    /// disposing its wrapped transform object when the <see cref="CryptoStream"/> is disposed.
    /// </summary>
    public class DisposingCryptoStream : CryptoStream
    {
        /// <summary>
        /// Held as IDisposable only because disposal is the one thing done with it after
        /// construction.
        /// </summary>
        private IDisposable m_transform;

        /// <summary>
        /// See <see cref="CryptoStream.CryptoStream()"/>
        /// </summary>
        public DisposingCryptoStream(Stream stream, ICryptoTransform transform, CryptoStreamMode mode)
            : base(stream, transform, mode)
        {
            // Kept so the transform passed in can be disposed together with the stream.
            m_transform = transform;
        }

        /// <summary>
        /// See <see cref="CryptoStream.Dispose(bool)"/>
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The base dispose runs first because flushing the final block still needs the
            // transform; the finally block disposes the transform even when that flush throws.
            try { base.Dispose(disposing); }
            finally
            {
                // Only on an explicit dispose; on the finalizer path the transform may already
                // have been finalized.
                if (disposing)
                {
                    if (m_transform != null) m_transform.Dispose();
                    // Cleared so a second Dispose call does not dispose the transform again.
                    m_transform = null;
                }
            }
        }
    }
}
