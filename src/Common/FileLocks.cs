namespace CYRIVO.DataGate.Common
{
	/// <summary>
	/// Used to configure whether locking is automatically performed
	/// </summary>
	public enum FileLocks
	{
		/// <summary>
		/// Manual is 0, so a field left uninitialised means no automatic locking.
		/// </summary>
		Manual = 0,
		Auto   = 1
	}
}
