/*
 * Tracks the requested and current format index for a file with FormatCount formats. With one
 * format every index stays 0. With several formats the indexes start at -1 until SetFormat picks
 * one, and ResetFormat returns them to that state.
 */
namespace CYRIVO.DataGate.Common {
	internal class FormatState {
		internal const int FormatIndexReset = -1;

		public FormatState(int cFormats) {
			FormatCount = cFormats;
			if (cFormats > 1) {
				CurrentFormatIndex = FormatRequested = FormatToUse = FormatIndexReset;
			} else {
				CurrentFormatIndex = FormatRequested = FormatToUse = 0;
			}
		}

		public int FormatCount { get; }

		public void SetFormat(int iFormat) {
			FormatRequested = FormatToUse = iFormat;
		}

		public int CurrentFormatIndex { get; set; }
		public int FormatRequested { get; private set; }
		public int FormatToUse { get; private set; }

		public void ResetFormat() {
			if (FormatCount > 1) {
				FormatRequested = FormatToUse = FormatIndexReset;
			} else {
				FormatRequested = FormatToUse = 0;
			}
		}
		/// <summary>
		/// A read copies FormatToUse even when it is still -1.
		/// </summary>
		internal void SetContextForRead() {
			CurrentFormatIndex = FormatToUse;
		}
		internal void SetContextForWrite() {
			if (FormatCount == 1) {
				CurrentFormatIndex = 0;
			} else {
				//
				// At this point, a format must be set...
				if (FormatToUse == FormatIndexReset) {
					// A write against a file with several formats needs SetFormat first.
					throw new dgException(dgErrorNumber.dgEaNEEDFRMT);
				}
				CurrentFormatIndex = FormatToUse;
			}
		}
	}
}
