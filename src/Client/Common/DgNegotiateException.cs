/*
 * Turns a Win32Exception from Negotiate authentication into a DgNegotiateException when its native
 * error code carries the DataGate marker bits, keeping the low ten bits as a NegotiateErrorCode
 * together with the targeted service principal name. GetNegotiateException is the factory that
 * makes this test; the public constructors follow the usual exception pattern and set ne_OK with
 * an empty name. Message is built from a resource looked up by the enum member's name, plus the
 * numeric code and the name.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.DataGate.Client.Common
{
	/// <summary>
	/// Exception raised when a Negotiate authentication fails with a DataGate error code.
	/// </summary>
	[Serializable()]
	public class DgNegotiateException : Exception
	{
		private const uint ADBERROR_BITS_AND_CLS = 0xA0000000; // ADB error facility | cls
		private const uint ADBERRORCODE_All = 0x03FF;

		private readonly string m_spn;

		/// <summary>
		/// Inspects a Win32Exception to determine if it carries a DataGate negotiate error code.
		/// </summary>
		/// <param name="winExc">The exception to inspect</param>
		/// <param name="containingException">
		/// the exception that contains winExc. Keeping a ref to
		/// this allows an inner stack trace to be created 
		/// </param>
		/// <param name="spn">
		/// Service Principal Name used in principalTarget argument to the NTAuthentication ctor. 
		/// </param>
		/// <param name="negoExc">
		/// out DgNegotiateException; is null if return value is false.
		/// </param>
		/// <returns>true if winExc carries a DataGate negotiate error code.</returns>
		internal static bool GetNegotiateException( 
			Win32Exception winExc,
			Exception containingException,
			string spn,
			out DgNegotiateException negoExc )
		{
			negoExc = null;

			// Test to see if the DG error bits are set; if so, then this is a DG exception. The low 10 bits will have
			// the error code in it.
			uint errorCode = (uint)winExc.NativeErrorCode;
			// Every marker bit must be set, so a code with only some of them returns false with
			// negoExc left null, and the caller keeps the original exception.
			if( (errorCode & ADBERROR_BITS_AND_CLS) != ADBERROR_BITS_AND_CLS )
			{
				return false;
			}

			// Only the low ten bits survive: a native code of 0xA0000005 gives code 5, and
			// 0xA00007FF gives 0x3FF because bit 10 is dropped.
			NegotiateErrorCode ec = (NegotiateErrorCode) (errorCode & ADBERRORCODE_All);
			// containingException becomes InnerException, so its stack trace stays reachable.
			negoExc = new DgNegotiateException( ec, spn, containingException );
			return true;
		}

		public DgNegotiateException()
			: this( String.Empty )
		{ }

		public DgNegotiateException( string message )
			: this( message, (Exception) null )
		{ }

		public DgNegotiateException( string message, Exception inner )
			: this( NegotiateErrorCode.ne_OK, string.Empty, message, inner )
		{ }

		/// <summary>
		/// Constructs the DgNegotiateException in the 'usual' manner, but with 
		/// an added spn argument to provide details regarding the negotiate 
		/// endpoint.
		/// </summary>
		/// <param name="ec">The NegotiateErrorCode</param>
		/// <param name="spn">
		/// the Service Principal Name sent to the negotiate endpoint.
		/// </param>
		/// <param name="innerException">The exception that caused this one.</param>
		internal DgNegotiateException( NegotiateErrorCode ec, string spn, Exception innerException = null )
			: this( ec, spn, string.Empty, innerException )
		{
			ErrorCode = ec;
			m_spn = spn;
			Source = MiscMessages.NegoExc_Source;
		}

		private DgNegotiateException( NegotiateErrorCode ec, string spn, string message, Exception innerException = null )
			: base( message, innerException )
		{
			ErrorCode = ec;
			m_spn = spn;
			Source = MiscMessages.NegoExc_Source;
		}

		/// <summary>
		/// Serialization constructor
		/// </summary>
		protected DgNegotiateException( SerializationInfo info, StreamingContext context )
			: base( info, context )
		{
			ErrorCode = (NegotiateErrorCode) info.GetValue( "ErrorCode", typeof( NegotiateErrorCode ) );
			m_spn = info.GetString( "Spn" );
		}

		/// <summary>
		/// Stores the error code and service principal name with the base exception data.
		/// </summary>
		public override void GetObjectData( SerializationInfo info, StreamingContext context )
		{
			base.GetObjectData( info, context );
			info.AddValue( "ErrorCode", ErrorCode, typeof( NegotiateErrorCode ) );
			info.AddValue( "Spn", m_spn );
		}

		/// <summary>
		/// DgNegotiationExceptions *must* contains an error code.
		/// </summary>
		internal NegotiateErrorCode ErrorCode { get; private set; }

		/// <summary>
		/// Gets an error message that overrides the error message from the base class.
		/// </summary>
		public override string Message
		{
			get
			{
				NegotiateErrorCode ec = ErrorCode;
				// A value the enum does not define is looked up under the ne_Mask name instead, so
				// the resource key is always a known member name.
				if( !Enum.IsDefined( typeof( NegotiateErrorCode ), ErrorCode ) )
				{
					ec = NegotiateErrorCode.ne_Mask;
				}

				string key = Enum.GetName( typeof( NegotiateErrorCode ), ec );
				string s = MiscMessages.ResourceManager.GetString( key, MiscMessages.Culture );

				// The base message text is not used; for code 5 and spn 'X' this reads "<text>
				// (ec=5, spn='X')", and the number printed is the raw ErrorCode even when ne_Mask
				// supplied the text.
				return string.Format( "{0} (ec={1}, spn='{2}')", s, (int)ErrorCode, m_spn );
			}
		}
	}
}
