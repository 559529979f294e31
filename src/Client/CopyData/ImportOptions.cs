/*
 * Holds the settings shared by import operations: the target member, the source path and flags,
 * plus internal state that the copy code sets during a run. Log messages and streamer events pass
 * through this class. Every message raised here is also a cancellation point, because the stored
 * token is checked right after the event fires.
 */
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
    /// Base class for import settings; subclasses can change how the target data set is opened.
    /// </summary>
    public class ImportOptions
    {
        public event EventHandler<OpMessageArgs> LogMessageEvent;
        public ImportOptions(IMember target, string source, bool bClearMember, bool bUseTargetConnection)
        {
            this.TargetMember = target;
            this.SourcePath = source;
            this.UseTargetConnection = bUseTargetConnection;
            this.ClearTargetBeforeImport = bClearMember;
        }
        public IMember TargetMember { get; set; }
        public string SourcePath { get; set; }
        [DefaultValue(true)] public bool UseTargetConnection { get; set; }
        [DefaultValue(true)] public bool ClearTargetBeforeImport { get; set; }
        [DefaultValue(false)] public bool DetailedFeedback { get; set; }

        /// <summary>
        /// Set by the copy code for a run; while it is null, messages raise no cancellation check.
        /// </summary>
        internal CancellationToken? Token { get; set; }
        internal FileStream OpenSource { get; set; }
        /// <summary>
        /// Raises the event first and then throws OperationCanceledException if the token is
        /// cancelled, so the message is delivered before the operation stops.
        /// </summary>
        internal void RaiseLogMessage(string message)
        {
            LogMessageEvent?.Invoke(this, new OpMessageArgs(message));
            if (Token != null)
                Token.Value.ThrowIfCancellationRequested();
        }
        /// <summary>
        /// Opens a new data set with exclusive sharing, so other users cannot open the target
        /// during the import.
        /// </summary>
        internal virtual AdgDataSet OpenTargetFile(FileAdapter fa)
        {
            fa.OpenAttributes.ShareTypes = ShareTypes.Exclusive;
            fa.OpenNewAdgDataSet(out var ds);
            return ds;
        }
        /// <summary>
        /// Throws InvalidOperationException when no target is set; otherwise splits the member's
        /// string form into library and file names for the adapter.
        /// </summary>
        internal FileAdapter GetTargetFile(AdgConnection cx)
        {
            if (TargetMember == null)
                throw new InvalidOperationException(Properties.CopyDataMessages.InportFrom_TargetMemberNotSet);
            PathUtil.SplitName(TargetMember.ToString(), out StringBuilder libName, out StringBuilder fileName);
            return new FileAdapter(cx, libName.ToString(), fileName.ToString());
        }
        /// <summary>
        /// Streamer callback that limits the XML output to the target member and forwards events to
        /// the log.
        /// </summary>
        internal void XmlStreamerEventHandler(object sender, XmlCancelEventArgs args)
        {
            // An element event carries a category and a path. A "member" element whose path
            // differs from TargetMember (compared without case) is cancelled, so only the target
            // member is streamed.
            if (args.MessageID == XmlInfoMsgType.ExportingElementWithPath && args.ExtendedInfo.Count() > 1)
            {
                var cat = args.ExtendedInfo.First() as string;
                var path = args.ExtendedInfo.Skip(1).First() as string;
                if ("member".Equals(cat, StringComparison.Ordinal) && !string.Equals(path, TargetMember.ToString(), StringComparison.OrdinalIgnoreCase))
                    args.Cancel = true;
            }
            // Events without the debug flag are always logged; debug events are logged only when
            // DetailedFeedback is set.
            if ((args.Type & XmlInfoEventType.InfoDebug) == 0 || DetailedFeedback)
                RaiseLogMessage(args.ToString());
            if (Token != null)
                Token.Value.ThrowIfCancellationRequested();
        }
    }
}
