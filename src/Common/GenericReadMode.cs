using System;

namespace CYRIVO.DataGate.Common
{
	/// <summary>
	/// The superset values of SekMode, RangeMode, ReadMode and ReadKeyedMode (file member read modes)
	/// </summary>
	[Flags]
	enum GenericReadMode : byte
	{
		/// <summary>
		/// Not independent bits despite Flags: Current is Next | Previous, so decode with equality,
		/// not HasFlag.
		/// </summary>
		NoRead 		= 0x00,
		Next 		   = 0x01,
		Previous     = 0x02,
		Current      = 0x03,

		/// <summary>
		/// Codes are shared with the narrower read enums, which cast from these, so changing a
		/// value changes those enums too.
		/// </summary>
		First        = 0x05,
		Last         = 0x06,

		EqLast       = 0x0c,

		Equal        = 0x0d,
		Greater      = 0x0e,
		GTEQ         = 0x0f,

		NextEQ       = 0x11,
		PreviousEQ   = 0x12,

		/// <summary>
		/// SetGT and SetLL only appear in SeekMode.
		/// </summary>
		SetGT        = 0x2e,
		SetLL        = 0x2f
	}
}
