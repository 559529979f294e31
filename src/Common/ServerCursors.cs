namespace CYRIVO.DataGate.Common
{
	/// <summary>
	/// Used to configure the DataGate server cursor type for the connection
	/// </summary>

	public enum ServerCursors
	{
		/// <summary>
		/// Default is 0 and None is 1, so None is a choice that has to be set explicitly.
		/// </summary>
		Default    = 0,
		None       = 1,
		Dynamic    = 2,
		Static     = 3,
		FastForwardOnly  = 4,
		Keyset     = 5
	}
}
