/*
 * Reports the security settings of a SQL Server connection through IChannelSecurity. Encryption
 * and sign-on mode are read from the source's connection string builder on every call. The SSO
 * label is worked out once in the constructor from the live connection's string. The certificate,
 * TLS version and authentication flag are fixed values.
 */
using System.Data.SqlClient;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace CYRIVO.DataGate.ADO
{
    using Client;

    internal class SqlChannelSecurity : IChannelSecurity
    {
        private readonly SqlConnectionStringBuilder m_cxString;

        public SqlChannelSecurity(SqlSource source)
        {
            m_cxString = source.ConnectionString;
            var builder = new SqlConnectionStringBuilder(source.SqlConnection.ConnectionString);
            SpnegoAuthID = builder.IntegratedSecurity ? "Windows SSO" : "Unknown";
        }

        #region IChannelSecurity implementation

        public bool IsEncrypted
        { get { return m_cxString.Encrypt; } }

        /// <summary>
        /// Signing is reported exactly when encryption is on; there is no separate setting for it.
        /// </summary>
        public bool IsSigned
        { get { return IsEncrypted; } }

        public bool IsAuthenticated
        { get { return true; } }

        public AuthenticationType AuthenticationType
        {
            get {
                return m_cxString.IntegratedSecurity
                    ? AuthenticationType.SpnegoSspi
                    : AuthenticationType.UserPassword;
            }
        }

        public X509Certificate SslCertificate
        { get { return null; } }

        public string SpnegoAuthID
        { get; private set; }

        public SslProtocols SslProtocol
        { get { return SslProtocols.Tls12; } }

        #endregion IChannelSecurity implementation
    }
}
