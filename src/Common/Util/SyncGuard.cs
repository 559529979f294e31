/*
 * Holds the monitor of an object from construction until Dispose, for use in a using block
 * where a lock statement can't span the code (the guard is returned to the caller).
 */
using System;
using System.Threading;

namespace CYRIVO.DataGate.Common.Util
{
	internal sealed class SyncGuard<T> : IDisposable where T : class
	{
		private T m_obj;

		public SyncGuard(T obj)
		{
			Monitor.Enter(obj);
			m_obj = obj;
		}

		/// <summary>
		/// Releases the monitor; later calls do nothing.
		/// </summary>
		public void Dispose()
		{
			T obj = m_obj;
			if (obj != null)
			{
				m_obj = null;
				Monitor.Exit(obj);
			}
		}
	}
}
