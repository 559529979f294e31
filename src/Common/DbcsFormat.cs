namespace CYRIVO.DataGate.Common
{
	/// <summary>
	/// DBCS field valid values
	/// </summary>
	public enum DbcsFormat
	{
		/// <summary>
		/// None and Graphic are for the UI only, while Open, Only and Either are the field values.
		/// </summary>
		None    = 0,  // UI representation only
		Open    = 2,
		Only    = 3,
		Either  = 4,
		Graphic = 5  // UI representation only
	}
}
