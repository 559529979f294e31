/*
 * Extends the XML context with a file-opening delegate, kept from construction on and carried over
 * when a context is derived with new options.
 */
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;


namespace CYRIVO.DataGate.Client
{
    internal class WriteXmlContext : XmlContext
    {
        public WriteXmlContext()
           : this(XmlOptions.Default, string.Empty, null, null) {}

        public WriteXmlContext(XmlOptions opts, string parent, XmlCancelEventHandler cb, OpenFileAdapterDelegate opener)
            : base(opts, parent, cb)
        {
            FileOpener = opener;
        }
        public WriteXmlContext(XmlOptions opts, WriteXmlContext ctx)
            : base(opts, ctx)
        {
            FileOpener = ctx.FileOpener;
        }

        public OpenFileAdapterDelegate FileOpener { get; }
    }
}
