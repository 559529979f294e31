namespace CYRIVO.DataGate.Common
{
	/// <summary>
	/// Paper sources as a DataGate print file sends them as one byte (the print device
	/// attributes of print files that are not NetPrint files). The numbering is that of
	/// PaperSourceKind.
	/// </summary>
	enum PaperSource
	{
		Upper         = 1,
		Lower         = 2,
		Middle        = 3,
		Manual        = 4,
		Envelope      = 5,
		EnvManual     = 6,
		Auto          = 7,
		Tractor       = 8,
		SmallFMT      = 9,
		LargeFMT      = 10,
		LargeCapacity = 11,
		Cassette      = 14
	}
}
