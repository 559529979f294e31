/*
 * Keeps the source providers of disconnected connections alive for reuse, grouped by serialized
 * source profile. Disconnect resets the connection, clears /QTEMP when needed, and pushes its
 * provider onto the matching IdlePool. Connect pops a provider for an equal profile and reopens it
 * if it is no longer open. Each IdlePool has a one-shot timer that wakes when a provider's pooling
 * timeout may have run out, disposes expired providers in parallel under a time limit, and rearms
 * for the rest. m_poolLock guards the dictionary, and each IdlePool locks itself around its stack.
 */
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CYRIVO.DataGate.Client
{
    sealed class ConnectionPooler
    {
        /// <summary>
        /// The upper bound on how long SweepAndClean waits for expired providers to finish
        /// disposing.
        /// </summary>
        static readonly TimeSpan s_cleanTaskTimeout = TimeSpan.FromSeconds(90);
        readonly Dictionary<Providers.UserSerializedSourceProfile, IdlePool> m_idlePools;
        readonly object m_poolLock;
        /// <summary>
        /// Set only while DoInnerConnect runs Open under m_poolLock, which lets the reentrant
        /// Connect recognize itself.
        /// </summary>
        bool m_inInnerConnect;

        private ConnectionPooler()
        {
            var uepComparer = EqualityComparer<UserSerializedSourceProfile>.Default;
            m_idlePools = new Dictionary<UserSerializedSourceProfile, IdlePool>(12, uepComparer);
            m_poolLock = new object();
            m_inInnerConnect = false;
        }

        void DoInnerConnect(AdgConnection ac, OpenOptions options, CancellationToken cancellationToken)
        {
            try
            {
                m_inInnerConnect = true;
                ac.Open(options, cancellationToken);
            }
            finally
            {
                // Cleared in finally, so a failed Open does not leave later Connect calls
                // returning false.
                m_inInnerConnect = false;
            }
        }

        /// <summary>
        /// Returns false for the reentrant Connect that Open makes on the thread doing a pooled
        /// reopen, so it falls through to a normal connect instead of recursing into the pool.
        /// </summary>
        public bool Connect(AdgConnection ac)
        {
            if (m_inInnerConnect && Monitor.IsEntered(m_poolLock)) return false;

            lock (m_poolLock)
            {
                using (var sp = ac.GetSourceProfileCopy())
                {
                    var cacheKey = new UserSerializedSourceProfile(sp);
                    IdlePool idlePool;
                    // A pool can exist but be empty. In that case this returns false and the
                    // caller falls back to a normal connect.
                    if (m_idlePools.TryGetValue(cacheKey, out idlePool) && idlePool.GetIdleConnection(ac))
                    {
                        // A pooled provider may have closed while idle, so it is reopened with its
                        // own saved options and canceler before the connection is handed back.
                        if (ac.State != ConnectionState.Open)
                        {
                            var provider = ac.SourceProvider;
                            DoInnerConnect(ac, provider.OpenOptions, provider.Canceler);
                        }
                        return true;
                    }
                }
            }
            return false;
        }

        public void Disconnect(AdgConnection ac)
        {
            // Reset runs outside m_poolLock, so other threads can use the pool while this
            // connection is being cleared.
            Reset(ac);

            lock (m_poolLock)
            {
                var profile = new UserSerializedSourceProfile(ac.SourceProfile);
                IdlePool idlePool;
                if (!m_idlePools.TryGetValue(profile, out idlePool))
                {
                    idlePool = new IdlePool();
                    // The first Disconnect for a profile creates its pool. This class never
                    // removes pools from the dictionary.
                    m_idlePools.Add(profile, idlePool);
                }
                idlePool.SetConnectionIdle(ac);
            }
        }

        static void Reset(AdgConnection ac)
        {
            // Nothing is cleared when Reset returns true, when the connection is not open, or on
            // SQL platforms.
            if (ac.Reset() ||
                ac.State != ConnectionState.Open ||
                ac.SourceProvider.SourceProfile.IsSqlPlatform)
                return;

            // There are two passes. The first removes only logical files of the Join, Merge,
            // Simple and SqlLogical subtypes, and the second removes everything else. This way
            // those logicals are gone before the objects the second pass removes.
            ClearDirectory(ac, @"/QTEMP", true);
            ClearDirectory(ac, @"/QTEMP", false);
        }
        static void ClearDirectory(AdgConnection ac, string directory, bool removeLogicals)
        {
            using (var dir = AdgFactory.NewDirectory(ac, directory))
            {
                foreach (IAdgObject item in dir.ItemList.Cast<IAdgObject>())
                {
                    if (item.AdgObjectType == AdgObjectTypes.Directory)
                    {
                        // Non-local subdirectories are skipped in both passes. Local ones are
                        // cleared recursively, and are themselves removed only in the second pass.
                        if (item.AdgSubType != AdgSubTypes.Local) continue;
                        ClearDirectory(ac, item.ToString(), removeLogicals);
                        if (removeLogicals) continue;
                    }
                    else
                    {
                        // In the logicals pass, anything that is not a File of one of the four
                        // logical subtypes is left for the second pass.
                        if (removeLogicals && (item.AdgObjectType != AdgObjectTypes.File ||
                            item.AdgSubType != AdgSubTypes.Join && item.AdgSubType != AdgSubTypes.Merge &&
                            item.AdgSubType != AdgSubTypes.Simple && item.AdgSubType != AdgSubTypes.SqlLogical)) continue;
                    }
                    item.Remove();
                }
            }
        }
        static void PoolMonitor(object pool)
        {
            // This is the timer callback, and its state object is the IdlePool that created the
            // timer.
            var ip = pool as IdlePool;
            ip.SweepAndClean();
        }

        public static ConnectionPooler Instance { get; } = new ConnectionPooler();

        internal class IdlePool : IDisposable
        {
            #region private fields
            /// <summary>
            /// The reference instant for the stored IdleTime values, each of which is a remaining
            /// idle time measured from here.
            /// </summary>
            DateTime m_idleSince;
            Stack<ISourceProvider> m_connections;
            Timer m_timer;
            #endregion

            public IdlePool()
            {
                m_connections = new Stack<ISourceProvider>();
                m_timer = null; // will create on first SetConnectionIdle
            }

            public bool GetIdleConnection(AdgConnection ac)
            {
                lock (this)
                {
                    if (m_connections.Count == 0) return false;
                    // Pops the most recently idled provider, so reuse is last-in, first-out.
                    ac.SourceProvider = m_connections.Pop();
                    return true;
                }
            }
            public void SetConnectionIdle(AdgConnection ac)
            {
                lock (this)
                {
                    var currTime = DateTime.Now;
                    var sp = ac.SourceProvider;
                    using (var prof = ac.GetSourceProfileCopy())
                    {
                        // PoolingTimeout is in minutes, so a value of 5 gives 5 * TicksPerMinute
                        // ticks, a five-minute TimeSpan.
                        var idleTicks = prof.PoolingTimeout * TimeSpan.TicksPerMinute;
                        sp.IdleTime = new TimeSpan(idleTicks);
                        if (m_timer != null)
                        {
                            // While a timer runs, times are kept relative to m_idleSince. For
                            // example, a provider idled 2 minutes later with a 5-minute timeout
                            // stores 7 minutes. A sweep 5 minutes after m_idleSince leaves it 2
                            // minutes and leaves the first provider 0, so the first is purged.
                            sp.IdleTime += currTime - m_idleSince;
                        }
                        else
                        {
                            m_idleSince = currTime;
                            // A period of TimeSpan.Zero makes the timer fire once, and
                            // SweepAndClean then rearms or disposes it.
                            m_timer = new Timer(PoolMonitor, this, sp.IdleTime, TimeSpan.Zero);
                        }
                        m_connections.Push(ac.SourceProvider);
                        // The pool now owns the provider, and the connection has none until
                        // Connect assigns one back.
                        ac.SourceProvider = null;
                    }
                }
            }

            internal void SweepAndClean()
            {
                var toPurge = new System.Collections.Generic.List<ISourceProvider>(m_connections.Count);
                lock (this)
                {
                    var shift = DateTime.Now - m_idleSince;
                    ISourceProvider sp = null;
                    foreach (var i in m_connections)
                    {
                        // Turns each stored time into the time remaining from now, where zero or
                        // less means expired.
                        i.IdleTime -= shift;
                        if (i.IdleTime > TimeSpan.Zero)
                        {
                            // Stack enumeration runs from top to bottom, so sp ends as the
                            // surviving provider nearest the bottom. Its remaining time is used to
                            // rearm the timer.
                            sp = i;
                            continue;
                        }
                        toPurge.Add(i);
                    }
                    if (toPurge.Any())
                    {   
                        var origStack = m_connections;
                        m_connections = new Stack<ISourceProvider>(m_connections.Count);
                        // Reverse yields the items bottom to top, so pushing them in that order
                        // rebuilds the original order without the purged entries. Contains matches
                        // by reference through s_ispComparer.
                        foreach (var i in origStack.Reverse().Where(i => !toPurge.Contains(i, s_ispComparer)))
                        {
                            m_connections.Push(i);
                        }
                    }
                    if (sp != null)
                    {
                        // All survivors were rebased to now above, so m_idleSince moves to now as
                        // well.
                        m_idleSince = DateTime.Now;
                        m_timer.Change(sp.IdleTime, TimeSpan.Zero);
                    }
                    else
                    {
                        // With no survivors the timer is dropped, and the next SetConnectionIdle
                        // starts a new one.
                        m_timer.Dispose();
                        m_timer = null;
                    }
                }
                if (!toPurge.Any())
                    return;

                // Disposal happens outside the lock, with each provider on its own task, so a slow
                // provider does not hold up the pool or the other disposals. Exceptions from
                // Dispose are discarded.
                using (var tasks = new TimeLimitedTaskCollection(toPurge.Count, s_cleanTaskTimeout))
                {
                    foreach (var purgee in toPurge)
                    {
                        tasks.Start(() =>
                        {
                            try
                            {
                                purgee.Dispose();
                            }
                            catch (Exception) { }
                        });
                    }
                    tasks.Wait();
                }
            }

            #region IDisposable Implementation
            public void Dispose()
            {
                Dispose(true);
            }

            protected virtual void Dispose(bool bDisposing)
            {
                if (bDisposing)
                {
                    if (m_timer != null)
                        m_timer.Dispose();
                    m_timer = null;
                }
            }
            #endregion IDisposable Implementation

            /// <summary>
            /// Matches providers by reference, so a provider type's own Equals cannot make a
            /// survivor look purged.
            /// </summary>
            static readonly RefEqualityComparer<ISourceProvider> s_ispComparer = new RefEqualityComparer<ISourceProvider>();

            class RefEqualityComparer<T> : IEqualityComparer<T> where T : class
            {
                public bool Equals(T x, T y)
                {
                    return ReferenceEquals(x, y);
                }

                public int GetHashCode(T obj)
                {
                    return obj.GetHashCode();
                }
            }
            class TimeLimitedTaskCollection : IDisposable
            {
                private TimeSpan m_timeout;
                private readonly Task[] m_tasks;
                private CancellationTokenSource m_ctSource;
                private int m_cTasks;

                public TimeLimitedTaskCollection(int cTasks, TimeSpan limit)
                {
                    m_timeout = limit;
                    m_tasks = new Task[cTasks];
                    m_ctSource = new CancellationTokenSource();
                    m_cTasks = 0;
                }

                public void Start(Action task)
                {
                    var t = new Task(task, m_ctSource.Token);
                    t.Start();
                    // The array is sized by the caller, so starting more than cTasks tasks throws
                    // IndexOutOfRangeException.
                    m_tasks[m_cTasks++] = t;
                }

                public void Wait()
                {
                    // WaitAll returns false if any task is still running at the timeout.
                    // Cancellation is then requested, and Wait returns without waiting further.
                    if (!Task.WaitAll(m_tasks, m_timeout))
                    {   // timed out => request cancellation
                        if (m_ctSource.Token.CanBeCanceled)
                        {
                            m_ctSource.Cancel();
                        }
                    }
                }

                public void Dispose()
                {
                    if (m_ctSource != null)
                    {
                        var ctsToLose = m_ctSource;
                        m_ctSource = null;
                        if (ctsToLose.Token.CanBeCanceled)
                        {
                            ctsToLose.Cancel();
                        }
                        ctsToLose.Dispose();
                    }

                    for (int i = 0; i < m_cTasks; ++ i)
                    {
                        var loseTask = m_tasks[i];
                        m_tasks[i] = null;
                        // Only completed tasks are disposed, because Task.Dispose throws for a
                        // task that has not finished. Running tasks are simply released.
                        if (loseTask?.IsCompleted == true)
                        {
                            loseTask.Dispose();
                        }
                    }
                }
            }
        }
    }
}
