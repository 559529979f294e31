/*
 * Wraps an IFileObject so that each member takes myLock and forwards to the wrapped file through
 * the myFile property. The lock covers only the forwarded call. Properties that return
 * enumerables, XML documents or a Hashtable hand back the wrapped object's instances, and reading
 * those afterwards happens outside the lock. Copy, CopyData and GetAdgDataSet return whatever the
 * wrapped file gives back, while the two import methods return this wrapper.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Xml;
using System.Collections;
using System.Collections.Generic;

using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Client.CopyData;

namespace CYRIVO.DataGate.Client {

    internal class SyncFileObject : SyncAdgObject, IFileObject
    {
        [Obsolete]
        public string[]                FieldReferences     { get { return ReferencedFields.ToArray(); } }

        [Obsolete]
        public IMember[]               Members             { get { return MemberObjects.ToArray(); } }

        [Obsolete]
        public Type GenTypedDataSet(ModuleBuilder mb, string typeName, TypeAttributes attr, DataSetOptions opts, ITypeOf typeDictionary)
        {
            lock (myLock)
            {
                return myFile.GenTypedDataSet(mb, typeName, attr, opts, typeDictionary);
            }
        }

        [Obsolete]
        public Type GenTypedDataSet(ModuleBuilder mb, string typeName, TypeAttributes attr, DataSetOptions opts, GetTypeOf typeOfDelegate)
        {
            lock (myLock)
            {
                return myFile.GenTypedDataSet(mb, typeName, attr, opts, typeOfDelegate);
            }
        }

        [Obsolete]
        public Type GenTypedDataSet(ModuleBuilder mb, string typeName, TypeAttributes attr, DataSetOptions opts)
        {
            lock (myLock)
            {
                return myFile.GenTypedDataSet(mb, typeName, attr, opts);
            }
        }


        /// <summary>
        /// Re-casts myObj on each access; every member below goes through it.
        /// </summary>
        protected IFileObject myFile { get { return (myObj as IFileObject); } }

        public SyncFileObject(IFileObject file) : base(file)
		{
		}

        public int                     MemberCount { 
            get {
                lock (myLock)
                {
                    return myFile.MemberCount;
                }
	        }
        }
        /// <summary>
        /// Only fetching the enumerable is locked; if it is lazy, enumeration runs later without
        /// the lock.
        /// </summary>
        public IEnumerable<IMember>    MemberObjects       { 
            get { 
                lock (myLock)
                {
                    return myFile.MemberObjects;
                }
            } 
        }
        /// <summary>
        /// The getter hands out the document the wrapped file returns; changes made to it later
        /// happen outside the lock.
        /// </summary>
        public XmlDocument             Definition          { 
            get {
                lock (myLock)
                {
                    return myFile.Definition;
                }
	        } 
            // Passes the whole document to the wrapped file in one locked call.
            set {
                lock (myLock)
                {
                    myFile.Definition = value;
                }
            } 
        }
        public XmlDocument             CreationAttributes  { 
            get {
                lock (myLock)
                {
                    return myFile.CreationAttributes;
                }
	        } 
            set {
                lock (myLock)
                {
                    myFile.CreationAttributes = value;
                }
            } 
        }
        public XmlDocument             PrintCreationAttributes { 
            get {
                lock (myLock)
                {
                    return myFile.PrintCreationAttributes;
                }
	        } 
            set {
                lock (myLock)
                {
                    myFile.PrintCreationAttributes = value;
                }
            } 
        }
        /// <summary>
        /// The read-only properties that follow each lock for a single read; reading several of
        /// them in turn gives no consistent snapshot.
        /// </summary>
        public bool                    HasKeys             { 
            get {
                lock (myLock)
                {
                    return myFile.HasKeys;
                }
	        } 
        }
        public ShareTypes              ShareType           { 
            get {
                lock (myLock)
                {
                    return myFile.ShareType;
                }
	        } 
        }
        public int                     FileWaitTime        { 
            get {
                lock (myLock)
                {
                    return myFile.FileWaitTime;
                }
	        } 
        }
        public int                     RecordWaitTime      { 
            get {
                lock (myLock)
                {
                    return myFile.RecordWaitTime;
                }
	        } 
        }
        public bool                    ReuseDeleted        { 
            get {
                lock (myLock)
                {
                    return myFile.ReuseDeleted;
                }
	        } 
        }
        public int                     RecordLength        {
            get {
                lock (myLock)
                {
                    return myFile.RecordLength;
                }
	        }
        }
        public IEnumerable<string>     ReferencedFields    { 
            get {
                lock (myLock)
                {
                    return myFile.ReferencedFields;
                }
	        } 
        }
        public string                  ReferenceFieldsFilePath { 
            get {
                lock (myLock)
                {
                    return myFile.ReferenceFieldsFilePath;
                }
	        } 
        }

        /// <summary>
        /// Returns the wrapped file's result as is, without wrapping it in a SyncFileObject here.
        /// </summary>
        public IFileObject Copy(string targetDir, string newName)
        {
            lock (myLock)
            {
                return myFile.Copy(targetDir, newName);
            }
        }

        /// <summary>
        /// fromRRN, toRRN and cRecords pass through unchanged with no range check here, and the
        /// result is returned unwrapped, as in Copy.
        /// </summary>
        public IFileObject CopyData(string targetDir, 
                                    string newName, 
                                    string srcMember, 
                                    string newMember, 
                                    CopyDataOptions options,
                                    int fromRRN,
                                    int toRRN,
                                    int cRecords
                                    )
        {
            lock (myLock)
            {
                return myFile.CopyData(targetDir, newName, srcMember, newMember, options, fromRRN, toRRN, cRecords);
            }
        }

        public void ReadDefinition(XmlReader reader)
        {
            lock (myLock)
            {
                myFile.ReadDefinition(reader);
            }
        }
        public void WriteDefinition(XmlWriter writer)
        {
            lock (myLock)
            {
                myFile.WriteDefinition(writer);
            }
        }
        public void ReadCreationAttributes(XmlReader reader)
        {
            lock (myLock)
            {
                myFile.ReadCreationAttributes(reader);
            }
        }
        public void WriteCreationAttributes(XmlWriter writer)
        {
            lock (myLock)
            {
                myFile.WriteCreationAttributes(writer);
            }
        }
        public AdgDataSet GetAdgDataSet(DataSetOptions opts)
        {
            lock (myLock)
            {
                return myFile.GetAdgDataSet(opts);
            }
        }
        /// <summary>
        /// errorCount is assigned inside the lock, before the caller can read it.
        /// </summary>
        public void InspectFile(InspectFileParts parts, InspectFileOutput output, out int errorCount, AdgObserver observer)
        {
            lock (myLock)
            {
                myFile.InspectFile(parts, output, out errorCount, observer);
            }
        }
        /// <summary>
        /// If the observer is called back during the repair, it runs while the lock is held, so it
        /// must not wait on another thread that uses this wrapper.
        /// </summary>
        public void RepairFile(RepairOptions repairOptions, AdgObserver observer)
        {
            lock (myLock)
            {
                myFile.RepairFile(repairOptions, observer);
            }
        }

        /// <summary>
        /// Reads the contents of an external file into this remote file, using a adapter-specific import utility.
        /// </summary>
        public IFileObject CopyFromImportFile(string filePath, CopyFromImportFileOptions options)
        {
            // Whatever the wrapped call returns is discarded; returning this wrapper keeps chained
            // calls going through the lock.
            lock (myLock)
            {
                myFile.CopyFromImportFile(filePath, options);
            }

            return this;
        }

        /// <summary>
        /// Reads the contents of an external file into this remote file, using a adapter-specific import utility.
        /// </summary>
        public IFileObject AsyncCopyFromImportFile(string filePath, CopyFromImportFileOptions options)
        {
            // The lock is held only while the call is made, so any work that continues after it
            // returns is not covered.
            lock (myLock)
            {
                myFile.AsyncCopyFromImportFile(filePath, options);
            }

            return this;
        }

        public System.Collections.Hashtable FormatIDs
        {
            get
            {
                // Only the Hashtable reference is read under the lock; later lookups in or changes
                // to the table are not covered.
                lock (myLock)
                {
                    return myFile.FormatIDs;
                }
            }
        }
    }
}
