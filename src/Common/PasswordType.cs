namespace CYRIVO.DataGate.Common
{
	public enum PasswordType
	{
		// when trying to authenticateAndGetEncryptionKey a legacy password
		// is a hashed password for DGDaemon for authenticateAndGetEncryptionKey which passed plain text
		// This value must always be first
		Legacy = 0x00,

		// use when trying to authenticateAndGetEncryptionKey high-security secure passphrase
		SecurePassphrase = 0x01,
	}
}
