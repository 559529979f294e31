using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Client.Common
{
	/// <summary>
	/// ServicePointManager.ServerCertificateValidationCallback loses access to the details of the
	/// specifics of the certificate rejection reasons. Some of these reasons can be overcome, some
	/// certificates can provide value beyond their potential hazards.
	///
	/// This class also provides a mechanism by which exceptional certificate validation failures that
	/// can be repaired in whole or in part can be better discovered and handled quickly rather than
	/// throwing exceptions from the web client (as is the default behavior).
	///
	/// It turns out that the composite enumeration SslPolicyErrors as expressed in the callback can
	/// also be inferred as a result of the enumeration of the chain status, which is then used to build
	/// DataGate rejection exceptions, so consistency of behavior was also sought, along with the requirement
	/// to be able to integrate into a GUI context and capture user interaction based on the selections
	/// the user might view as resolvable.
	///
	/// Why SslCertExceptionHandlerState and not just exceptional state? Right now Certificate rejection results
	/// are the most common exception that can be handled in place with user confirmation and agreement.
	/// </summary>
	internal class SslCertExceptionHandlerState
	{
		/// <summary>
		/// Proceed starts false so a prompt that never answers leaves the certificate rejected.
		/// </summary>
		public SslCertExceptionHandlerState(IEnumerable<Exception> exceptions, X509Certificate certificate)
		{
			Exceptions = exceptions;
			Cert = certificate;
			Proceed = false;
		}
		public IEnumerable<Exception> Exceptions { get; }
		public X509Certificate Cert { get; }
		/// <summary>
		/// Return value from prompting user... if user chose to accept this certificate.
		/// </summary>
		public bool Proceed { get; set; }

		// Prompt Interface
		public bool PromptOK() {
			// The prompt is expected to set Proceed; its value afterwards is the answer.
			Interactive.SslPromptUser(this);
			return Proceed;
		}
	}
}
