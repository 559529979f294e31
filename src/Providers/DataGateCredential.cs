/*
 * Base for credentials compared by value: equality and hashing combine the credential type with a
 * part each derived class supplies, so subclasses add only their own comparison and hash.
 */
using System;
using System.ComponentModel;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Providers
{
	public abstract class DataGateCredential : OneWayMakeImmutable, IDataGateCredential
	{
		public abstract object Clone();

		public DataGateCredential(CredentialType type)
		{
			this.CredentialType = type;
		}

		[DefaultValue(CredentialType.UserPassword)]
		public CredentialType CredentialType { get; private set; }

		public sealed override bool Equals(object obj)
		{
			// Every object comparison funnels into the virtual Equals(IDataGateCredential), so
			// derived classes override only that overload; objects that are not credentials
			// compare unequal.
			return Object.ReferenceEquals(this, obj) || (obj is IDataGateCredential dgc && Equals(dgc));
		}

		protected abstract int GetHashCodeInternal();

		public override int GetHashCode()
		{
			return CredentialType.GetHashCode() ^ GetHashCodeInternal();
		}

		public virtual bool Equals(IDataGateCredential other)
		{
			return other is DataGateCredential rhs && rhs.CredentialType == this.CredentialType;
		}
	}
}
