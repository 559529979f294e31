/*
 * Holds a source profile only as an encrypted byte array plus its database name, and rebuilds a
 * fresh profile from that array whenever one is needed. Construction writes the profile through an
 * encoder stream from an IStreamTransformerFactory, and GetNew decodes it again. Equality, hashing
 * and ToString all go through GetNew. For .NET serialization the profile is decoded and rewritten
 * as a string protected per user. On load it is decoded and re-encrypted in memory with the shared
 * default transformer.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using CYRIVO.DataGate.Common.Util;

namespace CYRIVO.DataGate.Providers
{
	[System.Serializable]
	public class UserSerializedSourceProfile : IEquatable<UserSerializedSourceProfile>, IEquatable<SourceProfile>, System.Runtime.Serialization.ISerializable
	{
		/// <summary>
		/// Shared default transformer, created once on first use by DefaultTransformer under
		/// s_lock.
		/// </summary>
		private static IStreamTransformerFactory s_tf;
		private static readonly object s_lock = new object();

		private readonly IStreamTransformerFactory m_dp;
		private readonly string m_databaseName;
		/// <summary>
		/// Encrypted profile bytes, where null marks the null profile; it is set only in
		/// constructors and never written afterwards, so copies can share the array.
		/// </summary>
		private readonly byte[] m_spBlob;
		private const string NoInfoOption = "__no_info_here__";

		/// <summary>
		/// Builds the nonce callback for the default protector: when encoding it replaces data with
		/// fresh random bytes, and when decoding it returns without touching data.
		/// </summary>
		private static AesDataProtector.NonceProvider SimpleNonceProviderFactory(RandomNumberGenerator rng)
		{
			return (CryptoStreamMode mode, ref ArraySegment<byte> data) =>
			{
				if (mode != CryptoStreamMode.Write)
					return;
				byte[] s = new byte[1];
				rng.GetBytes(s);
				// The low five bits of one random byte give 0 to 31, so nonces run from 19 to 50
				// bytes; a byte of 0x45 gives 5 + 19 = 24.
				int nonceLength = (s[0] & 31) + 19;
				byte[] nonce = new byte[nonceLength];
				rng.GetBytes(nonce, 0, nonceLength);
				data = new ArraySegment<byte>(nonce, 0, nonceLength);
			};
		}

		public static IStreamTransformerFactory DefaultTransformer
		{
			get
			{
				// The outer test skips the lock once the instance exists, and the inner test stops
				// two threads that both saw null from each creating one.
				if (s_tf == null)
					lock (s_lock)
						if (s_tf == null)
						{
							RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create();
							// One generator feeds both the key-material callback and the nonce
							// provider.
							s_tf = new AesDataProtector(buffer => { rng.GetBytes(buffer); }, SimpleNonceProviderFactory(rng));
						}
				return s_tf;
			}
		}

		/// <summary>
		/// Gets a class with a null <see cref="SourceProfile" />.  This secured source profile is not a valid source profile.
		/// This API is thread safe.
		/// </summary>
		public static UserSerializedSourceProfile Null
		{
			// Each call returns a new instance with a null blob, so IsNullSP is true and GetNew
			// returns null.
			get { return new UserSerializedSourceProfile(null, DefaultTransformer); }
		}

		public UserSerializedSourceProfile(UserSerializedSourceProfile ussp)
		{
			if (ussp == null)
				throw new ArgumentNullException("ussp");
			// Copies share the name, the encrypted array and the protector, so nothing is decoded
			// or re-encrypted.
			m_databaseName = ussp.m_databaseName;
			m_spBlob = ussp.m_spBlob;
			m_dp = ussp.m_dp;
		}

		/// <summary>
		/// Creates a secured, serializable copy of a provided <see cref="SourceProfile" />.
		/// <param name="sp">The <see cref="SourceProfile"/> to copy.</param>
		/// <param name="dp">The data protector to use. Note that data protectors can be cloned with the same secret via serialization,
		/// but not if they embody a stream cipher that maintains state between encodings or decodings.  The default is safe to clone.
		/// </param>
		/// </summary>
		/// <remarks>This API is thread safe.</remarks>
		public UserSerializedSourceProfile(SourceProfile sp, IStreamTransformerFactory dp)
		{
			// A protector is required only when there is a profile to encrypt, so a null profile
			// may come with a null dp.
			if (dp == null && sp != null)
				throw new ArgumentNullException("dp");
			m_dp = dp;
			m_databaseName = sp == null || sp.DatabaseName == null ? string.Empty : sp.DatabaseName;
			m_spBlob = sp == null ? null : Serialize(sp, dp);
		}

		public UserSerializedSourceProfile(SourceProfile sp) : this(sp, DefaultTransformer) { }

		/// <summary>
		/// Serialize a source profile to a byte array.
		/// </summary>
		/// <param name="sp">SourceProfile.</param>
		/// <param name="dp">Data Protector.</param>
		/// <returns>Serialized object.</returns>
		private static byte[] Serialize(SourceProfile sp, IStreamTransformerFactory dp)
		{
			using (MemoryStream ms = new MemoryStream(256))
			{
				using (Stream cStream = dp.MakeEncoder(ms))
				{
					((ISimpleSerializer)sp).Serialize(cStream);
				}
				// The inner using has already closed the encoder, so anything it held back until
				// closing is in ms before the bytes are copied.
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Deserialize a byte array back into an object.
		/// </summary>
		/// <param name="data">Grabbed data.</param>
		/// <param name="dp">Data protector.</param>
		/// <returns>SourceProfile.</returns>
		private static SourceProfile Deserialize(byte[] data, IStreamTransformerFactory dp)
		{
			using (MemoryStream ms = new MemoryStream(data))
			{
				using (Stream cStream = dp.MakeDecoder(ms))
				{
					SourceProfile sp = new SourceProfile();
					((ISimpleSerializer)sp).Deserialize(cStream);
					return sp as SourceProfile;
				}
			}
		}

		/// <summary>
		/// Indicator to tell if this class is a null object.
		/// </summary>
		public bool IsNullSP
		{
			get { return m_spBlob == null; }
		}

		/// <summary>
		/// Gets a new <see cref="SourceProfile" /> based on the secured object.
		/// </summary>
		/// <returns>A copy of the original <see cref="SourceProfile" />.</returns>
		/// <remarks>
		/// This API is thread safe.
		/// </remarks>
		public SourceProfile GetNew()
		{
			if (m_spBlob == null)
				return null;
			SourceProfile sp = Deserialize(m_spBlob, m_dp);
			sp.SetDbName(m_databaseName ?? string.Empty);		// Use this class's database name in case they are different string instances (based on what the end user did)
			return sp;
		}

		public override string ToString()
		{
			using (SourceProfile sp = GetNew())
			{
				return sp == null ? string.Empty : sp.ToString();
			}
		}
		public bool Equals(UserSerializedSourceProfile obj)	// We are doing this so that we can support the "==" operator for safe serialization.
		{
			if (ReferenceEquals(this, obj))
				return true;
			if (ReferenceEquals(obj, null))
				return false;
			// Names are compared case-insensitively under the current culture, the same rule
			// GetHashCode uses, before obj's profile is decoded.
			if (!string.Equals(m_databaseName, obj.m_databaseName, StringComparison.CurrentCultureIgnoreCase))
				return false;
			using (SourceProfile sp = obj.GetNew())
			{
				return Equals(sp);
			}
		}
		public override bool Equals(object obj)	 // We are doing this so that we can support the "==" operator for safe serialization.
		{
			return Equals(obj as UserSerializedSourceProfile);
		}
		public override int GetHashCode() // We are doing this so that we can support the "==" operator for safe serialization.
		{
			int hashCode = 0;
			// This matches the name rule in Equals, so names differing only in case hash alike; a
			// null profile adds 0.
			hashCode ^= ClrStringHelpers.GetHashCodeCurrentCultureIgnoreCase(m_databaseName);
			using (SourceProfile sp = GetNew())
			{
				return hashCode ^= (sp == null ? 0 : sp.GetHashCode());
			}
		}

		public static bool operator ==(UserSerializedSourceProfile x, UserSerializedSourceProfile y)
		{
			if (object.ReferenceEquals(x, y))
				return true;
			if (ReferenceEquals(y, null) || ReferenceEquals(x, null))
				return false;
			// Short circuit logic
			if (object.ReferenceEquals(x, null))
				return y.Equals(x);
			return x.Equals(y);
		}
		public static bool operator !=(UserSerializedSourceProfile x, UserSerializedSourceProfile y)
		{
			return !(x == y);
		}

		public bool Equals(SourceProfile other)
		{
			// A null other equals only a null profile; in every other case the decoded copy is
			// compared with other through the == operator.
			if (other == null)
			{
				if (IsNullSP)
					return true;
			}
			using (SourceProfile sp = GetNew())
			{
				return sp == other;
			}
		}

		private static string GetInfo(string info)
		{
			// Null or empty names become NoInfoOption, and both writing and reading pass the name
			// through here, so the same key is used on both sides.
			if (string.IsNullOrEmpty(info))
				info = NoInfoOption;
			return info;
		}
		private string SerializeToString(SourceProfile sp, IDataProtector dp)
		{
			System.Runtime.Serialization.StreamingContextStates scs = System.Runtime.Serialization.StreamingContextStates.Clone;
#pragma warning disable CS0618 // Type or member is obsolete
			// The protector travels as the context's additional state, marked with the Clone
			// state.
			System.Runtime.Serialization.StreamingContext sc = new System.Runtime.Serialization.StreamingContext(scs, dp);
#pragma warning restore CS0618 // Type or member is obsolete
			return DatabaseName.Serialize(GetInfo(m_databaseName), sp, sc);
		}
		public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			if (info == null)
				throw new ArgumentNullException("info");
			// Only the plain name and the protected string are stored, not the in-memory blob or
			// its transformer.
			info.AddValue("m_databaseName", m_databaseName);
			using (SourceProfile sp = GetNew())
			{
				var dp = DatabaseName.GetNewUserProfileDataProtector();
				string ser = SerializeToString(sp, dp);
				info.AddValue("m_spString", ser);
			}
		}
		private static void GetStringInfo(System.Runtime.Serialization.SerializationInfo info, string name, out string value)
		{
			value = null;
			// Missing or unreadable entries become empty strings instead of failing.
			try { value = info.GetString(name); }
			catch (ArgumentException) { }
			catch (SystemException) { }
			if (value == null)
				value = string.Empty;
		}
		protected UserSerializedSourceProfile(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			if (info == null)
				throw new ArgumentNullException("info");
			GetStringInfo(info, "m_databaseName", out m_databaseName);
			string ser;
			GetStringInfo(info, "m_spString", out ser);
			// When the caller supplies no context object, a per-user protector is put in, just as
			// GetObjectData uses.
			if (context.Context == null)
				context = new System.Runtime.Serialization.StreamingContext(context.State, DatabaseName.GetNewUserProfileDataProtector());
			using (SourceProfile sp = DatabaseName.Deserialize(GetInfo(m_databaseName), ser, context))
			{
				if (sp != null)
					sp.SetDbName(m_databaseName);
				// Whatever transformer the saved instance used, the loaded one always re-encrypts
				// with the shared default.
				m_dp = DefaultTransformer;
				m_spBlob = sp == null ? null : Serialize(sp, m_dp);
			}
		}
	}
}
