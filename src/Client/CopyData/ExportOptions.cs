using System;
using System.Threading;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Client.CopyData
{
    /// <summary>
    /// Options of an export: the source member and the target file. The format of the target
    /// follows the subclass (ExportToCsvOptions or ExportToXmlOptions).
    /// </summary>
    public class ExportOptions
    {
        public event EventHandler<OpMessageArgs> LogMessageEvent;
        public ExportOptions(IMember source, string target)
        {
            this.SourceData = source;
            this.TargetPath = target;
        }
        public IMember SourceData { get; set; }
        public string TargetPath { get; set; }
        [DefaultValue(false)] public bool DetailedFeedback { get; set; }

        internal CancellationToken? Token { get; set; }
        internal FileStream OpenTarget { get; set; }
        /// <summary>
        /// Logging also checks for cancellation, so a long export stops at its next log message
        /// once the token is cancelled.
        /// </summary>
        internal void RaiseLogMessage(string message)
        {
            LogMessageEvent?.Invoke(this, new OpMessageArgs(message));
            if (Token != null)
                Token.Value.ThrowIfCancellationRequested();
        }
        internal virtual AdgDataSet OpenDumpFile(FileAdapter fa)
        {
            fa.OpenNewAdgDataSet(out var ds);
            return ds;
        }
        /// <summary>
        /// A new file object of the source member's file; the caller disposes it.
        /// </summary>
        internal IAdgObject GetSourceFile()
        {
            if (SourceData == null)
                throw new InvalidOperationException(Properties.CopyDataMessages.ExportTo_SourceDataPropNotSet);
            PathUtil.SplitName(SourceData.ToString(), out StringBuilder fileName, out StringBuilder mbrName);
            return AdgFactory.NewFile(SourceData.Connection, fileName.ToString());
        }
        internal void XmlStreamerEventHandler(object sender, XmlCancelEventArgs args)
        {
            // Members other than SourceData are cancelled, so only the source member's data is
            // streamed.
            if (args.MessageID == XmlInfoMsgType.ExportingElementWithPath && args.ExtendedInfo.Count() > 1)
            {
                var cat = args.ExtendedInfo.First() as string;
                var path = args.ExtendedInfo.Skip(1).First() as string;
                if ("member".Equals(cat, StringComparison.Ordinal) && !string.Equals(path, SourceData.ToString(), StringComparison.OrdinalIgnoreCase))
                    args.Cancel = true;
            }
            if ((args.Type & XmlInfoEventType.InfoDebug) == 0 || DetailedFeedback)
                RaiseLogMessage(args.ToString());
            if (Token != null)
                Token.Value.ThrowIfCancellationRequested();
        }
    }
}
