/*
 * Print file exposed as IDataLinkFileData without a marshaller. The getter always returns null,
 * and the setter ignores its value.
 */
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;

namespace CYRIVO.DataGate.DataLink {
	//#########################################################################
	class NetPrintFile : PrintFile, IDataLinkFileData {
		public NetPrintFile(PrintCreateAttr attr) : base(attr) {
		}
		public IMarshaller CurrentMarshaller {
			get { return null; }
			set { }
		}
	}
}
