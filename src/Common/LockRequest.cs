using System;
namespace CYRIVO.DataGate.Common
{
	/// <summary>
	/// A flags set of the values to specify the explicit lock type(s) for the Operation
	/// </summary>
	[Flags]
	public enum LockRequest : byte
	{
		/// <summary>
		/// Default is 0, so the server's lock choice applies when nothing is set.
		/// </summary>
		Default = 0,
		NoWait  = 0x01, 
		Read    = 0x02,
		Write   = 0x04,
		NoLock  = 0x08, 
		/// <summary>
		/// ReadWrite = 0x02 | 0x04 = 0x06.
		/// </summary>
		ReadWrite = Read | Write
	}
}
