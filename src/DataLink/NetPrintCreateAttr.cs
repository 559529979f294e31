/*
 * Sends and receives print-creation settings over a DataLink in a fixed order: a format-level
 * byte, a short wait value, a wrapped document name, a flag set, then device attributes. Write
 * substitutes defaults for absent keys, so the same fields are sent even when keys are missing.
 * Read must consume the fields in the same order Write produces them.
 */
namespace CYRIVO.DataGate.DataLink
{
	using System;
	using System.Collections.Specialized;

	using CYRIVO.DataGate.Common;
	using CYRIVO.DataGate.Providers;


	// *******************************************************************

	internal class NetPrintCreateAttr : Serializeable
	{
		private readonly PrintCreateAttr	m_data;
		private readonly bool				m_isPrinterName512;

		public NetPrintCreateAttr(PrintCreateAttr attr, bool isPrinterName512)
		{
			this.m_data = attr;
			this.m_isPrinterName512 = isPrinterName512;
		}


		// *******************************************************************
		// *  Write
		// *******************************************************************
		public void Write(DataLink dl)
		{
			// CheckFormatLevels
			DgBoolean checkFormatLevels = DgBoolean.False;

			// CheckFormatLevels is sent as 0 unless the key is present, and then as 1 or 0 from
			// its value.
			if (this.m_data.ContainsKey("CheckFormatLevels"))
				checkFormatLevels = (DgBoolean)(this.m_data.CheckFormatLevels ? 1 : 0);

			dl.PutByte((int)checkFormatLevels);


			// WaitForFile
			dl.PutShort(this.m_data.ContainsKey("WaitForFile") ? this.m_data.WaitForFile : 0);


			// DocumentName
			new NameWrap(this.m_data.ContainsKey("DocumentName") ? this.m_data.DocumentName : string.Empty)
				.Write(dl);

			// flag set
			BitVector32 flagSet = new BitVector32();
			// Each enum name doubles as a key in the attribute data, and only present keys set
			// their bit, so absent flags stay clear.
			foreach (string caseName in Enum.GetNames(typeof(PrintAttrFlagSet)))
			{
				if (!this.m_data.ContainsKey(caseName))
					continue;

				// The enum value is used directly as the BitVector32 mask, which works because 1
				// and 2 each select a single bit.
				int enumBitValue = (int)Enum.Parse(typeof(PrintAttrFlagSet), caseName);
				flagSet[enumBitValue] = (bool)this.m_data[caseName];
			}

			// the flag set has evolved to use more bits to accomodate some more cases
			if (dl.PeerVersion < ProtoLevel.Ver14)
				dl.PutByte(flagSet.Data);
			else
				dl.PutLong(flagSet.Data);


			// device attr
			NetPrintDeviceAttr devAttrNet = new NetPrintDeviceAttr(this.m_data.ContainsKey("DevAttr") ? this.m_data.DevAttr : new PrintDevAttr(), this.m_isPrinterName512);
			devAttrNet.Write(dl);
		}



		// *******************************************************************
		// *  Read
		// *******************************************************************
		public void Read(DataLink dl)
		{
			// CheckFormatLevels
			this.m_data.CheckFormatLevels = dl.GetByte() != 0;
					
			// WaitFor
			this.m_data.WaitForFile = dl.GetShort();
			
			// DocumentName
			NameWrap docName = new NameWrap(string.Empty);
			docName.Read(dl);
			this.m_data.DocumentName = docName.ToString();

			// flag set
			BitVector32 flagSet = new BitVector32(dl.PeerVersion < ProtoLevel.Ver14 ? dl.GetByte() : dl.GetLong());
			// Read only sets the flags that arrive true and never clears one already set in the
			// data.
			if (flagSet[(int)PrintAttrFlagSet.ProcessMacros])
				this.m_data.ProcessMacros = true;

			if (flagSet[(int)PrintAttrFlagSet.Prompt])
				this.m_data.Prompt = true;

			// device attr
			this.m_data.DevAttr = new PrintDevAttr();
			// Read replaces any existing device attributes with a fresh object before filling it
			// from the link.
			NetPrintDeviceAttr devAttrNet = new NetPrintDeviceAttr(this.m_data.DevAttr, this.m_isPrinterName512);
			devAttrNet.Read(dl);
		}

		[Flags]
		internal enum PrintAttrFlagSet
		{
			Prompt			= 1,
			ProcessMacros	= 2
		}
	}
}
