/*
 * Helpers on credentials: one tests, by value equality, whether a credential matches the shared
 * star-domain user credential, and the other casts to the user/password type or throws an
 * invalid-credentials error.
 */
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Client.Common;
using System;

namespace CYRIVO.DataGate.Providers
{
	public static class DataGateCredentialExtensions
	{
		public static bool IsStarDomainCredential(this IDataGateCredential dgc)
		{
			return DataGateCredentialEqualityComparer.Default.Equals(UserPasswordCredential.StarDomain, dgc);
		}

		public static void ThrowIfNotUserPassword(this IDataGateCredential dgc,out UserPasswordCredential upc)
		{
			if (!(dgc is UserPasswordCredential localupc))
				throw new dgException(dgErrorNumber.dgEsINVALIDCREDS);
			upc = localupc;
		}
	}
}
