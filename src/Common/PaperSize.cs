namespace CYRIVO.DataGate.Common
{
	/// <summary>
	/// Paper sizes as a DataGate print file sends them as one byte (the print device attributes
	/// of print files that are not NetPrint files). The numbering is that of PaperKind.
	/// </summary>
	enum PaperSize
	{
		Letter           = 1,
		LetterSmall      = 2,
		Tabloid          = 3,
		Ledger           = 4,
		Legal            = 5,
		Statement        = 6,
		Executive        = 7,
		A3               = 8,
		A4               = 9,
		A4Small          = 10,
		A5               = 11,
		B4               = 12,
		B5               = 13,
		Folio            = 14,
		Quarto           = 15,
		TenX14           = 16,
		ElevenX17        = 17,
		Note             = 18,
		Env9             = 19,
		Env10            = 20,
		Env11            = 21,
		Env12            = 22,
		Env14            = 23,
		CSheet           = 24,
		DSheet           = 25,
		ESheet           = 26,
		EnvDL            = 27,
		EnvC5            = 28,
		EnvC3            = 29,
		EnvC4            = 30,
		EnvC6            = 31,
		EnvC65           = 32,
		EnvB4            = 33,
		EnvB5            = 34,
		EnvB6            = 35,
		EnvItaly         = 36,
		EnvMonarch       = 37,
		EnvPersonal      = 38,
		FanfoldUS        = 39,
		FanfoldStdGerman = 40,
		FanfoldLglGerman = 41
	}
}
