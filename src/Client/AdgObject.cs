/*
 * Base class for server objects that turns an object's text and base-object list into
 * schema-checked XML and reads them back, plus shared sorting and duplication helpers. ReadXml
 * asks AdgFactory for a new file, directory, member or data area under a container path and may
 * wrap the reader in a validating reader. ReadXmlInternal then reads the attributes, which append
 * the object's name to m_pathname and check the version, and then the content. Text read this way
 * is only staged in m_stagedProperties and reaches the object when SetAndClearStagedProperties
 * runs. Base paths go straight into BasesXml after being made absolute. Writing mirrors this
 * order, and base paths can be made relative on a cloned document.
 */
using System.Diagnostics;

namespace CYRIVO.DataGate.Client
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Xml.Schema;
    using Properties;
    using CYRIVO.DataGate.Common;

    /// <summary>
    /// Subclasses supply the object model and the schema element through SchemaID. This class keeps
    /// the full path in m_pathname and runs import and export through virtual hooks that subclasses
    /// can extend.
    /// </summary>
    internal abstract class AdgObject : AutoCloseConnectionHandler, IAdgObject, IComparable, IXmlObjectStreamer
    {
        #region Object Model (abstract)

        public abstract string Text { get; set; }
        public abstract bool OwnerIsGroup { get; }
        public abstract string Owner { get; }
        public abstract string PrimaryGroup { get; }
        public abstract IEnumerable<AuthorityEntry> Authorities { get; set; } 
        public abstract string NameOnServer { get; }
        public abstract DateTime DateCreated { get; }
        public abstract DateTime DateModified { get; }
        public abstract DateTime DateReferenced { get; }
        public abstract bool IsSystemObject { get; }

        public abstract void Create();
        public abstract void DuplicateImpl(string ScopePath, string SubDirectory, string BaseName, string TargetPath, string NewName, DuplicateOptions options);
        public abstract void GrantAuthority(string userName, AuthorityTypes authorityType);
        public abstract bool HasLock(ShareTypes ShareType);
        public abstract void Lock(ShareTypes ShareType, WaitOptions WaitOption, short WaitTime);
        public abstract void MoveTo(string NewPathName);
        public abstract void Remove();
        public abstract void Rename(string NewName);
        public abstract string ResolvePathName();
        public abstract void RevokeAuthority(string userName, AuthorityTypes authorityType);
        public abstract void Unlock(ShareTypes ShareType);

        /// <summary>
        /// Converts the old handler type with XmlInfoEventArgs.Convert and passes it to the
        /// three-argument WriteXml overload.
        /// </summary>
        [Obsolete]
        public void WriteXml(XmlWriter writer, XmlOptions options, XmlInfoEventHandler hndlr)
        {
            WriteXml(writer, options, XmlInfoEventArgs.Convert(hndlr));
        }
        #endregion 

        #region Properties

        [Obsolete, DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual AuthorityEntry[] AuthorityEntries {
            // Each get builds a new array from Authorities, so changing the returned array does
            // not change the object.
            get { return Authorities.ToArray(); } 
            set { Authorities = value; } 
        }

        public abstract AdgObjectTypes AdgObjectType { get; }
        public abstract AdgSubTypes AdgSubType { get; }
        public abstract IEnumerable<IAdgObject> ChildObjects { get; }
        [Obsolete, DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual IAdgObject[] Children { get { return ChildObjects.ToArray(); } }

        [Obsolete, DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual string[] Bases {
            get { return BaseObjects.ToArray(); }
            set { BaseObjects = value; }
        }
        /// <summary>
        /// Here the getter yields an empty sequence, and the setter copies the given names into
        /// m_bases, keeping null as null. Subclasses may override either part.
        /// </summary>
        public virtual IEnumerable<string> BaseObjects {
            get { return Enumerable.Empty<string>(); }
            set { m_bases = value != null ? value.ToArray() : null; } 
        }

        [Obsolete, DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual Dependent[] Dependents { get { return DependentObjects.ToArray(); } }
        public virtual IEnumerable<Dependent> DependentObjects
        {
            get { return Enumerable.Empty<Dependent>(); }
        }

        public abstract XmlDocument BasesXml { get; set; }
        public abstract AdgObjectElement SchemaID { get; }
        /// <summary>
        /// Both ids default to -1 here. They are written out as the objectId and parentId
        /// attributes, and IComparable.CompareTo orders by ObjectID.
        /// </summary>
        public virtual int ObjectID { get { return -1; } }
        public virtual int ParentID { get { return -1; } }

        #endregion

        #region XML Utility

        /// <summary>
        /// Reads the element's attributes and returns true only when its content should be
        /// imported. A non-null newName that differs from the "name" attribute, ignoring case,
        /// replaces it and logs a rename. The name is appended to m_pathname with one separator, so
        /// a container "/apps" or "/apps/" with name "lib" both give "/apps/lib".
        /// </summary>
        internal virtual bool ReadXmlAttributes(XmlReader reader, string newName, ReadXmlContext ctx)
        {
            var aname = reader["name"];
            if (newName != null && !newName.Equals(aname, StringComparison.OrdinalIgnoreCase))
            {
                ctx.InfoL2(this, XmlInfoMsgType.RenamingObject, aname, newName);
                aname = newName;
            }
            if (!m_pathname.EndsWith("/", StringComparison.Ordinal)) m_pathname += "/";
            m_pathname += aname;

            // Only the first read on a context sets Root, so later objects read with the same
            // context keep that value.
            if (ctx.Root == null) ctx.Root = GetBaseRelativeRootName();

            // Int32.MaxValue stays when the version attribute is missing or not a number: a
            // missing value throws an ArgumentException and a bad one throws a SystemException,
            // and both are swallowed here. The object is then treated as the wrong version.
            var version = Int32.MaxValue;
            try
            {
                version = XmlConvert.ToInt32(reader["version"]);
                // The modification attribute is parsed only so a bad value stops the try. If
                // version has already parsed, it keeps that value.
                XmlConvert.ToInt32(reader["modification"]);
            }
            catch (ArgumentException) { }
            catch (SystemException) { };

            // Only version 0 is imported, the same value WriteXmlAttributes writes. Any other
            // value, including a missing one, logs a warning and makes the caller skip the
            // element.
            var shouldRead = (version == 0);
            if (version != 0)
            {
                var warn = new NotSupportedException(String.Format("Expected version {0}, found version {1}", 0, version));
                ctx.Warning(this, warn, XmlInfoMsgType.InvalidVersionAttr);
            }

            ctx.InfoDbg(this, XmlInfoMsgType.AdgObjectAttrImportComplete);
            return shouldRead;
        }

        /// <summary>
        /// Root name used for ReadXmlContext.Root when a read starts with no root set. Here it is
        /// empty, and subclasses may override it.
        /// </summary>
        protected internal virtual string GetBaseRelativeRootName()
        {
            return String.Empty;
        }

        /// <summary>
        /// Loads the current subtree into a document and rewrites its base paths as absolute paths
        /// against ctx.RootPath, with member-specific handling. Only after that is the document
        /// stored in BasesXml.
        /// </summary>
        void ReadBasesInternal(XmlReader reader, ReadXmlContext ctx)
        {
            var doc = ReadXmlDoc(reader);
           
            var xmlBases = new XmlBaseObjects(doc);

            ctx.InfoDbg(this, XmlInfoMsgType.BasePathToAbsolutePath);

            xmlBases.MakePathsAbsolute(ctx.RootPath, AdgObjectType == AdgObjectTypes.Member);

            BasesXml = doc;
        }
        
        /// <summary>
        /// Reads a standalone base-object document checked against BaseObjects.xsd, using a fresh
        /// context. If the reader already validates against a schema, no wrapper is made and the
        /// using block gets null.
        /// </summary>
        public void ReadBases(XmlReader reader)
        {
            using (GetValidatingReader(ref reader, "BaseObjects.xsd"))
            {
                ReadBasesInternal(reader, new ReadXmlContext());
            }
        }

        /// <summary>
        /// With RelativeBasePaths set, the paths are rewritten on a deep clone so that BasesXml
        /// itself keeps its absolute paths. Only the document element is written, without any XML
        /// declaration.
        /// </summary>
        void WriteBasesInternal(XmlWriter writer, WriteXmlContext ctx)
        {
            var doc = BasesXml;

            if (ctx.IsSet(XmlOptions.RelativeBasePaths))
            {
                ctx.InfoDbg(this, XmlInfoMsgType.BasePathToRelativePath);

                // we need to alter the doc
                doc = (doc.CloneNode(true) as XmlDocument);
                var xmlBases = new XmlBaseObjects(doc);

                xmlBases.MakePathsRelative(ctx.RootPath, AdgObjectType == AdgObjectTypes.Member);
            }

            doc.DocumentElement.WriteTo(writer); 
        }

        /// <summary>
        /// Writes the base-object document with a default WriteXmlContext and no handler.
        /// </summary>
        public void WriteBases(XmlWriter writer)
        {
            var ctx = new WriteXmlContext();
            WriteBasesInternal(writer, ctx);
        }

        /// <summary>
        /// A forward-only reader needs the text element to be read before basesDoc, the same order
        /// WriteXmlContent writes them in.
        /// </summary>
        internal virtual void ReadXmlContent(XmlReader reader, ReadXmlContext ctx)
        {
            ReadText(reader, ctx);
            ReadBasesDoc(reader, ctx);
            ctx.InfoDbg(this, XmlInfoMsgType.AdgObjectContentImportComplete);             
        }      

        /// <summary>
        /// The name written is only the last segment of m_pathname, because the parent path comes
        /// from the enclosing element or the import container. Ids are formatted with the invariant
        /// culture, and version and modification are fixed at 0 so ReadXmlAttributes accepts the
        /// output.
        /// </summary>
        internal virtual void WriteXmlAttributes(XmlWriter writer, WriteXmlContext ctx)
        {
            StringBuilder parentName;
            StringBuilder tailname;

            PathUtil.SplitName(m_pathname, out parentName, out tailname);

            writer.WriteAttributeString("name", tailname.ToString());
            var inv = NumberFormatInfo.InvariantInfo; 
            writer.WriteAttributeString("objectId", ObjectID.ToString(inv));
            writer.WriteAttributeString("parentId", ParentID.ToString(inv));
            writer.WriteAttributeString("version", 0.ToString(inv));
            writer.WriteAttributeString("modification", 0.ToString(inv));

            ctx.InfoDbg(this, XmlInfoMsgType.AdgObjectAttrExportComplete);
        }

        internal virtual void WriteXmlContent(XmlWriter writer, WriteXmlContext ctx)
        {
            WriteText(writer, ctx);
            WriteBasesDoc(writer, ctx);
            ctx.InfoDbg(this, XmlInfoMsgType.AdgObjectContentExportComplete);
        }

        #endregion

        /// <summary>
        /// When ReadXml creates the object, pathname is only the container. ReadXmlAttributes later
        /// appends the object's own name.
        /// </summary>
        internal AdgObject(AdgConnection cn, string pathname)
            : base(cn)
        {
            m_pathname = pathname;
        }

        /// <summary>
        /// Creates a new object of the requested type under container and fills it from reader. An
        /// empty objectNewName is rejected, while null keeps the name found in the XML. An
        /// unsupported type throws dgEINVARG wrapping an ArgumentOutOfRangeException. If anything
        /// fails after the object is created, the object is disposed and the exception is rethrown,
        /// so the caller never gets a half-read object.
        /// </summary>
        public static IAdgObject ReadXml(AdgConnection cnx, string container, AdgObjectTypes objectType, string objectNewName, XmlReader reader, 
            XmlOptions options, XmlCancelEventHandler hndlr)
        {
            if (objectNewName != null && objectNewName.Length < 1) throw new dgException(dgErrorNumber.dgEINVARG);
            
            IAdgObject obj;

            switch (objectType)
            {
                case AdgObjectTypes.File:
                    options |= XmlOptions.WithFiles; // If writing out the file, we must be writing the contents out too...
                    obj = AdgFactory.NewFile(cnx, container);
                    break;
                case AdgObjectTypes.Directory:
                    obj = AdgFactory.NewDirectory(cnx, container);
                    break;
                case AdgObjectTypes.Member:
                    obj = AdgFactory.NewMember(cnx, container);
                    break;
                case AdgObjectTypes.DataArea:
                    obj = AdgFactory.NewDataArea(cnx, container);
                    break;
                default:
                    throw new dgException(dgErrorNumber.dgEINVARG, new ArgumentOutOfRangeException(
                        "objectType"));
            }

            var dgObj = (AdgObject)obj;
            try
            {
                var ctx = new ReadXmlContext( options, container, hndlr);

                IDisposable opaque = null;
                // Unless DontValidate is set, reader is replaced by a validating wrapper. opaque
                // disposes that wrapper after the read and stays null when no wrapper was needed.
                if (!ctx.IsSet(XmlOptions.DontValidate))
                {
                    opaque = dgObj.GetValidatingReader(ref reader);
                } 

                ctx.InfoDbg(dgObj, XmlInfoMsgType.BeginReadXml, (uint)options);
                using (opaque)
                {
                    dgObj.ReadXmlInternal(reader, objectNewName, ctx);
                }
                ctx.InfoDbg(dgObj, XmlInfoMsgType.EndReadXml);
                return obj;
            }
            catch 
            {
                dgObj.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns true only when the element's content was read. The staged-property dictionary is
        /// created on first use and emptied on each later read, so values staged by an earlier read
        /// are not applied. The element is skipped in two cases: when the attributes reject it (for
        /// example a wrong version) or when the cancel handler asks. In both cases reader.Skip
        /// moves past the whole element so the caller's position stays consistent.
        /// </summary>
        public virtual bool ReadXmlInternal(XmlReader reader, string newName, ReadXmlContext ctx)
        {
            if (m_stagedProperties == null)
            {
                m_stagedProperties = new Dictionary<string,object>();
            }
            else
                m_stagedProperties.Clear();

            using (ctx.NewTimer(this))
            {
                var readIt = false;
                reader.MoveToContent();
                if (!ReadXmlAttributes(reader, newName, ctx))
                {
                    ctx.InfoL1(this, XmlInfoMsgType.SkippingElementWithPath, SchemaID.LocalName, m_pathname);
                }
                else if (ctx.QueryCancelL2(this, XmlInfoMsgType.ImportingElementWithPath, SchemaID.LocalName, m_pathname))
                {
                    ctx.InfoDbg(this, XmlInfoMsgType.SkippingOnUserRequest, SchemaID.LocalName, m_pathname);
                }
                else
                {
                    reader.ReadStartElement(SchemaID.LocalName, SchemaID.NamespaceURI);

                    ReadXmlContent(reader, ctx);

                    reader.ReadEndElement();
                    readIt = true;  // it is important that we distinguish between records skipped due to !shouldRead vs. user requested
                }
                ctx.InfoL2(this, XmlInfoMsgType.CompletedPath, m_pathname);
                if (!readIt) reader.Skip();
                return readIt;
            }
        }

        /// <summary>
        /// Copies staged values onto the object. Only the "Text" key is applied, and any other key
        /// is dropped by the Clear. Call it after a ReadXmlInternal, which is what creates the
        /// dictionary.
        /// </summary>
        internal void SetAndClearStagedProperties()
        {
            foreach (var ov in m_stagedProperties)
            {
                if (ov.Key == "Text")
                    Text = ov.Value as string;
            }
            m_stagedProperties.Clear();
        }

		/// <summary>
		/// Same as the four-argument overload with no file-open delegate.
		/// </summary>
		public void WriteXml(XmlWriter writer, XmlOptions options, XmlCancelEventHandler hndlr) 
        {
            WriteXml(writer, options, hndlr, default(OpenFileAdapterDelegate));
        }
        
        public void WriteXml(XmlWriter writer, XmlOptions options, XmlCancelEventHandler hndlr, OpenFileAdapterDelegate opener)
        {
            var ctx = GetWriteXmlContext(options, hndlr, opener);

            ctx.InfoDbg(this, XmlInfoMsgType.BeginWriteXml, (uint)options);
            WriteXmlInternal(writer, ctx);
            ctx.InfoDbg(this, XmlInfoMsgType.EndWriteXml);
        }

        /// <summary>
        /// The context's root path is the parent part of m_pathname as split by PathUtil.SplitName,
        /// and Root is empty. So relative base paths are measured from the object's own container.
        /// </summary>
        protected internal virtual WriteXmlContext GetWriteXmlContext(XmlOptions options, XmlCancelEventHandler hndlr, OpenFileAdapterDelegate opener)
        {
            StringBuilder sbParent;
            StringBuilder tailname;

            PathUtil.SplitName(m_pathname, out sbParent, out tailname);

            return new WriteXmlContext(options, sbParent.ToString(), hndlr, opener)
                {
                    Root = String.Empty
                };
        }

		/// <summary>
		/// Writes without a cancel handler, so no export is cancelled.
		/// </summary>
		public void WriteXml(XmlWriter writer, XmlOptions options)
		{
			WriteXml(writer, options, (XmlCancelEventHandler)null);
		}

        /// <summary>
        /// IsValidObject : bool
        /// Allows an object (such as a member file with a zero size record length)
        /// to perform autocorrection or indicate that the object should be skipped
        /// </summary>
        protected virtual bool IsValidObject { get { return true; } }

        /// <summary>
        /// Writes nothing when IsValidObject is false (a warning is logged) or when the cancel
        /// handler declines the path. Attributes must be written before any content, because an
        /// XmlWriter accepts attributes only before child nodes.
        /// </summary>
        internal void WriteXmlInternal(XmlWriter writer, WriteXmlContext ctx)
        {
            if (!IsValidObject)
            {
                ctx.Warning(this, new InvalidOperationException(),
                    XmlInfoMsgType.IgnoreInvalidObjectByName, AdgObjectType, m_pathname);
                return;
            }
            if (ctx.QueryCancelL2(this, XmlInfoMsgType.ExportingElementWithPath, SchemaID.LocalName, m_pathname))
            {
                ctx.InfoDbg(this, XmlInfoMsgType.SkippingOnUserRequest, SchemaID.LocalName, m_pathname);
                return;
            }
            writer.WriteStartElement(SchemaID.LocalName, SchemaID.NamespaceURI);

            ctx.InfoDbg(this, XmlInfoMsgType.WritingAttr);
            WriteXmlAttributes(writer, ctx);
            
            ctx.InfoDbg(this, XmlInfoMsgType.WritingContent);
            WriteXmlContent(writer, ctx);

            writer.WriteEndElement();

            ctx.InfoL1(this, XmlInfoMsgType.ExportCompleteElementWithPath, SchemaID.LocalName, m_pathname);
        }

        public override string ToString()
        {
            return m_pathname;
        }

        /// <summary>
        /// Orders objects by ObjectID alone, so two objects still at the default -1 compare as
        /// equal. A null or a non-IAdgObject argument throws InvalidOperationException.
        /// </summary>
        int IComparable.CompareTo(Object obj)
        {
            var other = obj as IAdgObject;
            if (other == null) throw new InvalidOperationException();

            return ObjectID.CompareTo(other.ObjectID);
        }

        /// <summary>
        /// Puts nulls first and treats the same reference as equal. Objects are ordered first by
        /// the byte value of AdgObjectType, then by ToString (the full path) using the wrapped
        /// comparer. For example, two objects of the same type with paths "/a/B" and "/a/b" are
        /// equal under the case-insensitive comparer. A non-IAdgObject argument throws
        /// InvalidOperationException.
        /// </summary>
        private class SortByTypeName : IComparer
        {
            readonly IComparer m_comparer;
            public SortByTypeName(IComparer comparer) { m_comparer = comparer; }
            public int Compare(Object obj1, Object obj2)
            {
                if (ReferenceEquals(obj1, obj2)) return 0;
                if (obj1 == null) return -1;
                if (obj2 == null) return 1;

                var adgObj1 = obj1 as IAdgObject;
                if (adgObj1 == null) throw new InvalidOperationException();

                var adgObj2 = obj2 as IAdgObject;
                if (adgObj2 == null) throw new InvalidOperationException();

                int result = ((byte)adgObj1.AdgObjectType).CompareTo((byte)adgObj2.AdgObjectType);

                if (result == 0) result = m_comparer.Compare(adgObj1.ToString(), adgObj2.ToString()); // does the names match?

                return result;
            }
        }; // SortByTypeName
        
		/// <summary>
		/// Each access returns a new comparer. Comparer.Default and CaseInsensitiveComparer both
		/// compare the path strings using the current culture.
		/// </summary>
		public IComparer SortByName { get { return new SortByTypeName(Comparer.Default); } }

        public IComparer SortByNameCaseInsensitive { get { return new SortByTypeName(new CaseInsensitiveComparer()); } }

		/// <summary>
		/// Schema set looked up by the schema location of this object's element, and used by the
		/// instance GetValidatingReader.
		/// </summary>
		public XmlSchemaSet Schema { get { return SchemaCollection.Get(SchemaID.SchemaLoc); } }

        /// <summary>
        /// basesDoc is a wrapper element. ReadBasesInternal loads what it contains, and the reader
        /// must end on the wrapper's end tag.
        /// </summary>
        void ReadBasesDoc(XmlReader reader, ReadXmlContext ctx)
        {
            ctx.InfoDbg(this, XmlInfoMsgType.BeginReadBases);
            reader.ReadStartElement("basesDoc", "http://schema.cyrivo.com/DataGate/DataGateObject");

            ReadBasesInternal(reader, ctx);

            reader.ReadEndElement();
            ctx.InfoDbg(this, XmlInfoMsgType.EndReadBases);
        }

        /// <summary>
        /// An empty text element stages nothing, so the object's current Text is left unchanged.
        /// </summary>
        internal void ReadText(XmlReader reader, ReadXmlContext ctx)
        {
            string text = reader.ReadElementString("text", "http://schema.cyrivo.com/DataGate/DataGateObject");
            if(!String.IsNullOrEmpty(text))
            {
                m_stagedProperties["Text"] = text;
                ctx.InfoDbg(this, XmlInfoMsgType.EndReadText);
            }
            else
                ctx.InfoDbg(this, XmlInfoMsgType.SkippingReadText);
        }

        void WriteBasesDoc(XmlWriter writer, WriteXmlContext ctx)
        {
            ctx.InfoDbg(this, XmlInfoMsgType.BeginWriteBases);
            writer.WriteStartElement("basesDoc", "http://schema.cyrivo.com/DataGate/DataGateObject");

            WriteBasesInternal(writer, ctx);

            writer.WriteEndElement();
            ctx.InfoDbg(this, XmlInfoMsgType.EndWriteBases);
        }

        /// <summary>
        /// When Text is null, the XmlWriter writes no text and an empty element is produced, which
        /// ReadText later skips.
        /// </summary>
        internal void WriteText(XmlWriter writer, WriteXmlContext ctx)
        {
            ctx.InfoDbg(this, XmlInfoMsgType.BeginWriteText);
            writer.WriteStartElement("text", "http://schema.cyrivo.com/DataGate/DataGateObject");
            writer.WriteString(Text);
            writer.WriteEndElement();
            ctx.InfoDbg(this, XmlInfoMsgType.EndWriteText);
        }

        /// <summary>
        /// The document comes from SchemaNamespace.CreateSecureDoc and is loaded from the reader's
        /// current node.
        /// </summary>
        internal static XmlDocument ReadXmlDoc(XmlReader rdr)
        {
            var doc = SchemaNamespace.CreateSecureDoc();
            doc.Load(rdr);
            return doc;
        }

        /// <summary>
        /// Any reported validation error ends the read with an XmlException that wraps the schema
        /// exception. Warnings are not reported, because the reader settings enable no validation
        /// flags.
        /// </summary>
        static void ValidationError(Object sender, ValidationEventArgs args)
        {
            throw new XmlException(MiscMessages.AdgObject_ValidationError, args.Exception);
        }

        /// <summary>
        /// If the reader already validates against a schema, it is left as is and null is returned.
        /// Otherwise the caller's reader is replaced by a validating wrapper that is also returned
        /// for disposal. CloseInput false keeps the inner reader open when the wrapper is disposed,
        /// and ConformanceLevel.Auto also accepts fragments.
        /// </summary>
        static IDisposable GetValidatingReader(ref XmlReader reader, XmlSchemaSet schema)
        {
            if (reader.Settings == null || reader.Settings.ValidationType != ValidationType.Schema)
            {
                var xs = new XmlReaderSettings
                {
                    ConformanceLevel = ConformanceLevel.Auto,
                    ValidationType = ValidationType.Schema,
                    ValidationFlags = XmlSchemaValidationFlags.None,
                    CloseInput = false
                };
                xs.Schemas.Add(schema);
                xs.ValidationEventHandler += ValidationError;

                var ret = XmlReader.Create(reader, xs);
                reader = ret;
                return ret;
            }

            return null;
        }
        internal IDisposable GetValidatingReader(ref XmlReader rdr) { return GetValidatingReader(ref rdr, Schema); }
        internal static IDisposable GetValidatingReader(ref XmlReader rdr, string schemaName)
        {
            return GetValidatingReader(ref rdr, SchemaCollection.Get(schemaName));
        }


        #region Properties
        /// <summary>
        /// Computed from m_pathname on first access and then cached. Later changes to m_pathname,
        /// such as the name appended during import, do not update a value that is already cached.
        /// </summary>
        public String Basename
        {
            get
            {
                if (m_basename == null && m_pathname != null)
                {
                    StringBuilder rootname, tailname;
                    PathUtil.SplitName(m_pathname, out rootname, out tailname); // Parse m_pathname into constituent parts
                    m_basename = tailname.ToString();
                }
                return m_basename;
            }
        }
        /// <summary>
        /// Full path of the object. For imported objects it starts as the container and gains the
        /// object's name in ReadXmlAttributes.
        /// </summary>
        internal string m_pathname;
        internal string m_basename;
        protected string[] m_bases;

        internal string m_originalPathName;

        /// <summary>
        /// Values read from XML that wait for SetAndClearStagedProperties. It is null until the
        /// first ReadXmlInternal.
        /// </summary>
        Dictionary<string, object> m_stagedProperties;
    #endregion

        /// <summary>
        /// Copies the object while keeping its path below ScopePath. Trailing separators are
        /// trimmed from ScopePath and TargetPath. The parent path must start with ScopePath,
        /// ignoring case, and the character of m_pathname just after ScopePath must be a separator,
        /// otherwise dgEINVARG is thrown. For example, scope "/apps/C" fails for
        /// "/apps/CG/file.dat" because 'G' follows. An empty ScopePath skips the separator test, so
        /// the whole trimmed parent becomes the subdirectory.
        /// </summary>
        public void Duplicate(String ScopePath, String TargetPath, String NewName, DuplicateOptions options)
        {
            ScopePath = PathUtil.TrimEndSeparators(ScopePath);
            TargetPath = PathUtil.TrimEndSeparators(TargetPath);

            StringBuilder sbParent;
            StringBuilder tailname;
            PathUtil.SplitName(m_pathname, out sbParent, out tailname); // Parse m_pathname into constituent parts

            if (!CultureInfo.InvariantCulture.CompareInfo.IsPrefix(sbParent.ToString(), ScopePath, CompareOptions.OrdinalIgnoreCase) ||
                (ScopePath.Length > 0 &&
                (new String(m_pathname[ScopePath.Length], 1).IndexOfAny(PathUtil.FileSeparators) == -1)))
            {
                throw new dgException(dgErrorNumber.dgEINVARG);
            }

            // if scopepath is: /apps/CG
            // m_pathname is /apps/CG/train/rl/file.dat, then:
            //      m_subsetOfPath  will be  train/rl
            //      m_baseName      will be  file.dat
            String m_subsetOfPath = sbParent.ToString(ScopePath.Length, sbParent.Length - ScopePath.Length);
            m_subsetOfPath = PathUtil.TrimSeparators(m_subsetOfPath);
            String m_baseName = tailname.ToString();

            DuplicateImpl(ScopePath, m_subsetOfPath, m_baseName, TargetPath, NewName, options);
        }
    }
}
