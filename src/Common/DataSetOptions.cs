/*
 * Two combinable bit flags, hidden from editor browsing, for DataSet options.
 */
using System;
namespace CYRIVO.DataGate.Common
{
	[Flags, System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public enum DataSetOptions
	{
		OmitKeys             = 0x01,
		FieldsAsAttributes   = 0x02
	}
}
