/*
 * Hands out MsgPacket instances from a shared ObjectPool, resized and with a cleared header, and
 * takes them back for reuse.
 */
namespace CYRIVO.DataGate.DataLink {
  /// <summary>
  /// Implements the "pool" of free (reusable) encoded message packages
  /// </summary>
  internal class MsgPacketPool {
    #region Properties
    private readonly ObjectPool<MsgPacket> m_msgPacketPool;

    #endregion
    #region Construction
    public MsgPacketPool() {
      m_msgPacketPool = new ObjectPool<MsgPacket>();
    }
    #endregion

    #region Public Methods
 

    public MsgPacket Get() {
      return Get(MsgPacket.HeaderSizeInBytes); 
    }

    public MsgPacket Get(int size) {
      MsgPacket mp = m_msgPacketPool.GetObject();
      mp.ResizeAndClearHeader(size);
      return mp;
    }

    /// <summary>
    /// The stored IOException is dropped first. The caller's reference is then nulled, so the
    /// packet cannot be used after it re-enters the pool.
    /// </summary>
    public void Return(ref MsgPacket mp) {
      mp.IOException = null;
      m_msgPacketPool.PutObject(mp);
      mp = null;
    }
    #endregion
  }
}
