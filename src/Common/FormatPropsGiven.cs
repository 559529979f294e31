using System; 
namespace CYRIVO.DataGate.Common
{
	// Bit flags in fInfo that indicates if the format is OK
	[Flags]
	enum FormatPropsGiven : UInt32 
	{ 
		/// <summary>
		/// Each bit records whether one format property was given, and they are combined as a
		/// UInt32 mask.
		/// </summary>
		StartPage    = 0x0001,
		EndPage      = 0x0002,
		Height       = 0x0004,
		Width        = 0x0008,
		SkipToBefore = 0x0010,
		SkipToAfter  = 0x0020
	}
}
