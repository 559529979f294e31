/*
 * Adds authentication, protected-stream status and close-then-dispose to the socket async helper.
 */
using System;
using System.Net.Sockets;

namespace CYRIVO.DataGate.DataLink {
	interface ISecurityProtocolSocketHelper : ISocketAsyncHelper, IDisposable {
		bool EnsureAuthenticated();
		void WaitForServerCloseAndDispose();
		bool IsProtectedStream { get; }
	}
}
