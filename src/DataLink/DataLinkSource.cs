/*
 * Opens and manages one client session to a remote database server. Open negotiates the session
 * over a ClientDataLink: it checks the peer protocol version, sends the database name, credentials
 * and client details, then reads back feature flags and character tables. It keeps the open link
 * in m_dataLink, which every later call reaches through CurrentDataLink. After a successful Open
 * and PostOpenInit, the other members create file accessors (block, record or SQL Server bulk
 * copy) and run transaction calls on that same link. Older peers are driven through host commands
 * instead of protocol messages.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;

using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Client.Common;
using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Common.Util;
using CYRIVO.DataGate.DataLink;
using CYRIVO.DataGate.DataLink.Text;
using CYRIVO.DataGate.Providers;
using CYRIVO.DataGate.SqlServer;

namespace CYRIVO.DataGate.DataLink
{
	internal class DataLinkSource : ISourceProvider, ICancelerProvider, IDisposable, IDataLinkPropsProvider
	{
#region Fields
		/// <summary>
		/// The live session link. It is replaced on Open and ResetConnection and set to null on
		/// Dispose, so readers go through GetCurrentDataLink, which locks on it.
		/// </summary>
		private ClientDataLink m_dataLink;
		/// <summary>
		/// Option bits sent with OpenDatabase. They build up across Open calls because
		/// LabelIsServerName is OR-ed in and never cleared.
		/// </summary>
		private ServerOpenOptions m_serverOpenOptions;
		/// <summary>
		/// Connection handed in by PostOpenInit. ExecAs400Cmd needs it to run host programs.
		/// </summary>
		private AdgConnection m_parentConnection;
		/// <summary>
		/// Source of the cancellation token. It points at the new link before the handshake starts,
		/// so a cancel can reach an Open that is still in progress.
		/// </summary>
		private ICancelerProvider m_canceler;
#endregion

#region Construction
		public DataLinkSource() { OpenOptions = OpenOptions.Default; }
		/// <summary>
		/// The finalizer only drops references. Closing the link and the bulk-copy connection
		/// happens only through Dispose().
		/// </summary>
		~DataLinkSource()                        { Dispose(false); }					
#endregion

#region ISourceProvider Members

		#region Object Properties
		/// <summary>
		/// Returns null rather than throwing when the link is missing or disposed.
		/// </summary>
		public IDataLinkProps DataLink
		{
			get
			{
				ClientDataLink dataLink;
				return GetCurrentDataLink(out dataLink) ? dataLink : null;
			}
		}

		/// <summary>
		/// For internal use only.<para/>
		/// Gets or sets OpenAccessRpg value.<para/>
		/// An AdgConnection must first be opened.<para/>
		/// An ObjectDisposedException is thrown if the connection has been closed.<para/>
		/// This property is not part of the provider interface.<para/>
		/// </summary>
		internal OpenAccessRpg OpenAccessRpg
		{ 
			get { return CurrentDataLink.OpenAccessRpg; }
			set { CurrentDataLink.OpenAccessRpg = value;}
		}

		internal int DeviceCodePageID { get { return CurrentDataLink.PeerDeviceCodePageID; }}

		/// <summary>
		/// Reads m_dataLink directly, without the disposal check that CurrentDataLink applies.
		/// </summary>
		internal ProtoLevel PeerVersion {get { return m_dataLink.PeerVersion;} } 
		internal static ProtoLevel CurrentVersion { get { return ClientDataLink.CurrentVersion;} } 

		public bool SupportsMultiMember { get { return CurrentDataLink.SupportsMultiMember; } }
		internal int PeerAltCodePageID { get { return CurrentDataLink.PeerAltCodePageID; } }

		public IChannelSecurity ChannelSecurity
		{
			// Each get rewrites the channel's security state. A user other than the star-domain
			// user is marked as user/password; the star-domain user becomes a security token, but
			// only if no type was set yet. IsAuthenticated mirrors IsOpen.
			get
			{
				var sec = m_dataLink?.Channel?.Security;
				if (sec != null)
				{
					if (!StringComparer.OrdinalIgnoreCase.Equals(UserPasswordCredential.StarDomain.User, ServerUser))
					{
						sec.AuthenticationType = AuthenticationType.UserPassword;
						sec.IsAuthenticated = IsOpen;
					}
					else if (sec.AuthenticationType == AuthenticationType.None)
					{
						sec.AuthenticationType = AuthenticationType.SecurityToken;
						sec.IsAuthenticated = IsOpen;
					}
				}
				return sec;
			}
		}
		#endregion

		#region Meth: Open, ...
		public void Open(SourceProfile name, CancellationToken ct)
		{
			Open(name, null, null, OpenOptions.Default, null, ct);
		}
		
		/// <summary>
		/// Throws dgEINTERNAL if already open. SourceProfile, ServerUser and OpenOptions are set
		/// only after every handshake step succeeds, so a failed Open leaves IsOpen false.
		/// </summary>
		public void Open(SourceProfile name, IExchange5250 exchange5250, OpenAccessRpg openAccessRpg, OpenOptions openOptions, string openInfo, CancellationToken ct)
		{
			if (IsOpen) throw new dgException(dgErrorNumber.dgEINTERNAL);		

			UserPasswordCredential upc;
			name.Credential.ThrowIfNotUserPassword(out upc);
			var user = upc.User;
			// Works on a copy, so the finally block can dispose it without touching the profile's
			// credential.
			var password = upc.Password.Copy();
			try
			{
				if(password != null) password.MakeReadOnly();
				SecureString userPasswordOut;
				// A prompt that returns a password replaces the copy. Otherwise a null password
				// becomes an empty read-only SecureString, so later code never sees null.
				if (Interactive.StarPrompt("Please enter a valid User and Password for system: " + name.Server, ref user, out userPasswordOut))
				{
					if(password != null) password.Dispose();
					password = userPasswordOut;
				}
				else if(password == null)
				{
					password = new SecureString();
					password.MakeReadOnly();
				}

				// An alternate encoding is used only when the profile names one that
				// AltEncodingLoader can resolve; otherwise the system default encoding is used.
				Encoding ipEncoding = Encoding.Default;
				if (!string.IsNullOrEmpty(name.AltEncodingName)
							&& AltEncodingLoader.GetEncoding(name.AltEncodingName) != null)
				{
					AltEncoding altEncoding = AltEncodingLoader.GetEncoding(name.AltEncodingName);
					altEncoding.EncoderDefaultProps = name.AltEncoderProps;
					altEncoding.DecoderDefaultProps = name.AltDecoderProps;
					ipEncoding = altEncoding;
				}

				string serverName = name.Server;
				string ServerDbName = name.Label;
				dgPalType palType;
				if(StringComparer.OrdinalIgnoreCase.Equals(name.PlatformAttribute, "*SQLOLEDB"))
				{
					palType = dgPalType.SqlOleDb;
					// For *SQLOLEDB the server string may carry a database name after a file
					// separator. With a separator between them, "SRV" and "Sales" become the
					// server and the database, overriding the profile label.
					var serverEtc = serverName.Split(PathUtil.FileSeparators, 2);
					if (serverEtc.Length > 1)
					{
						serverName = serverEtc[0];
						ServerDbName = serverEtc[1];
					}
				}
				else
				{
					palType = dgPalType.Atlas;
				}

				// The new link is initialized before the old one is disposed, and SyncGuard holds
				// it for the whole handshake.
				var newDataLink = new ClientDataLink(ipEncoding, exchange5250, name.SslOptions, name.SslCertificateName, ct);
				m_canceler = newDataLink;
				using (new SyncGuard<DataLink>(newDataLink))
				{
					newDataLink.Initialize(serverName, name.Port, palType);
					if (m_dataLink != null && !m_dataLink.IsDisposed)
					{
						m_dataLink.Dispose();
					}
					m_dataLink = newDataLink;
					m_dataLink.OpenAccessRpg = openAccessRpg;

					// Rejects peers below this version threshold, apart from Ver34. SQL OLE DB
					// sources further need Ver38_SqlOleDb.
					if (m_dataLink.PeerVersion < ProtoLevel.Ver7_0 && m_dataLink.PeerVersion != ProtoLevel.Ver34)
					{
						throw new dgException(dgErrorNumber.dgEOLDSERVER);
					}

					if (palType == dgPalType.SqlOleDb && m_dataLink.PeerVersion < ProtoLevel.Ver38_SqlOleDb)
					{
						throw new dgException(dgErrorNumber.dgEOLDSERVER);
					}

					int procId = CurrentProcess.Id;
					string procIdString = procId.ToString(CultureInfo.InvariantCulture);
					var processInfo = AppDomain.CurrentDomain.FriendlyName;
					string authModuleName;
					if (CurrentProcess.TryGetAuthoritativeProcessName(out authModuleName))
						processInfo += ", " + authModuleName;
					var pcName = Environment.MachineName;
					var pcUser = Environment.UserName;
					// For example, "HOST:4120 user [App.exe]", with ", " and the authoritative
					// module name added inside the brackets when one is found.
					String clientInfo = pcName + ":" + procIdString + " " + pcUser + " [" + processInfo + "]";
					object clientSecurity = null;
					// Only the star-domain user gets a ClientSecurity context. The catch below
					// uses it to turn a failed open into the security context's own error.
					if (StringComparer.OrdinalIgnoreCase.Equals(UserPasswordCredential.StarDomain.User, user))
					{
						var cs = ClientSecurity.NewClientSecurity(m_dataLink, serverName, name.ServicePrincipalName);
						cs.InitContext();
						clientSecurity = cs;
					}

					// When the label was not replaced from the server string, and the server is
					// not *LOCAL and has no dot, the server name itself is sent as the database
					// name. The LabelIsServerName flag tells the peer so.
					if (m_dataLink.PeerVersion >= ProtoLevel.Ver40
						 && palType == dgPalType.SqlOleDb
						 && !StringComparer.OrdinalIgnoreCase.Equals("*LOCAL", serverName)
						 && StringComparer.OrdinalIgnoreCase.Equals(ServerDbName, name.Label)
						 && ClrStringHelpers.IndexOfOrdinal(serverName, '.') < 0)
					{
						ServerDbName = serverName;
						m_serverOpenOptions |= ServerOpenOptions.LabelIsServerName;
					}
					try
					{
						// QueryDatabaseName is always cleared before sending. For example, 0x06
						// (QueryDatabaseName | LabelIsServerName) is sent as 0x04.
						int opts = ((int)m_serverOpenOptions) & (~(int)ServerOpenOptions.QueryDatabaseName);
						if (m_dataLink.PeerVersion < ProtoLevel.Ver39)
						{ 
							// Ver38_SqlOleDb... fall here
							using (var ciderName = SecureStringHelper.Init(new SecureString(), password.Length))
							{
								// Peers below Ver39 receive the string left in ciderName by
								// Apples.Cider in place of the raw password.
								Apples.Cider(ciderName, password, ciderName.Length);
								m_dataLink.CallOutParms(MsgID.OpenDatabase, 0, delegate (DataLink dl)
									{
										NameWrap.Put(dl, ServerDbName);
										NameWrap.Put(dl, user);
										NameWrap.Put(dl, SecureStringHelper.ToUnsecureString(ciderName));
										NameWrap.Put(dl, pcName);
										NameWrap.Put(dl, pcUser);
										PathWrap.Put(dl, clientInfo);
										IntWrap.Put(dl, opts);
									});
							}
						}
						else
						{
							// Interactive is set whenever a 5250 exchange is present.
							// DoNotStartServer takes precedence over StartServerIfUnlimited when
							// both are requested.
							if (exchange5250 != null)
								opts |= (int)ServerOpenOptions.Interactive;
							if (openOptions != OpenOptions.Default)
							{
								if ((openOptions & OpenOptions.DoNotStartServer) != 0)
									opts |= (int)ServerOpenOptions.DoNotStartServer;
								else if ((openOptions & OpenOptions.StartServerIfUnlimited) != 0)
									opts |= (int)ServerOpenOptions.StartServerIfUnlimited;
							}
							// Each newer protocol level appends fields to the same message:
							// openInfo from Ver39_2, then device serial/client/server from
							// Ver39_3. Only that last form handles the reply through
							// ProcOpenDbResponse.
							if (m_dataLink.PeerVersion < ProtoLevel.Ver39_2)
							{
								m_dataLink.CallOutParms(MsgID.OpenDatabase, 0, delegate (DataLink dl)
									{
										PasswordType passwordType = upc.PasswordType;
										NameWrap.Put(dl, ServerDbName);
										NameWrap.Put(dl, user);
										new PasswordWrap(password, passwordType).Write(dl);
										NameWrap.Put(dl, pcName);
										NameWrap.Put(dl, pcUser);
										PathWrap.Put(dl, clientInfo);
										IntWrap.Put(dl, opts);
									});
							}
							else if (m_dataLink.PeerVersion < ProtoLevel.Ver39_3)
							{
								m_dataLink.CallOutParms(MsgID.OpenDatabase, 0, delegate (DataLink dl)
									{
										PasswordType passwordType = upc.PasswordType;
										NameWrap.Put(dl, ServerDbName);
										NameWrap.Put(dl, user);
										new PasswordWrap(password, passwordType).Write(dl);
										NameWrap.Put(dl, pcName);
										NameWrap.Put(dl, pcUser);
										PathWrap.Put(dl, clientInfo);
										IntWrap.Put(dl, opts);
										DgStringWrap.Put(dl, openInfo ?? string.Empty);
									});
							}
							else
							{
								string deviceClient = string.Empty, deviceServer = string.Empty, deviceSN = string.Empty;
								if (exchange5250 != null)
								{
									exchange5250.GetDeviceInfo(out deviceSN, out deviceClient, out deviceServer);
								}
								m_dataLink.Call(MsgID.OpenDatabase, 0,
										delegate (DataLink dl)
										{
											PasswordType passwordType = upc.PasswordType;
											NameWrap.Put(dl, ServerDbName);
											NameWrap.Put(dl, user);
											new PasswordWrap(password, passwordType).Write(dl);
											NameWrap.Put(dl, pcName);
											NameWrap.Put(dl, pcUser);
											PathWrap.Put(dl, clientInfo);
											IntWrap.Put(dl, opts);
											DgStringWrap.Put(dl, openInfo ?? string.Empty);
											DgStringWrap.Put(dl, deviceSN);
											DgStringWrap.Put(dl, deviceClient);
											DgStringWrap.Put(dl, deviceServer);
										},
										delegate (DataLink dl)
										{
											var is5250 = exchange5250 != null;
											m_dataLink.ProcOpenDbResponse(is5250);
										}, null);
							}
						}
					}
					catch (Exception ex)
					{
						var cs = clientSecurity as ClientSecurity;
						if (cs != null) {
							var secEx = cs.GetContextError(ex);
							if (secEx != null) throw secEx;
						}
						throw;
					}

					// The reads below must follow the server's reply order: feature byte,
					// character tables, alternate code page, then device code page. Each one is
					// present only for the versions tested.
					if (m_dataLink.PeerVersion >= ProtoLevel.Ver39_4 ||
							(m_dataLink.PeerVersion >= ProtoLevel.Ver37 && m_dataLink.PeerVersion < ProtoLevel.Ver39_3Patch))
					{
						var scMulti = new ByteWrap((byte)ServerFlagsEx.None);
						scMulti.Read(m_dataLink);
						var featureFlags = (ServerFlagsEx)scMulti.Value;
						m_dataLink.SupportsMultiMember = (featureFlags & ServerFlagsEx.SupportsMultiMember) == ServerFlagsEx.SupportsMultiMember;
					}
					else if (palType != dgPalType.SqlOleDb || m_dataLink.PeerVersion >= ProtoLevel.Ver8_1_9)
                        m_dataLink.SupportsMultiMember = true;

					// Translation tables are read only when the server code page is not Unicode.
					// Note the read order ctr1, ctr2, tbl.
					if (m_dataLink.ServerCodePage != Encoding.Unicode.CodePage)
					{
						var ctr1 = new IntWrap(0);
						var tbl = new ByteArray(256);
						var ctr2 = new ByteArray(256);
						ctr1.Read(m_dataLink);
						ctr2.Read(m_dataLink);
						tbl.Read(m_dataLink);
						m_dataLink.ResetCharlator(ctr1.Value, ctr2.Value, tbl.Value);
					}

					bool bIsAltEncoding = false;
					if (m_dataLink.PeerVersion > ProtoLevel.Ver36)
					{
						var ctr1 = new IntWrap(0);
						ctr1.Read(m_dataLink);
						m_dataLink.PeerAltCodePageID = ctr1.Value;

						// A chosen alternate encoding must match the peer's alternate code page,
						// otherwise the open fails with dgEsNOCODEPAGE.
						if (ipEncoding is AltEncoding)
						{
							if (ipEncoding.CodePage != ctr1.Value)
								throw new dgException(dgErrorNumber.dgEsNOCODEPAGE);
							bIsAltEncoding = true;
						}
					}

					if (m_dataLink.PeerVersion >= ProtoLevel.Ver36d)
					{
						var ctr1 = new IntWrap(0);
						ctr1.Read(m_dataLink);
						m_dataLink.PeerDeviceCodePageID = ctr1.Value;
					}

					m_dataLink.Channel.IOStream.Prepare();

					if (DataLink.PeerVersion > ProtoLevel.Ver36)
					{
						// Sends the local file separators, plus a flag for newer peers saying
						// whether the alternate encoding is active.
						m_dataLink.SndRcvParms(
								dl =>
								{
									DgStringWrap.Put(dl, new string(PathUtil.FileSeparators));
									IntWrap.Put(dl, bIsAltEncoding ? 1 : 0);
								},
								dl => { });
					}
					else
					{
						var fileSep = new string(PathUtil.FileSeparators);
						m_dataLink.SndRcvParms(new DgStringWrap(fileSep).Write,
								dl => { });
					}

					// The separators above must go out under the previous translation, so the
					// switch to the alternate code page comes only afterwards.
					if (bIsAltEncoding)
					{ // reset after we send the paths portion.
						m_dataLink.ResetCharlator(ipEncoding.CodePage, null, null);
					}

				}

				SourceProfile = (SourceProfile)name.Clone();
				ServerUser = user;
			}
			finally
			{
#pragma warning disable 0219 // unused
				// Disposes the working password copy or the prompted one, on success and on
				// failure alike.
				using (password) {}
#pragma warning restore 0219
			}
			OpenOptions = openOptions;
		}

		public void PostOpenInit(AdgConnection cn) { m_parentConnection 	= cn; }
		public void ChangeCurrentLibl(string[] newLibl) { LibraryList.SetCurrentUserLibs(newLibl, this); }

		/// <summary>
		/// Every get costs a QueryDatabase round trip and returns a fresh object.
		/// </summary>
		public DatabaseAttributes DatabaseAttributes
		{
			get
			{
				var dbProps = new DatabaseAttributes();
				new NetDatabaseAttr(dbProps);
				m_dataLink.CallInParms(MsgID.QueryDatabase, new NetDatabaseAttr(dbProps).Read, null);
				return dbProps;
			}
		}

		/// <summary>
		/// Runs only when open and the peer is above this version. Under the link's lock it clears
		/// OpenAccessRpg and swaps in the link returned by Reset. Returns true only if the reset
		/// message succeeds; a dgException yields false.
		/// </summary>
		public bool ResetConnection()
		{
			bool closedSomething = false;
			if (IsOpen && m_dataLink.PeerVersion > ProtoLevel.Ver6_9)
			{
				try
				{
					lock (m_dataLink)
					{
						m_dataLink.OpenAccessRpg = null;
						var newDataLink = m_dataLink.Reset() as ClientDataLink;
						newDataLink.Call(MsgID.ResetConnection, null);
						m_dataLink = newDataLink;
						closedSomething = true;
					}
				}
				catch (dgException) { }
			}
			return closedSomething;
		}

		public void Close()		{ Dispose();	}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// With isDisposing false, only references are cleared. ClearPool runs before Dispose so
		/// pooled physical connections for the bulk-copy connection are dropped too.
		/// </summary>
		protected virtual void Dispose(bool isDisposing)
		{
			if (isDisposing)
			{
				if (m_dataLink != null)
					m_dataLink.Close();
				if (SourceProfile != null)
					SourceProfile.Dispose();
				if (SqlBulkWriteFileConnection != null)
				{
                    SqlConnection.ClearPool(SqlBulkWriteFileConnection);
                    SqlBulkWriteFileConnection.Dispose();
					SqlBulkWriteFileConnection = null;
				}
			}

			m_dataLink = null;
			SourceProfile = null;
			m_parentConnection = null;
		}

		public bool IsOpen
		{
			get
			{
				ClientDataLink _;
				return SourceProfile != null && GetCurrentDataLink(out _);
			}
		}

		public SourceProfile SourceProfile {get; private set;}
		public SqlConnection SqlBulkWriteFileConnection {get; set;}
		public string ServerUser {get; private set;}

		public TimeSpan IdleTime { get; set; }
		#endregion

		#region helpers
		/// <summary>
		/// The null test is repeated inside the lock because another thread may replace or dispose
		/// the link meanwhile. A null link makes the ?. test come out true, so it returns false.
		/// </summary>
		private bool GetCurrentDataLink(out ClientDataLink cdl)
		{
			cdl = null;
			if (m_dataLink == null) return false;

			lock (m_dataLink)
			{
				if (m_dataLink?.IsDisposed != false) return false;

				cdl = m_dataLink;
				return true;
			}
		}

		internal ClientDataLink CurrentDataLink
		{
			get
			{
				ClientDataLink currentDataLink;
				if(!GetCurrentDataLink(out currentDataLink))
					throw new ObjectDisposedException("CurrentDataLink");
				return currentDataLink;
			}
		}

		public Encoder Encoder { get { return m_dataLink.Encoder; } }
		public Decoder Decoder { get { return m_dataLink.Decoder; } }

		public CancellationToken Canceler
		{
			get { return m_canceler == null ? System.Threading.CancellationToken.None : m_canceler.Canceler; }
		}

		/// <summary>
		/// With no link, CancellationToken.None is accepted silently and any other token throws.
		/// </summary>
		public void SetCanceler(CancellationToken ct)
		{
			if (m_dataLink == null)
			{
				if (ct == CancellationToken.None) return;
				throw new InvalidOperationException(MiscMessages.AdgConnection_DatabaseNotOpen);
			}
			m_dataLink.SetCanceler(ct);
			m_canceler = m_dataLink;
		}
		#endregion

#endregion // ISourceProvider interface

#region Meth: MakeFileDataProvider !
		/// <summary>
		/// Decision order: NetPrint gives NetPrintFile; a nonzero BlockingFactor gives bulk copy or
		/// BlockFile; anything else gives AccessFile. OlePrint and non-file objects are rejected.
		/// </summary>
		public IFileData MakeFileDataProvider(IFileObject fileObj, string memberName/*optional*/, AccessMode mode, FileOpenAttr openAttr, ref AdgDataSet ds)
		{
			var file = fileObj as FileObject;
			if (fileObj.AdgObjectType != AdgObjectTypes.File || file == null)
				// A valid file object is required.
				throw new dgException(dgErrorNumber.dgEaNOFILE);

			IFileData fd = null;

			if (fileObj.AdgSubType == AdgSubTypes.OlePrint)
				throw new dgException(dgErrorNumber.dgEcINVFILETYPE);

			if (fileObj.AdgSubType == AdgSubTypes.NetPrint)
				fd = new NetPrintFile(file.PrintCreationAttr);
			else if (openAttr.ContainsKey("BlockingFactor") && openAttr.BlockingFactor != 0)
			{
				if (mode == AccessMode.WriteCache || mode == AccessMode.WriteCacheArrival)
				{
					// Bulk copy is chosen only for write-cache modes on *SQLOLEDB sources, and
					// only when AdgFactory.AppUseBulkCopyByDefault is set.
					if(StringComparer.OrdinalIgnoreCase.Equals(SourceProfile.PlatformAttribute, "*SQLOLEDB")
								&& AdgFactory.AppUseBulkCopyByDefault)
					{
						SqlObjectName sqlObjectName = default(SqlObjectName);
						bool useMember = false;
						if (SupportsMultiMember)
						{
							var fileCreationAttr = file.CreationAttributes?.FirstChild;
							if (fileCreationAttr != null)
							{
								// A member table is targeted only when maxMembers parses above 1,
								// for example "3". "*FIRST" takes the first member; any other name
								// must match a member Basename, or dgEmMNOTFND is thrown.
								var maxMembersAttr = fileCreationAttr.Attributes["maxMembers"];
								int maxMembers;
								if (maxMembersAttr != null && !string.IsNullOrEmpty(maxMembersAttr.Value)
											&& Int32.TryParse(maxMembersAttr.Value, out maxMembers) && maxMembers > 1)
								{
									Func<IMember, bool> predicate;
									if (StringComparer.OrdinalIgnoreCase.Equals("*FIRST", memberName))
										predicate = m => true;
									else predicate = m => StringComparer.OrdinalIgnoreCase.Equals(m.Basename, memberName);
									var member = file.MemberObjects.FirstOrDefault(predicate);
									if (member == null)
										throw new dgException(dgErrorNumber.dgEmMNOTFND);
									if (!(SqlObjectName.TryParse(member.NameOnServer, out sqlObjectName)))
										throw new dgException(dgErrorNumber.dgEmINVMEMBNAME);
									useMember = true;
								}
							}
						}
						// Otherwise the server-side name is parsed; on older peers or a parse
						// failure, the resolved path is split into catalog and object, with no
						// schema.
						if (!useMember && (PeerVersion < ProtoLevel.Ver8_1_5 || !SqlObjectName.TryParse(fileObj.NameOnServer, out sqlObjectName)))
						{
							StringBuilder catalog, id;
							PathUtil.SplitName(fileObj.ResolvePathName(), out catalog, out id);
							sqlObjectName = new SqlObjectName(catalog.ToString(), null, id.ToString());
						}
						fd = new SqlBulkWriteFile(this, sqlObjectName, file.FileAttr);
					}
				}
				// Write-cache requests that did not qualify for bulk copy, and all other modes,
				// fall back to a block file.
				if (fd == null)
					fd = BlockFile.NewBlockFile(CurrentDataLink, file.FileAttr, openAttr.BlockingFactor, mode);
				}
			else
				fd = new AccessFile(CurrentDataLink);

			// Get the description of the file/member from the server.
			if (ds == null)
			{
				var dsOpts = DataSetOptions.FieldsAsAttributes;
				ds = file.GetAdgDataSet(dsOpts);
			}
			// The file object will handle any link to ds.
			var fileData = fd as IDataLinkFileData;
			// A provider that already has a marshaller keeps it; otherwise one is built over ds,
			// which is fetched with fields as attributes when the caller passed null.
			if (fileData.CurrentMarshaller == null)
				fileData.CurrentMarshaller = new GenericDataLinkDataSet.GenericMarshaller(ds, file.FileAttr, this);

			return fd;
		}
#endregion

#region Misc ops
		/// <summary>
		/// Runs a command through QCMDEXC on the library list, passing the text and its length as
		/// packed(15,5). For example, "ENDCMTCTL" goes with length 9. Requires PostOpenInit to have
		/// set m_parentConnection.
		/// </summary>
		void ExecAs400Cmd(string cmd)
		{
			ProgParmType commandType = new ProgParmType("Command",0,FieldType.NewChar(cmd.Length));
			ProgParmType lengthType = new ProgParmType("Length",0,FieldType.NewPacked(15,5));

			ProgParm commandParm = new ProgParm(commandType, DataDirection.Input);
			ProgParm lengthParm = new ProgParm(lengthType, DataDirection.Input);
			using (var pgm = new As400Program(m_parentConnection,"*LIBL/QCMDEXC"))
			{
				pgm.AppendParm(commandParm);
				pgm.AppendParm(lengthParm);			
				pgm.ObjectToParm(commandParm, cmd, 0);
				pgm.ObjectToParm(lengthParm, cmd.Length, 0);
				pgm.Execute();
			}
		}
#endregion

#region Transaction ops

		/// <summary>
		/// Does nothing when closed. Peers below Ver36j get a STRCMTCTL host command; newer peers
		/// get a StartTransaction message.
		/// </summary>
		public void StartTransaction(TransactionLevel level, TransactionAttributes attr, string name, string options)
		{
			if (!IsOpen) { return; }

			if (this.DataLink.PeerVersion < ProtoLevel.Ver36j)
			{
				// Low maps to *CHG, Medium to *CS, and any other level to *ALL.
				var sAsnLevel = level == TransactionLevel.Low ? "*CHG"
						: level == TransactionLevel.Medium ? "*CS"
						: "*ALL";

				const int CMDLEN = 128;
				StringBuilder sb = new StringBuilder("STRCMTCTL LCKLVL(", CMDLEN);
				sb.Append(sAsnLevel);
				sb.Append(") TEXT('");
				// Quotes are doubled for the command text, so O'Neil becomes O''Neil. options is
				// appended right after CMTSCOPE(*JOB), so it must start with its own space.
				sb.Append(name?.Replace("'", "''"));
				sb.Append("') CMTSCOPE(*JOB)");
				sb.Append(options);
				ExecAs400Cmd(sb.ToString());
			}
			else
			{
				// Both lengths are capped at UInt16.MaxValue because TransNameWrap sends the
				// length through PutShort.
				if (name.Length > UInt16.MaxValue) throw new ArgumentOutOfRangeException("name");
				if (options.Length > UInt16.MaxValue) throw new ArgumentOutOfRangeException("options");

				CurrentDataLink.CallOutParms(MsgID.StartTransaction,
						delegate(DataLink dl)
						{
							IntWrap.Put(dl, (int)level);
							new TransNameWrap(name).Write(dl);
							new TransNameWrap(options).Write(dl);
						});
			}
		}

		/// <summary>
		/// Does nothing when closed. Older peers end commitment control with ENDCMTCTL.
		/// </summary>
		public void EndTransaction()
		{
			if(!IsOpen) return;

			if (CurrentDataLink.PeerVersion < ProtoLevel.Ver36j)
				ExecAs400Cmd("ENDCMTCTL");
			else
			{
				CurrentDataLink.Call(MsgID.EndTransaction);
			}
		}

		/// <summary>
		/// A null or empty name is sent as a zero length followed by the zero end marker.
		/// </summary>
		public void Commit(string transactionName)
		{
			if (! IsOpen) { return; }
			CurrentDataLink.CallOutParms(MsgID.Commit,
					(new TransNameWrap(transactionName)).Write);
		}

		public void Rollback()
		{
			if (!IsOpen) { return; }
			CurrentDataLink.Call(MsgID.Rollback);
		}
		#endregion Transactions

		#region TransName class
		/// <summary>
		/// Write-only serializer for transaction strings: a short length, then the characters.
		/// </summary>
		class TransNameWrap : Serializeable
		{
			readonly string m_transName;

			public TransNameWrap(string transName)
			{
				m_transName = transName;
			}

			public void Write(DataLink dl)
			{
				var s = m_transName == null? 0 : m_transName.Length;
				dl.PutShort(s);
				if(s!=0)
					dl.PutChars(m_transName.ToCharArray(), 0, s);
				else
					dl.PutLong(0); // END_OF_TRANSACTION_NAMES

			}
			public void Read(DataLink dataLink)
			{
				throw new NotSupportedException();
			}
		}
		#endregion TransName class

#region IDataLinkPropsProvider Members
		public OpenOptions OpenOptions {get; private set;}
#endregion

#region Type: ServerOpenOptions
		/// <summary>
		/// Bits combined into the OpenDatabase opts integer. QueryDatabaseName is never sent,
		/// because Open masks it out.
		/// </summary>
		[Flags]
		internal enum ServerOpenOptions
		{
			WithDefaults = 0x00,
			SingleUserMode = 0x01,
			QueryDatabaseName = 0x02,
			LabelIsServerName = 0x04,
			Interactive = 0x08,
			DoNotStartServer = 0x10,
			StartServerIfUnlimited = 0x20
		}
#endregion
	}
}
