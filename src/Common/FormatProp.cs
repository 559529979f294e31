/*
 * Holds one format's page settings (page start and end flags, height, width and the two skip
 * values), and PropsGiven is a bit set that starts empty.
 */
using System.Collections.Specialized;

namespace CYRIVO.DataGate.Common {
	internal class FormatProp {
		public FormatProp() {
			PropsGiven = new BitVector32(0);
			NewPageStart = false;
			EndPage = false;
			Height = 0;
			Width = 0;
			SkipToBefore = 0;
			SkipToAfter = 0;
		}

		public BitVector32 PropsGiven { get; set; }
		public bool NewPageStart { get; set; }
		public bool EndPage { get; set; }
		public int Height { get; set; }
		public int Width { get; set; }
		public int SkipToBefore { get; set; }
		public int SkipToAfter { get; set; }
	}
}
