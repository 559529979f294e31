/*
 * MsgPacket wraps one reusable byte buffer whose first 16 bytes are a header. Bytes 0-1 hold a
 * big-endian length, followed by message id, status flags, format and sub-channel in bytes 2-5.
 * Size marks how much of the buffer is in use and changes through ResizeImpl, which reallocates
 * only when the buffer is too small. The flag properties read and set bits of the status byte.
 */
using System;

namespace CYRIVO.DataGate.DataLink {
  /// <summary>
  /// coding package representing a single message or as a prelude to a tranche of messages when an oversized message is being sent.
  /// The message type (id) descriminates the purpose.
  /// For optimal performance we, within reason, reuse the mp instances so as to reduce garbage memory collections (GC) on these ephemeral objects
  /// which are being deterministically released but are subject to GC to reclaim the resource.
  /// Our goal is to reduce how long we hold onto an mp thus helping our system to be a bit more hyge in how we use memory/resources.
  /// It is the matter all server messages sent between clients and the CYRIVO DataGate server engine.
  /// </summary>
  internal class MsgPacket {
    [Flags]
    internal enum StatusFlags : byte {
      Error = 0x1,
      Streaming = 0x2,
      Telnet = 0x4,
      OpenAccess = 0x8,
      SubChannels = 0x10,
    }

    internal const int HeaderSizeInBytes = 16;

    private byte[] m_msg;

    public MsgPacket() : this(2730) { }
    public MsgPacket(int capacity) {
      m_msg = new byte[capacity];
      Size = 0;
    }
    public Exception IOException { get; set; }
    /// <summary>
    /// Clears the payload component of the packet
    /// </summary>
    /// <remarks>We're not clearing the header of this packet</remarks>
    public void Clear() {
      // Size drops to 0 but the buffer is untouched, so the header bytes remain readable.
      ExtendOrTruncate(-Size);
    }
    public void EnsureCapacity(int capacity) {
      if (Capacity < capacity) {
        var tempMsg = m_msg;
        m_msg = new byte[capacity];
        // Only the first Size bytes are carried into the larger buffer.
        Array.Copy(tempMsg, m_msg, Size);
      }
    }
    /// <summary>
    /// ensures the Size of this packet is consistent with the embedded Length field (after having read or partially built the messages
    /// (i.e. in the message factory it is the place of truth for the length of the message expected).
    /// </summary>
    public void ExtendToMsgLength() {
      if (MsgLength < HeaderSizeInBytes) {
        throw new InvalidOperationException();
      }
      // The delta brings Size up or down to the header's length; with MsgLength 40 and Size 16 it
      // extends by 24.
      ExtendOrTruncate(MsgLength - Size);
    }
    public void ResizeAndClearHeader(int size) {
      // A freshly allocated buffer is already zeroed, so the header is cleared only when the old
      // buffer is reused.
      if (!ResizeImpl(size)) 
        Array.Clear(m_msg, 0, HeaderSizeInBytes);
    }
    bool ResizeImpl(int size) {
      var tempMsg = m_msg;
      if (size > Capacity) {
        m_msg = new byte[size];
      }
      Size = size;
      // Returns true only when a new array was allocated, which tells callers whether old content
      // must be copied.
      return tempMsg != m_msg;
    }
    public void ExtendOrTruncate(int size) {
      var tempMsg = m_msg;
      var oldSize = Size;
      // The argument is a change relative to Size, not a new size, so a negative value shrinks
      // without reallocating.
      if (ResizeImpl(size + Size)) {
        Array.Copy(tempMsg, m_msg, oldSize);
      }
    }
    public ArraySegment<byte> Msg { get { return new ArraySegment<byte>(m_msg, 0, Size); } }
    public int Capacity { get { return m_msg.Length; } }
    public int Size { get; private set; }

    public bool OpenAccess { get { return (Status & (byte)StatusFlags.OpenAccess) == (byte)StatusFlags.OpenAccess; } }
    public bool Telnet { get { return (Status & (byte)StatusFlags.Telnet) == (byte)StatusFlags.Telnet; } }
    public bool StreamingMode {
      get { return (Status & (byte)StatusFlags.Streaming) == (byte)StatusFlags.Streaming; }
      // Setters change just their own bit and leave the other status flags as they were.
      set { if (value) Status |= (byte)StatusFlags.Streaming; else Status &= (Byte)~StatusFlags.Streaming; }
    }
    public bool SubChannels {
      get { return (Status & (byte)StatusFlags.SubChannels) == (byte)StatusFlags.SubChannels; }
      set { if (value) Status |= (byte)StatusFlags.SubChannels; else Status &= (Byte)~StatusFlags.SubChannels; }
    }
    #region Accessors

    /// <summary> Gets the message Length from the Message </summary>
    /// <returns>The number of bytes in this message as an integer</returns>
    public int MsgLength {
      // Bytes 0x01 and 0x2C give 300; the header can express at most 65535 bytes.
      get { return ((m_msg[0] << 8) & 0xFF00) | (m_msg[1] & 0xFF); }
      // Only the low 16 bits of the value are stored.
      set { m_msg[0] = (Byte)(value >> 8); m_msg[1] = (Byte)value; }
    }

    /// <summary> Gets the message Id from the Message </summary>
    /// <returns>Returns the message Id as a byte</returns>
    public byte MsgID {
      get { return m_msg[2]; }
      set { m_msg[2] = value; }
    }

    /// <summary> Gets the message status byte </summary>
    /// <returns>Returns the message status as a byte</returns>
    public byte Status {
      get { return m_msg[3]; }
      set { m_msg[3] = value; }
    }

    /// <summary> Gets the message format id </summary>
    /// <returns>Returns format id as a byte</returns>
    public byte iFormat {
      get { return m_msg[4]; }
      set { m_msg[4] = value; }
    }

    /// <summary> Gets the sub-channel id </summary>
    /// <returns>Returns the sub-channel id as a byte</returns>
    public byte SubChannel {
      get { return m_msg[5]; }
      set { m_msg[5] = value; }
    }
    #endregion
    public void CopyTo(byte[] target) {
      // Copies the whole buffer, including bytes beyond Size, so target must hold at least
      // Capacity bytes.
      m_msg.CopyTo(target, 0);
    }
  }
}
