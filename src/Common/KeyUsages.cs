/*
 * Key usage bit flags; ASCEND is zero, so a key counts as ascending whenever DESCEND is clear.
 */
using System;

namespace CYRIVO.DataGate.Common
{
	/// <summary>
	/// Key Usage flags
	/// </summary>
	[Flags]
	public enum KeyUsages
	{
		ASCEND	    = 0x00,
		DESCEND     = 0x01,
		ABSVALUE    = 0x02,
		SIGNED	    = 0x04,
		UNSIGNED    = 0x08,
		DIGIT	    = 0x10,
		ZONE	    = 0x20,
		ALTSEQ	    = 0x40,
		SEPARATOR   = 0x80
	}
}
