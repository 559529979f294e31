using System;

namespace CYRIVO.DataGate.Common
{
	/// <summary>
	/// Enumeration of a fields direction of use
	/// </summary>
	[Flags]
	public enum FieldUsages
	{
		/// <summary>
		/// NEITHER is 0x01 and not 0, so a HasFlag test for it is not always true.
		/// </summary>
		NEITHER                 = 0x01, 
		INPUT                   = 0x02,
		OUTPUT                  = 0x04,
		/// <summary>
		/// BOTH equals INPUT | OUTPUT (0x02 | 0x04 = 0x06) and is the same value as DirectionMask.
		/// </summary>
		BOTH                    = 0x06,  // INPUT and/or OUTPUT          

		NULLS                   = 0x08,
		VARLEN                  = 0x10, 

		/// <summary>
		/// Mask with this to extract the direction; for example 0x16 &amp; 0x06 gives 0x06, which
		/// is BOTH.
		/// </summary>
		DirectionMask           = 0x06,
		/// <summary>
		/// HIDDEN is 0x07, so it overlaps NEITHER, INPUT and OUTPUT, and a single HasFlag check
		/// cannot tell it apart from BOTH.
		/// </summary>
		HIDDEN                  = 0x07,  // NonRow fields used for co-routine return value. (Eg RAAGetPointer) Hidden fields do not appear in the output.
		HiddenMask              = 0x21,
		PROGRAMTOSYSTEM         = 0x24,  // NonRow fields used for sending structured data to the calling program
		MESSAGE                 = 0x44,  // NonRow fields used for sending structured messages to the calling program

		/// <summary>
		/// 0x61 covers bits 0x01, 0x20 and 0x40, so PROGRAMTOSYSTEM and MESSAGE each share one bit
		/// with this mask.
		/// </summary>
		NoRowColumnMask         = 0x61   // PTS or Message NonRowColumn fields
	}
}
