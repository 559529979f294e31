namespace CYRIVO.DataGate.Common
{
	/// <summary>
	/// Value set for a field that indicates if its value is QOPT_STAR_TRUE(value of 2) or
	/// QOPT_STAR_FALSE(value of 1). If value is not QOPT_STAR_TRUE or QOPT_STAR_FALSE then
	/// the star field is considered not given - might be a null field.
	/// </summary>
	internal enum StarValue : int
	{
		/// <summary>
		/// Any value other than 1 or 2 is treated as not given, which may mean a null field.
		/// </summary>
		StarNotGiven = 0,
		StarFalse = 1,
		StarTrue = 2
	}
}
