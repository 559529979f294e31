/*
 * Base class for server objects (directories, files, data areas) handled through a DataLink
 * message channel. Each server operation is wrapped in Prepare()/Complete() and sends one message
 * whose parameters usually start with the object type byte and pathname from
 * WriteObjectTypeAndPath. Attributes such as subtype, IDs, text, authority, bases, dependents and
 * server name are fetched on first use and cached in fields. Some operations clear those caches so
 * the next read goes back to the server. GetDirectoryEntryEx decodes one directory entry from the
 * link's stream into a concrete object and fills its caches through the Builder overloads, so
 * listed objects need no extra round trip.
 */
using System;
using System.Xml;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Client;
using System.Diagnostics;

namespace CYRIVO.DataGate.DataLink {

	internal abstract class DataLinkObject : AdgObject, IAdgObject {

		/// <summary>
		/// Fixed at construction; WriteObjectTypeAndPath sends it as the first byte of most
		/// requests.
		/// </summary>
		readonly AdgObjectTypes m_objType;
		/// <summary>
		/// Only the AdgSubType getter sets this, so its zero-ID refetch branch runs at most once
		/// per object.
		/// </summary>
		bool m_bSubtypeSet;
		AdgSubTypes m_subType;
		/// <summary>
		/// -1 (set by ResetLocationDependentAttributes) marks the IDs as not yet fetched;
		/// GetObjectAttributes only asks the server while this is -1 and m_subType is 0.
		/// </summary>
		int m_objectID;
		int m_parentID;
		string m_text;
		Dependent[] m_dependents;
		Authority m_authority;
		AuthorityEntry[] m_authorityEntries;
		bool m_isSystemObject;
		DateTime m_dateCreated;
		DateTime m_dateModified;
		DateTime m_dateReferenced;
		string m_nameOnServer;
		/// <summary>
		/// Cached bases document; m_bases (the string form) is cleared whenever this is replaced.
		/// </summary>
		XmlDocument m_baseXml;

		public override AdgObjectTypes AdgObjectType => m_objType;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override AdgSubTypes AdgSubType {
			get {
				// Zero IDs with a Simple/OlePrint subtype, or a data area with subtype 0, are
				// values a listing may have supplied via Builder, so they are refetched once. The
				// handler yields true only when the cached subtype is OlePrint and the server
				// reports an invalid print file, and it then marks the subtype Unknown. Any other
				// error yields false.
				if (!m_bSubtypeSet && m_objectID == 0 && m_parentID == 0
					&& (m_subType == AdgSubTypes.Simple  || m_subType == AdgSubTypes.OlePrint || m_objType==AdgObjectTypes.DataArea && (byte)m_subType==0)) {
					DoGetObjectAttributes(e => { bool bRetVal = (m_subType==AdgSubTypes.OlePrint) && e.Error==dgErrorNumber.dgEmINVPRTFILE; if (bRetVal) m_subType = AdgSubTypes.Unknown; return bRetVal; } ) ;
					m_bSubtypeSet = true;
				}
				else {
					// Fetches only while the attributes are still unset (ID -1 and subtype 0);
					// otherwise the cached value is returned.
					GetObjectAttributes();
					m_bSubtypeSet = true;
				}
				return m_subType;
			}
		}
		/// <summary>
		/// Does not set m_bSubtypeSet, so the AdgSubType getter may still refetch afterwards.
		/// </summary>
		protected void SetSubType (AdgSubTypes st)									{ m_subType = st; }

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override int  ObjectID		{ get { GetObjectAttributes(); return m_objectID; } }
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override int  ParentID		{ get { GetObjectAttributes(); return m_parentID; } }
		/// <summary>
		/// Dates are never fetched here; they hold only what Builder supplied, or s_defaultDateTime
		/// after construction or MoveTo.
		/// </summary>
		public override DateTime DateCreated	=> m_dateCreated;
		public override DateTime DateModified {
			get { return m_dateModified; }
		}
		public override DateTime DateReferenced => m_dateReferenced;

		/// <summary>
		/// Zero ticks, used as the "no date" value and for a zero year in GetDateTime.
		/// </summary>
		static readonly DateTime s_defaultDateTime = new DateTime(0);

		public override bool IsSystemObject	=> m_isSystemObject;

		public override IEnumerable<string> BaseObjects {
			get {
				// Lock is reentrant, so calling BasesXml inside this block is fine.
				lock (this) {
					if (m_bases != null) return m_bases;
					NetBaseObjects bob = new NetBaseObjects (BasesXml);
					m_bases = bob.BaseStrings;
					return m_bases;
				}
			}
			set {
				lock (this) {
					string[] baseStrings = (value != null) ? value.ToArray() : null;
					// A null value is stored as an empty base list, not as null.
					if (baseStrings == null) baseStrings = new string[0];
					NetBaseObjects bob = new NetBaseObjects(SchemaNamespace.CreateSecureDoc()) {BaseStrings = baseStrings };
					// The BasesXml setter clears m_bases, so m_bases must be assigned after this
					// line.
					BasesXml = bob.CreateDoc();
					m_bases = baseStrings;
				}
			}
		}
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override XmlDocument BasesXml { 
			get {
				lock (this) {
					if (m_baseXml == null) {
						m_bases = null;
						try {
							Prepare();
							// The as-cast assumes the connection's provider is a DataLinkSource;
							// any other provider gives a null reference on the next call.
							DataLinkSource dataLinkSource = Connection.SourceProvider as DataLinkSource;
							NetBaseObjects bob = new NetBaseObjects(SchemaNamespace.CreateSecureDoc());
							try {
								// The request carries type and path plus a short of 32; the reply
								// is parsed by bob.Read into the new document.
								dataLinkSource.CurrentDataLink.Call (MsgID.GetObjectBases
									, dl => { WriteObjectTypeAndPath(dl); ShortWrap.Put(dl, 32); } // parms
									, bob.Read, // reader
									null
								);
								m_baseXml = bob.CreateDoc();
							} catch (Exception e) {
								// Non-dgException errors and file-not-found are rethrown. Any
								// other server error caches XmlBaseObjects.None, so it is not
								// retried until BasesXml is set again.
								if (!(e is dgException) || ((dgException)e).Error==dgErrorNumber.dgEmFNOTFND) throw;
								m_baseXml = XmlBaseObjects.None;
							}
						}
						finally {
							Complete();
						}
					}
					return m_baseXml;
				}
			}
			set {
				lock (this) {
					m_baseXml = value;
					m_bases = null;
				}
			}
		}
		protected bool IsBaseXmlSet => m_baseXml != null;

		public override IEnumerable<Dependent> DependentObjects {
			get {
				// Cached after the first successful read; this class never clears it.
				if (m_dependents != null) return m_dependents;
				try { Prepare(); m_dependents = Dependentsx;  }
				finally { Complete(); }
				return m_dependents;
			}
		}
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		Dependent[] Dependentsx {
			get {
				bool eof = false;
				NetHandle h = new NetHandle();
				DataLinkSource dataLinkSource = Connection.SourceProvider as DataLinkSource;

				// The reply fills h with the list handle used by every following request.
				dataLinkSource.CurrentDataLink.Call (MsgID.OpenDependentList
					, WriteObjectTypeAndPath // parms
					, h.Read, // reader
					null
				);
				List<Dependent> dependentList = new List<Dependent>();
				while (!eof) {
					try {
						// Each successful reply holds the object type byte, the dependent type
						// byte and a path. End-of-file or not-found from the server sets eof
						// instead of adding an entry.
						dataLinkSource.CurrentDataLink.Call (MsgID.GetNextDependent
							, h.Write // parms
							, dl => {
								byte   dt = (byte)dl.GetByte();
								DependentTypes dType = (DependentTypes)dl.GetByte();
								string name = PathWrap.Get(dl);
								Dependent d = new Dependent((AdgObjectTypes)dt, dType, name);
								dependentList.Add(d);
							} ,
							dge => eof = dge.Error == dgErrorNumber.dgEaEOF || dge.Error == dgErrorNumber.dgEmNOTFND
						);
					} catch (IOException) {
						// Item doesn't exist
						dependentList.Clear();
						// The list is not closed on this path; an empty array is returned.
						break;
					}
					// Closed only once, after the last call ends the loop.
					if (eof) dataLinkSource.CurrentDataLink.CallOutParms (MsgID.CloseDependentList, h.Write, null);
				}
				return dependentList.ToArray();
			}
		}

		void WriteObjectTypeAndPath (DataLink dl) {
			dl.PutByte ((byte)m_objType);
			// The pathname is written with a bound of 255.
			new DgStringWrap (m_pathname, 255).Write(dl);
		}
		void DoGetObjectAttributes (HandleExceptionDelegate exceptionDelegate) {
			try {
				Prepare();
				DataLinkSource dataLinkSource = Connection.SourceProvider as DataLinkSource;
				dataLinkSource.CurrentDataLink.Call (MsgID.GetObjectAttrEx
					, WriteObjectTypeAndPath // parms
					, dl => { dl.GetByte();
						m_subType  = (AdgSubTypes)(byte)dl.GetByte();
						m_objectID = dl.GetLong();
						m_parentID = dl.GetLong();
					} , // reader
					exceptionDelegate
				);
			} finally { Complete(); }
		}

		void GetObjectAttributes () {
			// Returns early once either field has a real value, from the server or from Builder.
			if (m_objectID != -1 || m_subType != 0) return;
			DoGetObjectAttributes(e => false );
		}
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override string Text {
			get {
				// Cached after the first read; the setter updates the cache only after the server
				// call succeeds.
				if (m_text != null) return m_text;
				try {
					Prepare();
					DataLinkSource dataLinkSource = Connection.SourceProvider as DataLinkSource;
					dataLinkSource.CurrentDataLink.Call (MsgID.GetObjectText
						, WriteObjectTypeAndPath // parms
						, dl => { m_text = TextWrap.Get(dl);} , null);
				} finally { Complete(); }
				return m_text;
			}
			set {
				try {
					Prepare();
					DataLinkSource dataLinkSource = Connection.SourceProvider as DataLinkSource;
					dataLinkSource.CurrentDataLink.CallOutParms (MsgID.SetObjectText
						, dl => { WriteObjectTypeAndPath (dl); TextWrap.Put (dl, value); });
					m_text=value;
				} finally { Complete(); }
			}
		}

		void GetAuthority () {
			// Grant, Revoke and the Authorities setter reset this to null to force a refetch.
			if (m_authority != null) return;
			try {
				Prepare();
				DataLinkSource dataLinkSource = Connection.SourceProvider as DataLinkSource;
				dataLinkSource.CurrentDataLink.Call (MsgID.GetObjectAuthority
					, WriteObjectTypeAndPath // parms
					, dl => {
						// Reply order: owner-is-group byte, owner, primary group, then the entry
						// list.
						Authority auth = new Authority
							{
								OwnerIsGroup = dl.GetByte() != 0,
								Owner = PathWrap.Get(dl),
								PrimaryGroup = PathWrap.Get(dl)
							};
						AuthorityEntry[] theEntries = AuthorityEntriesWrap.Get(dl);
						m_authorityEntries = theEntries;
						// Assigned last, so a failed read leaves m_authority null and the next
						// access retries.
						m_authority = auth;
					}
					, null
				);
			} finally { Complete(); }
		}
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override bool   OwnerIsGroup {
			get {
				GetAuthority();
				return m_authority.OwnerIsGroup;
			}
		}
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override string Owner {
			get {
				GetAuthority();
				return m_authority.Owner;
			}
		}
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override string PrimaryGroup {
			get {
				GetAuthority();
				return m_authority.PrimaryGroup;
			}
		}
		public override IEnumerable<AuthorityEntry> Authorities {
			get {
				GetAuthority();
				return m_authorityEntries;
			}
			set {
				try {
					Prepare();
					DataLinkSource dataLinkSource = Connection.SourceProvider as DataLinkSource;
					dataLinkSource.CurrentDataLink.CallOutParms (MsgID.SetObjectAuthorities
						, dl => { // parms
							WriteObjectTypeAndPath (dl);
							// A null value is sent as an empty list; the entry count is written as
							// a long before the entries.
							AuthorityEntry[] ae = (value != null) ? value.ToArray() : null;
							if (ae == null) ae = new AuthorityEntry[0];
							dl.PutLong (ae.Length);
							AuthorityEntriesWrap.Put (dl, ae);
							// The cache is cleared while the parameters are written, so the next
							// read refetches from the server.
							m_authority = null;
							m_authorityEntries = null;
						}, null // exceptions
					);
				} finally { Complete(); }
			}
		}
		public override void Create () {
			try {
				Prepare();
				// Createx does the type-specific request; this method only adds the
				// Prepare/Complete bracket.
				Createx();
			} finally { Complete(); }
		}
		public override void DuplicateImpl (string ScopePath, string SubDirectory, string BaseName, string TargetPath, string NewName, DuplicateOptions options) {
			try {
				Prepare();
				DataLinkSource dataLinkSource = Connection.SourceProvider as DataLinkSource;
				// Sends explicit scope, subdirectory and target paths instead of this object's own
				// pathname.
				dataLinkSource.CurrentDataLink.CallOutParms (MsgID.DuplicateObject
					, dl => { // parms
						dl.PutByte	((byte)m_objType);
						PathWrap.Put	(dl, ScopePath);
						PathWrap.Put	(dl, SubDirectory);
						NameWrap.Put	(dl, BaseName);
						PathWrap.Put	(dl, TargetPath);
						NameWrap.Put	(dl, NewName);
						dl.PutByte	((byte)options);
					},
					null
				);
			} finally { Complete(); }
		}
		public override void GrantAuthority (string userName, AuthorityTypes authorityType) {
			try {
				Prepare();
				DataLinkSource dataLinkSource = Connection.SourceProvider as DataLinkSource;
				dataLinkSource.CurrentDataLink.CallOutParms (MsgID.GrantObjectAuthority
					, dl => { // parms
						WriteObjectTypeAndPath (dl);
						PathWrap.Put (dl, userName);
						IntWrap.Put (dl, (int)authorityType);
					},
					null
				);
				// Cleared only after the grant succeeds, so the next Owner or Authorities read
				// refetches.
				m_authority = null;
				m_authorityEntries = null;
			} finally { Complete(); }
		}
		public override bool HasLock (ShareTypes ShareType) {
			DataLinkSource dataLinkSource = Connection.SourceProvider as DataLinkSource;
			// Checked before Prepare, so an old server throws without needing Complete.
			if ((int)dataLinkSource.CurrentDataLink.PeerVersion < 0x060D0000) throw new dgException (dgErrorNumber.dgEOLDSERVER);
			try {
				Prepare();
				ByteWrap r = new ByteWrap();
				dataLinkSource.CurrentDataLink.Call(MsgID.HasObjectLock
					, dl => { WriteObjectTypeAndPath (dl); ByteWrap.Put(dl, (byte)ShareType); } // parms
					, r.Read, // reader
					null
				);
				// Any nonzero reply byte counts as holding the lock.
				return r.Value != 0;
			} finally { Complete(); }
		}
		public override void Lock (ShareTypes ShareType, WaitOptions WaitOption, short WaitTime) {
			try {
				Prepare();
				DataLinkSource dataLinkSource = Connection.SourceProvider as DataLinkSource;
				dataLinkSource.CurrentDataLink.CallOutParms (MsgID.LockObject
					, dl => { // parms
						WriteObjectTypeAndPath (dl);
						ByteWrap.Put  (dl, (byte)ShareType);
						ByteWrap.Put  (dl, (byte)WaitOption);
						// WaitTime is sent as a short after the share type and wait option bytes.
						ShortWrap.Put (dl, WaitTime);
					},
					null
				);
			} finally { Complete(); }
		}
		public override void MoveTo (string NewPathName) {
			try {
				Prepare();
				DataLinkSource dataLinkSource = Connection.SourceProvider as DataLinkSource;
				dataLinkSource.CurrentDataLink.CallOutParms (MsgID.MoveObject
					, dl => { // parms
						WriteObjectTypeAndPath (dl);
						PathWrap.Put (dl, NewPathName);
					},
					null
				);
				StringBuilder path, name;
				PathUtil.SplitName(m_pathname, out path, out name);
				// Keeps the old name and replaces its directory part. For example, "/lib/a" moved
				// to "/dst" or to "/dst/" becomes "/dst/a", and an empty target becomes "/a".
				if (string.IsNullOrEmpty(NewPathName)) NewPathName = "/";
				m_pathname = (NewPathName.LastIndexOfAny(PathUtil.FileSeparators) != NewPathName.Length - 1) ? NewPathName + "/" + name : NewPathName + name;
				// IDs, subtype and dates belong to the old location, so they are reset for a
				// refetch.
				ResetLocationDependentAttributes();
			} finally { Complete(); }
		}

		void ResetLocationDependentAttributes() {
			m_subType    = AdgSubTypes.Unknown;
			m_objectID   = -1;
			m_parentID   = -1;
			m_dateCreated = s_defaultDateTime;
			m_dateModified = s_defaultDateTime;
			m_dateReferenced = s_defaultDateTime;
		}

		public override void Remove () {
			try {
				Prepare();
				DataLinkSource dataLinkSource = Connection.SourceProvider as DataLinkSource;
				dataLinkSource.CurrentDataLink.CallOutParms (MsgID.RemoveObject
					, WriteObjectTypeAndPath // parms
					, null
				);
			} finally { Complete(); }
		}
		public override void Rename (string NewName) {
			try {
				Prepare();
				DataLinkSource dataLinkSource = Connection.SourceProvider as DataLinkSource;
				dataLinkSource.CurrentDataLink.CallOutParms (MsgID.RenameObject
					, dl => { // parms
						WriteObjectTypeAndPath(dl);
						NameWrap.Put(dl, NewName);
					},
					null
				);
				StringBuilder path, name;
				PathUtil.SplitName(m_pathname, out path, out name);
				// Joins the directory part of the old path, "/" and the new name.
				m_pathname = path + "/" + NewName;
				// Cleared so ResolvePathName runs again on the new path.
				m_originalPathName = null;
			} finally { Complete(); }
		}
		public override string ResolvePathName() {
			// Runs only once per object: the original path is saved and then trimmed.
			if (m_originalPathName == null) { // No care about races.
				m_originalPathName = m_pathname;
				m_pathname = m_pathname.Trim ();
				if (m_pathname.StartsWith("*LIBL", StringComparison.OrdinalIgnoreCase)) {
					// Needs a separator right after "*LIBL". "*LIBL/X" qualifies, while "*LIBL"
					// and "*LIBLX" do not.
					if (m_pathname.Length > 5 && (m_pathname[5]=='/' || m_pathname[5]=='\\')) {
						try {
							Prepare();
							DataLinkSource dataLinkSource = Connection.SourceProvider as DataLinkSource;
							// Servers below 0x08010700 leave the path as given, only trimmed.
							if ((int)dataLinkSource.PeerVersion >= 0x08010700) {
								dataLinkSource.CurrentDataLink.Call (MsgID.ResolvePathName
									, WriteObjectTypeAndPath // parms
									, dl => { m_pathname = PathWrap.Get(dl); } // reader
									, null
								);
							}
						} finally { Complete(); }
					}
				}
			} 
			return m_pathname;
		}

		public override void Unlock (ShareTypes ShareType) {
			try {
				Prepare();
				DataLinkSource dataLinkSource = Connection.SourceProvider as DataLinkSource;
				dataLinkSource.CurrentDataLink.CallOutParms (MsgID.ReleaseObject
					, dl => { WriteObjectTypeAndPath(dl); ByteWrap.Put (dl, (byte)ShareType); } // parms
					, null
				);
			} finally { Complete(); }
		}
		public override void RevokeAuthority (string userName, AuthorityTypes authorityType) {
			try {
				Prepare();
				DataLinkSource dataLinkSource = Connection.SourceProvider as DataLinkSource;
				dataLinkSource.CurrentDataLink.CallOutParms (MsgID.RevokeObjectAuthority
					, dl => { // parms
						WriteObjectTypeAndPath (dl);
						PathWrap.Put (dl, userName);
						IntWrap.Put (dl, (int)authorityType);
					},
					null
				);
				m_authority = null;
				m_authorityEntries = null;
			} finally { Complete(); }
		}

		// Called from DataLink Logic after we've been built by either DatLinkDataArea or DataLinkDirectory, or ConnectionLogic...
		internal void Builder(AdgSubTypes subType, int objectID, int parentID, string text) {
				// Prefilled values make GetObjectAttributes and Text skip their server calls,
				// unless the ID is -1 and the subtype is 0.
				m_subType = subType;
				m_objectID = objectID;
				m_parentID = parentID;
				m_text = text;
		}
		internal void Builder(bool isSystemObject, DateTime dateCreated, DateTime dateModified, DateTime dateReferenced) {
				m_isSystemObject = isSystemObject;
				m_dateCreated = dateCreated;
				m_dateModified = dateModified;
				m_dateReferenced = dateReferenced;
		}

		#pragma warning disable 1591
		/// <summary>
		/// Sends the type-specific create request; Create supplies the Prepare/Complete bracket.
		/// </summary>
		protected abstract void Createx();
		#pragma warning restore 1591

		public DataLinkObject(AdgConnection cn, string PathName, AdgObjectTypes objType) : base (cn, PathName) {
			m_objType	   = objType;
			m_bSubtypeSet	   = false;
			m_isSystemObject = false;
			// Leaves the IDs at -1 so the first ObjectID or ParentID read queries the server.
			ResetLocationDependentAttributes();
		}

		static DateTime GetDateTime (DataLink dataLink) {
			// The lock keeps the seven fields consecutive in the stream; the caller already holds
			// it, and the lock is reentrant.
			lock (dataLink) {
				int year  = dataLink.GetShort();
				int month = dataLink.GetByte();
				int day	  = dataLink.GetByte();
				int hour  = dataLink.GetByte();
				int min   = dataLink.GetByte();
				// This short holds seconds and milliseconds together: 45250 gives sec 45, msec
				// 250.
				ushort luMSec = (ushort)dataLink.GetShort();
				int sec  = luMSec / 1000;
				int msec = luMSec % 1000;
				// Out-of-range fields make the DateTime constructor throw
				// ArgumentOutOfRangeException, which the caller turns into a dgException.
				return (year==0) ? s_defaultDateTime : new DateTime(year, month, day, hour, min, sec, msec);
			}
		}

		internal static IAdgObject GetDirectoryEntryEx (string parentLib, AdgConnection connection) {
			DataLink _datalink = (connection.SourceProvider as DataLinkSource).CurrentDataLink;
			lock (_datalink) {
				string pName = parentLib;
				// Adds "/" unless parentLib already ends with a separator, so "/lib" and "/lib/"
				// both give "/lib/" plus the entry name.
				if (parentLib.IndexOfAny(PathUtil.FileSeparators, parentLib.Length-1, 1) < 0) pName = parentLib + "/";
				string name = pName + NameWrap.Get(_datalink); // Name without path.
				AdgObjectTypes dType = (AdgObjectTypes)(byte)_datalink.GetByte();
				// Other type codes give null, but the remaining fields are still read so the
				// stream stays aligned for the next entry.
				IAdgObject newEntry = 
					dType == AdgObjectTypes.Directory ? (IAdgObject)new Directory(connection, name) :
					dType == AdgObjectTypes.File      ? (IAdgObject)new FileObject(connection, name) :
					dType == AdgObjectTypes.DataArea  ? (IAdgObject)new DataArea(connection, name)
					: null;
				AdgSubTypes subType = (AdgSubTypes)(byte)_datalink.GetByte();
				string text		= TextWrap.Get(_datalink);
				int objectID    = _datalink.GetLong();
				int parentID    = _datalink.GetLong();
				DataLinkObject dataLinkObject = newEntry as DataLinkObject;
				if (dataLinkObject != null) dataLinkObject.Builder(subType, objectID, parentID, text);
				// Only peers newer than 0x0400001B send the system flag and the three dates.
				if ((int)_datalink.PeerVersion > 0x0400001B) {
					bool isSystemObject = _datalink.GetByte() != 0;
					DateTime dateCreated, dateModified, dateReferenced;
					try {
						dateCreated    = GetDateTime(_datalink);
						dateModified   = GetDateTime(_datalink);
						dateReferenced = GetDateTime(_datalink);
					}
					catch (ArgumentOutOfRangeException e) {
						// The error carries the entry's full name to identify the bad record.
						throw new dgException (dgErrorNumber.dgEaINVDATETIMEDATA, 0, dgErrorClass.dgEC_Object, null, name, e);
					}
					if (dataLinkObject != null) dataLinkObject.Builder(isSystemObject, dateCreated, dateModified, dateReferenced);
				}
				return newEntry;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override string 		NameOnServer {
			get {
				if (m_nameOnServer == null) {
					try {
						Prepare();
						DataLinkSource dataLinkSource = Connection.SourceProvider as DataLinkSource;
						// Older servers get no NameOnServer request; the local Basename is cached
						// instead.
						if ((int)dataLinkSource.PeerVersion < 0x08010500) {
							m_nameOnServer = Basename;
						} else {
							dataLinkSource.CurrentDataLink.Call (MsgID.NameOnServer
								, WriteObjectTypeAndPath // parms
								, dl => { m_nameOnServer = PathWrap.Get(dl); } // reader
								, null
							);
						}
					} finally { Complete(); }
				}
				return m_nameOnServer;
			}
		}
	}
}
