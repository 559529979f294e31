/*
 * Gives typed access to parameters of an As400Program through index paths. TypedParmHelper keeps
 * the program and an index array that ends with the parameter's own index and, for vectors, one
 * more slot for the element index. VectorParm shows a vector parameter as a fixed-size list. Every
 * element read or write puts the element index into that last slot and then asks the program to
 * convert between the parameter and an object, under a per-instance lock. NegotiateExtensions
 * appends '@' and the current Active Directory domain name, upper-cased, to a service principal
 * name.
 */
using System;
using System.Data;
using System.Linq;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Client;

namespace CYRIVO.DataGate.DataLink
{
    internal static class NegotiateExtensions
    {
        /// <summary>
        /// The realm is the name of the domain the current machine belongs to, upper-cased, so the
        /// result depends on where the code runs.
        /// </summary>
        public static string AppendRealmQualifier(this string spn)
        {
            return $"{spn}@{System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().Name.ToUpperInvariant()}";
        }
    }

    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class TypedParmHelper
    {
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public As400Program As400Prog { get; private set; }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public int[] As400Indices { get; private set; }

        /// <summary>
        /// With inds {2} and myIndex 3, a scalar gets {2, 3} and a vector gets {2, 3, 0}, whose
        /// final slot VectorParm fills per element. For a scalar, a negative myIndex is not
        /// appended and the caller's own array is kept without a copy. For a vector, slot
        /// inds.Length then holds the element index.
        /// </summary>
        protected TypedParmHelper(As400Program pg, int[] inds, int myIndex, bool isVector)
        {
            if (inds == null) throw new ArgumentNullException("inds");
            this.As400Prog = pg;
            if (myIndex < 0 && !isVector) this.As400Indices = inds;
            else
            {
                int len = inds.Length;
                if (myIndex > -1) len++;
                if (isVector) ++len;
                this.As400Indices = new int[len];
                Array.Copy(inds, this.As400Indices, inds.Length);
                this.As400Indices[inds.Length] = myIndex;
            }
        }

        public TypedParmHelper(As400Program pg, int[] inds, int myIndex)
            : this(pg, inds, myIndex, false)
        {
        }
    }


    /// <summary>
    /// Count is the fixed Length given at construction, and no elements are stored: each access
    /// converts through the program.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class VectorParm : TypedParmHelper, System.Collections.IList, System.Collections.Generic.IList<object>
    {
        public VectorParm(As400Program pg, int[] inds, int myIndex, string myName, Type myType, int myLength)
            : base(pg, inds, myIndex, true)
        {
            Length = myLength;
            Name = myName;
            ParmType = myType;
            LockObject = new object();
        }
        public int Length { get; }

        private string Name { get; }

        private Type ParmType { get; }

        /// <summary>
        /// Guards the shared last slot of As400Indices between writing the element index and the
        /// conversion call, so two threads can't swap each other's index. SyncRoot returns this
        /// same object.
        /// </summary>
        protected internal object LockObject { get; }

        /// <summary>
        /// Points the last index at i and has the program convert the parameter named Name into
        /// ParmType. i is not range-checked here.
        /// </summary>
        protected object GetValue(int i)
        {
            lock (this.LockObject)
            {
                this.As400Indices[this.As400Indices.Length - 1] = i;
                return this.As400Prog.ParmToObject(this.ParmType, this.Name, this.As400Indices);
            }
        }
        protected void SetValue(int i, object o)
        {
            lock (this.LockObject)
            {
                As400Indices[As400Indices.Length - 1] = i;
                this.As400Prog.ObjectToParm(o, this.Name, this.As400Indices);
            }
        }
        #region IList Members

        public int Add(object o)
        {
            throw new NotImplementedException();
        }

        public bool IsFixedSize
        {
            get { return true; }
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            return null;
        }

        #endregion

        #region ICollection Members

        public bool IsSynchronized
        {
            get { return false; }
        }

        public object SyncRoot
        {
            get { return LockObject; }
        }

        #endregion

        #region Collection Members

        public int Count
        {
            get { return this.Length; }
        }

        /// <summary>
        /// Copies all Length elements into array, starting at index. Array.SetValue throws if the
        /// target is too short or of an incompatible type.
        /// </summary>
        public void CopyTo(Array array, int index)
        {
            if (array == null) throw new ArgumentNullException("array");
            for (int i = 0; i < this.Length; i++)
            {
                array.SetValue(GetValue(i), index++);
            }
        }
        #endregion

        #region IList Members

        public bool IsReadOnly
        {
            get { return false; }
        }

        public object this[int i]
        {
            get { return GetValue(i); }
            set { SetValue(i, value); }
        }

        public void RemoveAt(int index)
        {
            throw new NotImplementedException();
        }

        public void Remove(object obj)
        {
            throw new NotImplementedException();
        }

        public void Insert(int index, object obj)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Linear search that returns the first i whose converted value satisfies o.Equals. A null
        /// argument throws, so Contains(null) throws too.
        /// </summary>
        public int IndexOf(object o)
        {
            if (o == null) throw new ArgumentNullException("o");
            for (int i = 0; i < this.Length; i++)
            {
                if (o.Equals(this.GetValue(i)))
                    return i;
            }
            return -1;
        }

        public void Clear()
        {
            throw new NotImplementedException();
        }

        public bool Contains(object o)
        {
            return this.IndexOf(o) != -1;
        }

        void System.Collections.Generic.ICollection<object>.Add(object item)
        {
            Add(item);
        }

        void System.Collections.Generic.ICollection<object>.CopyTo(object[] array, int arrayIndex)
        {
            CopyTo(array, arrayIndex);
        }

        bool System.Collections.Generic.ICollection<object>.Remove(object item)
        {
            throw new NotImplementedException();
        }

        System.Collections.Generic.IEnumerator<object> System.Collections.Generic.IEnumerable<object>.GetEnumerator()
        {
            return ((System.Collections.IEnumerable)this).Cast<object>().GetEnumerator();
        }
        #endregion
    }
}
