/*
 * Represents one file on a data source reached through the connection's DataLinkSource. It fetches
 * the file's attributes, definition, creation attributes, print attributes and member list from
 * the server only when first asked, and caches them in fields. Each server exchange runs between
 * Prepare() and a Complete() in a finally block, so Complete runs even when the call throws. The
 * XML-valued caches are read and written under lock(this). The same class also creates files on
 * the server (print, logical or physical), copies them, and inspects or repairs them. XML
 * persistence and several read-only properties are handed to a FileObjectHelper that is built
 * around this instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Xml;
using System.Linq;
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Client.CopyData;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;

namespace CYRIVO.DataGate.DataLink
   {
    /// <summary>
    /// Most members follow one pattern. If the cache field is empty, the member sends a request to
    /// the server through CurrentDataLink and keeps the decoded reply; otherwise it returns the
    /// cached value.
    /// </summary>
    class FileObject : DataLinkObject, IFileObject, IDgInternalFileObject
        {
        /// <summary>
        /// Cache filled by the FileAttr getter on its first successful read; nothing in this class
        /// clears it.
        /// </summary>
        FileAttr       m_fileAttr;
        /// <summary>
        /// Null means the member list has not been loaded yet. ReadXmlContent can also fill it, and
        /// Dispose disposes each entry.
        /// </summary>
        IMember[]      m_aMembers;
        /// <summary>
        /// -1 means the count is unknown; print subtypes get 0 without a server call.
        /// </summary>
        int            m_cMembers;
        /// <summary>
        /// Createx requires this definition, whether it came from the server through the Definition
        /// getter or from the setter.
        /// </summary>
        XmlDocument    m_fileDef;
        XmlDocument    m_fileCreateAttr;
        /// <summary>
        /// Print creation attributes are held as XML; PrintCreationAttr rebuilds a fresh
        /// PrintCreateAttr from this document on every read after the first.
        /// </summary>
        XmlDocument    m_printCreateAttr;
        /// <summary>
        /// The helper is built with a reference to this instance, and Dispose sets this field back
        /// to null.
        /// </summary>
        FileObjectHelper<FileObject> m_helper;
        /// <summary>
        /// -1 means not yet known; the ObjectID getter fills it from the base class, and
        /// ReadXmlAttributes may set it directly.
        /// </summary>
        int m_objectID;

        [Obsolete("This property is deprecated. Please use MemberObjects instead.")]
        public IMember[] Members
        {
            get
            {
                // Reading MemberObjects loads the member list from the server if it is not cached
                // yet, and ToArray then copies it into a new array.
                return MemberObjects.ToArray();
            }
        }

        [Obsolete("This property is deprecated. Please use ReferencedFields instead.")]
        public string[] FieldReferences
        {
            get
            {
                // Copies whatever sequence the helper reports into a new array on each call.
                return ReferencedFields.ToArray();
            }
        }


        [Obsolete("This static method is deprecated. Please use the instance method GenTypedDataSet (see below) instead.")]
        public Type GenTypedDataSet(ModuleBuilder mb, string typeName, TypeAttributes attr, DataSetOptions opts)
        {
            // The null is given a declared type so that the call resolves to the ITypeOf overload
            // and not the GetTypeOf one.
            ITypeOf typeOfDll = null;
            return GenTypedDataSet(mb, typeName, attr, opts, typeOfDll);
            }

        [Obsolete("This static method is deprecated. Please use the instance method GenTypedDataSet (see below) instead.")]
        public Type GenTypedDataSet(ModuleBuilder mb, string typeName, TypeAttributes attr, DataSetOptions opts, GetTypeOf typeOfDelegate)
            {
            try
                {
                Prepare();

                // When FileAttr is not cached, it runs its own Prepare/Complete pair nested inside
                // this one.
                AdgDataSet ds = GetAdgDataSet(opts);
                // AdgDataSet is passed as a DataSet, so this call goes to the static overload that
                // builds a FormatTypeBuilder.
                return GenTypedDataSet(mb, typeName, attr, ds, typeOfDelegate);
                }
            finally
                {
                Complete();
                }
            }


        [Obsolete("This static method is deprecated. Please use the instance method GenTypedDataSet (see below) instead.")]
        public Type GenTypedDataSet(ModuleBuilder mb, string typeName, TypeAttributes attr, DataSetOptions opts, ITypeOf typeDictionary)
            {
            try
                {
                Prepare();

                AdgDataSet ds = GetAdgDataSet(opts);
                return GenTypedDataSet(mb, typeName, attr, ds, typeDictionary);
                }
            finally
                {
                Complete();
                }
            }


        [Obsolete("This method is deprecated. Please use the one that takes the \"ModuleBuilder\" as the 1st parameter and does *not* have the \"Import\" suffix.")]
        public static Type GenTypedDataSet(ModuleBuilder mb, string typeName, TypeAttributes attr, DataSet ds)
        {
            // A typed null is used here for the same reason, to pick the ITypeOf overload over the
            // GetTypeOf one.
            ITypeOf typeOfDll = null;
            return GenTypedDataSet(mb, typeName, attr, ds, typeOfDll);
            }

        [Obsolete("This method is deprecated. Please use the one that takes the \"ModuleBuilder\" as the 1st parameter and does *not* have the \"Import\" suffix.")]
        public static Type GenTypedDataSet(ModuleBuilder mb, string typeName, TypeAttributes attr, DataSet ds, GetTypeOf typeOfDelegate)
            {
            // The type emission is done entirely by FormatTypeBuilder into the given module; this
            // method only builds it and asks for the type.
            var bld = new FormatTypeBuilder(mb, ds, typeOfDelegate);

            return bld.GetTypedDataSet(typeName, attr);
            }

        [Obsolete("This method is deprecated. Please use the one that takes the \"ModuleBuilder\" as the 1st parameter and does *not* have the \"Import\" suffix.")]
        public static Type GenTypedDataSet(ModuleBuilder mb, string typeName, TypeAttributes attr, DataSet ds, ITypeOf typeDictionary)
            {
            var bld = new FormatTypeBuilder(mb, ds, typeDictionary);

            return bld.GetTypedDataSet(typeName, attr);
            }


        public FileObject(AdgConnection cn, string PathName)
            : base(cn, PathName, AdgObjectTypes.File)
            {
            // Starts the count at -1 so the first MemberCount read asks the server.
            m_cMembers = -1;

            m_helper = new FileObjectHelper<FileObject>(this);

            // Starts at -1 so the first ObjectID read takes the base class value.
            m_objectID = -1;
            }


        protected override void Dispose(bool isDisposing)
            {
            // The field is copied to a local and cleared before the helper is disposed, so the
            // helper is disposed at most once even if Dispose runs again.
            var hlpr = m_helper;
            m_helper = null;
            hlpr?.Dispose();

            base.Dispose(isDisposing);

            // Members are disposed only on an explicit dispose; a finalizer-driven call leaves
            // them alone.
            if (isDisposing && m_aMembers != null)
                {
                foreach (IMember tmbr in m_aMembers)
                    tmbr.Dispose();
                m_aMembers = null;
                }
            }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override int ObjectID
            {
            get
                {
                // The base value is cached once it differs from -1. If the base itself returns -1,
                // it is asked again on every read.
                if (m_objectID == -1)
                    m_objectID = base.ObjectID;
                return m_objectID;
                }
            }


        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FileAttr FileAttr
            {
            get
                {
                // Unlike the XML-backed properties, this cache is read and filled without taking
                // the lock.
                if (m_fileAttr != null)
                    return m_fileAttr;

                try
                    {
                    Prepare();

                    FileAttr fileAttr = new FileAttr();
                    ((DataLinkSource)Connection.SourceProvider).CurrentDataLink.Call(MsgID.GetFileAttr, dl =>
                        {
                        PathWrap.Put(dl, m_pathname);
                        ByteWrap.Put(dl, 1);
                        },
                        new NetFileAttr(fileAttr).Read
                        );

                    // The cache is assigned only after the call returns. A failed call leaves it
                    // null, so the next read tries again.
                    m_fileAttr = fileAttr;
                    return m_fileAttr;
                    }
                finally
                    {
                    Complete();
                    }
                }
            }

        
        /// <summary>
        /// Returns a new empty instance on every call; the PrintCreationAttr getter uses it as the
        /// object to fill.
        /// </summary>
        public PrintCreateAttr ConstructEmptyPrintCreateAttr()
            {
            return new PrintCreateAttr();
            }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public PrintCreateAttr PrintCreationAttr
            {
            get
                {
                // The lock keeps this getter, its setter and the other document accessors from
                // interleaving on m_printCreateAttr.
                lock (this)
                    {
                    // Every read returns a new object, so changing it does not change the cache
                    // until it is assigned back through the setter.
                    var attr = ConstructEmptyPrintCreateAttr();

                    if (m_printCreateAttr == null)
                        {
                        try
                            {
                            Prepare();

                            // The NetPrint subtype selects the second message variant, and the
                            // flag tells NetPrintCreateAttr which reply layout to read.
                            bool IsNetPrint = this.AdgSubType == AdgSubTypes.NetPrint;

                            var netPrintAttr = new NetPrintCreateAttr(attr, IsNetPrint);

                            var dl = ((DataLinkSource)Connection.SourceProvider);

                            var msgId = (IsNetPrint ? MsgID.GetPrintCreateAttr2 : MsgID.GetPrintCreateAttr);
                            // The request holds only the path; netPrintAttr.Read fills attr from
                            // the reply.
                            dl.CurrentDataLink.Call(msgId, new PathWrap(m_pathname).Write, netPrintAttr.Read);

                            // The filled attributes are serialized to an XML string and loaded
                            // into a new document, and that document becomes the cache later reads
                            // parse.
                            var attrs = new StringBuilder();
                            using (var writer = XmlWriter.Create(attrs))
                            attr.WriteXml(writer);

                            m_printCreateAttr = SchemaNamespace.CreateSecureDoc();
                            using (var reader = XmlReader.Create(new StringReader(attrs.ToString())))
                                m_printCreateAttr.Load(reader);
                            }
                        finally
                            {
                            Complete();
                            }
                        }
                    else
                        {
                        // On later reads the cached document's OuterXml is parsed back into the
                        // new attr, so no server call is made.
                        using (TextReader tr = new StringReader(m_printCreateAttr.OuterXml))
                        using (var reader = XmlReader.Create(tr))
                            attr.ReadXml(reader);
                        }

                    return attr;
                    }
                }

            set
                {
                lock (this)
                    {
                    // The setter changes only the local cache; ResetPrintCreationAttr is what
                    // sends the attributes to the server.
                    var attrs = new StringBuilder();
                    using (var writer = XmlWriter.Create(attrs))
                        value.WriteXml(writer);

                    m_printCreateAttr = SchemaNamespace.CreateSecureDoc();
                    using (var reader = XmlReader.Create(new StringReader(attrs.ToString())))
                        m_printCreateAttr.Load(reader);
                    }
                }
            }


        public AdgDataSet GetAdgDataSet(DataSetOptions opts)
            {
            // Reads FileAttr, which may call the server. The data set namespace embeds the path
            // after Uri.EscapeDataString, so "/LIB/ORDERS" appears as "%2FLIB%2FORDERS".
            return new GenericDataLinkDataSet(this.FileAttr, opts)
                {
                Namespace = "http://www.tempuri.org/" + Uri.EscapeDataString(m_pathname) + ".xsd"
                };
            }


        public XmlFileDef GetFileDefinitionObject()
            {
            // Reading Definition may fetch the definition from the server before it is wrapped.
            return new XmlFileDef(new FileDefInfo(Definition));
            }


        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public int MemberCount
            {
            get
                {
                // A negative value is the "not yet known" sentinel. Once set, the count stays
                // cached until MemberObjects overwrites it.
                if (m_cMembers < 0)
                    {
                    // Both print subtypes report zero members without contacting the server.
                    if (AdgSubType == AdgSubTypes.OlePrint || AdgSubType == AdgSubTypes.NetPrint)
                        m_cMembers = 0;
                    else
                        {
                        try
                            {
                            // The reply is a single short, which the reply handler stores straight
                            // into m_cMembers.
                            Prepare();

                            ((DataLinkSource)Connection.SourceProvider).CurrentDataLink.Call(MsgID.GetFileMemberCount, new PathWrap(m_pathname).Write,
                                                                                    dl => { m_cMembers = ShortWrap.Get(dl); }
                                );
                            }
                        finally
                            {
                            Complete();
                            }
                        }
                    }

                return m_cMembers;
                }
            }


        public IEnumerable<IMember> MemberObjects
            {
            get
                {
                // For NetPrint or OlePrint subtypes, the dgException thrown below is caught at
                // once, and an empty member array and a count of 0 are cached.
                if (m_aMembers == null)
                    {
                    try
                        {
                        if (AdgSubType == AdgSubTypes.NetPrint || AdgSubType == AdgSubTypes.OlePrint)
                            throw new dgException();
                        }
                    catch (dgException)
                        {
                        m_aMembers = new IMember[0];
                        m_cMembers = 0;
                        }
                    }

                if (m_aMembers == null)
                    {
                    try
                        {
                        Prepare();

                        // The count is read before the request is built and may need a server call
                        // of its own. It is then sent as a short next to the path.
                        int tmpMbrCount = MemberCount;
                        ((DataLinkSource)Connection.SourceProvider).CurrentDataLink.Call(MsgID.GetFileMemberNames,
                            dl =>
                                {
                                PathWrap.Put(dl, m_pathname);
                                ShortWrap.Put(dl, (short)tmpMbrCount);
                                },
                            dl =>
                                {
                                // The reply starts with the server's own count. That count sizes
                                // the array and replaces m_cMembers, even if it differs from the
                                // count that was sent.
                                int cMbrs = dl.GetShort();
                                IMember[] mbrs = new IMember[cMbrs];

                                string baseName = m_pathname;

                                // Only the last character of the path is checked for a separator.
                                // "/LIB/FILE" becomes "/LIB/FILE/", while a path that already ends
                                // in a separator is left as it is.
                                if (m_pathname.IndexOfAny(PathUtil.FileSeparators, m_pathname.Length - 1, 1) < 0)
                                    baseName += "/";

                                for (int i = 0; i < cMbrs; i++)
                                    mbrs[i] = new Member(this.Connection, baseName + NameWrap.Get(dl));

                                m_cMembers = cMbrs;
                                // The cache is set only inside the reply handler. If the call
                                // fails, m_aMembers stays null and the next read asks again.
                                m_aMembers = mbrs;
                                }
                            );
                        }
                    finally
                        {
                        Complete();
                        }

                    }

                return m_aMembers;
                }
            }


        public override IEnumerable<IAdgObject> ChildObjects
            {
            get
                {
                // A file's children are exactly its members, so this has the same lazy loading and
                // print-subtype behaviour.
                return MemberObjects;
                }
            }


        public IFileObject Copy(string targetDir, string newName)
            {
            // A null or empty target directory means the root "/".
            if (targetDir == null || targetDir.Length == 0)
                targetDir = "/";

            try
                {
                Prepare();

                ((DataLinkSource)Connection.SourceProvider).CurrentDataLink.CallOutParms(MsgID.CopyFile,
                    dl =>
                        {
                        // The request sends the target directory, then the new name, then the
                        // source path.
                        PathWrap.Put(dl, targetDir);
                        NameWrap.Put(dl, newName);
                        PathWrap.Put(dl, m_pathname);
                        });

                // The returned path is built locally: "/LIB" and "COPY" give "/LIB/COPY". The new
                // FileObject fetches nothing until one of its members is read.
                string to = targetDir;
                if (!to.EndsWith("/", StringComparison.Ordinal))
                    to += "/";
                to += newName;

                return new FileObject(this.Connection, to);
                }
            finally
                {
                Complete();
                }
            }


        public IFileObject CopyData(string targetDir, string newName, string srcMember, string newMember, CopyDataOptions options,
                                int fromRRN, int toRRN, int cRecords)
            {
            // Applying the complement of flag value 8 with AND clears only that bit and keeps
            // every other option bit unchanged.
            const CopyDataOptions NotIncrementOption = ~(CopyDataOptions)8;

            // filter out increment option
            //
            options &= NotIncrementOption;

            // Only Physical or Unknown subtypes are copied. Any other subtype returns null without
            // a server call.
            if (AdgSubType != AdgSubTypes.Physical && AdgSubType != AdgSubTypes.Unknown)
                return null;

            if (targetDir == null || targetDir.Length == 0)
                targetDir = "/";

            try
                {
                Prepare();

                var dataLink = ((DataLinkSource)Connection.SourceProvider);

                // A slash is added only when neither side has one: "/LIB" and "NEW" give
                // "/LIB/NEW", and "/LIB/" and "NEW" stay as they are.
                if (!targetDir.EndsWith("/", StringComparison.Ordinal) && !newName.StartsWith("/", StringComparison.Ordinal))
                    targetDir += "/";

                // The format name is read before the call, outside the request lambda; if
                // Definition is not cached, this fetches it from the server first.
                var fmtName = this.FormatName;
                dataLink.CurrentDataLink.CallOutParms(MsgID.CopyData,
                    dl =>
                        {
                        // The request order is: target path, new member, source path, source
                        // member, format name, options, fromRRN, toRRN, cRecords, then a fixed int
                        // 0 and three short 0 values.
                        PathWrap.Put(dl, targetDir + newName);
                        NameWrap.Put(dl, newMember);
                        PathWrap.Put(dl, m_pathname);
                        NameWrap.Put(dl, srcMember);
                        NameWrap.Put(dl, fmtName);
                        IntWrap.Put(dl, (int)options);
                        IntWrap.Put(dl, fromRRN);
                        IntWrap.Put(dl, toRRN);
                        IntWrap.Put(dl, cRecords);
                        IntWrap.Put(dl, 0);
                        ShortWrap.Put(dl, 0);
                        ShortWrap.Put(dl, 0);
                        ShortWrap.Put(dl, 0);
                        });

                // targetDir was already adjusted above, so this check adds nothing further, and
                // the returned path equals the one sent to the server.
                string to = targetDir;
                if (!to.EndsWith("/", StringComparison.Ordinal) && !newName.StartsWith("/", StringComparison.Ordinal))
                    to += "/";

                to += newName;

                return new FileObject(this.Connection, to);
                }
            finally
                {
                Complete();
                }
            }

        private string FormatName
            {
            get
                {
                // Reads the name attribute of the format element under the definition's root. The
                // definition must contain both the element and the attribute.
                return this.Definition.DocumentElement["format"].Attributes["name"].Value;
                }
            }


        protected override void Createx()
            {
            // This method has locks for the following reason.  In the case where a
            // Print file is being created, this method gets the creation attributes from the client.
            // In the II server case, the DB server has to send request back to the
            // client and that requires another xml parser.  With this method locked, we 
            // can do this okay.   

            lock (this)
                {
                StringBuilder dirStr, fileStr;

                // Splits the pathname into a directory part and a file-name part, and the length
                // limits below are checked on those parts.
                PathUtil.SplitName(m_pathname, out dirStr, out fileStr);

                var DataLink = ((DataLinkSource)Connection.SourceProvider);

                // A definition must have been set or fetched before creation; otherwise the call
                // fails with dgEgNOFDEF.
                if (m_fileDef == null)
                    throw new dgException(dgErrorNumber.dgEgNOFDEF);

                // The directory part may have at most 255 characters and the file name at most 31;
                // longer values raise dgEINVARG with an ArgumentException inside.
                if (dirStr.Length > 255)
                    throw new dgException(dgErrorNumber.dgEINVARG, new System.ArgumentException("This database will not accept a library path name of greater than " + 255.ToString() + " characters."));

                if (fileStr.Length > 31)
                    throw new dgException(dgErrorNumber.dgEINVARG, new System.ArgumentException("This database will not accept a file name of greater than " + 31.ToString() + " characters."));

                NetFileDef nfd = new NetFileDef(m_fileDef);

                if (nfd.IsOlePrintFile || nfd.IsNetPrintFile)
                    {
                    // The field is tested directly, so a print file fails with dgEgNOATTR unless
                    // its attributes were set or fetched earlier.
                    if (m_printCreateAttr == null)
                        throw new dgException(dgErrorNumber.dgEgNOATTR);

                    // The PrintCreationAttr getter takes lock(this) again; Monitor locks are
                    // re-entrant, so the same thread proceeds and rebuilds the attributes from the
                    // cached XML.
                    var attr = new NetPrintCreateAttr(PrintCreationAttr, nfd.IsNetPrintFile);

                    // The NetPrint form uses its own create message, and the attributes are
                    // written in the matching layout.
                    var msgId = (nfd.IsNetPrintFile ? MsgID.CreateNetPrintFile : MsgID.CreatePrintFile);

                    DataLink.CurrentDataLink.CallOutParms(msgId,
                        dl =>
                            {
                            PathWrap.Put(dl, dirStr.ToString());
                            NameWrap.Put(dl, fileStr.ToString());
                            // After the directory and name, the print attributes are written and
                            // then the definition.
                            attr.Write(dl);
                            nfd.Write(dl);
                            }
                        );
                    }
                else
                    {
                    // Logical and physical files both need creation attributes, which are set
                    // through CreationAttributes or fetched by it earlier.
                    if (m_fileCreateAttr == null)
                        throw new dgException(dgErrorNumber.dgEgNOATTR);

                    NetFileCreateAttr nfca = new NetFileCreateAttr(m_fileCreateAttr);

                    if (nfd.IsLogicalFile)
                        {
                        // A logical file also needs its base objects as XML; without them creation
                        // fails with dgErBADSRC.
                        if (!IsBaseXmlSet)
                            throw new dgException(dgErrorNumber.dgErBADSRC);

                        // Base objects are encoded with ArrayCountType.Byte and written between
                        // the creation attributes and the definition.
                        NetBaseObjects nbo = new NetBaseObjects(BasesXml, ArrayCountType.Byte);

                        DataLink.CurrentDataLink.CallOutParms(MsgID.CreateLogicalFile,
                            dl =>
                                {
                                PathWrap.Put(dl, dirStr.ToString());
                                NameWrap.Put(dl, fileStr.ToString());
                                nfca.Write(dl);
                                nbo.Write(dl);
                                nfd.Write(dl);
                                }
                            );
                        }
                    else
                        {
                        // Every file that is neither print nor logical is created as a physical
                        // file, sending the creation attributes and then the definition.
                        DataLink.CurrentDataLink.CallOutParms(MsgID.CreatePhysicalFile,
                            dl =>
                                {
                                PathWrap.Put(dl, dirStr.ToString());
                                NameWrap.Put(dl, fileStr.ToString());
                                nfca.Write(dl);
                                nfd.Write(dl);
                                }
                            );
                        }
                    }
                }
            }


        public void InspectFile(InspectFileParts parts, InspectFileOutput output, out int ErrorCount, AdgObserver observer)
            {
            // cErrors stays 0 if the call fails before the count is read, and the finally block
            // copies it out either way.
            int cErrors = 0;
            try
                {
                Prepare();

                ((DataLinkSource)Connection.SourceProvider).CurrentDataLink.Call(MsgID.CheckFile,
                    dl =>
                        {
                        PathWrap.Put(dl, m_pathname);
                        IntWrap.Put(dl, (int)parts);
                        IntWrap.Put(dl, (int)output);
                        // The byte tells the server whether to stream text messages; it is 1 only
                        // when an observer is given.
                        ByteWrap.Put(dl, (byte)(observer != null ? 1 : 0));
                        },
                    dl =>
                        {
                        // Messages are passed to the observer until the channel reports end of
                        // stream. If the observer throws, the stream is forced to end, cErrors
                        // becomes -1, and the exception goes on to the caller.
                        if (observer != null)
                            while (!dl.Channel.EOS)
                                try
                                    {
                                    observer(DgStringWrap.Get(dl));
                                    }
                                catch
                                    {
                                    dl.Channel.ForceEOS();
                                    cErrors = -1; /* and don't overwrite it below */
                                    throw;
                                    }

                        // The error count follows the message stream. It is reached only when the
                        // observer did not throw, so a -1 is never overwritten.
                        cErrors = dl.GetLong();
                        }
                    );
                }
            finally
                {
                // The out parameter is set in the finally block, so callers get 0, -1 or the
                // server's count even when an exception escapes.
                ErrorCount = cErrors;
                Complete();
                }
            }


        public void RepairFile(RepairOptions options, AdgObserver observer)
            {
            try
                {
                Prepare();

                var dl = ((DataLinkSource)Connection.SourceProvider);
                // Each option flag is sent to the server as its own 0/1 byte, in the order keep,
                // force, verbose, followed by a fixed 0.
                bool keep = (options & RepairOptions.KeepFile) != 0;
                bool force = (options & RepairOptions.ForceRebuild) != 0;
                bool verbose = (options & RepairOptions.Verbose) != 0;

                dl.CurrentDataLink.Call(MsgID.FixFile,
                    d =>
                        {
                        PathWrap.Put(d, m_pathname);
                        ByteWrap.Put(d, (byte)(keep ? 1 : 0));
                        ByteWrap.Put(d, (byte)(force ? 1 : 0));
                        ByteWrap.Put(d, (byte)(verbose ? 1 : 0));
                        ByteWrap.Put(d, 0);
                        },
                    d =>
                        {
                        // Uses the same streaming rule as InspectFile: the observer gets each
                        // message, and an observer exception forces end of stream before it is
                        // rethrown. No count is read afterwards.
                        if (observer != null)
                            while (!d.Channel.EOS)
                                try
                                    {
                                    observer(DgStringWrap.Get(d));
                                    }
                                catch (Exception)
                                    {
                                    d.Channel.ForceEOS();
                                    throw;
                                    }
                        }
                    );
                }
            finally
                {
                Complete();
                }
            }


        /// <summary>
        /// Sends the current print creation attributes to the server. That is the cached copy if
        /// one exists, so a value stored through the setters is what gets written; otherwise it is
        /// fetched first.
        /// </summary>
        public void ResetPrintCreationAttr()
            {
            NetPrintCreateAttr netAttr;

            try
                {
                Prepare();

                bool IsNetPrint = this.AdgSubType == AdgSubTypes.NetPrint;
                // This method takes no lock itself; the lock is taken only inside the
                // PrintCreationAttr getter.
                netAttr = new NetPrintCreateAttr(this.PrintCreationAttr, IsNetPrint);

                var dataLink = ((DataLinkSource)Connection.SourceProvider);

                MsgID msgId = (IsNetPrint ? MsgID.ResetPrintCreateAttr2 : MsgID.ResetPrintCreateAttr);

                dataLink.CurrentDataLink.CallOutParms(msgId,
                    dl =>
                        {
                        PathWrap.Put(dl, m_pathname);
                        netAttr.Write(dl);
                        });
                }
            finally
                {
                Complete();
                }
            }

        /// <summary>
        /// Gets and sets the print creation attributes.
        /// </summary>

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public XmlDocument PrintCreationAttributes
            {
            get
                {
                lock (this)
                    {
                    _ = this.PrintCreationAttr; // gets data from server.

                    // The cached document itself is returned, not a copy, so changes the caller
                    // makes to it become the cached attributes.
                    return m_printCreateAttr; // don't set here. xml writer messes it up.
                    }
                }
            set
                {
                lock (this)
                    {
                    // Stores the caller's document as given, with no copy and no server call;
                    // Createx and later reads use it.
                    m_printCreateAttr = value;
                    }
                }
            }


        public void ReadCreationAttributes(XmlReader reader)
            {
            // Creation-attribute XML reading is done entirely by the helper.
            m_helper.ReadCreationAttributes(reader);
            }

        public void WriteCreationAttributes(XmlWriter writer)
            {
            m_helper.WriteCreationAttributes(writer);
            }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public XmlDocument CreationAttributes
            {
            get
                {
                lock (this)
                    {
                    // The first read fetches the creation attributes into a new document. Later
                    // reads, and values set through the setter, return the stored document
                    // directly.
                    if (m_fileCreateAttr == null)
                        {
                        try
                            {
                            Prepare();

                            var fileCreateAttr = new NetFileCreateAttr(SchemaNamespace.CreateSecureDoc());
                            ((DataLinkSource)Connection.SourceProvider).CurrentDataLink.Call(MsgID.GetFileCreateAttr,
                                                                                   new PathWrap(m_pathname).Write,
                                                                                   fileCreateAttr.Read
                                                                                   );

                            // The NetFileCreateAttr filled by the reply exposes its document
                            // through XDoc, and that document becomes the cache.
                            m_fileCreateAttr = fileCreateAttr.XDoc;
                            }
                        finally
                            {
                            Complete();
                            }
                        }

                    return m_fileCreateAttr;
                    }
                }

            set
                {
                lock (this)
                    {
                    // Replaces the cache without validation; Createx later wraps it in
                    // NetFileCreateAttr for non-print files.
                    m_fileCreateAttr = value;
                    }
                }
            }


        public void ReadDefinition(XmlReader reader)
            {
            // Definition XML reading is done by the helper.
            m_helper.ReadDefinition(reader);
            }

        public void WriteDefinition(XmlWriter writer)
            {
            // Writes only the root element of the definition, which may first be fetched from the
            // server.
            this.Definition.DocumentElement.WriteTo(writer);
            }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public XmlDocument Definition
            {
            get
                {
                // Lazily create the definition
                //
                lock (this)
                    {
                    if (m_fileDef == null)
                        {
                        try
                            {
                            Prepare();

                            var fileDef = SchemaNamespace.CreateSecureDoc();

                            NetHandle hProxyFile = new NetHandle();
                            NetFileDef nfd = new NetFileDef(fileDef);
                            var dataLink = ((DataLinkSource)Connection.SourceProvider);
                            // OpenFileDef sends the path and a byte 1. The reply gives a proxy
                            // handle first, then the definition, which is decoded into fileDef.
                            dataLink.CurrentDataLink.Call(MsgID.OpenFileDef, dl =>
                                {
                                PathWrap.Put(dl, m_pathname);
                                ByteWrap.Put(dl, (byte)1);
                                },
                                dl =>
                                {
                                hProxyFile.Read(dl);
                                nfd.Read(dl);
                                });

                            // The handle from the open reply is closed right away; only the
                            // decoded definition is kept.
                            dataLink.CurrentDataLink.CallOutParms(MsgID.CloseFileDef, hProxyFile.Write);

                            // When the definition refers to base files, their names are filled in
                            // from BaseObjects before it is cached.
                            if (nfd.HasBaseFiles)
                                nfd.SetBaseFileNames(BaseObjects);

                            m_fileDef = nfd.XDoc;
                            }
                        finally
                            {
                            Complete();
                            }
                        }
                    }
                // The cached document is returned outside the lock, as the same instance every
                // time.
                return m_fileDef;
                }

            set
                {
                lock (this)
                    {
                    m_fileDef = value;
                    }
                }
            }


        override public AdgObjectElement SchemaID
            {
            get
                {
                return m_helper.SchemaID;
                }
            }

        internal override void ReadXmlContent(XmlReader reader, ReadXmlContext ctx)
            {
            base.ReadXmlContent(reader, ctx);
            // The helper reads the content after the base class and may fill m_aMembers through
            // the ref argument.
            m_helper.ReadXmlContent(reader, ctx, ref m_aMembers);
            }

        internal override bool ReadXmlAttributes(XmlReader reader, string newName, ReadXmlContext ctx)
            {
            // If the base class rejects the attributes, the helper is not consulted and false is
            // returned.
            if (!base.ReadXmlAttributes(reader, newName, ctx))
                return false;

            AdgSubTypes subType = AdgSubTypes.Unknown;

            // The helper can report a subtype and an object ID; the subtype is applied only when
            // it differs from Unknown.
            bool result = m_helper.ReadXmlAttributes(reader, ctx, ref subType, ref m_objectID);

            if (subType != AdgSubTypes.Unknown)
                this.SetSubType(subType);

            return result;
            }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected override bool IsValidObject
            {
            get
                {
                try
                    {
                    // Only OlePrint files are checked, by fetching their print creation
                    // attributes; every other subtype counts as valid without a server call.
                    if (this.AdgSubType == AdgSubTypes.OlePrint)
                        _ = this.PrintCreationAttr; // fetches the creation attributes

                    }
                catch (dgException dgX)
                    {
                    // dgEmINVPRTFILE marks the object as invalid, while any other dgException is
                    // passed on to the caller.
                    if (dgX.Error == dgErrorNumber.dgEmINVPRTFILE)
                        return false; // error not serious - no print capabilities.
                    throw;
                    }

                return true;
                }
            }

        internal override void WriteXmlAttributes(XmlWriter writer, WriteXmlContext ctx)
            {
            // The base attributes are written before the helper's, and the same order is used for
            // content below.
            base.WriteXmlAttributes(writer, ctx);
            m_helper.WriteXmlAttributes(writer, ctx);
            }

        internal override void WriteXmlContent(XmlWriter writer, WriteXmlContext ctx)
            {
            base.WriteXmlContent(writer, ctx);
            m_helper.WriteXmlContent(writer, ctx);
            }

        /// <summary>
        /// This property and the ones after it up to ReferenceFieldsFilePath return the helper's
        /// values unchanged.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool HasKeys
            {
            get
                {
                return m_helper.HasKeys;
                }
            }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Hashtable FormatIDs
            {
            get
                {
                return m_helper.FormatIDs;
                }
            }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public ShareTypes ShareType
            {
            get
                {
                return m_helper.ShareType;
                }
            }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public int FileWaitTime
            {
            get
                {
                return m_helper.FileWaitTime;
                }
            }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public int RecordWaitTime
            {
            get
                {
                return m_helper.RecordWaitTime;
                }
            }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool ReuseDeleted
            {
            get
                {
                return m_helper.ReuseDeleted;
                }
            }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public int RecordLength
            {
            get
                {
                return m_helper.RecordLength;
                }
            }


        public IEnumerable<string> ReferencedFields
            {
            get
                {
                return m_helper.ReferencedFields;
                }
            }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string ReferenceFieldsFilePath
            {
            get
                {
                return m_helper.ReferenceFieldsFilePath;
                }
            }


        public IFileObject CopyFromImportFile(string filePath, CopyFromImportFileOptions options)
            {
            // Import-file copying is done entirely by the helper, and so is the asynchronous form
            // below.
            return m_helper.CopyFromImportFile(filePath, options);
            }

        public IFileObject AsyncCopyFromImportFile(string filePath, CopyFromImportFileOptions options)
            {
            return m_helper.AsyncCopyFromImportFile(filePath, options);
            }
        }
    }
