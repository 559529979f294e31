namespace CYRIVO.DataGate.Common
{
	/// <summary>
	/// Format of a DateTime (Date, Time, Timestamp)
	/// </summary>
	public enum DateTimeFormat
	{
		/// <summary>
		/// Values start at 2 with no 1, so a cast from an unlisted number gives an undefined member
		/// rather than an error.
		/// </summary>
		None = 0,
		ISO  = 2,
		USA  = 3,
		EUR  = 4,
		JIS  = 5,
		YMD  = 6,
		MDY  = 7,
		DMY  = 8,
		JUL  = 9,
		HMS  = 10
	}
}
