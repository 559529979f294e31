/*
 * Runs an ordered list of steps in ascending order of the sequence number given at insertion,
 * where each step is either a reflected method call or a nested DotNetProg. Steps are kept in a
 * small sorted dictionary of two parallel ArrayLists, so run order follows the keys, not insertion
 * order. A nested program runs in its place, recursively.
 */
using System;
using System.Collections;
using System.Reflection;

namespace CYRIVO.DataGate.Common
{
  internal class DotNetProg
  {
    readonly CFCompatibleSortedList m_steps;

    public DotNetProg()
    {
      m_steps = new CFCompatibleSortedList(4);
    }

    internal void Invoke()
    {
      // The step type is chosen by its runtime type name, and any value not named DotNetProg is
      // cast to Method.
      foreach (DictionaryEntry de in m_steps)
      {
        if (de.Value.GetType().Name == "DotNetProg")
          ((DotNetProg)de.Value).Invoke();
        else
          ((Method)de.Value).Invoke();
      }
    }

    internal void InsertStep(DotNetProg p, int seqNo)
    {
      // A seqNo already present throws ArgumentOutOfRangeException, so each number holds one step.
      m_steps.Add(seqNo, p);
    }

    internal void InsertStep(MethodInfo mi, object obj, object[] args, int seqNo)
    {
      m_steps.Add(seqNo, new Method(mi, obj, args));
    }

    /// <summary>
    /// Keys stay ascending because every insert goes to the position BinarySearch reports, and the
    /// value is placed at the same index in the second list.
    /// </summary>
    private class CFCompatibleSortedList : IDictionary
    {
      private readonly ArrayList m_keys;
      private readonly ArrayList m_values;

      public CFCompatibleSortedList()
        : this(0)
      {
      }

      public CFCompatibleSortedList(int initialCapacity)
      {
        this.m_keys = new ArrayList(initialCapacity);
        this.m_values = new ArrayList(initialCapacity);
      }

      public void Add(int seqNo, object obj)
      {
        // Find gives an existing key's index, or the complement of its insertion point. With keys
        // [10, 30], seeking 20 gives -2, and ~(-2) = 1 places 20 between them.
        int index = this.Find(seqNo);
        if (index > -1)
          throw new ArgumentOutOfRangeException("seqNo");

        m_keys.Insert(~index, seqNo);
        m_values.Insert(~index, obj);
      }

      private int Find(object key)
      {
        return m_keys.BinarySearch(0, m_keys.Count, key, Comparer.DefaultInvariant);
      }

      public void Remove(object key)
      {
        int i = Find(key);

        if (i > -1)
        {
          m_keys.RemoveAt(i);
          m_values.RemoveAt(i);
        }
      }

      public IDictionaryEnumerator GetEnumerator()
      {
        return new Enumerator(m_keys, m_values);
      }

      System.Collections.IEnumerator
      System.Collections.IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }

      public bool Contains(object key)
      {
        return Find(key) > -1;
      }

      public void Clear()
      {
        m_keys.Clear();
        m_values.Clear();
      }

      public void Add(object key, object val)
      {
        int seqNo;

        // Non-int keys throw ArgumentException, and int keys go through the typed Add and its
        // duplicate check.
        if (key is int)
          seqNo = (int)key;
        else
          throw new ArgumentException(CYRIVO.DataGate.Client.Properties.MiscMessages.DotNetProg_KeyNotInt, "key");

        this.Add(seqNo, val);
      }

      public ICollection Values
      {
        get { return m_values; }
      }

      public ICollection Keys
      {
        get { return m_keys; }
      }

      public object this[object key]
      {
        get
        {
          // A missing key reads as null, as does a key stored with a null value.
          int n = Find(key);
          if (n >= 0)
            return m_values[n];
          return null;
        }
        set
        {
          // Unlike Add, setting a new key inserts it at its sorted position, and setting an
          // existing key overwrites its value.
          int n = Find(key);
          if (n < 0)
          {
            m_keys.Insert(~n, key);
            m_values.Insert(~n, value);
            return;
          }

          m_values[n] = value;
        }
      }

      public bool IsFixedSize
      {
        get { return false; }
      }

      public bool IsReadOnly
      {
        get { return false; }
      }

      public int Count
      {
        get { return m_keys.Count; }
      }

      public bool IsSynchronized
      {
        get { return false; }
      }

      public object SyncRoot
      {
        get { return this; }
      }

      public void CopyTo(Array array, int index)
      {
        int i = 0;

        // Entries are written as DictionaryEntry values in key order, starting at array position
        // index.
        foreach (DictionaryEntry dictEntry in this)
        {
          array.SetValue(dictEntry, index + i);
          ++i;
        }
      }

      private class Enumerator : IDictionaryEnumerator
      {
        #region Data 

        private int m_index;
        private readonly ArrayList m_keys;
        private readonly ArrayList m_values;
        private object m_current;

        #endregion

        #region Construction

        public Enumerator(ArrayList keys, ArrayList values)
        {
          m_keys = keys;
          m_values = values;
          Reset();
        }

        #endregion

        #region IDictionaryEnummerator Members

        public DictionaryEntry Entry
        {
          get
          {
            if (m_index < 0 || m_index >= m_keys.Count)
              throw new InvalidOperationException();
            // The entry is built once per position and cached until MoveNext clears it.
            if (m_current == null)
              m_current = new DictionaryEntry(m_keys[m_index], m_values[m_index]);

            return (DictionaryEntry)m_current;
          }
        }

        public object Key
        {
          get { return Entry.Key; }
        }

        public object Value
        {
          get { return Entry.Value; }
        }

        public object Current
        {
          get { return Entry; }
        }

        public bool MoveNext()
        {
          // With two entries the index moves from -1 to 0, 1 and 2, returning true, true, then
          // false. Another call then throws because the index is already past the end.
          if (m_index >= m_keys.Count)
            throw new InvalidOperationException();
          m_current = null;
          m_index++;
          return m_index < m_keys.Count;
        }

        public void Reset()
        {
          m_current = null;
          m_index = -1;
        }

        #endregion
      }
    }

    /// <summary>
    /// Holds a reflected call to run later, and Invoke discards the method's return value.
    /// </summary>
    private class Method
    {
      readonly MethodInfo m_mi;
      readonly object m_obj;
      readonly object[] m_args;

      internal Method(MethodInfo mi, object obj, object[] args)
      {
        m_obj = obj;
        m_mi = mi;
        m_args = args;
      }

      internal void Invoke()
      {
        m_mi.Invoke(m_obj, m_args);
      }
    }
  }
}
