/*
 * Describes one client job seen through a server connection and lets a caller read that client's
 * locks, open files and library list, or end it. The constructor reads the client's identity
 * fields from a data link in a fixed order. Each query sends that same identity back, bracketed by
 * Prepare and Complete on the base connection handler, and parses the server's answer. The results
 * are fetched lazily and kept while CacheData is true; when it is false every access asks the
 * server again. The library list is disposable, and replacing it or turning caching off disposes
 * the old one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Common.Util;

namespace CYRIVO.DataGate.DataLink
{
	class ClientMonitor : AutoCloseConnectionHandler, IClientMonitor
	{
		/// <summary>
		/// Holds the system and user library arrays that QueryLibList fills; the array-typed
		/// members copy from the enumerable ones with ToArray.
		/// </summary>
		private class MyLibList : ILibraryList
		{
			string[] ILibraryList.CurrentSystemLibs
			{
				get { return ((ILibraryList)this).CurrentSystemLibraries.ToArray(); }
			}

			string[] ILibraryList.CurrentUserLibs
			{
				get { return ((ILibraryList)this).CurrentUserLibraries.ToArray(); }
				set { ((ILibraryList)this).CurrentUserLibraries = value; }
			}

			string[] ILibraryList.SystemConfig
			{
				get { return ((ILibraryList)this).SystemLibrariesConfig.ToArray(); }
				set { ((ILibraryList)this).SystemLibrariesConfig = value; }
			}

			string[] ILibraryList.UserConfig
			{
				get { return ((ILibraryList)this).UserLibrariesConfig.ToArray(); }
				set { ((ILibraryList)this).UserLibrariesConfig = value; }
			}

			public MyLibList()
			{
				// Both arrays stay null until QueryLibList assigns them from the server reply.
				UserLibs = null;
				SysLibs = null;
			}

			public string[] UserLibs { get; set; }

			public string[] SysLibs { get; set; }

			void ILibraryList.EnumerateCurrentSystem(AdgEnumerator enumerator)
			{
				throw new NotImplementedException();
			}

			void ILibraryList.EnumerateCurrentUser(AdgEnumerator enumerator)
			{
				throw new NotImplementedException();
			}

			IEnumerable<string> ILibraryList.CurrentSystemLibraries
			{
				get
				{
					return this.SysLibs;
				}
			}

			IEnumerable<string> ILibraryList.CurrentUserLibraries
			{
				get
				{
					return this.UserLibs;
				}
				set
				{
					throw new NotImplementedException();
				}
			}

			IEnumerable<string> ILibraryList.SystemLibrariesConfig
			{
				get
				{
					throw new NotImplementedException();
				}
				set
				{
					throw new NotImplementedException();
				}
			}

			IEnumerable<string> ILibraryList.UserLibrariesConfig
			{
				get
				{
					throw new NotImplementedException();
				}
				set
				{
					throw new NotImplementedException();
				}
			}

			void ILibraryList.AddEntry(string path, LiblPosition pos, string refLib)
			{
				throw new NotImplementedException();
			}

			void ILibraryList.RemoveEntry(string path)
			{
				throw new NotImplementedException();
			}

			void IDisposable.Dispose()
			{
				// Clears the arrays so a disposed list no longer hands out library names.
				UserLibs = null;
				SysLibs = null;
			}
		}

		/// <summary>
		/// Cached query results; null means not fetched yet, or cleared by turning caching off.
		/// </summary>
		private ILock[] m_locks;
		private IOpenFile[] m_openfiles;

		private ILibraryList m_libList;
		private bool m_caching;

		/// <summary>
		/// Goes through CurrentLocks, so it follows the same caching rules and returns a fresh
		/// array copy.
		/// </summary>
		[Obsolete]
		public ILock[] Locks => this.CurrentLocks.ToArray();

		[Obsolete]
		public IOpenFile[] OpenFiles => this.CurrentOpenFiles.ToArray();

		internal ClientMonitor(ClientDataLink clientDataLink, AdgConnection cn)
			: base(cn)
		{
			m_locks = null;
			m_openfiles = null;
			m_libList = null;
			m_caching = true;

			// Fields are read in the exact order the server wrote them, and the lock keeps other
			// readers of the same link from interleaving with this sequence.
			lock(clientDataLink)
			{
				ValidFields = IntWrap.Get(clientDataLink);
				Number = IntWrap.Get(clientDataLink);
				Job = NameWrap.Get(clientDataLink);
				ServerUser = NameWrap.Get(clientDataLink);
				User = NameWrap.Get(clientDataLink);
				Process = NameWrap.Get(clientDataLink);
				Application = PathWrap.Get(clientDataLink);
				Started = DateTimeWrap.Get(clientDataLink);
				Status = NameWrap.Get(clientDataLink);
				CurrentFunction = NameWrap.Get(clientDataLink);

				// Process is matched against "machine:pid" of this process, compared
				// case-insensitively.
				string procident = CurrentProcess.Id.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
				if(String.Equals(Environment.MachineName + ":" + procident, this.Process, StringComparison.OrdinalIgnoreCase))
					ValidFields |= 0x0020; // Called from current process
			}
		}

		/// <summary>
		/// The library list is disposed only on explicit disposal, not from a finalizer path.
		/// </summary>
		protected override void Dispose(bool isDisposing)
		{
			if(isDisposing)
			{
				if(null != m_libList)
				{
					m_libList.Dispose();
					m_libList = null;
				}
			}

			base.Dispose(isDisposing);
		}

		public string Application { get; private set; }

		public string CurrentFunction { get; private set; }

		[Obsolete]
		public string Function => this.CurrentFunction;

		public string Status { get; private set; }

		public DateTime Started { get; private set; }

		public string Process { get; private set; }

		public string User { get; private set; }

		public string Job { get; private set; }

		public string ServerUser { get; private set; }

		public int Number { get; private set; }

		public int ValidFields { get; private set; }

		/// <summary>
		/// When caching is off, the old list is disposed before it is replaced, so each access
		/// returns a new list and an earlier result must not be used after a later access.
		/// </summary>
		public ILibraryList LibraryList
		{
			get
			{
				if(null == m_libList || !this.m_caching)
				{
					if(null != m_libList)
						m_libList.Dispose();

					m_libList = QueryLibList();
				}

				return m_libList;
			}
		}

		public IEnumerable<ILock> CurrentLocks
		{
			get
			{
				if(null == m_locks || !this.m_caching)
					m_locks = this.QueryLocks();

				return m_locks;
			}
		}

		public IEnumerable<IOpenFile> CurrentOpenFiles
		{
			get
			{
				if(null == m_openfiles || !this.m_caching)
					m_openfiles = this.QueryOpenFiles();

				return m_openfiles;
			}
		}

		/// <summary>
		/// Setting true while already caching does nothing; setting false drops all three caches
		/// and disposes the library list even when caching was already off.
		/// </summary>
		[System.ComponentModel.DefaultValue(true)]
		public bool CacheData
		{
			get { return m_caching; }
			set
			{
				if(value && m_caching)
					return;
					
				if(!value)
				{
					m_openfiles = null;
					m_locks = null;

					// The using block disposes the current list, or does nothing if it is null,
					// while the field is cleared.
					using(this.m_libList)
					{
						this.m_libList = null;
					}
				}

				if(value != m_caching)
				{
					m_caching = value;
				}
			}
		}

		/// <summary>
		/// Asks the server for the client's library list and splits the reply into system and user
		/// entries.
		/// </summary>
		private ILibraryList QueryLibList()
		{
			MyLibList llist = null;

			try
			{
				this.Prepare();

				var DataLink = ((this.Connection.SourceProvider as DataLinkSource).CurrentDataLink);

				llist = new MyLibList();

				DataLink.Call(MsgID.GetClientLibl,
					dl =>
					{
						// Every request starts with this identity header: a zero, the valid-field
						// mask, number, job, server user, user and process.
						IntWrap.Put(dl, 0);
						IntWrap.Put(dl, this.ValidFields);
						IntWrap.Put(dl, this.Number);
						NameWrap.Put(dl, this.Job);
						NameWrap.Put(dl, this.ServerUser);
						NameWrap.Put(dl, this.User);
						NameWrap.Put(dl, this.Process);
					},
					dl =>
					{
						// The reply gives the system count and then the total; with 2 and 5 the
						// first 2 paths are system libraries and the remaining 3 are user
						// libraries.
						int sysCount = IntWrap.Get(dl);
						int total = IntWrap.Get(dl);

						llist.SysLibs = new string[sysCount];
						llist.UserLibs = new string[total - sysCount];
						for(int s = 0; s < sysCount; ++s)
							llist.SysLibs[s] = PathWrap.Get(dl);

						for(int u = 0; u < llist.UserLibs.Length; ++u)
							llist.UserLibs[u] = PathWrap.Get(dl);
					});
			}
			catch
			{
				// A partly filled list is disposed before the exception propagates, so callers
				// never get one.
				if(null != llist)
					((IDisposable)llist).Dispose();

				throw;
			}
			finally
			{
				this.Complete();
			}

			return llist;
		}

		/// <summary>
		/// Asks the server for the client's locks and builds one Lock per entry until the channel
		/// is exhausted.
		/// </summary>
		private ILock[] QueryLocks()
		{
			try
			{
				this.Prepare();

				var tLocks = new List<Lock>();

				var DataLink = ((this.Connection.SourceProvider as DataLinkSource).CurrentDataLink);

				DataLink.Call(MsgID.EnumClientLocks,
							dl =>
							{
								IntWrap.Put(dl, 0);
								IntWrap.Put(dl, this.ValidFields);
								IntWrap.Put(dl, this.Number);
								NameWrap.Put(dl, this.Job);
								NameWrap.Put(dl, this.ServerUser);
								NameWrap.Put(dl, this.User);
								NameWrap.Put(dl, this.Process);
							},
							dl =>
							{
								dl.GetLong(); // Will have the cookie
								while(!dl.Channel.EOS)
									tLocks.Add(new Lock(dl as ClientDataLink));
							}
						   );

				return tLocks.ToArray();
			}
			finally
			{
				this.Complete();
			}
		}

		/// <summary>
		/// Same request and parsing pattern as QueryLocks, building OpenFile entries.
		/// </summary>
		private IOpenFile[] QueryOpenFiles()
		{
			try
			{
				this.Prepare();

				var ofiles = new List<OpenFile>();

				var DataLink = ((this.Connection.SourceProvider as DataLinkSource).CurrentDataLink);

				DataLink.Call(MsgID.EnumClientFiles,
							dl =>
							{
								IntWrap.Put(dl, 0);
								IntWrap.Put(dl, this.ValidFields);
								IntWrap.Put(dl, this.Number);
								NameWrap.Put(dl, this.Job);
								NameWrap.Put(dl, this.ServerUser);
								NameWrap.Put(dl, this.User);
								NameWrap.Put(dl, this.Process);
							},
							dl =>
							{
								dl.GetLong(); // Will have the cookie
								while(!dl.Channel.EOS)
									ofiles.Add(new OpenFile(dl as ClientDataLink));
							}
						   );

				return ofiles.ToArray();
			}
			finally
			{
				this.Complete();
			}
		}

		/// <summary>
		/// Asks the server to end the client, passing the delay after the identity header; a
		/// negative delay is rejected before any server call.
		/// </summary>
		public void Kill(int delay)
		{
			if(delay < 0)
				throw new ArgumentOutOfRangeException("delay", CYRIVO.DataGate.Client.Properties.MiscMessages.ClientMonitor_Kill_DelayLessThanZero);

			try
			{
				this.Prepare();

				((this.Connection.SourceProvider as DataLinkSource).CurrentDataLink).
				CallOutParms(MsgID.EndClient,
							dl =>
							{
								IntWrap.Put(dl, 0);
								IntWrap.Put(dl, this.ValidFields);
								IntWrap.Put(dl, this.Number);
								NameWrap.Put(dl, this.Job);
								NameWrap.Put(dl, this.ServerUser);
								NameWrap.Put(dl, this.User);
								NameWrap.Put(dl, this.Process);
								IntWrap.Put(dl, delay);
							});
			}
			finally
			{
				this.Complete();
			}
		}

		/// <summary>
		/// Without a job name the process string is shown; otherwise number, server user and job
		/// joined by slashes, such as "17/srv/job".
		/// </summary>
		public override string ToString()
		{
			if(string.IsNullOrEmpty(Job))
				return Process;
			else
				return string.Format("{0}/{1}/{2}", Number, ServerUser, Job);
		}
	}
}
