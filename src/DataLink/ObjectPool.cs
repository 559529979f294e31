/*
 * Keeps returned objects in a thread-safe ConcurrentBag and hands them out again. A new object is
 * constructed only when the bag is empty.
 */
using System;
using System.Collections.Concurrent;

namespace CYRIVO.DataGate.DataLink {
  internal class ObjectPool<TValue> where TValue : new() {
    // -----------------------------------------------------------------------------
    // -----------------------------------------------------------------------------
    
    private readonly ConcurrentBag<TValue> m_objectPool;
    /// <summary>
    /// Optional. It runs once on each newly constructed object and never on one taken from the bag,
    /// so reused objects keep whatever state they were returned with.
    /// </summary>
    private readonly Action<TValue> m_objectInit;
    // -----------------------------------------------------------------------------
    // -----------------------------------------------------------------------------
    internal ObjectPool(Action<TValue> initializer =null) {
      m_objectPool = new ConcurrentBag<TValue>();
      m_objectInit = initializer;
    }
    // -----------------------------------------------------------------------------
    // -----------------------------------------------------------------------------
    /// <summary>
    ///  retrieves a pooled TValue or constructs a new one and returns it, initializing (once) as necessary
    /// </summary>
    /// <returns> the pooled or newly constructed TValue</returns>
    internal TValue GetObject() {
      TValue returnObj;
      if (!m_objectPool.TryTake(out returnObj)) {
        returnObj = new TValue();
        if (m_objectInit != null) {
          m_objectInit(returnObj);
        }
      }
      return returnObj;
    }

    /// <summary>
    /// Returns an item back into the pool.
    /// </summary>
    /// <param name="item">
    /// item to be returned
    /// </param>
    internal void PutObject(TValue item) {
      // Every returned item is kept, because the bag has no size limit.
      m_objectPool.Add(item);
    }
    internal bool Any() {
      // True when at least one object is waiting in the pool.
      return !m_objectPool.IsEmpty;
    }
    // -----------------------------------------------------------------------------
  }
}
