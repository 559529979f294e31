/*
 * Wraps an IDataArea so that each call takes myLock for its whole duration and forwards to the
 * wrapped object. This serialises access from several threads that go through the same wrapper.
 * Most methods cast myObj to IDataArea on each call, while Length, Decimals and SetInitialValue
 * use the myDataArea property, which does the same cast. Results come straight from the wrapped
 * object; nothing is cached here.
 */
using System;
using System.Reflection.Emit;

using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Client
{
    internal class SyncDataArea : SyncAdgObject, IDataArea
    {
        /// <summary>
        /// This obsolete write-only setter gets its locking from SetInitialValue rather than taking
        /// the lock itself.
        /// </summary>
        [Obsolete]
        public string InitialValue { set { SetInitialValue(value); } }

        // Optimization handy for local.
        protected IDataArea myDataArea { get { return (myObj as IDataArea); } }

        public SyncDataArea(IDataArea dataArea) : base(dataArea) 
        {
        }

        /// <summary>
        /// Holding the lock across the forwarded call means a slow call blocks every other call on
        /// this wrapper until it returns.
        /// </summary>
        public void AppendParm(DataLink.ProgParm parameter)
        {
            lock (myLock)
            {
                (myObj as IDataArea).AppendParm(parameter);
            }
        }
        /// <summary>
        /// The ObjectToParm overloads differ only in how the target parameter and element are
        /// named; each forwards its arguments unchanged under the lock.
        /// </summary>
        public void ObjectToParm(object value, string parameterName)
        {
            lock (myLock)
            {
                (myObj as IDataArea).ObjectToParm(value, parameterName);
            }
        }
        public void ObjectToParm(DataLink.ProgParm parameter, object value)
        {
            lock (myLock)
            {
                (myObj as IDataArea).ObjectToParm(parameter, value);
            }
        }

        public void ObjectToParm(DataLink.ProgParm parameter, object value, int element)
        {
            lock (myLock)
            {
                (myObj as IDataArea).ObjectToParm(parameter, value, element);
            }
        }

        public void ObjectToParm(object value, string parameterName, int[] elementIndices)
        {
            lock (myLock)
            {
                (myObj as IDataArea).ObjectToParm(value, parameterName, elementIndices);
            }
        }

        /// <summary>
        /// Each ParmToObject overload returns from inside the lock, so the value is read while no
        /// other thread can act on the data area through this wrapper.
        /// </summary>
        public object ParmToObject(Type returnType, string parameterName)
        {
            lock (myLock)
            {
                return (myObj as IDataArea).ParmToObject(returnType, parameterName);
            }
        }

        public object ParmToObject(DataLink.ProgParm parameter, Type returnType)
        {
            lock (myLock)
            {
                return (myObj as IDataArea).ParmToObject(parameter, returnType);
            }
        }

        public object ParmToObject(DataLink.ProgParm parameter, Type returnType, int element)
        {
            lock (myLock)
            {
                return (myObj as IDataArea).ParmToObject(parameter, returnType, element);
            }
        }

        public object ParmToObject(Type returnType, string parameterName, int[] elementIndices)
        {
            lock (myLock)
            {
                return (myObj as IDataArea).ParmToObject(returnType, parameterName, elementIndices);
            }
        }

        /// <summary>
        /// Each Change overload writes under the lock; no offset or length check is made here for
        /// the substring forms.
        /// </summary>
        public void Change(bool value)
        {
            lock (myLock)
            {
                (myObj as IDataArea).Change(value);
            }
        }

        public void Change(decimal value)
        {
            lock (myLock)
            {
                (myObj as IDataArea).Change(value);
            }
        }

        public void Change(string value)
        {
            lock (myLock)
            {
                (myObj as IDataArea).Change(value);
            }
        }

        public void Change(string value, int startingOffset, int substringLength)
        {
            lock (myLock)
            {
                (myObj as IDataArea).Change(value, startingOffset, substringLength);
            }
        }

        public void Change(DataLink.ProgParm value)
        {
            lock (myLock)
            {
                (myObj as IDataArea).Change(value);
            }
        }

        public void Change(DataLink.ProgParm value, int startingOffset, int substringLength)
        {
            lock (myLock)
            {
                (myObj as IDataArea).Change(value, startingOffset, substringLength);
            }
        }

        /// <summary>
        /// The Retrieve overloads take the same argument shapes as the Change overloads and forward
        /// them unchanged under the lock.
        /// </summary>
        public object Retrieve()
        {
            lock (myLock)
            {
                return (myObj as IDataArea).Retrieve();
            }
        }

        public string Retrieve(int startingOffset, int substringLength)
        {
            lock (myLock)
            {
                return (myObj as IDataArea).Retrieve(startingOffset, substringLength);
            }
        }

        public void Retrieve(DataLink.ProgParm value)
        {
            lock (myLock)
            {
                (myObj as IDataArea).Retrieve(value);
            }
        }

        public void Retrieve(DataLink.ProgParm value, int startingOffset, int substringLength)
        {
            lock (myLock)
            {
                (myObj as IDataArea).Retrieve(value, startingOffset, substringLength);
            }
        }

        /// <summary>
        /// Get and set take the lock separately, so in a read followed by a write, such as Length
        /// += 1, another thread can run between the two.
        /// </summary>
        public int Length
        {
            get
            {
                lock (myLock)
                {
                    return myDataArea.Length;
                }
            }
            set
            {
                lock (myLock)
                {
                    myDataArea.Length = value;
                }
            }
        }
        /// <summary>
        /// Locking works as for Length: each accessor is atomic on its own, but a read-modify-write
        /// pair is not.
        /// </summary>
        public int Decimals
        {
            get
            {
                lock (myLock)
                {
                    return myDataArea.Decimals;
                }
            }
            set
            {
                lock (myLock)
                {
                    myDataArea.Decimals = value;
                }
            }
        }
        /// <summary>
        /// The obsolete InitialValue setter calls this too, so both paths lock the same way.
        /// </summary>
        public void SetInitialValue(string value)
        {
            lock (myLock)
            {
                myDataArea.SetInitialValue(value);
            }
        }

    }

}
