/*
 * Option attribute variant that passes its option and switch value unchanged to the base and
 * always reports needing a value.
 */
using System.ComponentModel;

namespace CYRIVO.DataGate.Client.CopyData {
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal class BcpOptionWithValueAttribute : BcpOptionAttribute {
		public BcpOptionWithValueAttribute(string option, string switchValue) : base(option, switchValue) {
		}

		public override bool NeedsValue {
			get {
				return true;
			}
		}
	}
}
