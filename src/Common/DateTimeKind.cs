namespace CYRIVO.DataGate.Common {
using System;

	/// <summary>
	/// Is used to set DateTime.Kind that is used by DataGate 
	/// <see cref="AdgDataAdapter"/> to build ADO.NET DataTable DateTime columns
	/// for DataGate Date, Time and Timestamp fields.
	/// </summary>
	/// <seealso cref="System.DateTime"/>
	public enum DateTimeKind {
		/// <summary>Date is for building DateTime columns that are DataGate Date field types</summary>
		Date = 0,
		/// <summary>Time is for building DateTime columns that are DataGate Time field types</summary>
		Time,
		/// <summary>TimeStamp is for building DateTime columns that are DataGate Timestamp field types</summary>
		TimeStamp,
	}
}
