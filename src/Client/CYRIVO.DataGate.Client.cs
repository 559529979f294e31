namespace CYRIVO.DataGate.Client {
	using System.Diagnostics;
	using System.Data.OleDb;
	using System;
	using CYRIVO.DataGate.Common;
	using System.Data;
	using System.Collections.Generic;
	using System.Xml;
	using System.Xml.Schema;
	using CYRIVO.DataGate.DataLink;
	using System.Collections;
	using System.Threading;
	using System.Reflection;
	using System.Security.Principal;
	
	
	/// <summary>
	/// Server object contract shared by directories, files, members and data areas. It is
	/// disposable and a connection handler, so implementations hold server resources tied to an
	/// AdgConnection.
	/// </summary>
	public interface IAdgObject : System.IComparable, CYRIVO.DataGate.Client.IConnectionHandler, System.IDisposable {
		
		/// <summary>
		/// Obsolete overload kept for existing callers. It takes the obsolete XmlInfoEventHandler,
		/// not XmlCancelEventHandler.
		/// </summary>
		[System.Obsolete("Please use an overload with XmlCanceEventHandler in the argument list.")]
		void WriteXml(System.Xml.XmlWriter writer, CYRIVO.DataGate.Client.XmlOptions options, CYRIVO.DataGate.Client.XmlInfoEventHandler hndlr);
		
		/// <summary>
		/// Obsolete array form of Authorities. Both describe the same authority list.
		/// </summary>
		[System.Obsolete("Please use the Authorities property instead.")]
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		CYRIVO.DataGate.Client.AuthorityEntry[] AuthorityEntries {
			get;
			set;
		}
		
		/// <summary>
		/// Obsolete array form of ChildObjects.
		/// </summary>
		[System.Obsolete("Please use the ChildObjects property instead.")]
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		CYRIVO.DataGate.Client.IAdgObject[] Children {
			get;
		}
		
		/// <summary>
		/// Obsolete array form of DependentObjects.
		/// </summary>
		[System.Obsolete("Please use the DependentObjects property instead.")]
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		CYRIVO.DataGate.Client.Dependent[] Dependents {
			get;
		}
		
		/// <summary>
		/// Obsolete array form of BaseObjects.
		/// </summary>
		[System.Obsolete("Please use the BaseObjects property instead.")]
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		string[] Bases {
			get;
			set;
		}
		
		CYRIVO.DataGate.Common.AdgObjectTypes AdgObjectType {
			get;
		}
		
		CYRIVO.DataGate.Common.AdgSubTypes AdgSubType {
			get;
		}
		
		int ObjectID {
			get;
		}
		
		int ParentID {
			get;
		}
		
		System.Collections.Generic.IEnumerable<CYRIVO.DataGate.Client.Dependent> DependentObjects {
			get;
		}
		
		System.Collections.Generic.IEnumerable<string> BaseObjects {
			get;
			set;
		}
		
		string Text {
			get;
			set;
		}
		
		System.Xml.Schema.XmlSchemaSet Schema {
			get;
		}
		
		System.Collections.Generic.IEnumerable<CYRIVO.DataGate.Client.IAdgObject> ChildObjects {
			get;
		}
		
		System.DateTime DateCreated {
			get;
		}
		
		System.DateTime DateModified {
			get;
		}
		
		System.DateTime DateReferenced {
			get;
		}
		
		bool IsSystemObject {
			get;
		}
		
		bool OwnerIsGroup {
			get;
		}
		
		string Owner {
			get;
		}
		
		string PrimaryGroup {
			get;
		}
		
		System.Collections.Generic.IEnumerable<CYRIVO.DataGate.Client.AuthorityEntry> Authorities {
			get;
			set;
		}
		
		System.Collections.IComparer SortByName {
			get;
		}
		
		System.Collections.IComparer SortByNameCaseInsensitive {
			get;
		}
		
		CYRIVO.DataGate.Client.AdgConnection Connection {
			get;
		}
		
		string Basename {
			get;
		}
		
		string NameOnServer {
			get;
		}
		
		/// <summary>
		/// XML form of the bases. ReadBases and WriteBases stream the same information.
		/// </summary>
		System.Xml.XmlDocument BasesXml {
			get;
			set;
		}
		
		void Create();
		
		void Duplicate(string ScopePath, string TargetPath, string NewName, CYRIVO.DataGate.Common.DuplicateOptions options);
		
		void GrantAuthority(string userName, CYRIVO.DataGate.Common.AuthorityTypes authorityType);
		
		bool HasLock(CYRIVO.DataGate.Common.ShareTypes ShareType);
		
		/// <summary>
		/// WaitTime is a short, so the wait is limited to 32767 units.
		/// </summary>
		void Lock(CYRIVO.DataGate.Common.ShareTypes ShareType, CYRIVO.DataGate.Common.WaitOptions WaitOption, short WaitTime);
		
		void MoveTo(string NewPathName);
		
		void ReadBases(System.Xml.XmlReader reader);
		
		void Remove();
		
		void Rename(string NewName);
		
		string ResolvePathName();
		
		void RevokeAuthority(string userName, CYRIVO.DataGate.Common.AuthorityTypes authorityType);
		
		void Unlock(CYRIVO.DataGate.Common.ShareTypes ShareType);
		
		void WriteBases(System.Xml.XmlWriter writer);
		
		void WriteXml(System.Xml.XmlWriter writer, CYRIVO.DataGate.Client.XmlOptions options);
		
		/// <summary>
		/// Overload with a cancel handler. The handler's XmlCancelEventArgs can stop the export.
		/// </summary>
		void WriteXml(System.Xml.XmlWriter writer, CYRIVO.DataGate.Client.XmlOptions options, CYRIVO.DataGate.Client.XmlCancelEventHandler hndlr);
		
		/// <summary>
		/// Like the overload above, but each file's data is opened through fileOpener.
		/// </summary>
		void WriteXml(System.Xml.XmlWriter writer, CYRIVO.DataGate.Client.XmlOptions options, CYRIVO.DataGate.Client.XmlCancelEventHandler hndlr, CYRIVO.DataGate.Client.OpenFileAdapterDelegate fileOpener);
	}
	
	/// <summary>
	/// Disposable transaction bound to one AdgConnection.
	/// </summary>
	public interface IAdgTransaction : System.IDisposable {
		
		CYRIVO.DataGate.Client.AdgConnection Connection {
			get;
		}
		
		CYRIVO.DataGate.Common.TransactionLevel TransactionLevel {
			get;
		}
		
		string Name {
			get;
		}
		
		void Commit();
		
		/// <summary>
		/// Overload taking a transaction name. The other Commit takes none.
		/// </summary>
		void Commit(string TransactionName);
		
		void Rollback();
	}
	
	public interface IChannelSecurity {
		
		bool IsEncrypted {
			get;
		}
		
		bool IsSigned {
			get;
		}
		
		bool IsAuthenticated {
			get;
		}
		
		CYRIVO.DataGate.Client.AuthenticationType AuthenticationType {
			get;
		}
		
		System.Security.Cryptography.X509Certificates.X509Certificate SslCertificate {
			get;
		}
		
		string SpnegoAuthID {
			get;
		}
		
		System.Security.Authentication.SslProtocols SslProtocol {
			get;
		}
	}
	
	/// <summary>
	///Provides client monitoring capability. A list of these is returned
	///from IMonitor.Clients
	///</summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public interface IClientMonitor : System.IDisposable {
		
		/// <summary>
		/// Obsolete. Use CurrentFunction, which reports the same value.
		/// </summary>
		[System.Obsolete("Please use the CurrentFunction property instead.")]
		string Function {
			get;
		}
		
		/// <summary>
		/// Obsolete array form of CurrentLocks.
		/// </summary>
		[System.Obsolete("Please use the CurrentLocks property instead.")]
		CYRIVO.DataGate.Client.ILock[] Locks {
			get;
		}
		
		/// <summary>
		/// Obsolete array form of CurrentOpenFiles.
		/// </summary>
		[System.Obsolete("Please use the CurrentOpenFiles property instead.")]
		CYRIVO.DataGate.Client.IOpenFile[] OpenFiles {
			get;
		}
		
		/// <summary>
		///Specifies whether to cache query data into AdgDataSet objects. Clients (and viewers
		///such as Data View) should set this property to TRUE (the default). In rare
		///cirumstances, others may set it to FALSE to save memory space.
		///</summary>
		bool CacheData {
			get;
			set;
		}
		
		/// <summary>
		///Identifies which client monitoring fields are present once a
		///query has been run against the system monitor. The property is set by the
		///query and is a bitwise combination of ClientNameFields values.
		///</summary>
		int ValidFields {
			get;
		}
		
		/// <summary>
		///The application name of the client.
		///</summary>
		string Application {
			get;
		}
		
		/// <summary>
		///The last routine executed by the client.
		///</summary>
		string CurrentFunction {
			get;
		}
		
		/// <summary>
		///Current status of the client. This will either be "Waiting to Start" if the
		///client is blocked acquiring a record lock or "In Progress" if the client is active.
		///</summary>
		string Status {
			get;
		}
		
		/// <summary>
		///Datetime object expressing the time and date the client began processing.
		///</summary>
		System.DateTime Started {
			get;
		}
		
		/// <summary>
		///The process name of the client.
		///</summary>
		string Process {
			get;
		}
		
		/// <summary>
		///The user name of the client.
		///</summary>
		string User {
			get;
		}
		
		/// <summary>
		///The job number of the client on the host.
		///</summary>
		string Job {
			get;
		}
		
		/// <summary>
		///The user name of the job on the host that the client is invoking. This property
		///is only valid when the DataGate host is a System i with i5/OS installed.
		///</summary>
		string ServerUser {
			get;
		}
		
		/// <summary>
		///Returns the DataGate server ID of this client.
		///</summary>
		int Number {
			get;
		}
		
		/// <summary>
		///A collection of locks currently held by this client.
		///</summary>
		System.Collections.Generic.IEnumerable<CYRIVO.DataGate.Client.ILock> CurrentLocks {
			get;
		}
		
		/// <summary>
		///Provides access to the library list of the client.
		///</summary>
		/// <remarks>
		///Note that DataGate 
		///permits system and user name space designation w/i the DataGate
		///server. Hence directory entries such as /System1/MyBar and /User1/MyBar
		///can only co-exist within the same multi-user DataGate server.
		///</remarks>
		CYRIVO.DataGate.Client.ILibraryList LibraryList {
			get;
		}
		
		/// <summary>
		///A collection of open files associated with this client.
		///</summary>
		System.Collections.Generic.IEnumerable<CYRIVO.DataGate.Client.IOpenFile> CurrentOpenFiles {
			get;
		}
		
		/// <summary>
		///Terminates the client connection. Note that this method is not
		///supported on host client monitors.
		///</summary>
		/// <param name="delay">delay of "0" is immediate disconnect. 
		///Delay of "1" means one second, "2" two seconds, etc. After
		///the delay expires, the client socket is closed and the client-side 
		///connection handling code must treat this as a lost connection.
		///</param>
		void Kill(int delay);
	}
	
	/// <summary>
	/// Base contract for objects that need an open connection. It returns a bool that reports the
	/// state of the connection.
	/// </summary>
	public interface IConnectionHandler : System.IDisposable {
		
		bool EnsureConnectionOpened();
	}
	
	/// <summary>
	/// Data area object. Length and Decimals describe its storage, and the Change/Retrieve
	/// overloads with StartingOffset and SubstringLength work on a substring of it.
	/// </summary>
	public interface IDataArea : CYRIVO.DataGate.Client.IAdgObject, System.IComparable, CYRIVO.DataGate.Client.IConnectionHandler, System.IDisposable {
		
		/// <summary>
		/// Write-only obsolete property. Use SetInitialValue, which takes the same string.
		/// </summary>
		[System.Obsolete("Please use SetInitialValue() method instead.")]
		string InitialValue {
			set;
		}
		
		int Length {
			get;
			set;
		}
		
		int Decimals {
			get;
			set;
		}
		
		void SetInitialValue(string value);
		
		void Change(bool Value);
		
		void Change(decimal Value);
		
		void Change(string Value);
		
		void Change(string Value, int StartingOffset, int SubstringLength);
		
		/// <summary>
		/// Returns the whole value as object. The overload below returns a substring as string.
		/// </summary>
		object Retrieve();
		
		string Retrieve(int StartingOffset, int SubstringLength);
		
		void Change(CYRIVO.DataGate.DataLink.ProgParm Value);
		
		void Change(CYRIVO.DataGate.DataLink.ProgParm Value, int StartingOffset, int SubstringLength);
		
		void Retrieve(CYRIVO.DataGate.DataLink.ProgParm Value);
		
		void Retrieve(CYRIVO.DataGate.DataLink.ProgParm Value, int StartingOffset, int SubstringLength);
		
		void AppendParm(CYRIVO.DataGate.DataLink.ProgParm Parameter);
		
		void ObjectToParm(object Value, string ParameterName);
		
		void ObjectToParm(CYRIVO.DataGate.DataLink.ProgParm Parameter, object Value);
		
		void ObjectToParm(CYRIVO.DataGate.DataLink.ProgParm Parameter, object Value, int Element);
		
		void ObjectToParm(object Value, string ParameterName, int[] ElementIndices);
		
		object ParmToObject(System.Type ReturnType, string ParameterName);
		
		object ParmToObject(CYRIVO.DataGate.DataLink.ProgParm Parameter, System.Type ReturnType);
		
		object ParmToObject(CYRIVO.DataGate.DataLink.ProgParm Parameter, System.Type ReturnType, int Element);
		
		object ParmToObject(System.Type ReturnType, string ParameterName, int[] ElementIndices);
	}
	
	/// <summary>
	/// Internal view of a file object used during XML streaming, in addition to the public
	/// IFileObject.
	/// </summary>
	internal interface IDgInternalFileObject : CYRIVO.DataGate.Client.IXmlObjectStreamer {
		
		CYRIVO.DataGate.Common.FileAttr FileAttr {
			get;
		}
		
		CYRIVO.DataGate.Providers.PrintCreateAttr PrintCreationAttr {
			get;
			set;
		}
		
		CYRIVO.DataGate.Providers.PrintCreateAttr ConstructEmptyPrintCreateAttr();
		
		CYRIVO.DataGate.Client.AdgDataSet GetAdgDataSet(CYRIVO.DataGate.Common.DataSetOptions opts);
		
		CYRIVO.DataGate.Common.XmlFileDef GetFileDefinitionObject();
	}
	
	/// <summary>
	/// Directory object. ItemList is an untyped ArrayList, so callers must cast its items.
	/// </summary>
	public interface IDirectory : CYRIVO.DataGate.Client.IAdgObject, System.IComparable, CYRIVO.DataGate.Client.IConnectionHandler, System.IDisposable {
		
		System.Collections.ArrayList ItemList {
			get;
		}
		
		string RemotePathName {
			get;
		}
		
		System.Collections.IEnumerable Enumerator {
			get;
		}
		
		void AttachRemoteDirectory(string remotePathName);
		
		CYRIVO.DataGate.Client.IDirectory CreateSubDirectory(string Name);
		
		void Enumerate(CYRIVO.DataGate.Client.AdgEnumerator enumerator);
		
		void RepairObjects(CYRIVO.DataGate.Common.RepairOptions repairOptions, CYRIVO.DataGate.Client.AdgObserver observer);
		
		/// <summary>
		/// fType and sysObjs narrow the enumeration. The shorter overload takes neither.
		/// </summary>
		void Enumerate(CYRIVO.DataGate.Client.AdgEnumerator enumerator, CYRIVO.DataGate.Common.FileTypes fType, bool sysObjs);
	}
	
	/// <summary>
	/// File object. The obsolete GenTypedDataSet overloads emit a type into the given
	/// ModuleBuilder.
	/// </summary>
	public interface IFileObject : CYRIVO.DataGate.Client.IAdgObject, System.IComparable, CYRIVO.DataGate.Client.IConnectionHandler, System.IDisposable {
		
		[System.Obsolete("Supported DataSet code generation provided by CYRIVOVisualRPG.")]
		System.Type GenTypedDataSet(System.Reflection.Emit.ModuleBuilder mb, string typeName, System.Reflection.TypeAttributes attr, CYRIVO.DataGate.Common.DataSetOptions opts, CYRIVO.DataGate.Client.ITypeOf typeDictionary);
		
		[System.Obsolete("Supported DataSet code generation provided by CYRIVOVisualRPG.")]
		System.Type GenTypedDataSet(System.Reflection.Emit.ModuleBuilder mb, string typeName, System.Reflection.TypeAttributes attr, CYRIVO.DataGate.Common.DataSetOptions opts, CYRIVO.DataGate.Client.GetTypeOf typeOfDelegate);
		
		[System.Obsolete("Supported DataSet code generation provided by CYRIVOVisualRPG.")]
		System.Type GenTypedDataSet(System.Reflection.Emit.ModuleBuilder mb, string typeName, System.Reflection.TypeAttributes attr, CYRIVO.DataGate.Common.DataSetOptions opts);
		
		/// <summary>
		/// Obsolete array form of MemberObjects.
		/// </summary>
		[System.Obsolete("Please use MemberObjects property instead.")]
		CYRIVO.DataGate.Client.IMember[] Members {
			get;
		}
		
		/// <summary>
		/// Obsolete array form of ReferencedFields. Note the names differ.
		/// </summary>
		[System.Obsolete("Please use ReferenceFields property instead.")]
		string[] FieldReferences {
			get;
		}
		
		int MemberCount {
			get;
		}
		
		System.Collections.Generic.IEnumerable<CYRIVO.DataGate.Client.IMember> MemberObjects {
			get;
		}
		
		System.Xml.XmlDocument Definition {
			get;
			set;
		}
		
		System.Xml.XmlDocument CreationAttributes {
			get;
			set;
		}
		
		System.Xml.XmlDocument PrintCreationAttributes {
			get;
			set;
		}
		
		bool HasKeys {
			get;
		}
		
		CYRIVO.DataGate.Common.ShareTypes ShareType {
			get;
		}
		
		int FileWaitTime {
			get;
		}
		
		int RecordWaitTime {
			get;
		}
		
		bool ReuseDeleted {
			get;
		}
		
		int RecordLength {
			get;
		}
		
		System.Collections.Generic.IEnumerable<string> ReferencedFields {
			get;
		}
		
		string ReferenceFieldsFilePath {
			get;
		}
		
		System.Collections.Hashtable FormatIDs {
			get;
		}
		
		CYRIVO.DataGate.Client.IFileObject Copy(string targetDir, string newName);
		
		/// <summary>
		/// fromRRN, toRRN and cRecords bound the records copied. CopyDataOptions.ByRRN is the flag
		/// that names RRN-based copying.
		/// </summary>
		CYRIVO.DataGate.Client.IFileObject CopyData(string targetDir, string newName, string srcMember, string newMember, CYRIVO.DataGate.Common.CopyDataOptions options, int fromRRN, int toRRN, int cRecords);
		
		CYRIVO.DataGate.Client.IFileObject CopyFromImportFile(string filePath, CYRIVO.DataGate.Client.CopyData.CopyFromImportFileOptions options);
		
		/// <summary>
		/// Same arguments as CopyFromImportFile, in an asynchronous form.
		/// </summary>
		CYRIVO.DataGate.Client.IFileObject AsyncCopyFromImportFile(string filePath, CYRIVO.DataGate.Client.CopyData.CopyFromImportFileOptions options);
		
		void ReadDefinition(System.Xml.XmlReader reader);
		
		void WriteDefinition(System.Xml.XmlWriter writer);
		
		void ReadCreationAttributes(System.Xml.XmlReader reader);
		
		void WriteCreationAttributes(System.Xml.XmlWriter writer);
		
		CYRIVO.DataGate.Client.AdgDataSet GetAdgDataSet(CYRIVO.DataGate.Common.DataSetOptions opts);
		
		void InspectFile(CYRIVO.DataGate.Common.InspectFileParts parts, CYRIVO.DataGate.Common.InspectFileOutput output, out int ErrorCount, CYRIVO.DataGate.Client.AdgObserver observer);
		
		void RepairFile(CYRIVO.DataGate.Common.RepairOptions repairOptions, CYRIVO.DataGate.Client.AdgObserver observer);
	}
	
	public interface ILibraryList : System.IDisposable {
		
		/// <summary>
		/// Obsolete. Use CurrentSystemLibraries.
		/// </summary>
		[System.Obsolete("Please use CurrentSystemLibraries property instead.")]
		string[] CurrentSystemLibs {
			get;
		}
		
		/// <summary>
		/// Obsolete. Use CurrentUserLibraries.
		/// </summary>
		[System.Obsolete("Please use CurrentUserLibraries property instead.")]
		string[] CurrentUserLibs {
			get;
			set;
		}
		
		/// <summary>
		/// Obsolete. Use SystemLibrariesConfig.
		/// </summary>
		[System.Obsolete("Please use SystemLibrariesConfig property instead.")]
		string[] SystemConfig {
			get;
			set;
		}
		
		/// <summary>
		/// Obsolete. Use UserLibrariesConfig.
		/// </summary>
		[System.Obsolete("Please user UserLibrariesConfig property instead.")]
		string[] UserConfig {
			get;
			set;
		}
		
		void EnumerateCurrentSystem(CYRIVO.DataGate.Client.AdgEnumerator enumerator);
		
		void EnumerateCurrentUser(CYRIVO.DataGate.Client.AdgEnumerator enumerator);
		
		System.Collections.Generic.IEnumerable<string> CurrentSystemLibraries {
			get;
		}
		
		System.Collections.Generic.IEnumerable<string> CurrentUserLibraries {
			get;
			set;
		}
		
		System.Collections.Generic.IEnumerable<string> SystemLibrariesConfig {
			get;
			set;
		}
		
		System.Collections.Generic.IEnumerable<string> UserLibrariesConfig {
			get;
			set;
		}
		
		/// <summary>
		/// refLib names the reference library, used with LiblPosition values such as Before, After
		/// and Replace.
		/// </summary>
		void AddEntry(string path, CYRIVO.DataGate.Client.LiblPosition pos, string refLib);
		
		void RemoveEntry(string path);
	}
	
	/// <summary>
	///Exposes file locks within the DataGate server. A list of these is supplied
	///from IMonitor.Locks
	///</summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public interface ILock {
		
		/// <summary>
		///The path of the member object, physical file, or directory on
		///which the lock resides or is waiting.
		///</summary>
		string Path {
			get;
		}
		
		/// <summary>
		///Bitwise flags of valid fields. Always check this here before accessing
		///ObjectID
		///</summary>
		int ValidFields {
			get;
		}
		
		/// <summary>
		///The DataGate server ID of the member, physical file, etc that is locked
		///</summary>
		int ObjectID {
			get;
		}
		
		/// <summary>
		///Get the type of object being locked
		///</summary>
		CYRIVO.DataGate.Common.AdgObjectTypes Type {
			get;
		}
		
		/// <summary>
		///Get the sub-type of the object being locked
		///</summary>
		CYRIVO.DataGate.Common.AdgSubTypes SubType {
			get;
		}
		
		/// <summary>
		///When true, the client whose pane displayed this lock
		///is currently blocked on this lock.
		///</summary>
		bool Waiting {
			get;
		}
		
		/// <summary>
		///When Waiting is false then this property specifies the number of clients
		///that hold file- or record-level exclusive locks.
		///</summary>
		int Exlusive {
			get;
		}
		
		/// <summary>
		///When Waiting is false then this property specifies the number of clients
		///that hold file- or record-level "exclusive read" locks.
		///</summary>
		int ExlusiveRead {
			get;
		}
		
		/// <summary>
		///When Waiting is false then this property specifies the number of clients
		///that allow shared access to the object and are currently update to the object.
		///</summary>
		int ShareUpdate {
			get;
		}
		
		/// <summary>
		///When Waiting is false then this property specifies the number of clients
		///that allow shared access to the object but are not update
		///</summary>
		int ShareNoUpdate {
			get;
		}
		
		/// <summary>
		///When Waiting is false then this property specifies the number of clients
		///that have a lock against the object for read.
		///</summary>
		int ShareRead {
			get;
		}
	}
	
	/// <summary>
	/// Member object. The record counts are long, while IPhysicalMember.DeletedRecords is int.
	/// </summary>
	public interface IMember : CYRIVO.DataGate.Client.IAdgObject, System.IComparable, CYRIVO.DataGate.Client.IConnectionHandler, System.IDisposable {
		
		long ActiveRecords {
			get;
		}
		
		long DeletedRecords {
			get;
		}
		
		string Extension {
			get;
			set;
		}
		
		void Clear();
		
		/// <summary>
		/// Records is the number of records to initialize. Options chooses between default and
		/// deleted records.
		/// </summary>
		void Initialize(CYRIVO.DataGate.Client.InitMemberOptions Options, long Records);
	}
	
	/// <summary>
	///Provides access to available server-side system monitor information
	///</summary>
	/// <remarks>
	///Clients of DataGate may optionally monitor the server while it
	///is running. While there are similarities between the monitoring
	///of a host-attached DataGate server running within iSeries or System i 
	///and a networked stand-alone DataGate server running under Windows, there
	///are differencse as well. These differences result in some of the properties
	///of the IMonitor interface being supported in one environment but
	///not the other.
	///</remarks>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public interface IMonitor : System.IDisposable {
		
		/// <summary>
		///List all of the locks currently held by DataGate server
		///</summary>
		CYRIVO.DataGate.Client.ILock[] Locks {
			get;
		}
		
		/// <summary>
		///List all of the clients of the DataGate server
		///</summary>
		CYRIVO.DataGate.Client.IClientMonitor[] Clients {
			get;
		}
		
		/// <summary>
		///Exposes the physical member monitoring objects of the DataGate server.
		///</summary>
		CYRIVO.DataGate.Client.IPhysicalMember[] PhysicalMembers {
			get;
		}
		
		/// <summary>
		///LINQ-compliant enumeration of currently held locks
		///</summary>
		System.Collections.Generic.IEnumerable<CYRIVO.DataGate.Client.ILock> LocksHeld {
			get;
		}
		
		/// <summary>
		///LINQ-compliant enumeration of clients of this monitor object
		///</summary>
		System.Collections.Generic.IEnumerable<CYRIVO.DataGate.Client.IClientMonitor> ActiveClients {
			get;
		}
		
		/// <summary>
		///LINQ-compliant enumeration of the physical members of this monitor object
		///</summary>
		System.Collections.Generic.IEnumerable<CYRIVO.DataGate.Client.IPhysicalMember> OpenMembers {
			get;
		}
		
		CYRIVO.DataGate.Client.AdgConnection Connection {
			get;
		}
		
		bool CacheData {
			get;
			set;
		}
	}
	
	/// <summary>
	///Provides monitoring the open files of a client.
	///</summary>
	/// <remarks>
	///Note that this interface provides information on
	///a single instance of an CYRIVO.DataGate.Client.AdgFile and
	///NOT a single instance of a DataGate server.
	///</remarks>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public interface IOpenFile {
		
		/// <summary>
		///The path of the physical file or member object referenced by this open file.
		///</summary>
		string Path {
			get;
		}
		
		/// <summary>
		///Specifies which of the fields of this object are valid as
		///a bitwise combination of ClientNameFields values.
		///</summary>
		int ValidFields {
			get;
		}
		
		/// <summary>
		///The DataGate server ID of the member object referenced by
		///this open file.
		///</summary>
		int ObjectID {
			get;
		}
		
		/// <summary>
		///If this client is blocked on accessing a record then this
		///property will reflect this fact.
		///</summary>
		string Status {
			get;
		}
		
		/// <summary>
		///The requested access mode against the physical file or member object
		///referenced by this open file.
		///</summary>
		CYRIVO.DataGate.Common.AccessMode AccessMode {
			get;
		}
		
		/// <summary>
		///The requested share type of this open file.
		///</summary>
		CYRIVO.DataGate.Common.ShareTypes ShareType {
			get;
		}
		
		/// <summary>
		///The number of I/O operations performed by this client on this
		///open file.
		///</summary>
		int IOCount {
			get;
		}
		
		/// <summary>
		///Depending on the access mode, this property will show the relative
		///record number or key of the current record.
		///</summary>
		long RRN {
			get;
		}
	}
	
	/// <summary>
	///This interface provides physical member monitoring information.
	///</summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public interface IPhysicalMember {
		
		/// <summary>
		///The path to the physical file or member object
		///</summary>
		string Path {
			get;
		}
		
		/// <summary>
		///Specifies which of the fields of this object are valid as
		///a bitwise combination of ClientNameFields values.
		///</summary>
		int ValidFields {
			get;
		}
		
		/// <summary>
		///The DataGate server ID of the member object
		///</summary>
		int ObjectID {
			get;
		}
		
		/// <summary>
		///Specifies the number of clients that have this member open
		///</summary>
		int Clients {
			get;
		}
		
		/// <summary>
		///Specifies the number of clients that have this member open for read
		///</summary>
		int TotalShareReads {
			get;
		}
		
		/// <summary>
		///Specifies the number of clients that have opened this member for
		///shared update but currently is not updating a record (not in a lock),
		///so another client could obtain the record lock.
		///</summary>
		int ExclusiveRecordLocks {
			get;
		}
		
		/// <summary>
		///Specifies the number of clients are waiting for a record lock.
		///This happens when more than one client opens a member for update and
		///record locking.
		///</summary>
		int WaitsRecord {
			get;
		}
		
		/// <summary>
		///Specifies the number of clients that are open for update but not currently
		///updating a record in a lock.
		///</summary>
		int UnlockedExclusives {
			get;
		}
		
		/// <summary>
		///Specifies the number of unlocked clients that were open for
		///read. So that client could obtain a record lock.
		///</summary>
		int UnlockedShareReads {
			get;
		}
		
		/// <summary>
		///Specifies the number of DataGate threads executing clients that are open for
		///update (have a DataGate thread running) but are not currently updating
		///the member. This state is known as having a "patient".
		///</summary>
		int Patients {
			get;
		}
		
		/// <summary>
		///Depending on the access mode, this property will show the relative
		///record number or key of the last-referenced record.
		///</summary>
		long RRN {
			get;
		}
		
		/// <summary>
		///Number of deleted records
		///</summary>
		int DeletedRecords {
			get;
		}
		
		/// <summary>
		///Type of object
		///</summary>
		CYRIVO.DataGate.Common.AdgObjectTypes Type {
			get;
		}
		
		/// <summary>
		///Provides a human readable status of the open physical member.
		///</summary>
		string Status {
			get;
		}
		
		/// <summary>
		///The record size as seen by a client.
		///</summary>
		int UserRecordLength {
			get;
		}
	}
	
	/// <summary>
	/// Read-only licence description returned by the server.
	/// </summary>
	public interface IServerLicense : System.IDisposable {
		
		CYRIVO.DataGate.Providers.SourceProfile Source {
			get;
		}
		
		string ProductName {
			get;
		}
		
		string Version {
			get;
		}
		
		string MachineID {
			get;
		}
		
		string KeyCode {
			get;
		}
		
		string ProductInfo {
			get;
		}
		
		string Customer {
			get;
		}
		
		string CustomerCompany {
			get;
		}
		
		System.DateTime Start {
			get;
		}
		
		System.DateTime Expiration {
			get;
		}
		
		bool IsSite {
			get;
		}
		
		bool IsValid {
			get;
		}
		
		int UserLimit {
			get;
		}
	}
	
	/// <summary>
	///Access to underlying DataGate system methods and applications.
	///</summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public interface ISystemValue : System.IDisposable {
		
		/// <summary>
		///Sets and retrieves the current system library list on the host server.
		///</summary>
		/// <remarks>
		///On HOST platforms, the system default library list is reset via ISystemValue.Reset. Note that the
		///system default library list and user "home" libraries are distinct from user library lists which
		///are managed by arguments of the XmlNetSysConnection. On non-HOST platforms, DataGate creates 
		///an empty system library list is the initial configuration.
		///</remarks>
		System.Collections.Generic.IEnumerable<string> SystemLibraryList {
			get;
			set;
		}
		
		/// <summary>
		///Sets and retrieves the user "home" library list on the host server.
		///</summary>
		/// <remarks>
		///On HOST platforms, user library lists are updated via ISystemValue.Reset during signon.
		///DataGate reads ASNATOOLS.LIBL to load the DataGate system default library list as well 
		///as  iSeries User Profiles within the ASNATOOLS library. Should an 
		///individual User Profile be available then subsequent sign-ons under that user will be 
		///initialized with the CURLIB and USRLIBL contained in the User Profile. Note that the
		///system default library list and user "home" libraries are distinct from user library lists which
		///are managed by arguments of the XmlNetSysConnection. On non-HOST platforms, DataGate creates 
		///an empty system library list is the initial configuration.
		///</remarks>
		System.Collections.Generic.IEnumerable<string> UserLibraryList {
			get;
			set;
		}
		
		/// <summary>
		///Sets and retrieves the processing flag indicating whether the host server should
		///look for an underscore in the data area name and possible multimember file referencos.
		///</summary>
		bool EnableMultimemberFiles {
			get;
			set;
		}
		
		/// <summary>
		///Sets and retrieves the current working name assigned to QTEMP while serving
		///this client.
		///</summary>
		/// <remarks>
		///While creating physical files on the host it is useful to process them within QTEMP
		///for speed and safety. Within the case of IBM iSeries or System i servers, QTEMP becomes
		///the default target for any file creation. On non-HOST platforms, there is no corresponding
		///place to create physical files. This property allows any specification for either platform.
		///Within DataGate, QTEMP is handled internally, however DataGate does allow the programmer to specify
		///the name of this library.
		///</remarks>
		string QTempLibrary {
			get;
			set;
		}
		
		/// <summary>
		///Sets and retrieves the collation to be assigned to newly-created character columns.
		///</summary>
		/// <remarks>
		///DataGate tables are native in XML, .NET Framework, and JAVA forms. In each of these
		///a character column may be contained as a DataColumn or similar elements.
		///DataGate allows collation to be set on a client by client manner. Note that
		///the system defaults to *Standard, which is case sensitive. A value of *OS400 will yield .NET behavior
		///analogous to HOST naming. On non-HOST platforms, DataGate defaults this property to *FullText.
		///</remarks>
		string NewColumnCollation {
			get;
			set;
		}
		
		/// <summary>
		///Sets and retrieves current value of flag which indicates whether the 
		///host server should always update the DataGate legacy library list config
		///file, ASNATOOLS.LIBL
		///</summary>
		bool UpdateLegacyDssLibraryList {
			get;
			set;
		}
		
		/// <summary>
		///Sets and retrieves the current value of character substitued for the HOST symbol "#"
		///</summary>
		/// <remarks>
		///On HOST servers, valid names may include $, # and @. On non-HOST platforms, viewing
		///a host file as a directory, the directory object/item names must not contain # or @.
		///In this case DataGate defaults to the $ character which is converted to # and @ on host systems.
		///</remarks>
		string HashtagPrefixSubtitute {
			get;
			set;
		}
		
		CYRIVO.DataGate.Client.AdgConnection Connection {
			get;
		}
		
		bool CacheData {
			get;
			set;
		}
		
		System.Data.IDbTransaction Transaction {
			get;
		}
	}
	
	/// <summary>
	/// Type lookup passed to the obsolete GenTypedDataSet overload. The GetTypeOf delegate overload
	/// takes the same role.
	/// </summary>
	public interface ITypeOf {
		
		System.Type GetTypeOf(string typeName);
	}
	
	/// <summary>
	/// Internal import hook. The bool result reports whether the object was read, and newName
	/// allows the import under another name.
	/// </summary>
	internal interface IXmlObjectStreamer {
		
		bool ReadXmlInternal(System.Xml.XmlReader reader, string newName, CYRIVO.DataGate.Client.ReadXmlContext ctx);
	}
	
	/// <summary>
	/// WithDefaults is 0, so default(InitMemberOptions) selects it.
	/// </summary>
	public enum InitMemberOptions {
		
		WithDefaults = 0,
		
		WithDeleted = 1,
	}
	
	/// <summary>
	/// Numbering starts at 1. default(LiblPosition), which is 0, matches no member and should be
	/// rejected, not treated as System.
	/// </summary>
	public enum LiblPosition {
		
		System = 1,
		
		First = 2,
		
		Last = 3,
		
		Before = 4,
		
		After = 5,
		
		Replace = 6,
	}
	
	/// <summary>
	/// Callers can pass this to the WriteXml overload to supply the AdgDataSet used for each file
	/// adapter during export.
	/// </summary>
	public delegate CYRIVO.DataGate.Client.AdgDataSet OpenFileAdapterDelegate(CYRIVO.DataGate.Client.FileAdapter adapter);
	
	public delegate void XmlCancelEventHandler(object o, CYRIVO.DataGate.Client.XmlCancelEventArgs args);
	
	/// <summary>
	/// This delegate is kept only for the obsolete WriteXml overload on IAdgObject. New code should
	/// use XmlCancelEventHandler.
	/// </summary>
	[System.Obsolete("Please use XmlCancelEventHandler and the methods using it")]
	public delegate void XmlInfoEventHandler(object sender, CYRIVO.DataGate.Client.XmlInfoEventArgs args);
	
	[System.Flags()]
	public enum XmlInfoEventType {
		
		/// <summary>
		/// Bit flags. Each value is a single bit or a union of bits, so a handler should test
		/// levels with a bitwise AND, not with equality.
		/// </summary>
		ErrorL1 = 16,
		
		ErrorL2 = 32,
		
		Warning = 64,
		
		InfoL1 = 256,
		
		InfoL2 = 512,
		
		InfoDebug = 1024,
		
		/// <summary>
		/// 65280 is 0xFF00, the whole second byte. It covers InfoL1 (256), InfoL2 (512), InfoDebug
		/// (1024) and any future info bit up to 32768.
		/// </summary>
		InfoAll = 65280,
		
		/// <summary>
		/// 48 = ErrorL1 (16) | ErrorL2 (32).
		/// </summary>
		ErrorAll = 48,
		
		/// <summary>
		/// 255 is 0x00FF, the whole low byte. It holds ErrorL1, ErrorL2 and Warning (16 + 32 + 64 =
		/// 112) plus the unused low bits, so no info bit is included.
		/// </summary>
		ErrorsAndWarnings = 255,
		
		/// <summary>
		/// 768 = InfoL1 (256) | InfoL2 (512). It leaves out InfoDebug (1024), which is the only
		/// difference from the named info levels.
		/// </summary>
		NonDebugInfo = 768,
	}
	
	public enum XmlInfoMsgType {
		
		/// <summary>
		/// The real message types run from 1 to 95 and lie strictly between aaaFirstMsgType (0) and
		/// zzzLastMsgType (96). A new entry placed after zzzLastMsgType would fall outside that
		/// range.
		/// </summary>
		aaaFirstMsgType = 0,
		
		AddDataOpenError = 1,
		
		AddRecordBatchErrorCount = 2,
		
		AddRecordCount = 3,
		
		AddRecordDataError = 4,
		
		AddRecordError = 5,
		
		AddRecordErrorCount = 6,
		
		AdgObjectAttrExportComplete = 7,
		
		AdgObjectAttrImportComplete = 8,
		
		AdgObjectContentExportComplete = 9,
		
		AdgObjectContentImportComplete = 10,
		
		BasePathToAbsolutePath = 11,
		
		BasePathToRelativePath = 12,
		
		BeginReadBases = 13,
		
		BeginReadCreateAttr = 14,
		
		BeginReadDataAreaDef = 15,
		
		BeginReadDbfCreateAttr = 16,
		
		BeginReadFileDef = 17,
		
		BeginReadRecords = 18,
		
		BeginReadXml = 19,
		
		BeginWriteBases = 20,
		
		BeginWriteCreateAttr = 21,
		
		BeginWriteDataAreaDef = 22,
		
		BeginWriteDir = 23,
		
		BeginWriteDirContent = 24,
		
		BeginWriteFileDef = 25,
		
		BeginWriteMemberRecords = 26,
		
		BeginWriteMembers = 27,
		
		BeginWriteText = 28,
		
		BeginWriteXml = 29,
		
		CompletedPath = 30,
		
		CreateDirIfNecessary = 31,
		
		CreateObject = 32,
		
		DataAreaCreationFailure = 33,
		
		EndReadBases = 34,
		
		EndReadCreateAttr = 35,
		
		EndReadDataAreaContent = 36,
		
		EndReadDataAreaDef = 37,
		
		EndReadDirContent = 38,
		
		EndReadFileAttr = 39,
		
		EndReadFileContent = 40,
		
		EndReadFileDef = 41,
		
		EndReadMemberContent = 42,
		
		EndReadObjectAttr = 43,
		
		EndReadText = 44,
		
		EndReadXml = 45,
		
		EndWriteBases = 46,
		
		EndWriteCreateAttr = 47,
		
		EndWriteDataAreaDef = 48,
		
		EndWriteDirContent = 49,
		
		EndWriteFileAttr = 50,
		
		EndWriteFileContent = 51,
		
		EndWriteFileDef = 52,
		
		EndWriteMember = 53,
		
		EndWriteText = 54,
		
		EndWriteXml = 55,
		
		ExceptionWriteDir = 56,
		
		ExportCompleteElementWithPath = 57,
		
		ExportingElementWithPath = 58,
		
		FileCreationFailure = 59,
		
		IgnoreExistingObject = 60,
		
		IgnoreInvalidObjectByName = 61,
		
		ImportingElementWithPath = 62,
		
		InvalidDataArea = 63,
		
		InvalidVersionAttr = 64,
		
		ObjectCreated = 65,
		
		OpCompleteIn = 66,
		
		ReadInterimRecordCount = 67,
		
		ReadInterimRecordCountClose = 68,
		
		ReadInterimRecordCountStall = 69,
		
		ReadRecordCount = 70,
		
		ReadRecordDataError = 71,
		
		ReadRecordErrorCount = 72,
		
		RenamingObject = 73,
		
		SkippingAllMembers = 74,
		
		SkippingDataArea = 75,
		
		SkippingDir = 76,
		
		SkippingDirContents = 77,
		
		SkippingElementWithPath = 78,
		
		SkippingExistingDir = 79,
		
		SkippingFile = 80,
		
		SkippingMember = 81,
		
		SkippingReadText = 82,
		
		SkippingUnknownObject = 83,
		
		SkippingOnUserRequest = 84,
		
		WriteInterimRecordCount = 85,
		
		WriteInterimRecordCountClose = 86,
		
		WriteInterimRecordCountStall = 87,
		
		WritingAttr = 88,
		
		WritingContent = 89,
		
		SkippingStarFieldRefFile = 90,
		
		StarFirstMemberExport = 91,
		
		StarFileMemberExport = 92,
		
		MergeMemberExport = 93,
		
		AbandonMemberExport = 94,
		
		SchemaValidationWarning = 95,
		
		zzzLastMsgType = 96,
	}
	
	/// <summary>
	/// Bit flags. The composite members below are unions of the single-bit members, so keep them in
	/// step when adding a bit.
	/// </summary>
	[System.Flags()]
	public enum XmlOptions {
		
		/// <summary>
		/// Default is 0, so OR-ing it in has no effect and HasFlag(Default) is true for every
		/// value.
		/// </summary>
		Default = 0,
		
		WithData = 1,
		
		WithMembers = 2,
		
		WithPhysicalFiles = 4,
		
		WithLogicalFiles = 8,
		
		WithOlePrintFiles = 16,
		
		WithDirectories = 32,
		
		WithNetPrintFiles = 64,
		
		/// <summary>
		/// 80 = WithOlePrintFiles (16) | WithNetPrintFiles (64).
		/// </summary>
		WithPrintFiles = 80,
		
		/// <summary>
		/// 92 = WithPhysicalFiles (4) | WithLogicalFiles (8) | WithOlePrintFiles (16) |
		/// WithNetPrintFiles (64). It does not include WithData, WithMembers, WithDirectories or
		/// WithDataAreas.
		/// </summary>
		WithFiles = 92,
		
		WithDataAreas = 256,
		
		/// <summary>
		/// 65535 sets every bit of the low 16, so it includes WithData, WithMembers,
		/// WithDirectories, WithDataAreas and all file kinds. It sets none of the behaviour bits
		/// from CreateObjects (65536) upward.
		/// </summary>
		WithSubObjects = 65535,
		
		/// <summary>
		/// The behaviour switches start at bit 16 (65536). This keeps them clear of the
		/// object-selection bits covered by WithSubObjects.
		/// </summary>
		CreateObjects = 65536,
		
		RetainObjectTree = 131072,
		
		IgnoreDuplicates = 262144,
		
		DontValidate = 524288,
		
		RemoveFieldReferenceInfo = 1048576,
		
		IgnoreDuplicateDirs = 2097152,
		
		UseStarFileForMbrData = 4194304,
		
		RelativeBasePaths = 16777216,
		
		SkipBadData = 33554432,
		
		OnlyOneMember = 67108864,
		
		MergeMembers = 134217728,
	}
}

namespace CYRIVO.DataGate.Client.Common {
	
	internal enum NegotiateErrorCode {
		
		/// <summary>
		/// Zero means success. Every other member is a distinct failure code.
		/// </summary>
		ne_OK = 0,
		
		ne_GssAcquireCredForServerFailed = 1,
		
		ne_NotAuthenticatedToSend = 2,
		
		ne_GssWrapForSendMessage = 3,
		
		ne_GssReleaseBufferForSendMessage = 4,
		
		ne_SocketSendUnsuccessful = 5,
		
		ne_SocketRecvUnsuccessful = 6,
		
		ne_InvalidHsMessageHeader = 7,
		
		ne_HandshakeRequestsUnsupportedNtlm = 8,
		
		ne_EimCreateHandleFailure = 9,
		
		ne_EimConnectFailure = 10,
		
		ne_EimConnectInfoQueryFailure = 11,
		
		ne_BadTokenInitDecoding = 12,
		
		ne_HandshakeInProgressSequence = 13,
		
		ne_GssMechKrb5NotSupported = 14,
		
		ne_GssBuildSpnegoTargetFailed = 15,
		
		ne_GssAcquireCredFailed = 16,
		
		ne_Krb5InitError = 17,
		
		ne_MissingMechsInHandshakeMessage = 18,
		
		ne_GssBuildSpnegoTargetNotParsed = 19,
		
		ne_GetTargetCredsFromSourceError = 20,
		
		ne_GssUnwrapFailed = 21,
		
		ne_Krb5ParseNameError = 22,
		
		ne_Krb5ccGenerateNewError = 23,
		
		ne_Krb5CCInitializeError = 24,
		
		ne_Krb5NoDefaultRealm = 25,
		
		ne_Krb5BuildClientPrincipal = 26,
		
		ne_KrbInitialTicketRequest = 27,
		
		ne_TokenRespMechType = 28,
		
		ne_EimNoTargetAssociation = 29,
		
		ne_EimInvalidTargetAssociation = 30,
		
		ne_QueryMicrosoftNegotiateSSPI = 31,
		
		ne_AcqCredServerUser = 32,
		
		ne_AcceptSecurityContext = 33,
		
		ne_CompleteAuthToken = 34,
		
		ne_QueryContextAttributesNegoInfo = 35,
		
		ne_NegotiatedImpersonationError = 36,
		
		ne_NegotiatedProtectionError = 37,
		
		ne_MessageProtectionFailure = 38,
		
		ne_MessageFrameLength = 39,
		
		ne_UnexpectedEndOfStream = 40,
		
		ne_DecryptMessageFailure = 41,
		
		ne_DecodeNtlmLength = 42,
		
		ne_DecryptNtlmData = 43,
		
		ne_VerifyNtlmSig = 44,
		
		ne_NotAuthenticated = 45,
		
		ne_ProcessingFinalTokenFailure = 46,
		
		ne_GetMicFailure = 47,
		
		ne_MissingClientReqMicResponse = 48,
		
		ne_InvalidClientReqMicResponse = 49,
		
		ne_MissingOrInvalidReqMic = 50,
		
		ne_SpnegoParseErrorJobLog = 51,
		
		ne_SpnegoParseErrorOutOfMemory = 52,
		
		ne_SpnegoParseErrorDefectiveToken = 53,
		
		ne_SpnegoParseIncomplete = 54,
		
		ne_SpnegoParseUnknownError = 55,
		
		ne_SpnegoParseInvalidToken = 56,
		
		ne_InvalidInitiatorMechlistGenerate = 57,
		
		ne_GetUserNameExFailed = 58,
		
		ne_GssKrb5Error = 59,
		
		ne_AcceptorResultInvalid = 60,
		
		ne_TruncatedHandshakeErrorMsg = 61,
		
		ne_HandshakeErrorMsg = 62,
		
		ne_CredCachMutexRelease = 63,
		
		ne_CredCacheMutexWaitTimeout = 64,
		
		ne_CredCacheMutexWaitFailure = 65,
		
		ne_CredCacheCursorError = 66,
		
		ne_CredInternError = 67,
		
		/// <summary>
		/// 1023 covers the low ten bits. AND-ing a value with it keeps a code from 0 to 1023, which
		/// covers every code above (0 to 67).
		/// </summary>
		ne_Mask = 1023,
	}
}

namespace CYRIVO.DataGate.Client.CopyData {
	
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	internal enum BcpDirection {
		
		In = 0,
		
		Out = 1,
		
		QueryOut = 2,
		
		Format = 3,
	}
	
	/// <summary>
	/// Current is 0, so default(BcpOldVersions) is Current.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	internal enum BcpOldVersions {
		
		Current = 0,
		
		V_60 = 1,
		
		V_65 = 2,
		
		V_70 = 3,
	}
	
	public enum CopyMemberOptions {
		
		Add = 0,
		
		Replace = 1,
		
		UpdateAdd = 2,
	}
	
	/// <summary>
	///Specifies method of accessing the file calling ExportData
	///</summary>
	public enum ExportAccessMode {
		
		/// <summary>
		///Access file using optimal RRN options.
		///</summary>
		RRN = 0,
		
		/// <summary>
		///Access file based on Key.
		///</summary>
		Key = 1,
		
		/// <summary>
		///Ignore the physical sequence and access it based
		///on the SQL WHERE logic. RowSelection must not be empty.
		///</summary>
		Query = 2,
	}
	
	/// <summary>
	/// These values are not marked as flags, but Both (3) equals Leading (1) | Trailing (2)
	/// numerically.
	/// </summary>
	public enum RemoveBlankOption {
		
		None = 0,
		
		Leading = 1,
		
		Trailing = 2,
		
		Both = 3,
	}
}

namespace CYRIVO.DataGate.Client.DatabaseLabel {
	
	using System;
	
	
	/// <summary>
	/// Bit flags on int. The high flags use the top bits, so a combined value can be negative.
	/// </summary>
	[System.Flags()]
	internal enum DgLabelFlags {
		
		dgLF_ValidFlags = 1,
		
		dgLF_Level20 = 2,
		
		dgLF_IsOpen = 4,
		
		dgLF_BeingFixed = 8,
		
		dgLF_UniqueQTemp = 16,
		
		/// <summary>
		/// -2147483648 is int.MinValue, the sign bit. Any value with AutoRecover set is negative,
		/// so test it with a bitwise AND and never with "&gt; 0".
		/// </summary>
		dgLF_AutoRecover = -2147483648,
		
		/// <summary>
		/// 1073741824 is bit 30.
		/// </summary>
		dgLF_Offline = 1073741824,
		
		/// <summary>
		/// 536870912 is bit 29.
		/// </summary>
		dgLF_Maintenance = 536870912,
		
		/// <summary>
		/// 268435456 is bit 28.
		/// </summary>
		dgLF_Private = 268435456,
	}
	
	public interface ILabel {
		
		/// <summary>
		/// LabelFlags packs the same states that the bool properties below expose one by one.
		/// </summary>
		[System.Obsolete("Deprecated encoded form of information provided by ILabel.")]
		int LabelFlags {
			get;
		}
		
		string Text {
			get;
			set;
		}
		
		string Name {
			get;
			set;
		}
		
		string RootPath {
			get;
			set;
		}
		
		bool Level20 {
			get;
			set;
		}
		
		bool UniqueQtemp {
			get;
			set;
		}
		
		bool AutoRecover {
			get;
			set;
		}
		
		bool IsOpen {
			get;
		}
		
		bool Offline {
			get;
		}
		
		bool Maintenance {
			get;
		}
		
		bool Private {
			get;
		}
	}
}

namespace CYRIVO.DataGate.Common {
	
	using System;
	using System.IO;
	using System.Diagnostics;
	using System.Data.OleDb;
	using System.Collections.Generic;
	using System.Data;
	using System.Collections;
	using System.Linq;
	
	
	/// <summary>
	/// Bit flags. The composite members are unions of the single bits. Since no member is 0,
	/// default(AccessMode) has no name.
	/// </summary>
	[System.Flags()]
	public enum AccessMode {
		
		Read = 128,
		
		Write = 64,
		
		Change = 4,
		
		Delete = 8,
		
		Arrival = 2,
		
		SetLLAsILE = 1,
		
		CacheWrites = 32,
		
		CommitmentControl = 16,
		
		PrintPreview = 256,
		
		VarBuffer = 512,
		
		/// <summary>
		/// 96 = Write (64) | CacheWrites (32).
		/// </summary>
		WriteCache = 96,
		
		/// <summary>
		/// 98 = WriteCache (96) | Arrival (2).
		/// </summary>
		WriteCacheArrival = 98,
		
		/// <summary>
		/// 192 = Read (128) | Write (64).
		/// </summary>
		ReadWrite = 192,
		
		/// <summary>
		/// 224 = ReadWrite (192) | CacheWrites (32).
		/// </summary>
		ReadWriteCache = 224,
		
		/// <summary>
		/// 204 = Read (128) | Write (64) | Delete (8) | Change (4).
		/// </summary>
		RWCD = 204,
		
		/// <summary>
		/// 236 = RWCD (204) | CacheWrites (32).
		/// </summary>
		RWCDCache = 236,
		
		/// <summary>
		/// 108 = Output (76) | CacheWrites (32).
		/// </summary>
		OutputCache = 108,
		
		/// <summary>
		/// 76 = Write (64) | Delete (8) | Change (4), which is RWCD without Read.
		/// </summary>
		Output = 76,
	}
	
	public enum AccessResult {
		
		OK = 0,
		
		NotFound = 1,
	}
	
	public enum AdgObjectTypes : byte {
		
		Directory = 68,
		
		File = 70,
		
		Member = 77,
		
		DataArea = 83,
		
		Catalog = 89,
	}
	
	public enum AdgSubTypes : byte {
		
		Unknown = 0,
		
		DataAreaDec = 68,
		
		DataAreaLgl = 66,
		
		DataAreaChr = 67,
		
		Join = 74,
		
		Local = 76,
		
		Merge = 77,
		
		Physical = 80,
		
		SqlLogical = 81,
		
		Remote = 82,
		
		Simple = 83,
		
		System = 89,
		
		Array = 91,
		
		OlePrint = 79,
		
		NetPrint = 78,
	}
	
	internal enum ApxLibraryTypes : byte {
		
		Undefined = 0,
		
		CLASSES_ROOT = 1,
		
		COM = CLASSES_ROOT,
		
		CURRENT_USER = 2,
		
		LOCAL_MACHINE = 3,
		
		USERS = 4,
		
		ASSEMBLY = 5,
		
		DotNetAssemblySysWinforms = ASSEMBLY,
		
		HostDotNet = 6,
		
		DIRECT = 32,
	}
	
	/// <summary>
	/// Bit flags. Use, Change and All are unions of the single authorities below.
	/// </summary>
	[System.Flags()]
	public enum AuthorityTypes {
		
		/// <summary>
		/// Exclude is 0. It cannot be combined with other bits, and HasFlag(Exclude) is true for
		/// every value, so test it with equality.
		/// </summary>
		Exclude = 0,
		
		/// <summary>
		///Required to obtain the data within an object
		///</summary>
		Read = 1,
		
		/// <summary>
		///Required to add data to a file.
		///</summary>
		Add = 2,
		
		/// <summary>
		///Required to edit data within a file.
		///</summary>
		Update = 4,
		
		/// <summary>
		///Required to remove data from a file.
		///</summary>
		Delete = 8,
		
		/// <summary>
		///Required to run a program or invoke a routine.
		///</summary>
		Execute = 16,
		
		Operational = 32,
		
		/// <summary>
		///Required to determine if the object exists within DataGate. Note however, this permission does not
		///mean they can actually see the contents of that object
		///</summary>
		Existence = 64,
		
		/// <summary>
		///Required to add or remove access to an object.
		///</summary>
		Alter = 128,
		
		Management = 256,
		
		/// <summary>
		/// 49 = Operational (32) | Execute (16) | Read (1).
		/// </summary>
		Use = 49,
		
		/// <summary>
		/// 46 = Operational (32) | Delete (8) | Update (4) | Add (2). It does not include Read.
		/// </summary>
		Change = 46,
		
		/// <summary>
		/// 511 sets all nine single bits, from Read (1) through Management (256).
		/// </summary>
		All = 511,
	}
	
	/// <summary>
	/// Bit flags. The values reported in the ValidFields properties are combinations of these, so a
	/// field should be tested with a bitwise AND before it is read.
	/// </summary>
	[System.Flags()]
	public enum ClientNameFields {
		
		ID = 1,
		
		Job = 2,
		
		ServerUser = 4,
		
		User = 8,
		
		Process = 16,
		
		Monitor = 32,
		
		/// <summary>
		/// 29 = Process (16) | User (8) | ServerUser (4) | ID (1). It leaves out Job (2).
		/// </summary>
		AllAtlas = 29,
		
		/// <summary>
		/// 31 = ID | Job | ServerUser | User | Process (1 + 2 + 4 + 8 + 16). It does not include
		/// Monitor.
		/// </summary>
		AllDatagate = 31,
		
		/// <summary>
		/// 7 = ID (1) | Job (2) | ServerUser (4).
		/// </summary>
		All400Host = 7,
		
		/// <summary>
		/// 63 is every field including Monitor (32).
		/// </summary>
		All = 63,
	}
	
	internal enum CondType {
		
		NONE = 0,
		
		EQ = 61,
		
		GT = 62,
		
		LT = 60,
		
		NEQ = 35,
		
		GTEQ = 125,
		
		LTEQ = 123,
		
		AND = 38,
		
		OR = 124,
		
		ALLT = 84,
		
		ALLF = 70,
	}
	
	[System.Flags()]
	public enum CopyDataOptions {
		
		CreateFile = 1,
		
		ByRRN = 2,
		
		Compress = 4,
		
		Reserved1 = 8,
		
		MapFieldsByIndex = 32,
		
		MapFieldsWithDrop = 128,
		
		MapFields = 256,
		
		MapNoCheck = 512,
		
		KeepReferenceInfo = 1024,
	}
	
	/// <summary>
	/// Bit flags on a byte.
	/// </summary>
	[System.Flags()]
	public enum DataDirection : byte {
		
		None = 0,
		
		Input = 1,
		
		Output = 2,
		
		/// <summary>
		/// 3 = Input (1) | Output (2), so HasFlag(Input) and HasFlag(Output) are both true for it.
		/// </summary>
		InputOutput = 3,
	}
}
