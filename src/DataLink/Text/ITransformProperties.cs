using System;

namespace CYRIVO.DataGate.DataLink.Text
{
	/// <summary>
	/// The user's properties for an AltEncoding's encoder or decoder (for example a password for
	/// the user's own transform). Profiles keep their own copy through Clone.
	/// </summary>
	public interface ITransformProperties : ICloneable
	{
	}
}
