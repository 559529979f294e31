using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;

using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Client {
	/// <summary>
	/// Helper for library objects; keeps an optional cached list of the objects the library holds,
	/// and that list owns and disposes of its items.
	/// </summary>
	internal class DirectoryHelper<T> : AdgObjectHelper<T> where T : AdgObject, IDirectory {

		/// <summary>
		/// Null until the first read of CurrentItemList or ClearItemList; Enumerate with a filter
		/// replaces it with only the kept items.
		/// </summary>
		ArrayList m_itemList;

		/// <summary>
		/// Create an object to assist in the management of Directory objects
		/// </summary>
		/// <param name="dir">A directory object</param>
		public DirectoryHelper(AdgObject dir) : base(dir) {
			// The generic constraint checks T, but the argument is only typed AdgObject, so the
			// directory check has to happen at run time.
			if (!(dir is IDirectory))
				throw new ArgumentException(CYRIVO.DataGate.Client.Properties.MiscMessages.DirectoryHelper_NotDir, "dir");
		}

		/// <summary>
		/// Return the shcema ID for a directory object.
		/// </summary>
		public override AdgObjectElement SchemaID { get { return DirObjectElement.Default; } }

		/// <summary>
		/// Add an object to the list of items managed by this helper object
		/// </summary>
		/// <param name="iAdgObject">A DataGate object</param>
		public void AddListItem(IAdgObject iAdgObject) {
			m_itemList.Add(iAdgObject);
		}

		/// <summary>
		/// Get the cahed list of objects owned by this objects directory object.
		/// </summary>
		public ArrayList CurrentItemList {
			get {
				// Returns the cached list when present, so later changes on the server are not
				// seen until ClearItemList is called.
				if (m_itemList != null) return m_itemList;
				// On a null list this creates an empty one; on an existing list it disposes of and
				// clears the cached items.
				ClearItemList();	// Create array
				try {
					Enumerate(AddListItem);
				}
				catch {
					// Resets the cache to null so a partly filled list is never returned, and the
					// next read starts the enumeration over.
					DisposeCache();
					m_itemList = null;
					throw;
				}
				return m_itemList;
			}
		}

		/// <summary>
		/// Clear the cached list of objects owned by this objects directory object.
		/// </summary>
		public void ClearItemList() {
			if (m_itemList == null)
				m_itemList = new ArrayList();
			else
				DisposeCache();
		}

		/// <summary>
		/// Enumerate all items in this directory object calling the specified delegate for each one
		/// </summary>
		/// <param name="user">The delegate to call for each object</param>
		public void Enumerate(AdgEnumerator user) {
			// A null delegate does nothing and leaves the cache untouched.
			if (user == null) return;
			foreach (IAdgObject obj in this.HelpedObject.Enumerator)
				user(obj);
		}

		/// <summary>
		/// Enumerate all items in this directory object calling the specified delegate for each one.
		/// </summary>
		/// <param name="user">Function to call for each object</param>
		/// <param name="fType">Type of file to include</param>
		/// <param name="sysObjs">True if system objects should be included</param>
		public void Enumerate(AdgEnumerator user, FileTypes fType, bool sysObjs) {

			// Filling the cache may enumerate the server; the list taken here is then replaced so
			// that only items passing the filter remain cached.
			ArrayList list = CurrentItemList;
			// Rejected objects are disposed of below, so the old list must not be used again after
			// this point.
			m_itemList = new ArrayList(list.Count);

			foreach (IAdgObject obj in list.Cast<IAdgObject>()) {
				// Skip system objects if not wanted
				if (obj.IsSystemObject && !sysObjs) {
					obj.Dispose();
					continue;
				}

				// Files are filtered by subtype; data areas are filtered further down; every other
				// object type always passes.
				if (obj.AdgObjectType == AdgObjectTypes.File) {
					//   dspf,prtf,pf,lf,mf,jopf,sqlpf

					if (fType == FileTypes.None) goto Valid;

					// If the subtype cannot be read it stays Unknown, which only FileTypes.All
					// still accepts.
					AdgSubTypes stype = AdgSubTypes.Unknown;
					try {
						stype = obj.AdgSubType;
					}
					catch (Exception ex) when (ex is dgException || ex is ArgumentException || ex is SystemException) {}

					switch (fType) {
						case FileTypes.All:
							goto Valid;

						case FileTypes.AllLogical:
							if (stype == AdgSubTypes.Simple ||
								stype == AdgSubTypes.Join ||
								stype == AdgSubTypes.SqlLogical ||
								stype == AdgSubTypes.Merge)
								goto Valid;
							// Every rejected object is disposed of, because it leaves the cache
							// and nothing else holds it.
							obj.Dispose();
							continue;

						case FileTypes.SimpleLogical:
							if (stype == AdgSubTypes.Simple)
								goto Valid;
							obj.Dispose();
							continue;

						case FileTypes.Physical:
							if (stype == AdgSubTypes.Physical)
								goto Valid;
							obj.Dispose();
							continue;

						case FileTypes.Join:
							if (stype == AdgSubTypes.Join)
								goto Valid;
							obj.Dispose();
							continue;

						case FileTypes.Print:
							if (stype == AdgSubTypes.OlePrint || stype == AdgSubTypes.NetPrint) 
								goto Valid;
							obj.Dispose();
							continue;

						// A file filter that is not handled here, such as DataArea, drops every
						// file.
						default:
							obj.Dispose();
							continue;
					}
				}

				// Data areas are kept only when there is no filter or the filter asks for data
				// areas.
				if (obj.AdgObjectType == AdgObjectTypes.DataArea &&
					fType != FileTypes.None &&
					fType != FileTypes.DataArea) {
					obj.Dispose();
					continue;
				}

				Valid:
					m_itemList.Add(obj);
					user(obj);
			}
		}

		/// <summary>
		/// Write the XML contents of the dicrectory object the owns this object.
		/// </summary>
		/// <param name="writer">XmlWriter of XML stream</param>
		/// <param name="ctx">Context of current XML processing</param>
		public void WriteXmlContent(System.Xml.XmlWriter writer, WriteXmlContext ctx) {

			// Contents are written only when directories or files are requested; otherwise the
			// element is left empty.
			if (!(ctx.IsSet(XmlOptions.WithDirectories) || ctx.IsSet(XmlOptions.WithFiles))) {
				ctx.InfoL2(this.HelpedObject, XmlInfoMsgType.SkippingDirContents);
				return;
			}
			ctx.InfoL2(this.HelpedObject, XmlInfoMsgType.BeginWriteDirContent);

			// Children are gathered first and then written, so no XML is written while the library
			// is being enumerated.
			DirWriter dir = new DirWriter(this.HelpedObject, ctx.Options);
			Enumerate(dir.Enumerator);
			dir.WriteXml(writer, ctx);

			ctx.InfoDbg(this.HelpedObject, XmlInfoMsgType.EndWriteDirContent);
		}

		/// <summary>
		/// Collects the objects of one library and writes each one whose type is enabled in the
		/// options.
		/// </summary>
		private class DirWriter {
			private ArrayList m_toWrite;
			private XmlContext m_ctx;

			public DirWriter(IDirectory obj, XmlOptions options) {
				DirObject = obj;
				m_toWrite = new ArrayList();
				// A private context is used here only to test option flags.
				m_ctx = new XmlContext(options, string.Empty, null);
			}

			private IDirectory DirObject { get; set; }

			private void ObjectReader(IAdgObject obj) {
				m_toWrite.Add(obj);
			}

			/// <summary>
			/// Maps an object's type and subtype to the option that enables it; an unknown type
			/// throws dgEaINVTYPE.
			/// </summary>
			private bool WriteIt(IAdgObject obj) {
				XmlOptions xopts;
				switch (obj.AdgObjectType) {
					case AdgObjectTypes.File:
						switch (obj.AdgSubType) {
							case AdgSubTypes.Physical:
								xopts = XmlOptions.WithPhysicalFiles;
								break;
							case AdgSubTypes.NetPrint:
							case AdgSubTypes.OlePrint:
								xopts = XmlOptions.WithPrintFiles;
								break;
							case AdgSubTypes.Simple:
							case AdgSubTypes.Join:
							case AdgSubTypes.Merge:
							case AdgSubTypes.SqlLogical:
								xopts = XmlOptions.WithLogicalFiles;
								break;
							default:
								throw new dgException(dgErrorNumber.dgEaINVTYPE);
						}
						break;
					case AdgObjectTypes.Directory:
						xopts = XmlOptions.WithDirectories;
						break;
					case AdgObjectTypes.DataArea:
						xopts = XmlOptions.WithDataAreas;
						break;
					default:
						throw new dgException(dgErrorNumber.dgEaINVTYPE);
				}
				return m_ctx.IsSet(xopts);
			}

			public void WriteXml(System.Xml.XmlWriter writer, WriteXmlContext context) {

				context.InfoL2(this.DirObject, XmlInfoMsgType.BeginWriteDir);

				foreach (AdgObject adgObj in m_toWrite) {
					bool doIt = false;
					try {
						doIt = WriteIt(adgObj);
					}
					catch (dgException ex) {
						// An object of unknown type is reported and skipped, so one bad object
						// does not stop the whole library from being written.
						context.InfoL2(DirObject, XmlInfoMsgType.ExceptionWriteDir, adgObj, ex.Error, ex.Message);
						context.InfoL1(DirObject, XmlInfoMsgType.SkippingUnknownObject, adgObj);
					}
					if (doIt)
						adgObj.WriteXmlInternal(writer, context);
				}
			}

			public AdgEnumerator Enumerator { get { return ObjectReader; } }
		}

		/// <summary>
		/// Return the base name of the directory object.
		/// </summary>
		internal string GetBaseRelativeRootName() {
			return HelpedObject.Basename;
		}

		/// <summary>
		/// Get a write context for XML processing.
		/// </summary>
		/// <param name="options">Options to be used for content filtering</param>
		/// <param name="hndlr">Callback method for info message notification</param>
		/// <param name="opener">Callback method to open an XSD Schema</param>
		/// <returns>A write XML context object</returns>
		public WriteXmlContext GetWriteXmlContext(XmlOptions options, XmlCancelEventHandler hndlr, OpenFileAdapterDelegate opener) {
			StringBuilder buildLibrary;
			StringBuilder buildName;
			// The full name is split into a library part, which becomes the context library, and a
			// name part, which becomes Root.
			PathUtil.SplitName(HelpedObject.ToString(), out buildLibrary, out buildName);
			return new WriteXmlContext(options, buildLibrary.ToString(), hndlr, opener) {
				Root = buildName.ToString()
			};
		}

		/// <summary>
		/// Returns false on any element other than a file, directory or data area, which ends the
		/// read loop; type is then Member.
		/// </summary>
		private bool GetAdgObjectType(System.Xml.XmlReader reader, out AdgObjectTypes type) {

			if (reader.IsStartElement(FileObjectElement.Default.LocalName, FileObjectElement.Default.NamespaceURI)) {
				type = AdgObjectTypes.File;
			}
			else if (reader.IsStartElement(DirObjectElement.Default.LocalName, DirObjectElement.Default.NamespaceURI)) {
				type = AdgObjectTypes.Directory;
			}
			else if (reader.IsStartElement(DataAreaElement.Default.LocalName, DataAreaElement.Default.NamespaceURI)) {
				type = AdgObjectTypes.DataArea;
			}
			else {
				type = AdgObjectTypes.Member;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Read XML producing a DataGate object.
		/// </summary>
		/// <param name="reader">An XML reader</param>
		/// <param name="ctx">XML Read Context</param>
		public override void ReadXmlCreate(System.Xml.XmlReader reader, ReadXmlContext ctx) {
			try {
				// The parent library is created before the base class creates this object.
				CreateParentLib(ctx);
				base.ReadXmlCreate(reader, ctx);
			}
			catch (dgException dgEx) {
				// An existing library is accepted only when IgnoreDuplicateDirs is set, and
				// reading then goes on into its contents.
				if (dgEx.Error != dgErrorNumber.dgEmDUPOBJ || !ctx.IsSet(XmlOptions.IgnoreDuplicateDirs))
					throw;
				ctx.InfoL1(this.HelpedObject, XmlInfoMsgType.SkippingExistingDir);
			}

			// The cache is cleared only when it is going to be rebuilt from the objects read
			// below.
			if (ctx.IsSet(XmlOptions.RetainObjectTree))
				ClearItemList();

			string libraryName = ((IAdgObject) this.HelpedObject).ToString();

			AdgConnection cnn = ((ConnectionHandler) this.HelpedObject).Connection;
			AdgObjectTypes type;

			while (GetAdgObjectType(reader, out type)) {

				IAdgObject confirmedObj = null;
				IAdgObject createdObj = null;
				switch (type) {

					case AdgObjectTypes.File: {
						if (!ctx.IsSet(XmlOptions.WithFiles)) {
							ctx.InfoDbg(this.HelpedObject, XmlInfoMsgType.SkippingFile);
							// Skip moves past the whole element so the loop can test the next
							// sibling.
							reader.Skip();
						}
						else {
							IFileObject obj = AdgFactory.NewFile(cnn, libraryName);
							createdObj = obj;
							// An object counts only when it was read and its subtype is known.
							if ((obj as IXmlObjectStreamer).ReadXmlInternal(reader, null, ctx) &&
								obj.AdgSubType != AdgSubTypes.Unknown)
								confirmedObj = obj;
						}
						break;
					}

					case AdgObjectTypes.DataArea: {
						if (!ctx.IsSet(XmlOptions.WithDataAreas)) {
							ctx.InfoDbg(this.HelpedObject, XmlInfoMsgType.SkippingDataArea);
							reader.Skip();
						}
						else {
							IDataArea obj = AdgFactory.NewDataArea(cnn, libraryName);
							createdObj = obj;
							if ((obj as IXmlObjectStreamer).ReadXmlInternal(reader, null, ctx) &&
								obj.AdgSubType != AdgSubTypes.Unknown)
								confirmedObj = obj;
						}
						break;
					}

					case AdgObjectTypes.Directory: {
						if (!ctx.IsSet(XmlOptions.WithDirectories)) {
							ctx.InfoDbg(this.HelpedObject, XmlInfoMsgType.SkippingDir);
							reader.Skip();
						}
						else {
							IDirectory obj = AdgFactory.NewDirectory(cnn, libraryName);
							createdObj = obj;
							if ((obj as IXmlObjectStreamer).ReadXmlInternal(reader, null, ctx))
								confirmedObj = obj;
						}
						break;
					}

					default: {
						ctx.InfoL1(this.HelpedObject, XmlInfoMsgType.SkippingUnknownObject, reader.Name);
						reader.Skip();
						break;
					}
				}

				// Objects are cached only when RetainObjectTree is set; unconfirmed objects are
				// never added.
				if (ctx.IsSet(XmlOptions.RetainObjectTree) && confirmedObj != null)
					AddListItem(confirmedObj);
				else if (createdObj != null)
					createdObj.Dispose();
			}

			ctx.InfoDbg(this.HelpedObject, XmlInfoMsgType.EndReadDirContent);
		}

		#region Dispose Cache

		/// <summary>
		/// The cached items are disposed of here because the list owns them.
		/// </summary>
		private void DisposeCache() {
			foreach (object obj in m_itemList)
				((IAdgObject) obj).Dispose();
			m_itemList.Clear();
		}
		#endregion

		protected override void Dispose(bool isDisposing) {
			// The base class is disposed of first, then the cached items are released and the list
			// is set to null.
			base.Dispose(isDisposing);
			// Dispose of list object
			if (isDisposing && m_itemList != null) {
				DisposeCache();
				m_itemList = null;
			}
		}
	}
}
