/*
 * Authenticates a data link with NTLM through a client security context. InitContext makes a first
 * token, sends it to the server, reads the server's reply token, feeds it back into the context
 * and, if the context produces another token, sends that as the final step. Errors recorded by the
 * context take priority when a security exception is built.
 */
using System;
using CYRIVO.Services.Security.Client;

namespace CYRIVO.DataGate.DataLink
{
	class ClientNtlmSecurity : ClientSecurity
	{
		private CYRIVO.Services.Security.IRemoteContext m_clientContext;
		
		public ClientNtlmSecurity(ClientDataLink dataLink)
			: base(dataLink)
		{
			this.m_clientContext = null;
		}

		/// <summary>
		/// An error held by the context is preferred over the base class exception.
		/// </summary>
		protected override Exception GetSecurityException()
		{
			var ex = this.m_clientContext as CYRIVO.Services.Security.IRemoteErrorContext;
			if(null != ex && null != ex.Error)
				return ex.Error;

			return base.GetSecurityException();
		}

		public override void InitContext()
		{
			var clientCredential = new ClientCredential(Credential.Package.NTLM);
			var contextFlags = CYRIVO.Services.Security.Client.ClientContext.ContextAttributeFlags.None;
			this.m_clientContext = CYRIVO.Services.Security.Client.ClientContext.Create(clientCredential, "ADB", contextFlags);

			// A context that needs no further exchange ends the handshake before anything is sent.
			if(!this.m_clientContext.ContinueProcessing)
				return;

			var serverToken = new IntWrap(0);
			var clientToken = new ByteArray(this.m_clientContext.Token.Length);
			this.m_clientContext.Token.CopyTo(clientToken.Value, 0);

			this.DataLink.Call(MsgID.AcceptSecurityContext, 0,
				dl =>
				{
					IntWrap.Put(dl, 1); // Function says we're sending the first token

					IntWrap.Put(dl, clientToken.Value.Length);
					clientToken.Write(dl);
				},
				serverToken.Read);

			// The call returns only the server token's length; its bytes follow on the link and
			// must be read right away, before any other traffic.
			var serverTokenBytes = new byte[serverToken.Value];
			this.DataLink.GetBytes(serverTokenBytes, 0, serverTokenBytes.Length);

			if(!this.m_clientContext.ContinueProcessing)
				return;

			this.m_clientContext.Initialize(serverTokenBytes);

			if(null == m_clientContext.Token)
				return;

			// The send buffer is reused when the new token has the same length and replaced
			// otherwise.
			if(m_clientContext.Token.Length != clientToken.Value.Length)
				clientToken = new ByteArray(m_clientContext.Token.Length);

			this.m_clientContext.Token.CopyTo(clientToken.Value, 0);

			this.DataLink.CallOutParms(MsgID.AcceptSecurityContext, 0,
				dl =>
				{
					IntWrap.Put(dl, 3); // Function says we're sending the third token

					IntWrap.Put(dl, clientToken.Value.Length);
					clientToken.Write(dl);
				});
		}
	}
}
