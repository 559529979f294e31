/*
 * Holds a user name, a password kept in a SecureString and a password type, and persists them
 * either as one protected blob through a profile persister or as a plain stream. When the
 * persister cannot store the blob, the nested LegacySupport helper writes and reads separate user,
 * type and password values instead. For the star-domain user no password is kept: writers emit an
 * empty password, and readers of the blob or the separate values skip it. Equality compares users
 * case-insensitively and then, for other users, the type and a hash of user, type and password.
 * That hash is cached and cleared when the user or password is set or new data is read.
 */
using System;
using System.Linq;
using System.Text;
using System.Security;
using System.IO;
using System.ComponentModel;

using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Client.Common;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Providers
{
	/// <summary>
	/// This class is used to hold a user/password/domain password credential set.
	/// </summary>
	public sealed class UserPasswordCredential
		: DataGateCredential, IPersistentSourceProfile, ISimpleSerializer, IDisposable
	{
		/// <summary>
		/// These are key names used with the persister: UPCBLOB holds the whole protected record,
		/// and the other three are the separate values written by LegacySupport.
		/// </summary>
		internal const string UPCBLOB = "UpcBlob";
		internal const string PASSWORD = "Password";
		internal const string PASSWORDTYPE = "PasswordType";
		internal const string USERID = "UserID";

		#region ISourceProfile

		void IPersistentSourceProfile.Externalize(ISourceProfilePersister ser, IDataProtector dp)
		{
			// A persister that cannot store the blob gets the separate values written by
			// LegacySupport instead.
			if (ser.SupportsValue(UPCBLOB) == false)
			{
				LegacySupport legacy = new LegacySupport(this);
				legacy.Externalize(ser, dp);
				return;
			}

			// The record is laid out as the UTF-8 user string, an int type, and then an int
			// password length followed by one char per password character.
			using (MemoryStream umem = new MemoryStream(256))
			{
				byte[] plainBuf = Array.Empty<byte>();
				try
				{
					int protLen;
					int unProtLen;
					byte[] buffer;
					using (SecureStringWriter writer = new SecureStringWriter(umem))
					{
						writer.Write(m_user);
						writer.Write((int)m_passwordType);
						writer.Flush();
						// protLen marks the end of the user and type fields. Everything after it
						// is password text that must be wiped.
						protLen = (int)writer.BaseStream.Position;

						SecureString srcPwd = m_password;
						SecureString hashPwd = null;
						// A star-domain user always writes an empty password, so the record
						// carries length 0 and no characters.
						if (IsStarDomainUser)
							srcPwd = hashPwd = new SecureString();

						// A using statement on a null hashPwd is allowed; it disposes the
						// temporary empty string only when one was made.
						using (hashPwd)
							writer.WriteUnsecure(srcPwd);

						writer.Flush();
						unProtLen = (int)writer.BaseStream.Position;
						// GetBuffer returns the stream's internal array, which can be longer than
						// the data, so only the first unProtLen bytes are copied.
						buffer = umem.GetBuffer();
					}

					plainBuf = buffer.Take(unProtLen).ToArray();

					// The password bytes are wiped from the stream buffer right after the copy,
					// before the protector is called.
					Array.Clear(buffer, protLen, unProtLen - protLen);
					byte[] cipherBuf = dp.ProtectData(plainBuf, 0, plainBuf.Length);
					// The copy is wiped too once it is protected, so only the cipher text leaves
					// this method.
					Array.Clear(plainBuf, protLen, plainBuf.Length - protLen);

					ser.SetValue(UPCBLOB, cipherBuf);
				}
				catch
				{
					// On any failure both buffers are wiped completely before the rethrow.
					// plainBuf is still the empty array if the failure came before the copy.
					Array.Clear(plainBuf, 0, plainBuf.Length);
					byte[] umemBuf = umem.GetBuffer();
					if (umemBuf != null)
						Array.Clear(umemBuf, 0, umemBuf.Length);
					throw;
				}
			}
		}
		void IPersistentSourceProfile.Materialize(ISourceProfilePersister ser, IDataProtector dp)
		{
			// A read-only credential fails here, before anything is read.
			CheckReadOnly();

			// With no blob stored, the separate values are read by LegacySupport.
			if (ser.HasValue(UPCBLOB) == false)
			{
				LegacySupport legacy = new LegacySupport(this);
				legacy.Materialize(ser, dp);
				return;
			}

			byte[] cipherBuf = ser.GetValue(UPCBLOB, Array.Empty<byte>()) as byte[];
			// An empty blob leaves the credential unchanged.
			if (cipherBuf.Length < 1)
				return;

			byte[] plainBuf = dp.UnprotectData(cipherBuf, 0, cipherBuf.Length);

			using (MemoryStream umem = new MemoryStream(plainBuf))
			{
				try
				{
					int unProtPos;
					using (SecureStringReader reader = new SecureStringReader(umem))
					{
						m_user = reader.ReadString();
						m_passwordType = (PasswordType)reader.ReadInt32();

						// This is the position after the type field. Bytes from here on are
						// password text and are wiped once read.
						unProtPos = (int)umem.Position;

						// A star-domain record holds a zero-length password that is not read, so
						// the current password stays.
						if (IsStarDomainUser == false)
						{
							m_password?.Dispose();
							m_password = reader.ReadSecureString();
						}
					}

					Array.Clear(plainBuf, unProtPos, plainBuf.Length - unProtPos);

					m_password.MakeReadOnly();
					// Dropping the cached hash makes SecureHash rebuild from the newly read user,
					// type and password.
					m_secureHash = null;
				}
				catch
				{
					Array.Clear(plainBuf, 0, plainBuf.Length);
					throw;
				}
			}
		}


		/// <summary>
		/// Writes the same layout as the blob, but unprotected and straight to the caller's stream,
		/// which is left open.
		/// </summary>
		void ISimpleSerializer.Serialize(Stream ostream)
		{
			using (SecureStringWriter writer = new SecureStringWriter(ostream, true))
			{
				writer.Write(m_user);
				writer.Write((int)m_passwordType);

				SecureString srcPwd = m_password;
				SecureString hashPwd = null;
				if (IsStarDomainUser)
					srcPwd = hashPwd = new SecureString();

				using (hashPwd)
					writer.WriteUnsecure(srcPwd);
			}
		}

		/// <summary>
		/// Reads that layout back. Unlike Materialize, it always reads the password, including the
		/// zero-length one written for a star-domain user.
		/// </summary>
		void ISimpleSerializer.Deserialize(Stream istream)
		{
			CheckReadOnly();
			using (SecureStringReader reader = new SecureStringReader(istream, true))
			{
				m_user = reader.ReadString();
				m_passwordType = (PasswordType)reader.ReadInt32();

				m_password?.Dispose();
				m_password = reader.ReadSecureString();

				m_password.MakeReadOnly();
				m_secureHash = null;
			}
		}

		public static bool AreEqual(UserPasswordCredential x, UserPasswordCredential y)
		{
			if (Object.ReferenceEquals(x, y))
				return true;

			// A null UPC is never equal to a non-null UPC:
			if (null == x || null == y)
				return false;

			// Users match ignoring case in the current culture, so "Admin" equals "admin". Two
			// star-domain credentials are then equal whatever their type or password. A
			// star-domain user never equals another user. Two other users also need the same type
			// and byte-identical secure hashes.
			if (string.Equals(x.User, y.User, StringComparison.CurrentCultureIgnoreCase) == false)
				return false;

			if (x.IsStarDomainUser != y.IsStarDomainUser
			|| (x.IsStarDomainUser == false
				&& (x.PasswordType != y.PasswordType
					|| x.SecureHash.SequenceEqual(y.SecureHash) == false)))
				return false;

			return true;
		}
		#endregion

		#region Internals

		/// <summary>
		/// This is a BinaryWriter using UTF-8 that can also write a SecureString as an int length
		/// followed by its characters.
		/// </summary>
		private class SecureStringWriter : BinaryWriter
		{
			public SecureStringWriter(Stream output, bool leaveOpen = false) 
				: base(output, Encoding.UTF8, leaveOpen)
			{}

			public void WriteUnsecure(SecureString input)
			{
				int pwdLen = input.Length;
				Write(pwdLen);
				// Exactly pwdLen chars are taken from the unsecured stream. Write(char) encodes
				// each one in UTF-8, so the byte count varies with the characters.
				using (BinaryReader sreader = SecureStringHelper.ToUnsecureStream(input))
				{
					for (int ix = 0; ix < pwdLen; ++ix)
					{
						char ch = sreader.ReadChar();
						Write(ch);
					}
				}
			}

		}

		/// <summary>
		/// Reads what WriteUnsecure produces: an int length, then that many chars.
		/// </summary>
		private class SecureStringReader : BinaryReader
		{
			public SecureStringReader(Stream input, bool leaveOpen = false)
				: base(input, Encoding.UTF8, leaveOpen)
			{}

			public SecureString ReadSecureString()
			{
				int pwdLen = ReadInt32();

				// Each char goes into the SecureString through SecureStringSafeBuffer at byte
				// offset ix * 2; for example, the third char lands at offset 4.
				SecureString sstr = new SecureString().Init(pwdLen);
				using (SecureStringSafeBuffer buf = new SecureStringSafeBuffer(sstr, true))
				{
					for (int ix = 0; ix < pwdLen; ++ix)
						buf.Write((ulong)(ix * sizeof(Char)), ReadChar());
				}

				return sstr;
			}
		}

		/// <summary>
		/// Reads and writes the parent credential as separate USERID, PASSWORDTYPE and PASSWORD
		/// values for persisters without blob support.
		/// </summary>
		private class LegacySupport : IPersistentSourceProfile
		{
			public LegacySupport(UserPasswordCredential parent)
			{
				m_parent = parent;
			}

			public void Externalize(ISourceProfilePersister ser, IDataProtector dp)
			{
				ser.SetValue(USERID, m_parent.User);
				ser.SetValue(PASSWORDTYPE, (int)m_parent.PasswordType);

				// The password is stored as the encoded byte array built by
				// GetUnsecurePasswordValue, not as the SecureString.
				object pwdobj = GetUnsecurePasswordValue(ser, m_parent.Password);
				ser.SetValue(PASSWORD, pwdobj);
			}

			public void Materialize(ISourceProfilePersister ser, IDataProtector dp)
			{
				// Missing values fall back to an empty user and type 0.
				m_parent.User = (string)ser.GetValue(USERID, string.Empty);
				int pwdType = (int)ser.GetValue(PASSWORDTYPE, 0);
				m_parent.PasswordType = (PasswordType)pwdType;

				// A star-domain user stops here and keeps the current password.
				if (m_parent.IsStarDomainUser)
					return;

				using (SecureString emptySstr = new SecureString())
				{
					// The stored value may come back as a SecureString, a string or a byte array.
					// Anything other than a SecureString goes through GetSecurePasswordValue.
					object valobj = ser.GetValue(PASSWORD, emptySstr);
					SecureString sstr = valobj as SecureString;
					if (null == sstr)
						sstr = GetSecurePasswordValue(ser, m_parent.User, valobj);

					// The Password setter stores a copy, so the value read here can be disposed
					// right away.
					using (sstr)
						m_parent.Password = sstr;
				}
			}

			#region Compatibility

			/// <summary>
			/// Builds the stored bytes from the database name, with "*Public/" in front when
			/// implied, and from the password, by passing both through the Apples routines.
			/// </summary>
			private object GetUnsecurePasswordValue(ISourceProfilePersister ser, SecureString valObj)
			{
				string unfolded = ser.GetDbName();
				if (true == ser.IsStarPubImplied)
					unfolded = "*Public/" + unfolded;

				char[] usernameChars = unfolded.ToCharArray();
				using (SecureString real_username = new SecureString())
				{
					using (SecureString user_length = new SecureString())
					{
						using (SecureString real_username_tmp = SecureStringHelper.AsSecureString(usernameChars))
							Apples.Cider(real_username, real_username_tmp, real_username_tmp.Length);

						Apples.Cider(user_length, valObj, valObj.Length);
						using (SecureString apple_user = real_username.Copy())
						{
							char[] pwdChars = SecureStringHelper.ToUnsecureChars(user_length, 0, valObj.Length);
							byte[] pwdBytes = new byte[s_asciiEnc.GetByteCount(pwdChars) + 1];
							s_asciiEnc.GetBytes(pwdChars, 0, pwdChars.Length, pwdBytes, 0);
							pwdBytes[pwdBytes.Length - 1] = 0;		// null-terminate the encoded string
							// peelSize is the count Cider2 returns plus the name length, and that
							// many chars of apple_user are encoded. The result gets one extra slot
							// at the front for the marker byte.
							int peelSize = Apples.Cider2(apple_user, usernameChars.Length, pwdBytes, 0, pwdBytes.Length, usernameChars) + usernameChars.Length;
							char[] peeledChars = SecureStringHelper.ToUnsecureChars(apple_user, 0, peelSize);
							byte[] peeledBytes = new byte[s_asciiEnc.GetByteCount(peeledChars, 0, peelSize) + 1];

							peeledBytes[0] = (byte)2;								// prepend with "secure passwd"
							s_asciiEnc.GetBytes(peeledChars, 0, peelSize, peeledBytes, 1);
							Array.Clear(peeledChars, 0, peeledChars.Length);	// clear any unsecure data
							return peeledBytes;
						}
					}
				}
			}

			/// <summary>
			/// Turns a stored value back into a SecureString. A string is the clear password, and a
			/// byte array is decoded through the Apples routines with the same database name and
			/// prefix used when writing.
			/// </summary>
			private SecureString GetSecurePasswordValue(ISourceProfilePersister ser, string userName, object passwdObj)
			{
				SecureString sstr;
				String str = passwdObj as String;
				if (str != null)
				{
					sstr = new SecureString();
					// A string longer than 32 chars yields an empty password rather than being
					// copied.
					if (str.Length <= 32)
					{
						foreach (char ch in str)
							sstr.AppendChar(ch);
					}

					return sstr;
				}

				byte[] peeledBytes = passwdObj as byte[];
				if (peeledBytes != null)
				{
					// An empty byte array is refused unless the upper-cased user is *DOMAIN or
					// *PROMPT.
					if (peeledBytes.Length == 0 && userName.ToUpperInvariant() != STARDOMAIN && userName.ToUpperInvariant() != "*PROMPT")
						throw new dgException(dgErrorNumber.dgENOTSECURE);

					string unfolded = String.Empty;
					if (true == ser.IsStarPubImplied)
						unfolded = "*Public/";
					unfolded += ser.GetDbName();

					// Decoding starts after the first byte plus the name length. With the name
					// "SALES" (5 chars), it starts at index 6 and takes Length - 6 bytes. Arrays
					// no longer than the name fall through to an empty password.
					if (peeledBytes.Length > unfolded.Length)
					{
						using (SecureString sstr2 = new SecureString())
						{
							// Buffer contains the password encoded with the user name.
							Apples.Cider2(sstr2, 0, peeledBytes, 1 + unfolded.Length, peeledBytes.Length - unfolded.Length - 1, unfolded.ToCharArray());
							using (sstr = new SecureString())
							{
								// Get the result of decoding: the clear text password is finally accessible
								Apples.Cider(sstr, sstr2, sstr2.Length);
								// A copy is returned because sstr itself is disposed when its
								// using block ends.
								return sstr.Copy();
							}
						}
					}
				}

				// Anything else, assume it is an empty password
				return new SecureString();
			}

			private readonly UserPasswordCredential m_parent;
			/// <summary>
			/// Encoding.Default follows the runtime and system settings, so the stored byte form
			/// depends on them.
			/// </summary>
			private static readonly Encoding s_asciiEnc = Encoding.Default;

			#endregion
		}

		#endregion

		/// <summary>
		/// This shared star-domain credential has an empty password, and the star-domain extension
		/// check compares against it.
		/// </summary>
		public static readonly UserPasswordCredential StarDomain = new UserPasswordCredential(STARDOMAIN, null, PasswordType.SecurePassphrase);

		/// <summary>
		/// This field caches the SecureHash result; null means the hash must be rebuilt on next
		/// use.
		/// </summary>
		private byte[] m_secureHash;
		private const string STARDOMAIN = "*DOMAIN";
		private string m_user;
		private SecureString m_password;
		private PasswordType m_passwordType;

		/// <summary>
		/// isCons is true only from the constructor, where m_password is still null. Elsewhere, a
		/// null m_password means Dispose has run.
		/// </summary>
		private void SetPassword(SecureString value, bool isCons)
		{
			CheckReadOnly();

			if (m_password == null && isCons == false)
				throw new ObjectDisposedException(nameof(UserPasswordCredential));

			// A star-domain user may only get a null or empty password.
			if (IsStarDomainUser && (value?.Length ?? 0) > 0)
				throw new InvalidOperationException(MiscMessages.UserPasswordCredential_StarDomainPassword);

			m_password?.Dispose();

			// The argument is copied and the copy made read-only, so the caller may dispose or
			// change it afterwards. Null becomes an empty password.
			m_password = value?.Copy() ?? new SecureString();
			m_password.MakeReadOnly();

			m_secureHash = null;
		}
		/// <summary>
		/// Null becomes an empty user.
		/// </summary>
		private void SetUser(string user, bool isCons)
		{
			CheckReadOnly();
			m_user = user ?? String.Empty;
			// Switching to the star-domain user after construction clears the password through the
			// Password setter, which keeps the empty-password rule.
			if (IsStarDomainUser && false == isCons)
				Password = null;
			m_secureHash = null;
		}

		/// <summary>
		/// After this, the Password getter and setter and SecureHash throw ObjectDisposedException.
		/// </summary>
		public void Dispose()
		{
			if (null != m_password)
			{
				m_password.Dispose();
				m_password = null;
			}
			m_secureHash = null;
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Built lazily from the user and type written by BinaryWriter, which GetSecureHash
		/// combines with the password.
		/// </summary>
		private byte[] SecureHash
		{
			get
			{
				if (null == m_secureHash)
				{
					if (null == m_password)
						throw new ObjectDisposedException(nameof(UserPasswordCredential));
					using (MemoryStream mem = new MemoryStream(256))
					using (BinaryWriter writer = new BinaryWriter(mem))
					{
						writer.Write(this.User);
						writer.Write((int)this.PasswordType);
						writer.Flush();
						// Only the written bytes are wrapped, because GetBuffer can return a
						// longer array.
						using (var stream = new MemoryStream(mem.GetBuffer(), 0, (int)mem.Position))
                            m_secureHash = SecureStringHelper.GetSecureHash(m_password, stream);
					}
				}
				return m_secureHash;
			}
		}

		/// <summary>
		/// The setters, Materialize and Deserialize call this first, so a read-only credential
		/// cannot be changed through them.
		/// </summary>
		protected override void CheckReadOnly()
		{
			if (base.IsReadOnly)
				throw new InvalidOperationException(MiscMessages.UserPasswordCredential_ReadOnly);
		}

		/// <summary>
		/// Construct a UserPasswordCredential object, initializing it with user and password.
		/// </summary>
		/// <param name="user">Initial user name</param>
		/// <param name="password">Initial password or null</param>
		/// <param name="passwordType">Initial password type, defaults to SecurePassphrase</param>
		/// <remarks>
		/// The SecureString <paramref name="password"/> is copied so the caller should dispose
		/// the <paramref name="password"/> argument once the constructor is called.
		/// </remarks>
		public UserPasswordCredential(string user,SecureString password,PasswordType passwordType = PasswordType.SecurePassphrase)
			: base(CredentialType.UserPassword)
		{
			// The user is set before the password so that SetPassword sees a star-domain user and
			// rejects a non-empty password for it.
			SetUser(user, true);
			SetPassword(password, true);
			this.PasswordType = passwordType;
		}

		/// <summary>
		/// Construct an empty user/password credential.
		/// </summary>
		public UserPasswordCredential()
			: this(string.Empty, null, PasswordType.SecurePassphrase)
		{}

		/// <summary>
		/// The comparison ignores case, so "*domain" counts as the star-domain user.
		/// </summary>
		private bool IsStarDomainUser
		{
			get { return STARDOMAIN.Equals(m_user, StringComparison.OrdinalIgnoreCase); }
		}

		public string User
		{
			get { return m_user; }
			set { SetUser(value, false); }
		}
		public SecureString Password
		{
			get {
				if (null == m_password)
					throw new ObjectDisposedException(nameof(UserPasswordCredential));
				return m_password;
			}
			set { SetPassword(value, false); }
		}
		[DefaultValue(PasswordType.SecurePassphrase)]
		public PasswordType PasswordType
		{
			get { return m_passwordType; }
			set {
				CheckReadOnly();
				// A value outside the PasswordType enum throws, with the key name as the parameter
				// name.
				if (Enum.IsDefined(typeof(PasswordType), value) == false)
					throw new ArgumentOutOfRangeException(PASSWORDTYPE);
				m_passwordType = value;
			}
		}

		public override object Clone()
		{
			// This goes through the public constructor, which copies the password into a new
			// SecureString.
			return new UserPasswordCredential(m_user, m_password, m_passwordType);
		}

		/// <summary>
		/// Equality requires the same concrete type, then the same CredentialType through the base
		/// check, then AreEqual.
		/// </summary>
		public override bool Equals(IDataGateCredential other)
		{
			UserPasswordCredential upc = other as UserPasswordCredential;
			return null != upc && base.Equals(other) && AreEqual(this, upc);
		}

		/// <summary>
		/// A star-domain user hashes only the constant name, which matches AreEqual ignoring its
		/// type and password. For other users, the result is the XOR of the first 32 bytes of
		/// SecureHash read as Int32 words; for example, words 1, 2 and 3 give 1^2^3 = 0. The base
		/// class then XORs in the CredentialType hash.
		/// </summary>
		protected override int GetHashCodeInternal()
		{
			int hash = 0;
			if (IsStarDomainUser)
				return StringComparer.OrdinalIgnoreCase.GetHashCode(STARDOMAIN);
			using (var mem = new MemoryStream(SecureHash))
			using (var reader = new BinaryReader(mem))
			{
				// 8 integers in the hash
				for (int ix = 0; ix < sizeof(UInt32)*2; ++ix)
					hash ^= reader.ReadInt32();
			}
			
			return hash;
		}
	}
}
