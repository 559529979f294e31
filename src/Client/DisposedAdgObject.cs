/*
 * Supplies an IAdgObject whose members fail with ObjectDisposedException, except Get, which
 * returns one shared instance, and Dispose, which does nothing. The obsolete array members route
 * through their enumerable counterparts, so they throw the same way. Because it holds no state,
 * the single instance can be handed to any number of callers.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Collections;
using System.Collections.Generic;

using System.Linq;

using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Client
{
    internal class DisposedAdgObject : IAdgObject
    {
        /// <summary>
        /// This obsolete overload takes the older XmlInfoEventHandler and throws like the current
        /// WriteXml overloads.
        /// </summary>
        [Obsolete]
        public void WriteXml(XmlWriter writer, XmlOptions options, XmlInfoEventHandler hndlr)
        {
            throw new ObjectDisposedException("IAdgObject");
        }

        [Obsolete]
        public AuthorityEntry[] AuthorityEntries 
        {
            // Reading Authorities throws, so this getter never reaches ToArray; the setter
            // likewise fails inside the Authorities setter.
            get { return Authorities.ToArray(); }
            set { Authorities = value;  }
        }

        [Obsolete]
        public IAdgObject[] Children
        {
            // ChildObjects throws before any array is built.
            get { return ChildObjects.ToArray(); }
        }

        [Obsolete]
        public string[] Bases
        {
            // Both accessors pass through BaseObjects, so they throw on get and on set.
            get { return BaseObjects.ToArray(); }
            set { BaseObjects = value; }
        }

        [Obsolete]
        public Dependent[] Dependents // Array of Dependent objs
        {
            // DependentObjects throws, so no array is ever returned.
            get { return DependentObjects.ToArray(); }
        }

        /// <summary>
        /// Created once when the type is initialised; the private constructor keeps any other
        /// instance from being made.
        /// </summary>
        static readonly DisposedAdgObject s_theObject = new DisposedAdgObject();

        /// <summary>
        /// Returns the same instance on every call, since it has no fields that could differ.
        /// </summary>
        public static DisposedAdgObject Get()
        {
            return s_theObject;
        }

        DisposedAdgObject()
        {
        }


        public bool EnsureConnectionOpened()
        {
            // Even this check throws instead of returning false, so callers see the disposed state
            // rather than a closed connection.
            throw new ObjectDisposedException("IAdgObject");
        }


        /// <summary>
        /// Every property from here on throws on read, and on write where a setter exists, always
        /// naming IAdgObject in the exception.
        /// </summary>
        public AdgObjectTypes AdgObjectType   { get { throw new ObjectDisposedException("IAdgObject"); } }
        public AdgSubTypes    AdgSubType      { get { throw new ObjectDisposedException("IAdgObject"); } }
        public int ObjectID                   { get { throw new ObjectDisposedException("IAdgObject"); } }
        public int ParentID                   { get { throw new ObjectDisposedException("IAdgObject"); } }
        public IEnumerable<Dependent> DependentObjects { get { throw new ObjectDisposedException("IAdgObject"); } }
        public IEnumerable<string> BaseObjects { get { throw new ObjectDisposedException("IAdgObject"); } set { throw new ObjectDisposedException("IAdgObject"); } }
        public string Text              { get { throw new ObjectDisposedException("IAdgObject"); } set { throw new ObjectDisposedException("IAdgObject"); } }
        public XmlSchemaSet Schema      { get { throw new ObjectDisposedException("IAdgObject"); } }
        public IEnumerable<IAdgObject> ChildObjects { get { throw new ObjectDisposedException("IAdgObject"); } }
        public DateTime DateCreated     { get { throw new ObjectDisposedException("IAdgObject"); } }
        public DateTime DateModified    { get { throw new ObjectDisposedException("IAdgObject"); } }
        public DateTime DateReferenced  { get { throw new ObjectDisposedException("IAdgObject"); } }
        public bool IsSystemObject      { get { throw new ObjectDisposedException("IAdgObject"); } }
        public bool OwnerIsGroup        { get { throw new ObjectDisposedException("IAdgObject"); } }
        public string Owner             { get { throw new ObjectDisposedException("IAdgObject"); } }
        public string PrimaryGroup      { get { throw new ObjectDisposedException("IAdgObject"); } }
        public IEnumerable<AuthorityEntry> Authorities { get { throw new ObjectDisposedException("IAdgObject"); } set { throw new ObjectDisposedException("IAdgObject"); } }
        public IComparer SortByName     { get { throw new ObjectDisposedException("IAdgObject"); } }
        public IComparer SortByNameCaseInsensitive  { get { throw new ObjectDisposedException("IAdgObject"); } }
        public AdgConnection Connection { get { throw new ObjectDisposedException("IAdgObject"); } }
        public string Basename { get { throw new ObjectDisposedException("IAdgObject"); } }
        /// <summary>
        /// Each operation method throws without looking at its arguments, so null or invalid
        /// arguments never produce a different exception.
        /// </summary>
        public void Create() { throw new ObjectDisposedException("IAdgObject"); }
        public void Duplicate(string scopePath, string targetPath, string newName, DuplicateOptions options) { throw new ObjectDisposedException("IAdgObject"); }
        public void GrantAuthority(string userName, AuthorityTypes authorityType) { throw new ObjectDisposedException("IAdgObject"); }
        public bool HasLock(ShareTypes shareType) { throw new ObjectDisposedException("IAdgObject"); }
        public void Lock(ShareTypes shareType, WaitOptions waitOption, short waitTime) { throw new ObjectDisposedException("IAdgObject"); }
        public void MoveTo(string newPathName) { throw new ObjectDisposedException("IAdgObject"); }
        public void ReadBases(XmlReader reader) { throw new ObjectDisposedException("IAdgObject"); }
        public void Remove() { throw new ObjectDisposedException("IAdgObject"); }
        public string ResolvePathName() { throw new ObjectDisposedException("IAdgObject"); }
        public void Rename(string newName) { throw new ObjectDisposedException("IAdgObject"); }
        public void RevokeAuthority(string userName, AuthorityTypes authorityType) { throw new ObjectDisposedException("IAdgObject"); }
        public void Unlock(ShareTypes shareType) { throw new ObjectDisposedException("IAdgObject"); }
        public void WriteBases(XmlWriter writer) { throw new ObjectDisposedException("IAdgObject"); }
        /// <summary>
        /// All three current WriteXml overloads throw the same exception whatever handler or file
        /// opener is given.
        /// </summary>
        public void WriteXml(XmlWriter writer, XmlOptions options) { throw new ObjectDisposedException("IAdgObject"); }
        public void WriteXml(XmlWriter writer, XmlOptions options, XmlCancelEventHandler hndlr) { throw new ObjectDisposedException("IAdgObject"); }
        public void WriteXml(XmlWriter writer, XmlOptions options, XmlCancelEventHandler hndlr, OpenFileAdapterDelegate opener) { throw new ObjectDisposedException("IAdgObject"); }
        public string NameOnServer { get { throw new ObjectDisposedException("IAdgObject"); } }
        public XmlDocument BasesXml { get { throw new ObjectDisposedException("IAdgObject"); } set { throw new ObjectDisposedException("IAdgObject"); } }
        /// <summary>
        /// Comparing against this object throws, so a sort that calls its CompareTo fails at that
        /// point.
        /// </summary>
        public int CompareTo(object obj) { throw new ObjectDisposedException("IAdgObject"); }
        /// <summary>
        /// Dispose alone does nothing, so disposing this object again, or inside a using block,
        /// raises no error.
        /// </summary>
        public void Dispose() { }
    }
}
