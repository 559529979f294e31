/*
 * Wraps an IAdgObject so that every member call and property access except Dispose runs while
 * holding a per-instance lock, serializing use of the wrapped object across threads. Each member
 * simply forwards to the wrapped object inside that lock. The obsolete array-based members convert
 * through the newer enumerable members, so they take the lock there. Dispose swaps the wrapped
 * object for the one returned by DisposedAdgObject.Get, and later calls forward to that object
 * instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Client
{
    internal class SyncAdgObject: IAdgObject, IComparable, IConnectionHandler, IDisposable
    {
        /// <summary>
        /// Created per wrapper in the constructor, so two wrappers around the same object do not
        /// exclude each other.
        /// </summary>
        protected object myLock;
        /// <summary>
        /// Set in the constructor and replaced only by Dispose.
        /// </summary>
        protected IAdgObject myObj;

        /// <summary>
        /// Forwards to the wrapped object's overload that takes the older handler type, under the
        /// lock.
        /// </summary>
        [Obsolete]
        public void WriteXml(XmlWriter writer, XmlOptions options, XmlInfoEventHandler hndlr)
        {
            lock (myLock) { myObj.WriteXml(writer, options, hndlr); }
        }
        /// <summary>
        /// The getter copies the current authorities into a new array with ToArray. The setter
        /// hands the array to Authorities, which takes the lock itself.
        /// </summary>
        [Obsolete]
        public AuthorityEntry[] AuthorityEntries { get { return this.Authorities.ToArray(); } set { this.Authorities = value; } }
        [Obsolete]
        public IAdgObject[] Children { get { return this.ChildObjects.ToArray(); } }
        [Obsolete]
        public string[] Bases { get { return this.BaseObjects.ToArray(); } set { this.BaseObjects = value; } }
        [Obsolete]
        public Dependent[] Dependents { get { return this.DependentObjects.ToArray(); } }

        /// <summary>
        /// A null argument raises dgException with dgEINVARG rather than ArgumentNullException.
        /// </summary>
        public SyncAdgObject(IAdgObject adgObj)
        {
            myObj = adgObj ?? throw new dgException(dgErrorNumber.dgEINVARG);
            myLock = new object();
        }

        public bool EnsureConnectionOpened()
        {
            lock (myLock) { return myObj.EnsureConnectionOpened(); }
        }

        public string Basename { get { lock (myLock) { return myObj.Basename; } } }

        public AdgObjectTypes AdgObjectType { get { lock (myLock) { return myObj.AdgObjectType; } } }

        public AdgSubTypes AdgSubType { get { lock (myLock) { return myObj.AdgSubType; } } }

        public int ObjectID { get { lock (myLock) { return myObj.ObjectID; } } }

        public int ParentID { get { lock (myLock) { return myObj.ParentID; } } }

        /// <summary>
        /// The lock covers only fetching the sequence. Enumerating it afterwards runs outside the
        /// lock, as the obsolete array properties do when they call ToArray.
        /// </summary>
        public IEnumerable<Dependent> DependentObjects { get { lock (myLock) { return myObj.DependentObjects; } } }

        public IEnumerable<string> BaseObjects { get { lock (myLock) { return myObj.BaseObjects; } } set { lock (myLock) { myObj.BaseObjects = value; } } }

        public string Text { get { lock (myLock) { return myObj.Text; } } set { lock (myLock) { myObj.Text = value; } } }

        public XmlSchemaSet Schema { get { lock (myLock) { return myObj.Schema; } } }

        public IEnumerable<IAdgObject> ChildObjects { get { lock (myLock) { return myObj.ChildObjects; } } }

        public DateTime DateCreated { get { lock (myLock) { return myObj.DateCreated; } } }

        public DateTime DateModified { get { lock (myLock) { return myObj.DateModified; } } }

        public DateTime DateReferenced { get { lock (myLock) { return myObj.DateReferenced; } } }

        public bool IsSystemObject { get { lock (myLock) { return myObj.IsSystemObject; } } }

        public bool OwnerIsGroup { get { lock (myLock) { return myObj.OwnerIsGroup; } } }

        public string Owner { get { lock (myLock) { return myObj.Owner; } } }

        public string PrimaryGroup { get { lock (myLock) { return myObj.PrimaryGroup; } } }

        public IEnumerable<AuthorityEntry> Authorities { get { lock (myLock) { return myObj.Authorities; } } set { lock (myLock) { myObj.Authorities = value; } } }

        public IComparer SortByName { get { lock (myLock) { return myObj.SortByName; } } }

        public IComparer SortByNameCaseInsensitive { get { lock (myLock) { return myObj.SortByNameCaseInsensitive; } } }

        public AdgConnection Connection
        {
            get
            {
                lock (myLock)
                {
                    return myObj.Connection;
                }
            }
        }

        public void Create()
        {
            lock (myLock) { myObj.Create(); }
        }

        public void Duplicate(string scopePath, string targetPath, string newName, DuplicateOptions options)
        {
            lock (myLock) { myObj.Duplicate(scopePath, targetPath, newName, options); }
        }

        public void GrantAuthority(string userName, AuthorityTypes authorityType)
        {
            lock (myLock) { myObj.GrantAuthority(userName, authorityType); }
        }

        public bool HasLock(ShareTypes shareType)
        {
            lock (myLock) { return myObj.HasLock(shareType); }
        }

        /// <summary>
        /// The wrapper's own lock is held for the whole call. Other calls on this wrapper therefore
        /// block for as long as the wrapped Lock waits.
        /// </summary>
        public void Lock(ShareTypes shareType, WaitOptions waitOption, short waitTime)
        {
            lock (myLock) { myObj.Lock(shareType, waitOption, waitTime); }
        }

        public void MoveTo(string newPathName)
        {
            lock (myLock) { myObj.MoveTo(newPathName); }
        }

        public void ReadBases(XmlReader reader)
        {
            lock (myLock) { myObj.ReadBases(reader); }
        }

        public void Remove()
        {
            lock (myLock) { myObj.Remove(); }
        }

        public string ResolvePathName()
        {
            lock (myLock) { return myObj.ResolvePathName(); }
        }

        public void Rename(string newName)
        {
            lock (myLock) { myObj.Rename(newName); }
        }

        public void RevokeAuthority(string userName, AuthorityTypes authorityType)
        {
            lock (myLock) { myObj.RevokeAuthority(userName, authorityType); }
        }

        /// <summary>
        /// Returns the wrapped object's text, so the wrapper prints the same as what it wraps.
        /// </summary>
        public override string ToString()
        {
            lock (myLock) { return myObj.ToString(); }
        }

        public void Unlock(ShareTypes shareType)
        {
            lock (myLock) { myObj.Unlock(shareType); }
        }

        public void WriteBases(XmlWriter writer)
        {
            lock (myLock) { myObj.WriteBases(writer); }
        }

        public void WriteXml(XmlWriter writer, XmlOptions options)
        {
            lock (myLock) { myObj.WriteXml(writer, options); }
        }

        public void WriteXml(XmlWriter writer, XmlOptions options, XmlCancelEventHandler hndlr)
        {
            lock (myLock) { myObj.WriteXml(writer, options, hndlr); }
        }

        public void WriteXml(XmlWriter writer, XmlOptions options, XmlCancelEventHandler hndlr, OpenFileAdapterDelegate fileOpener)
        {
            lock (myLock) { myObj.WriteXml(writer, options, hndlr, fileOpener); }
        }

        public string NameOnServer { get { lock (myLock) { return myObj.NameOnServer; } } }

        public XmlDocument BasesXml { get { lock (myLock) { return myObj.BasesXml; }} set { lock (myLock) { myObj.BasesXml = value; } } }

        /// <summary>
        /// Passes the argument through unchanged. How another wrapper compares therefore depends
        /// entirely on the wrapped object's CompareTo.
        /// </summary>
        public int CompareTo(object obj)
        {
            lock (myLock) { return myObj.CompareTo(obj); }
        }

        /// <summary>
        /// Runs without taking the lock. The reference check makes a second Dispose do nothing: the
        /// first call disposes the wrapped object and replaces it with the DisposedAdgObject
        /// instance, which is never disposed here.
        /// </summary>
        public void Dispose()
        {
            if (!ReferenceEquals(myObj, DisposedAdgObject.Get()))
            {
                myObj.Dispose();
                myObj = DisposedAdgObject.Get();
            }
        }
    }
}
