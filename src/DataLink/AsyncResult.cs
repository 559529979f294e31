/*
 * Adapts a delegate that returns a wait handle into an IAsyncResult. The delegate runs again on
 * every handle access. When it returns null, the shared event, created signalled, is used instead,
 * so the result then reads as completed. AsyncState is always null and CompletedSynchronously is
 * always false.
 */
namespace CYRIVO.DataGate.DataLink {
	using System;
	using System.Threading;

	class AsyncResult : IAsyncResult {
		private readonly Func<WaitHandle> m_getHandle;
		private static AsyncResult s_setHandle;
		private static readonly ManualResetEvent s_setEvent = new ManualResetEvent (true);
		public static AsyncResult CompletedResult {
			// Lazy creation is not locked, so concurrent first calls may each build a
			// result around the shared already-signalled event.
			get { return s_setHandle ?? (s_setHandle = new AsyncResult (() => s_setEvent)); }
		}

		public AsyncResult (Func<WaitHandle> getHandle) {
			m_getHandle = getHandle;
		}

		public bool IsCompleted {
			// A zero timeout polls without blocking, so this turns true once the current handle is
			// signalled.
			get { return AsyncWaitHandle.WaitOne (0); }
		}

		public WaitHandle AsyncWaitHandle {
			get {
				var waitHandle = m_getHandle.Invoke ();
				if (waitHandle == null) { waitHandle = CompletedResult.AsyncWaitHandle; }
				return waitHandle;
			}
		}

		public object AsyncState {
			get { return null; }
		}
		public bool CompletedSynchronously {
			get { return false; }
		}
	}
}
