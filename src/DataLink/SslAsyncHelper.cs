using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using CYRIVO.DataGate.Client.Common;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Common.Util;
using Properties = CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.DataGate.DataLink
{
    /// <summary>
    /// Abstraction dealing with establishing SSL connection/authentication on a background
    /// thread.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Usage", "CA2213" )] // TheSslStream is disposed by its parent.
    internal class SslAsyncHelper : SocketAsyncSecureHelper
    {
        const X509ChainStatusFlags RevocationFlags = X509ChainStatusFlags.Revoked | X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation;
        const X509ChainStatusFlags ChainFlags = X509ChainStatusFlags.NotTimeValid | X509ChainStatusFlags.NotTimeNested | X509ChainStatusFlags.NotSignatureValid | X509ChainStatusFlags.NotValidForUsage | X509ChainStatusFlags.UntrustedRoot | X509ChainStatusFlags.Cyclic | X509ChainStatusFlags.PartialChain | X509ChainStatusFlags.CtlNotTimeValid | X509ChainStatusFlags.CtlNotSignatureValid | X509ChainStatusFlags.CtlNotValidForUsage;
        private readonly SslOptions m_options;
        private readonly string m_sslCertName;
        private readonly List<dgException> m_verificationExceptions;

        async Task<int> AuthAsClientInternalAsync(string serverIP)
        {
            X509CertificateCollection x509Certificates = new X509CertificateCollection();
            await TheSslStream.AuthenticateAsClientAsync( serverIP, x509Certificates, true ).ConfigureAwait( false );
            // AuthenticateAsClientAsync returns Task, but caller wants to return an int, so give it int(0).
            return 0;
        }

        private static SslStream CreateStream(Stream innerStream, SslOptions opts, RemoteCertificateValidationCallback verifyCert)
        {
            EncryptionPolicy p = opts == SslOptions.None ? EncryptionPolicy.NoEncryption : EncryptionPolicy.RequireEncryption;
            return new SslStream(innerStream, false, verifyCert, null, p);
        }

        public SslAsyncHelper( TcpClient client, ProxyStream stream, ISocketAsyncUser user, SslOptions opts, string sslCertName, ICancelerProvider cp ) :
            base( client, user, stream, CreateStream( stream, opts, VerifyCertificate ), cp )
        {
            m_options = opts;
            m_sslCertName = sslCertName;
            m_verificationExceptions = new List<dgException>();

            s_currentHelpers.AddOrUpdate( this.TheSslStream, k => this, ( k, v ) => this );
        }

        /// <summary>
        /// This function is used for certificate parsing.  The spec for the format is here -
        /// http://msdn.microsoft.com/en-us/library/system.DirectoryServices.Protocols.ldaprule.AttributeType(v=vs.110).aspx
        /// for LDAP, and is the same for X509Certificate.Subject.  The top level returned is a list of sufficiently-matched
        /// rules.  Each element of the list is either a key/value pair, or a list of key/value pairs in the case of + rules.
        /// </summary>
        /// <param name="input_p"></param>
        public static List<object> RegexDistinguishedName( string input_p )
        {
            List<object> matchedDetails = new List<object>();

            RegexOptions options = RegexOptions.None;

            Regex regex = new Regex( @"([A-Za-z][_a-zA-Z0-9]*)[=]{1}(#(?:[0-9A-Fa-f]{2})+|[_a-zA-Z0-9][ _a-zA-Z0-9.\-]+|""(?:[^""\\]|\\[,=\+<>#;\\""]|\\[0-9A-Fa-f]{2})*"")(,|\+|)", options );

            var matches = regex.Matches(input_p);
            List<KeyValuePair<string, string>> current = null;
            foreach (Match match in regex.Matches(input_p).Cast<Match>())
            {
                if (match.Success)
                {
                    // Only do anything if ALL captures matched.
                    if (match.Groups.Cast<Group>().All(g => g.Success))
                    {
                        string key = match.Groups[1].Value;
                        string value = match.Groups[2].Value;

                        // Strip any surrounding "" that need it.
                        value = value.Trim('"');

                        var kvp = new KeyValuePair<string, string>(key, value);

                        // If capture 3 has a +, create a new AV list and add this and all following AVs to it until a non-. is encountered.
                        if (match.Groups.Count > 3 && match.Groups[3].Value.ContainsOrdinal('+') && match != matches.Cast<Match>().Last())
                            {
                            if (current == null)
                            {
                                current = new List<KeyValuePair<string, string>>();
                                matchedDetails.Add( current );
                            }
                            
                            current.Add( kvp );
                        }
                        else if (current != null)
                        {
                            // Stop the current + list.
                            current.Add(kvp);
                            current = null;
                        }
                        else
                        {
                            matchedDetails.Add( kvp );
                        }
                    }
                }
            }
            
            return matchedDetails;
        }

        static bool VerifyCertificate( Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors )
        {
            SslAsyncHelper helper;
            if (!s_currentHelpers.TryGetValue( sender as SslStream, out helper ))
            {
                // This would happen if the remote side closed the socket before auth completed.
                throw new ObjectDisposedException( "SSL connection closed before certificate verification." );
            }
            return helper.VerifyCertificateImpl( certificate, chain, sslPolicyErrors );
        }

        private SslStream TheSslStream { get { return this.AuthStream as SslStream; } }

        private bool VerifyCertificateImpl( X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors )
        {
            string remoteCertCN = null;

            if (certificate == null)
            {
                // If no certificate, must be encrypted and (previously) authenticated, else exception.
                const SslOptions authorizationismade = SslOptions.AuthName | SslOptions.AuthDns | SslOptions.AuthLocal | SslOptions.CASigned;
                if ((m_options & authorizationismade) == 0 && TheSslStream.IsEncrypted)
                {
                    // This allows an *OPEN connect, which then requires explicitly using AVOPTIONS to re-apply
                    // these options (or setting AVOPTIONS preconnect) to free up the connection's authorization.
                    return true;
                }

                m_verificationExceptions.Add(new dgException(dgErrorNumber.dgEssNOCERTIFICATE));
            }
            else
            {
                // If the certificate is otherwise OK, these flags indicate whether CN, DNS, local DB and CA checks succeeded.
                SslOptions success = SslOptions.None;

                // Resolve computer name from certificate.
                if ((m_options & (SslOptions.AuthName | SslOptions.AuthDns)) != 0)
                {
                    // Parse subject name to get CN entry, stolen from 
                    // http://www.codeproject.com/Articles/533841/X-Certificates-Parsing-Distinguished-Name-String
                    // and http://msdn.microsoft.com/en-us/library/system.directoryservices.protocols.ldaprule.attributetype(v=vs.110).aspx
                    foreach (var elem in RegexDistinguishedName(certificate.Subject))
                    {
                        string dnComponent = null;
                        string dnComponentValue = null;
                        List<KeyValuePair<string, string>> plist = elem as List<KeyValuePair<string, string>>;
                        if (plist != null && plist.Count > 1)
                        {
                            dnComponent = plist.First().Key;
                            dnComponentValue = plist.First().Value;
                        }
                        else
                        {
                            KeyValuePair<string, string> kvp = (KeyValuePair<string, string>)elem;
                            dnComponent = kvp.Key;
                            dnComponentValue = kvp.Value;
                        }

                        if (String.Equals("CN", dnComponent, StringComparison.OrdinalIgnoreCase))
                        {
                            remoteCertCN = dnComponentValue;
                            break;
                        }
                    }
                }

                // CN=*
                if ((m_options & SslOptions.AuthName) != 0)
                {
                    success |= string.Equals(m_sslCertName, remoteCertCN, StringComparison.Ordinal) ? SslOptions.AuthName : SslOptions.None;
                }

                // HostEntry.HostName = *
                if ((m_options & SslOptions.AuthDns) != 0)
                {
                    IPEndPoint clientEndpoint = Client.Client.RemoteEndPoint as IPEndPoint;
                    IPHostEntry hostEntry;
                    try
                    {
                        hostEntry = Dns.GetHostEntry( clientEndpoint.Address );
                    }
                    catch (Exception dnsException) when (dnsException is SocketException || dnsException is ArgumentException)
                    {
                        // If we fail to get the host entry, then we can't possibly match, but we report a new reason for this failure.
                        m_verificationExceptions.Add( new dgException(dgErrorNumber.dgEssDNSFAIL, dnsException) );
                        // Short circuit.  All bets are off if we fail name resolution.
                        return true;
                    }

                    foreach (string name in new[] { hostEntry.HostName }.Concat( hostEntry.Aliases ))
                    {
                        if (string.Equals(name, remoteCertCN, StringComparison.OrdinalIgnoreCase))
                        {
                            success |= SslOptions.AuthDns;
                            break;
                        }
                    }
                }

                // User has local Cert
                if ((m_options & SslOptions.AuthLocal) != 0)
                {
                    // Local certificate must be in the user's local certificate store.
                    using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                    {
                        store.Open(OpenFlags.ReadOnly);
                        string certHashString = certificate.GetCertHashString();
                        foreach (var storeCert in store.Certificates)
                        {
                            if (certHashString.Equals( storeCert.GetCertHashString(), StringComparison.OrdinalIgnoreCase ))
                            {
                                success |= SslOptions.AuthLocal;
                                break;
                            }
                        }
                    }
                }

                // Use CA Chain
                if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) != 0)
                {
                    // There are broad reasons a certificate might not succeed authorization, some from CAs, some not.  This valiant list of flags indicates the certificate
                    // both failed chain verification and is required to be signed and/or checked for revocation so we let any chain failure flags (and/or failure to match required
                    // revocation status) to be reported.
                    const SslOptions specialCertOps = SslOptions.AuthRevoked | SslOptions.CASigned;

                    if (chain?.ChainStatus != null && (m_options & specialCertOps) != 0)
                    {
                        // Iterate every chain status error.

                        bool caSigned = (m_options & SslOptions.CASigned) != 0;
                        bool revocationChecked = (m_options & SslOptions.AuthRevoked) != 0;

                        foreach (var status in chain.ChainStatus)
                        {
                            if (caSigned && ( status.Status & ChainFlags ) != 0 )
                            {
                                // If the user requires the certificate to have been signed by a CA, and this status indicates a chain status failure has occured,
                                // report the issue.

                                // X509ChainStatus.StatusInformation returns null on some systems when the Status is "UntrustedRoot". For those 
                                // systems, set the status information to the Status if null.
                                string statusInformation = status.StatusInformation;
                                if ( string.IsNullOrEmpty( statusInformation ) )
                                {
                                    statusInformation = status.Status.ToString();
                                }

                                m_verificationExceptions.Add( new dgException( dgErrorNumber.dgEssCERTAUTHORITY, 
                                    (int)status.Status, 
                                    dgErrorClass.dgEC_SSL, 
                                    string.Empty, // This is treated as a warning, so no errorInfo.
                                    statusInformation
                                    ) );
                            }
                            if (revocationChecked && ( status.Status & RevocationFlags ) != 0)
                            {
                                // If the user requires the certificate to have been checked for revocation, and this status indicates the revocation check
                                // did not succeed, or the certificate has marked itself as revoked, report the issue.

                                // X509ChainStatus.StatusInformation returns null on some systems when the Status is "UntrustedRoot". For those 
                                // systems, set the status information to the Status if null.
                                string statusInformation = status.StatusInformation;
                                if ( string.IsNullOrEmpty( statusInformation ) )
                                {
                                    statusInformation = status.Status.ToString();
                                }

                                m_verificationExceptions.Add( new dgException( dgErrorNumber.dgEssCERTREVOKED, 
                                    (int)status.Status, 
                                    dgErrorClass.dgEC_SSL, 
                                    string.Empty, // This is treated as a warning, so no errorInfo.
                                    statusInformation
                                    ) );
                            }
                        }
                    }
                }

                SslOptions missing = success ^ m_options;
                if ((missing & SslOptions.AuthLocal) != 0)
                {
                    m_verificationExceptions.Add( new dgException( dgErrorNumber.dgEssNOLOCALCERT ) );
                }
                if ((missing & SslOptions.AuthDns) != 0)
                {
                    m_verificationExceptions.Add( new dgException( dgErrorNumber.dgEssNODNSMATCH ) );
                }
                if ((missing & SslOptions.AuthName) != 0)
                {
                    m_verificationExceptions.Add( new dgException( dgErrorNumber.dgEssNONAMEMATCH ) );
                }
            }

            if ((m_options & SslOptions.AuthPrompt) == SslOptions.AuthPrompt 
                && Environment.UserInteractive && m_verificationExceptions.Count > 0)
            {
                bool returnValue = Interactive.SslCertErrorPromptOK( m_verificationExceptions, certificate );
                if (returnValue)
                {
                    // The user accepted the certificate, so the collected errors are no longer reported.
                    m_verificationExceptions.Clear();
                }
                return returnValue;
            }

            return true;
        }

        static readonly ConcurrentDictionary<SslStream, SslAsyncHelper> s_currentHelpers = new ConcurrentDictionary<SslStream,SslAsyncHelper>();
        
        protected override bool AuthenticateIfNecessary( MsgPacket mp, bool bIsForSend, out IAsyncResult res )
        {
            var certFailure = m_verificationExceptions.FirstOrDefault();
            {
                if (certFailure != null)
                {
                    // Report the first certificate verification failure.
                    throw certFailure;
                }

                return base.AuthenticateIfNecessary( mp, bIsForSend, out res );
            }
        }
        protected override async Task<int> AuthenticateAsClientAsync()
        {
            Socket s = this.Client.Client; // need to hold a reference on the .NET 4.5+ framework, so the system doesn't gc the socket while we're doing IO on it.
            string ipAddress = null;
            try
            {
                ipAddress = ( s.RemoteEndPoint as IPEndPoint ).Address.ToString();
                IPAddress.Parse( ipAddress );
            }
            catch (Exception e)
            {
                // Possible exceptions out of Parse: ArgumentNullException, FormatException, ArgumentException
                // We report all these as host not found.
                // We throw here rather than setting the failure value because the exception will come out of open.
                var ex = ( ipAddress == null )
                    ? new ArgumentException( Properties.MiscMessages.SslAsyncHelper_InvalidIP, e )
                    : new ArgumentException( string.Format( Properties.MiscMessages.Culture, Properties.MiscMessages.SslAsyncHelper_IpParseFailureFmt, ipAddress ), e );

                throw new dgException( dgErrorNumber.dgEiHOSTNOTFND, ex );
            }

            return await AuthAsClientInternalAsync( ipAddress ).ConfigureAwait( false );
        }

        protected override void ValidateAuthentication()
        {
            if (!TheSslStream.IsAuthenticated)
            {
                throw new AuthenticationException( Properties.MiscMessages.SslAsyncHelper_AuthComplete_NotAuth );
            }

            // Encryption is required, so the server had better have agreed with us.
            if (!TheSslStream.IsEncrypted)
            {
                throw new AuthenticationException( Properties.MiscMessages.SslAsyncHelper_AuthComplete_NoEncryption );
            }
        }

        protected override EndOfStreamException GetEosException()
        {
            return new EndOfStreamException( Properties.MiscMessages.SslAsyncHelper_EOS );
        }

        protected override void Dispose( bool bDisposing )
        {
            SslStream ss = AuthStream as SslStream;
            try
            {
                base.Dispose( bDisposing );
            }
            finally
            {
                SslAsyncHelper helper;
                s_currentHelpers.TryRemove( ss, out helper );
                // Safe to use until the dispose completes in other functions.
                using (helper) {}
            }
        }
    }
}
