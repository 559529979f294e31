// Stand-in for the maker's SSPI security contexts (CYRIVO.Services.Security and
// CYRIVO.Services.Security.Client), which are not available. It holds only what
// src/DataLink/ClientNtlmSecurity.cs calls. There is no SSPI under Mono, so the NTLM client
// context produces no token and reports through IRemoteErrorContext that NTLM is unavailable.
using System;

namespace CYRIVO.Services.Security
{
    public interface IRemoteContext
    {
        bool ContinueProcessing { get; }

        byte[] Token { get; }

        void Initialize(byte[] serverToken);
    }

    public interface IRemoteErrorContext
    {
        Exception Error { get; }
    }
}

namespace CYRIVO.Services.Security.Client
{
    using CYRIVO.Services.Security;

    public class Credential
    {
        public enum Package
        {
            NTLM
        }

        public Credential(Package package)
        {
            SecurityPackage = package;
        }

        public Package SecurityPackage { get; }
    }

    public class ClientCredential : Credential
    {
        public ClientCredential(Package package)
            : base(package)
        {
        }
    }

    public sealed class ClientContext : IRemoteContext, IRemoteErrorContext
    {
        [Flags]
        public enum ContextAttributeFlags
        {
            None = 0
        }

        private ClientContext(Exception error)
        {
            Error = error;
        }

        public static ClientContext Create(ClientCredential credential, string target, ContextAttributeFlags flags)
        {
            if (credential == null)
                throw new ArgumentNullException(nameof(credential));
            return new ClientContext(new PlatformNotSupportedException(
                $"The {credential.SecurityPackage} security package (SSPI) is not available on this platform; target '{target}' cannot be authenticated."));
        }

        public bool ContinueProcessing => false;

        public byte[] Token => null;

        public Exception Error { get; }

        public void Initialize(byte[] serverToken)
        {
            throw Error;
        }
    }
}
