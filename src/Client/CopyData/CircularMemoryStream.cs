/*
 * Passes bytes from a writing thread to a reading thread through a fixed-size ring buffer. Every
 * read and write takes the lock on the byte array, polling in 100 ms steps so that a cancelled
 * token raises OperationCanceledException while a thread waits. Readers wait while the buffer is
 * empty and writers wait while it is full, and each side pulses the other after moving data. Close
 * marks the end of the stream, so readers drain what is left and then get end of stream instead of
 * waiting. The stream has no length or position and cannot seek.
 */
using System;
using System.IO;
using System.Threading;

using CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.DataGate.Client.CopyData
{
    class CircularMemoryStream : Stream
    {
        /// <summary>
        /// Fixed size of m_buffer. Offsets wrap modulo this value, so it has to be positive.
        /// </summary>
        private readonly int m_capacity;
        private readonly byte[] m_buffer;
        /// <summary>
        /// m_position is the index of the oldest unread byte and m_length is the count of unread
        /// bytes, so the next write goes to (m_position + m_length) % m_capacity. Both change only
        /// under the lock on m_buffer.
        /// </summary>
        private int m_length;
        private int m_position;
        /// <summary>
        /// Set by Close. Reads check it only once the buffer is empty, so bytes written before
        /// Close are still delivered.
        /// </summary>
        private bool m_eos;
        /// <summary>
        /// When null, CheckForCancel does nothing, and waits go on until data or space arrives.
        /// </summary>
        private CancellationToken? m_token;

        public CircularMemoryStream(int bufferSize, CancellationToken? token)
        {
            m_capacity = bufferSize;
            m_buffer = new byte[m_capacity];
            m_length = 0;
            m_position = 0;
            m_eos = false;
            m_token = token;
        }

        /// <summary>
        /// Throws OperationCanceledException once the token is cancelled. When it is thrown while
        /// the lock is held, the caller's finally block releases the lock.
        /// </summary>
        private void CheckForCancel()
        {
            if (m_token.HasValue)
            {
                m_token.Value.ThrowIfCancellationRequested();
            }
        }

        public override void Close()
        {
            base.Close();
            lock (m_buffer)
            {
                m_eos = true;
                // Pulse wakes one waiting thread. Any other waiter sees m_eos when its 100 ms Wait
                // times out.
                Monitor.Pulse(m_buffer);
            }
        }


        public override int ReadByte()
        {
            // Wait to acquire lock on byte buffer.
            while (Monitor.TryEnter(m_buffer, 100) == false)
            {
                CheckForCancel();
            }

            try
            {
                // Wait releases the lock while it waits, letting a writer add data. The loop
                // checks again because a wake-up or a timeout does not guarantee that a byte is
                // there.
                while (m_length < 1)
                {
                    if (m_eos)
                    {
                        return -1;
                    }

                    Monitor.Wait(m_buffer, 100);
                    CheckForCancel();
                }

                byte myByte = m_buffer[m_position];
                m_position++;
                // Wraps the read index: with capacity 8, reading at index 7 moves m_position to 0.
                m_position %= m_capacity;
                m_length--;
                // Wakes a writer that may be waiting for free space.
                Monitor.Pulse(m_buffer);
                return myByte;
            }
            finally
            {
                Monitor.Exit(m_buffer);
            }
        }

        public override void WriteByte(byte value)
        {
            // Wait to acquire lock on byte buffer.
            while (Monitor.TryEnter(m_buffer, 100) == false)
            {
                CheckForCancel();
            }

            try
            {
                // Blocks while the buffer is full. Close does not end this wait; only a reader
                // freeing space or a cancelled token does.
                while (m_length == m_capacity)
                {
                    Monitor.Wait(m_buffer, 100);
                    CheckForCancel();
                }

                // Writes just past the last unread byte: with capacity 8, position 6 and length 3,
                // the byte lands at index 1.
                int index = (m_position + m_length) % m_capacity;
                m_buffer[index] = value;
                m_length++;
                Monitor.Pulse(m_buffer);
            }
            finally
            {
                Monitor.Exit(m_buffer);
            }
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        /// <summary>
        /// Nothing to flush, because written bytes are visible to readers as soon as the write
        /// returns.
        /// </summary>
        public override void Flush()
        {
            // Intentionally left blank.
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            if (offset < 0 || count < 0 || offset + count > buffer.Length)
            {
                throw new ArgumentException(MiscMessages.Generic_InvalidArrayRegionParameters);
            }

            // Wait to acquire lock on byte buffer.
            while (Monitor.TryEnter(m_buffer, 100) == false)
            {
                CheckForCancel();
            }

            try
            {
                int readCount = 0;
                while (count > 0)
                {
                    while (m_length < 1)
                    {
                        // Returns what has been read as soon as the buffer runs dry, instead of
                        // waiting to fill count. It returns 0 only at end of stream, and a count
                        // of 0 skips the loop and returns 0 at once.
                        if (readCount > 0 || m_eos)
                        {
                            return readCount;
                        }

                        Monitor.Wait(m_buffer, 100);
                        CheckForCancel();
                    }

                    // Takes as many bytes as are both wanted and available. The outer loop goes on
                    // only after more data arrives.
                    int lengthToRead = Math.Min(count, m_length);
                    BytesFromBuffer(buffer, offset, lengthToRead);
                    Monitor.Pulse(m_buffer);
                    count -= lengthToRead;
                    readCount += lengthToRead;
                    offset += lengthToRead;
                }
                return readCount;
            }
            finally
            {
                Monitor.Exit(m_buffer);
            }
        }

        /// <summary>
        /// Copies cBytes unread bytes out in at most two pieces, split at the end of the array.
        /// With capacity 8, position 6 and 4 bytes, it copies indices 6 and 7, then 0 and 1,
        /// leaving m_position at 2. Callers must hold the lock and pass a cBytes no larger than
        /// m_length.
        /// </summary>
        private void BytesFromBuffer(byte[] buffer, int offset, int cBytes)
        {
            while (cBytes > 0)
            {
                int copyCount = Math.Min(m_capacity - m_position, cBytes);
                Array.Copy(m_buffer, m_position, buffer, offset, copyCount);
                cBytes -= copyCount;
                m_length -= copyCount;
                m_position += copyCount;
                m_position %= m_capacity;
                offset += copyCount;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            if (offset < 0 || count < 0 || offset + count > buffer.Length)
            {
                throw new ArgumentException(MiscMessages.Generic_InvalidArrayRegionParameters);
            }

            // Wait to acquire lock on byte buffer.
            while (Monitor.TryEnter(m_buffer, 100) == false)
            {
                CheckForCancel();
            }

            try
            {
                while (count > 0)
                {
                    while (m_length == m_capacity)
                    {
                        Monitor.Wait(m_buffer, 100);
                        CheckForCancel();
                    }

                    // Fills only the free space. A larger count is written in several rounds,
                    // waiting for the reader between them, so Write returns only when every byte
                    // is in the buffer.
                    int copyCount = Math.Min(count, m_capacity - m_length);
                    BytesToBuffer(buffer, offset, copyCount);
                    Monitor.Pulse(m_buffer);
                    count -= copyCount;
                    offset += copyCount;
                }
            }
            finally
            {
                Monitor.Exit(m_buffer);
            }
        }

        /// <summary>
        /// Appends cBytes bytes after the unread data, ending each piece at the end of the array.
        /// With capacity 8, position 2 and length 5, the first piece is 1 byte at index 7 and the
        /// next starts at index 0. Callers must hold the lock and pass a cBytes no larger than the
        /// free space.
        /// </summary>
        private void BytesToBuffer(byte[] buffer, int offset, int cBytes)
        {
            while (cBytes > 0)
            {
                int index = (m_position + m_length) % m_capacity;
                int copyCount = Math.Min(Math.Min(m_capacity - m_length, m_capacity - index), cBytes);
                Array.Copy(buffer, offset, m_buffer, index, copyCount);
                cBytes -= copyCount;
                offset += copyCount;
                m_length += copyCount;
            }
        }
    }
}
