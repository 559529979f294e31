/*
 * Opens a TCP connection to a DataGate server and agrees with it on protocol version, code page,
 * byte order and SSL level, then keeps that state for later requests. Initialize opens a
 * ClientSocketChannel, stores it as Channel, then runs Negotiate. Negotiate reads the server's
 * reply, sets up the byte orderer and character translator, and hands off to NegotiateSsl when the
 * server's protocol level allows SSL. ProcOpenDbResponse handles a server's request after opening
 * a database to drop SSL or renew it. Dispose asks the server to close the database before
 * shutting the channel down.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading;

using System.Security.Cryptography.X509Certificates;

using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;

namespace CYRIVO.DataGate.DataLink
{
	/// <summary>
	/// Keeps the client's SSL options and expected server certificate name on top of the shared
	/// DataLink state; both carry into copies made by Reset.
	/// </summary>
	internal
	        class                         ClientDataLink 	:  DataLink
    {

								/// <summary>
								/// Not readonly because NegotiateSsl clears the Request bit when
								/// Request and Require are both set, and that change persists for
								/// later renegotiations.
								/// </summary>
								private		SslOptions	m_sslOptions;
								/// <summary>
								/// Passed to FlushAndInitSsl each time an SSL session is started.
								/// </summary>
								private	readonly	string		m_sslCertName;

	// Copy Constructor
								private		ClientDataLink	( ClientDataLink	copyee	)	:  base 	( copyee	)
								{	m_sslCertName	= copyee.m_sslCertName;
									// Reset uses this constructor, so a copy keeps any Request bit
									// already masked off.
									m_sslOptions	= copyee.m_sslOptions;
								}

                                        /// <summary>
                                        /// Uses the default system encoding, no cancellation, no
                                        /// 5250 exchange, SslOptions.Request and no certificate
                                        /// name.
                                        /// </summary>
                                        internal								ClientDataLink	()
                                                                                    : this ( Encoding.Default, CancellationToken.None )
                                {
                                }

                                        /// <summary>
                                        /// Asks for SSL without requiring it and gives no
                                        /// certificate name to check.
                                        /// </summary>
                                        internal								ClientDataLink	( Encoding clientEncoding, CancellationToken ct )
                                                                                    : this ( clientEncoding, null, SslOptions.Request, null, ct )
                                {

                                }

                                        /// <summary>
                                        /// Only the SSL fields are set here; encoding, exchange and
                                        /// cancellation are kept by the base.
                                        /// </summary>
                                        internal                                                 ClientDataLink	( Encoding clientEncoding, IExchange5250 exchange5250
                                                                                                                , SslOptions sslOpts
                                                                                                                , string     serverCertName
                                                                                                                , CancellationToken ct
                                                                                                                )
                                    : base ( enc: clientEncoding, exchange: exchange5250, ct: ct )
								{	m_sslCertName	= serverCertName;
									m_sslOptions	= sslOpts;
								}

		// -------------------------------------------------------
		//
		// Initialize
		// First:		Opens a socket connection with DataGate server.
		// Second:		Calls the Negotiate()
		// -------------------------------------------------------------------------------------------------------------
		
		internal		void			Initialize			(	string		hostName
													   ,	int		tcpPort
													   ,	dgPalType	palType
													  )
		{	
			//	Open a Socket connection
			var	channel = new ClientSocketChannel ( this );
			// Any failure while opening or negotiating closes the new channel and clears Channel,
			// so no half-built link stays behind; the original exception is rethrown.
			try
			{	channel.Open	( hostName, tcpPort );
				// Must be set before Negotiate, which reads and writes through Channel.IOStream.
				Channel = channel;
				Negotiate	( palType );
            }
            catch (Exception )
            {
				channel.Close ();
                Channel = null;
                throw;
            }
		}

		/// <summary>
		/// The finalizer passes false, so it never sends CloseDatabase or calls Shutdown; only base
		/// cleanup runs.
		/// </summary>
		~ClientDataLink				() { Dispose( false ); }

		/// <summary>
		/// Stays 0 until Negotiate has called ResetCharlator.
		/// </summary>
		internal				int			ServerCodePage		{	get		{	return	PeerCodePageID;		}	}

		/// <summary>
		/// Chooses the translator: UTF-16 servers get a Ucs2Translator, unless one is already in
		/// place. Otherwise a translator is built only when the peer code page is unknown (0) or
		/// has changed. It is table-driven when the client and peer code pages differ and
		/// TextEncoding isn't an AltEncoding. That test uses the new serverCodePageID, because
		/// PeerCodePageID is stored only at the end.
		/// </summary>
		internal		void		ResetCharlator		( int serverCodePageID, byte[] serverToClientTbl, byte[] clientToServerTbl )
		{	if	( serverCodePageID == Encoding.Unicode.CodePage  &&  ( Translator == null || Translator is Ucs2Translator == false ) )
			{	Translator	= new Ucs2Translator ( this );
			}
			else if	( PeerCodePageID == 0 || serverCodePageID != PeerCodePageID )
			{	if	( CodePageID != serverCodePageID  &&  ! ( TextEncoding is CYRIVO.DataGate.DataLink.Text.AltEncoding ) )
				{	Translator = new TrueCharTranslator( this, TextEncoding, serverToClientTbl, clientToServerTbl );
				}
				else
				{	Translator = new FalseCharTranslator( this, TextEncoding ); 
				}
			}
			// Stored even when the translator was kept, so a later call with the same code page
			// leaves the translator alone.
			PeerCodePageID = serverCodePageID;
		}

		// --------------------------------------------------------------
		/// <summary>
		///		Close this DataLink connection
		/// </summary>

		public				override		void				Close					()
		{	Dispose ();
		}

		// --------------------------------------------------------------
		/// <summary>
		///		Dispose managed and unmanaged resources
		/// </summary>

		public				override		void				Dispose					()
		{	base.Dispose ();

			//	This object is being cleaned up by Dispose, therefore, 
			//	you are supressing finalization.

			GC.SuppressFinalize ( this );			//	No need to call Dispose twice
		}

		// -----------------------------------------------------------------------
		/// <summary>
		///		Releases the unmanaged resources used by the ClientDataLink object
		///		and optionally releases the managed resource.
		/// </summary>
		/// <remarks>
		///		This method differs from base in that we do some Tcp shut downs.
		/// </remarks>
        protected               override                void                    Dispose                 ( bool isDisposing )
		{   try
			{	if	( isDisposing )
				{	//	Call reset datalink manually on clean-up\termination from server
					//	reverse calls so that the call to close database happens before the shutdown
					
					if	( Channel?.MplxChannel != null )
					{	try
						{	Call ( MsgID.CloseDatabase, null );
						}
						catch {}
						
						//	Close and free the communication channel

						try
						{	Shutdown ();
						}
						catch {}
					}
				}
				// Reached even when CloseDatabase or Shutdown failed, because their exceptions are
				// swallowed; an IOException from base cleanup is swallowed as well.
				base.Dispose ( isDisposing );
			}
			catch (System.IO.IOException )
			{}
		}

		// -------------------------------------------------------------
		//	Negotiate
		static		int		GetChecksummedProtocolVersion		(	int	ver
															)
        {   int     ConvertedVer = ver;

//			Checksum is currently: Bits 24-31 + Bits 16-23 + Bits 8-15 (summed as a byte)

            byte byteZero       = (byte)( ConvertedVer >> 24                    );
            // Shifting before the cast keeps each byte separate; the low byte is not part of the
            // sum.
            byte byteOne        = (byte)( ( ConvertedVer & 0xFF0000 ) >> 16     );
            byte byteTwo        = (byte)( ( ConvertedVer & 0xFF00 ) >> 8        );

            // The sum wraps at 256: bytes 0x80, 0x80 and 0x01 give 0x101, which becomes 0x01.
            byte newByte        = (byte)( byteZero + byteOne + byteTwo          );

            // Example: 0x01020304 gives bytes 1, 2 and 3, sum 6, result 0x0102030A. A low byte
            // near 0xFF can carry into the next byte.
            ConvertedVer = ( ConvertedVer + newByte );

            // The server gets this value, not the raw version, in both Negotiate and
            // RevertToClearText.
            return ConvertedVer;
        }

		// -------------------------------------------------------------

        void Negotiate(dgPalType palType)
        {
            // The request is three network-order longs: checksummed version, client code page, PAL
            // type. Flush sends them and Receive waits for the whole reply.
            Channel.IOStream.Prepare();
            PutHtoNL(GetChecksummedProtocolVersion((int)DataLink.CurrentVersion));
            PutHtoNL(CodePageID);
            PutHtoNL((int)palType);
            Channel.IOStream.Flush();
            Channel.IOStream.Receive();
            // The reply must be read in this order: version, server CCSID, two byte-order flag
            // bytes, translation tables, zero-plus long, then the SSL level byte inside
            // NegotiateSsl.
            PeerVersion = (ProtoLevel)GetNtoHL();
            int serverCcsid = GetNtoHL();
            byte[] byteOrderFlags = new byte[2];
            GetBytes(byteOrderFlags, 0, 2);
            byte[] rgHostToClient = new byte[256];
            byte[] rgClientToHost = new byte[256];
            // The server sends the two 256-byte tables only when it is not using the UTF-16 code
            // page; ResetCharlator's UTF-16 branch does not use them.
            if (serverCcsid != Encoding.Unicode.CodePage)
            {
                GetBytes(rgClientToHost, 0, rgClientToHost.Length);
                GetBytes(rgHostToClient, 0, rgHostToClient.Length);
            }
            ByteOrderer bord;
            // Only the first flag byte is checked: 1 selects ByteOrderIgnorer, and any other value
            // selects ByteOrderFixer.
            if (byteOrderFlags[0] == 1)
                bord = new ByteOrderIgnorer(this);
            else
                bord = new ByteOrderFixer(this);
            // Set before the zero-plus long below is read.
            ByteOrderer = bord;
            ResetCharlator(serverCcsid, rgClientToHost, rgHostToClient);
            int packedZeroPlus = GetLong();
            this.PeerZPRep = new DecNumZPRep(packedZeroPlus);
            // Servers below the ssl level send no SSL byte, so the client can fail only when its
            // own options include Require.
            if (PeerVersion >= ProtoLevel.ssl)
                NegotiateSsl(false);
            else if ((m_sslOptions & SslOptions.Require) == SslOptions.Require)
                throw new dgException(dgErrorNumber.dgEssDOWNLVLSERVER);
        }

        /// <summary>
        /// Sends an OpenDatabase message carrying the checksummed version, then ends the SSL
        /// session while flushing.
        /// </summary>
        private void RevertToClearText()
        {
            Channel.IOStream.PrepareMsgID(MsgID.OpenDatabase);
            PutLong(GetChecksummedProtocolVersion((int)CurrentVersion));
            Channel.IOStream.CloseSslAndFlush();
        }


        /// <summary>
        /// Only servers at the ssl level send the renegotiation byte. Any value but None first
        /// reverts to clear text. Full then starts a new SSL handshake and returns. Otherwise, if
        /// asked, an empty exchange is made. A final empty exchange follows when the current packet
        /// has no bytes left.
        /// </summary>
        public void ProcOpenDbResponse( bool bReEnterSndRcv )
        {
            if( PeerVersion < ProtoLevel.ssl )
                return;

            SslRenegotiation ssl = (SslRenegotiation) ByteWrap.Get( this );
            if( ssl != SslRenegotiation.None )
            {
                RevertToClearText();
                if( ssl == SslRenegotiation.Full )
                {
                    // To negotiate a new SSL connection (Server initiated)
                    try { Channel.IOStream.ReceiveAndThrowOnIOStreamException(); }
                    catch( ChannelIOStreamException cioEx )
                      when( cioEx.InnerException is EndOfStreamException )
                    {}
                    // True because the certificate was checked during the first handshake;
                    // NegotiateSsl then masks some options before the new handshake.
                    NegotiateSsl( true );
                    Channel.IOStream.Receive();
                    if( Channel.IOStream.MessageStatusError )
                        HandleExtendedError( null );
                    return;
                }

                else if( bReEnterSndRcv )
                {
                    // Sends and receives with no parameters, so the clear-text exchange can
                    // complete.
                    this.UnsafeSndRcvParms( DataLink.NullWriter, DataLink.NullReader, null );
                }
            }

            // Normal operations (SSL or non-SSL) don't have parameters that follow the main datalink object
            if( Channel.IOStream.BytesAvailableThisPacket < 1 )
                UnsafeSndRcvParms( NullWriter, NullReader, null );
        }

        public void NegotiateSsl( bool certAlreadyValidated )
        {
            PeerSslLevel = (Common.ServerSslLevel) GetByte();

            // Allow client downleveling so that we can test older applications
            // simply by manipulating the configurable 'PeerSSLLevel'
            if( !( Channel is ClientSocketChannel ) && PeerSslLevel > ServerSslLevel.BestAvailable )
            {
                // Only non-socket channels can be refused for a level above BestAvailable; a
                // ClientSocketChannel skips this check.
                Channel.MplxChannel.Close();
                throw new dgException( dgErrorNumber.dgEssDOWNLVLCLIENT );
            }

            // Each server level is checked against the client options; a mismatch closes the
            // channel before throwing.
            switch( PeerSslLevel )
            {
                // Server not capable of SSL
                // We cannot require SSL session beyond this point so only choice is to fail
                case ServerSslLevel.Unavailable:
                            // A numeric comparison: any options value above Request, such as
                            // Require, fails here.
                            if( m_sslOptions > SslOptions.Request )
                            {
                                Channel.MplxChannel.Close();
                                throw new dgException( dgErrorNumber.dgEssDOWNLVLSERVER );
                            }
                            break;
                // Server still open to fall-back SSL ( for this session, at least )
                // everything is good
                case ServerSslLevel.BestAvailable:
                            // Fails whenever NoClearText is set, whatever the other bits are.
                            if( ( m_sslOptions & SslOptions.NoClearText ) != 0 )
                            {
                                Channel.MplxChannel.Close();
                                throw new dgException( dgErrorNumber.dgEssNOCLEARTEXT );
                            }
                            break;
                // Server required the start of an SSL session
                // that is not allowed in this case
                case ServerSslLevel.Tls1xRequired:
                            // Fails only when the client turned SSL off entirely.
                            if( m_sslOptions == SslOptions.None )
                            {
                                Channel.MplxChannel.Close();
                                throw new dgException( dgErrorNumber.dgEssDOWNLVLCLIENT );
                            }
                            break;
                // A level byte outside the known values always ends the link.
                default:
                            Channel.MplxChannel.Close();
                            throw new dgException( dgErrorNumber.dgEssUKNOWNLEVEL );
            }

            // Options other than None must include Request or Require; for example, NoClearText
            // alone is rejected.
            SslOptions acceptableOpts =
                ( SslOptions.Request | SslOptions.Require );
            SslOptions reqRqd = acceptableOpts & m_sslOptions;
            if( reqRqd == SslOptions.None && m_sslOptions != SslOptions.None )
            {   Channel.MplxChannel.Close();
                throw new dgException( dgErrorNumber.dgEssINVALIDOPTS );
            }

            // Server only option should be unavailable at this branch point ( and require after failure )
            if( acceptableOpts == reqRqd )
                /* Mask off the client only option */
                m_sslOptions &= ~ SslOptions.Request;

            // With both Request and Require set, Request was just cleared, so Require|Request
            // becomes Tls1xRequired; Request alone gives BestAvailable, and None gives
            // Unavailable.
            Channel.IOStream.Prepare();
            if( m_sslOptions == SslOptions.None )
                NegotiatedSslLevel = ServerSslLevel.Unavailable;
            else if( ( m_sslOptions & SslOptions.Request ) != 0 )
                NegotiatedSslLevel = ServerSslLevel.BestAvailable;
            else
                NegotiatedSslLevel = ServerSslLevel.Tls1xRequired;
            // The client's choice is sent before it is lowered to an Unavailable server level
            // below.
            PutByte( (byte) NegotiatedSslLevel );

        // In the case where the Server is redirecting us back to cleartext
        if( NegotiatedSslLevel == ServerSslLevel.BestAvailable && PeerSslLevel < ServerSslLevel.BestAvailable )
            NegotiatedSslLevel = PeerSslLevel;

        // With SSL, the flush also starts the TLS handshake against m_sslCertName; without SSL,
        // HardFlush just sends the byte.
        if( NegotiatedSslLevel != ServerSslLevel.Unavailable )
        {
            // A copy, so the masking for a revalidated certificate does not change m_sslOptions.
            SslOptions myOpts = m_sslOptions;
            if( certAlreadyValidated )
                myOpts &= ~ (SslOptions) 0x17C;
            Channel.IOStream.FlushAndInitSsl( myOpts, m_sslCertName );
        }
        else
            Channel.IOStream.HardFlush();
        }

		/// <summary>
		/// Returns null when the translator's encoder is not an AltEncoder.
		/// </summary>
		public				CYRIVO.DataGate.DataLink.Text.AltEncoder		Encoder
								=>	Translator.Encoder as CYRIVO.DataGate.DataLink.Text.AltEncoder;
		public				CYRIVO.DataGate.DataLink.Text.AltDecoder				Decoder
								=>	Translator.Decoder as CYRIVO.DataGate.DataLink.Text.AltDecoder;
		/// <summary>
		/// Set only by NegotiateSsl; it holds the level after any lowering to the server's level.
		/// </summary>
		public				ServerSslLevel				NegotiatedSslLevel				{ get; private set; }
		/// <summary>
		/// The copy takes the current SSL options and certificate name before ResetImpl runs, and
		/// ResetImpl leaves the sockets open.
		/// </summary>
		public				override			DataLink		Reset				() 
								{	var ds		= new ClientDataLink ( this );
									ResetImpl ( closeChannel: false );
		                            return ds;
								}
    }
}
