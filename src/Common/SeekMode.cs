namespace CYRIVO.DataGate.Common
{
	/// <summary>
	/// Discriminator values for Set operation Phrases 
	/// </summary>
	public enum SeekMode : byte
	{
		/// <summary>
		/// Seek codes reuse the GenericReadMode values.
		/// </summary>
		First   = (byte)GenericReadMode.First, // 0x05
		Last    = (byte)GenericReadMode.Last,  // 0x06

		Equal   = (byte)GenericReadMode.Equal,   // 0x0d
		Greater = (byte)GenericReadMode.Greater, // 0x0e
		/// <summary>
		/// SetGE maps to GTEQ, 0x0f.
		/// </summary>
		SetGE   = (byte)GenericReadMode.GTEQ,    // 0x0f

		SetGT  = (byte)GenericReadMode.SetGT,    // 0x2e
		SetLL  = (byte)GenericReadMode.SetLL     // 0x2f
	}
}
