/*
 * An equality comparer for credential collections that uses the credentials' own Equals and
 * GetHashCode and adds null handling; one shared instance is exposed.
 */
using System;
using System.Collections.Generic;

namespace CYRIVO.DataGate.Providers
{
	public class DataGateCredentialEqualityComparer : IEqualityComparer<IDataGateCredential>
	{
		public static readonly DataGateCredentialEqualityComparer Default = new DataGateCredentialEqualityComparer();

		private DataGateCredentialEqualityComparer()
		{}

		public bool Equals(IDataGateCredential x, IDataGateCredential y)
		{
			// Two nulls match through the reference check, and a single null never matches.
			return Object.ReferenceEquals(x, y) || (null != y && null != x && x.Equals(y));
		}

		public int GetHashCode([System.Diagnostics.CodeAnalysis.DisallowNull] IDataGateCredential obj)
		{
			if (null == obj)
				return 0;
			return obj.GetHashCode();
		}
	}
}
