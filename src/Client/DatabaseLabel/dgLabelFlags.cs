namespace CYRIVO.DataGate.Client.DatabaseLabel {
using System;

/// <summary>dgLabelFlags enum</summary>
[Flags]
internal enum dgLabelFlags {
	/// <summary>Used to check the Flags parameter.</summary>
	dgLF_ValidFlags = 0x00000001,
	/// <summary>If set, the database is Level20. If off, then the database is Level10.</summary>
	dgLF_Level20 = 0x00000002,
	/// <summary>If set, the database has been opened, otherwise it is not open yet.</summary>
	dgLF_IsOpen = 0x00000004,
    /// <summary>The database (or a member) is currently being fixed.</summary>
	dgLF_BeingFixed = 0x00000008,
    /// <summary>If set, the database is using unique qtemp. If off, then qtemp is shared.</summary>
	dgLF_UniqueQTemp = 0x00000010,
	/// <summary>If set, the database is set for automatic recovery during the next database open.
	/// If off, it's not set, and no recovery will occur.</summary>
	dgLF_AutoRecover = unchecked((int)0x80000000),
	/// <summary>If set, the database is Offline (i.e member is in Offline).</summary>
	dgLF_Offline = 0x40000000,
	/// <summary>If set, the database is set for Maintainence mode</summary>
	dgLF_Maintenance = 0x20000000,
	/// <summary>If set, the database is set for Private mode</summary>
	dgLF_Private = 0x10000000
}
}
