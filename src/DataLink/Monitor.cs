/*
 * Reports server-side activity for an AdgConnection: connected clients, locks held and open
 * physical members. Each list comes from one Call on the connection's current DataLink. The
 * request is a zero int, and the reply starts with a long that is skipped, followed by records
 * read one object at a time until the channel reaches its end. Each list is cached while CacheData
 * is true and fetched again on every read when it is false. A dgENOTIMPL error yields an empty
 * list; other dgException errors propagate.
 */
using System.Collections.Generic;
using System;
using System.ComponentModel;
using System.Linq;

namespace CYRIVO.DataGate.DataLink
{
    internal class Monitor : CYRIVO.DataGate.Client.AutoCloseConnectionHandler, CYRIVO.DataGate.Client.IMonitor
    {
        #region [DEPRECATED] IMonitor Members

        /// <summary>
        /// Legacy views copy the current list into a new array, fetching it first if needed.
        /// </summary>
        [Obsolete, System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public CYRIVO.DataGate.Client.ILock[] Locks => LocksHeld.ToArray();

        [Obsolete, System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public CYRIVO.DataGate.Client.IClientMonitor[] Clients => ActiveClients.ToArray();

        [Obsolete, System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public CYRIVO.DataGate.Client.IPhysicalMember[] PhysicalMembers => OpenMembers.ToArray();
        #endregion

        #region Private member declarations
        private CYRIVO.DataGate.Client.IClientMonitor[] m_clients;
        private CYRIVO.DataGate.Client.ILock[] m_locks;
        private CYRIVO.DataGate.Client.IPhysicalMember[] m_physMbrs;
        /// <summary>
        /// Tells the getters whether to reuse a previously fetched array; true from construction.
        /// </summary>
        private bool m_caching;
        #endregion

        #region Constructor, Finalize and Dispose


        internal Monitor(CYRIVO.DataGate.Client.AdgConnection cn)
            : base(cn)
        {
            m_caching = true;
            m_clients = null;
            m_locks = null;
            m_physMbrs = null;
        }

        #endregion

        #region IMonitor Members

        /// <summary>
        /// Fetches when nothing is cached yet or caching is off; otherwise returns the cached array
        /// itself. LocksHeld and OpenMembers below follow the same pattern.
        /// </summary>
        public IEnumerable<CYRIVO.DataGate.Client.IClientMonitor> ActiveClients
        {
            get
            {
                if (m_clients == null || !m_caching)
                {
                    m_clients = QueryClients();
                }
                return m_clients;
            }
        }

        public IEnumerable<CYRIVO.DataGate.Client.ILock> LocksHeld
        {
            get
            {
                if (m_locks == null || !m_caching)
                {
                    m_locks = QueryLocks();
                }
                return m_locks;
            }
        }

        public IEnumerable<CYRIVO.DataGate.Client.IPhysicalMember> OpenMembers
        {
            get
            {
                if (m_physMbrs == null || !m_caching)
                {
                    m_physMbrs = QueryPhysicalMembers();
                }
                return m_physMbrs;
            }
        }

        /// <summary>
        /// Turning caching off discards all three arrays. Turning it back on keeps whatever the
        /// getters fetched last while it was off and reuses those arrays from then on. Setting true
        /// while already true does nothing.
        /// </summary>
        [DefaultValue(true)]
        public bool CacheData
        {
            get { return m_caching; }
            set
            {
                if (value && m_caching) return;
                if (!value)
                {
                    m_clients = null;
                    m_locks = null;
                    m_physMbrs = null;
                }
                m_caching = value;
            }
        }
        #endregion

        #region Helper/Support functions - QueryMonitorLists

        /// <summary>
        /// Builds ClientMonitor records from the reply. On a dgException, the monitors built so far
        /// are disposed before the error is mapped or rethrown.
        /// </summary>
        CYRIVO.DataGate.Client.IClientMonitor[] QueryClients()
        {
            var cnames = new List<ClientMonitor>();
            try
            {
                Prepare();
                (Connection.SourceProvider as DataLinkSource).CurrentDataLink.Call(CYRIVO.DataGate.DataLink.MsgID.EnumClients,
                    new IntWrap(0).Write,
                    delegate (DataLink dl)
                    {
                        var cdl = dl as ClientDataLink;
                        dl.GetLong(); // Discard date/time information
                        // Each constructor reads its record from the link, and the channel's end
                        // of stream ends the reply.
                        while (!dl.Channel.EOS)
                        {
                            cnames.Add(new ClientMonitor(cdl, this.Connection));
                        }
                    });
                return cnames.ToArray();
            }
            catch (CYRIVO.DataGate.Common.dgException e)
            {
                foreach (var v in cnames) v.Dispose();
                // dgENOTIMPL is turned into an empty array instead of an error.
                if (e.Error == CYRIVO.DataGate.Common.dgErrorNumber.dgENOTIMPL)
                {
                    return Array.Empty<CYRIVO.DataGate.Client.IClientMonitor>();
                }
                else
                    throw;
            }
            finally
            {
                // Complete runs on every exit, including the empty-array return and a rethrow.
                Complete();
            }
        }

        /// <summary>
        /// Same request and reply shape with EnumLocks, one Lock per record, built from the link as
        /// a ClientDataLink.
        /// </summary>
        CYRIVO.DataGate.Client.ILock[] QueryLocks()
        {
            try
            {
                Prepare();
                List<CYRIVO.DataGate.DataLink.Lock> tLocks = new List<CYRIVO.DataGate.DataLink.Lock>();
                (Connection.SourceProvider as DataLinkSource).CurrentDataLink.Call(CYRIVO.DataGate.DataLink.MsgID.EnumLocks,
                    new IntWrap(0).Write,
                    delegate (DataLink dl)
                    {
                        dl.GetLong(); // Discarding Date/Time
                        while (!dl.Channel.EOS)
                        {
                            tLocks.Add(new Lock(dl as ClientDataLink));
                        }
                    });
                return tLocks.ToArray();
            }
            catch (CYRIVO.DataGate.Common.dgException e)
            {
                if (e.Error == CYRIVO.DataGate.Common.dgErrorNumber.dgENOTIMPL)
                {
                    return Array.Empty<CYRIVO.DataGate.Client.ILock>();
                }
                else
                    throw;
            }
            finally
            {
                Complete();
            }
        }

        /// <summary>
        /// Same shape with EnumOpenFiles, producing one PhysicalMember per record, with the same
        /// dgENOTIMPL handling.
        /// </summary>
        CYRIVO.DataGate.Client.IPhysicalMember[] QueryPhysicalMembers()
        {
            try
            {
                Prepare();
                List<PhysicalMember> ofiles = new List<PhysicalMember>();
                (Connection.SourceProvider as DataLinkSource).CurrentDataLink.Call(CYRIVO.DataGate.DataLink.MsgID.EnumOpenFiles,
                    new IntWrap(0).Write,
                    delegate (DataLink dl)
                    {
                        var cdl = dl as ClientDataLink;
                        dl.GetLong(); // Discard date/time information
                        while (!dl.Channel.EOS)
                        {
                            ofiles.Add(new PhysicalMember(cdl));
                        }
                    });
                return ofiles.ToArray();
            }
            catch (CYRIVO.DataGate.Common.dgException e)
            {
                if (e.Error == CYRIVO.DataGate.Common.dgErrorNumber.dgENOTIMPL)
                {
                    return Array.Empty<CYRIVO.DataGate.Client.IPhysicalMember>();
                }
                else
                    throw;
            }
            finally
            {
                Complete();
            }
        }
        #endregion
    }
}
