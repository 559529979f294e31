/*
 * A read-only, forward-only stream that reads a list of streams one after another, as one. Each
 * stream is opened only when reading reaches it, read to its end and then disposed. Length is
 * the sum of the lengths declared with the inputs.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CYRIVO.DataGate.Common.Util
{
	internal sealed class InputStreamAggregator : Stream
	{
		/// <summary>
		/// Walks a private copy of the inputs, so later changes to the caller's sequence are not
		/// seen.
		/// </summary>
		private readonly IEnumerator<(int length, Func<Stream> open)> m_inputs;
		private readonly long m_length;
		private Stream m_current;
		private long m_position;
		private bool m_done;

		public InputStreamAggregator(IEnumerable<(int length, Func<Stream> open)> inputs)
		{
			if (inputs == null)
				throw new ArgumentNullException(nameof(inputs));
			// Lengths are summed as long from the same snapshot the reads use. For example, inputs
			// declared as 10 and 5 give a Length of 15.
			var list = new List<(int length, Func<Stream> open)>(inputs);
			foreach (var input in list)
				m_length += input.length;
			m_inputs = list.GetEnumerator();
		}

		/// <summary>
		/// Stays true until the last input has been read past its end, or until Dispose runs.
		/// </summary>
		public override bool CanRead { get { return !m_done || m_current != null; } }

		public override bool CanSeek { get { return false; } }

		public override bool CanWrite { get { return false; } }

		public override long Length { get { return m_length; } }

		public override long Position
		{
			get { return m_position; }
			set { throw new NotSupportedException(); }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			if (buffer == null)
				throw new ArgumentNullException(nameof(buffer));
			if (offset < 0 || count < 0 || offset + count > buffer.Length)
				throw new ArgumentOutOfRangeException(nameof(count));

			// Each call returns as soon as one input yields bytes, so a single read never spans
			// two inputs. With inputs of 3 and 4 bytes and a count of 10, successive calls return
			// 3, then 4, then 0.
			while (count > 0 && !m_done)
			{
				if (m_current == null)
				{
					if (!m_inputs.MoveNext())
					{
						// Once this is set, later reads return 0 without touching the enumerator
						// again.
						m_done = true;
						break;
					}
					m_current = m_inputs.Current.open();
				}

				int read = m_current.Read(buffer, offset, count);
				if (read > 0)
				{
					// Position counts the bytes actually delivered, not the declared lengths.
					m_position += read;
					return read;
				}
				m_current.Dispose();
				m_current = null;
			}
			// A count of 0 also lands here and opens no input.
			return 0;
		}

		public override void Flush() { }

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
			throw new NotSupportedException();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (m_current != null)
				{
					m_current.Dispose();
					m_current = null;
				}
				m_inputs.Dispose();
				m_done = true;
			}
			base.Dispose(disposing);
		}
	}
}
