/*
 * Exposes the characters held in a SecureStringSafeBuffer as an IEnumerable<char>, reading each
 * char from the buffer on demand rather than building a managed string. The enumerator reads at a
 * byte offset of two times its index. The buffer is disposed with this object only when ownership
 * was taken, which the SecureString constructor always does.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Security;

namespace CYRIVO.DataGate.Client.Common
{
    internal class SecureStringEnumerable: IEnumerable<char>, IDisposable
    {
        readonly SecureStringSafeBuffer m_str;
        readonly bool m_disposeBuffer;

        public SecureStringEnumerable( SecureStringSafeBuffer buf, bool bTakeOwnership = false )
        {
            m_str = buf;
            m_disposeBuffer = bTakeOwnership;
        }
        /// <summary>
        /// The buffer made here has no other holder, so this object owns it and disposes it.
        /// </summary>
        public SecureStringEnumerable( SecureString str ) : this( new SecureStringSafeBuffer(str), bTakeOwnership: true ) { }

        public void Dispose()
        {
            Dispose( true );
        }

        protected virtual void Dispose( bool bIsDisposing )
        {
            if (m_disposeBuffer && bIsDisposing) {
                m_str.Dispose();
            }
        }


        public IEnumerator<char> GetEnumerator()
        {
            return new Enumerator( m_str );
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private class Enumerator: IEnumerator<char>
        {
            private SecureStringSafeBuffer m_parent;
            private int m_index;

            public Enumerator( SecureStringSafeBuffer parent )
            {
                m_parent = parent;
                // Starting at -1 means Current is readable only after the first MoveNext.
                this.Reset();
            }

            public char Current
            {
                get
                {
                    if (m_parent == null || m_parent.IsInvalid) throw new ObjectDisposedException( "SecureStringSafeBuffer.Enumerator" );
                    return m_parent.Read<char>((ulong)(sizeof(char)*m_index));
                }
            }

            object IEnumerator.Current { get { return this.Current; } }

            public void Dispose()
            {
                // Drops only the reference; the buffer belongs to the enumerable or to its caller.
                m_parent = null;
            }

            public bool MoveNext()
            {
                if (m_parent == null) throw new ObjectDisposedException( "SecureStringSafeBuffer.Enumerator" );
                m_index++;
                // Example: a buffer of 6 bytes holds 3 chars, so the calls reaching indices 0 to 2
                // return true and the fourth call returns false.
                return (ulong)(long)m_index < m_parent.ByteLength / sizeof(char);
            }

            public void Reset()
            {
                m_index = -1;
            }
        }
    }
}
