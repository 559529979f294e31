namespace CYRIVO.DataGate.DataLink {
	using System;
	using System.Threading;

	internal static class WaitHandleExtensions {
		/// <summary>
		/// Waits for the handle to be signaled, throwing if the token is canceled first.
		/// </summary>
		public static void WaitOne(this WaitHandle This, CancellationToken ct) {
			// Index 1 is the token's handle; if both are signalled WaitAny returns the lower
			// index, so success wins over cancellation.
			if (WaitHandle.WaitAny(new[] { This, ct.WaitHandle }) == 1) {
				throw new OperationCanceledException(ct);
			}
		}
	}
}
