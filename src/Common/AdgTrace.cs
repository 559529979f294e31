namespace CYRIVO.DataGate.Common
{
   using System;
   using System.Collections;
   using System.Collections.Generic;
   using System.ComponentModel;
   using System.Configuration;
   using System.Diagnostics;
   using System.Globalization;
   using System.IO;
   using System.Linq;
   using System.Reflection;
   using System.Text;
   using System.Threading;
   using CYRIVO.DataGate.DataLink;
   /// <summary>
   /// Area: ADG Diagnostic Tracing - This API is distributed for continuity only.  It is obsolete. 
   /// <para>
   /// Allows Adg internal routines to maintain a diagnostic log in the Windows Event Log File.  Creating this log file
   /// consumes a certain amount of resources and the log file itself -- as well as its associated files, if any -- consumes
   /// file system resources, so the trace must be explicitly enabled in order to function at all.  This is done by adding
   /// some XML data to the App.Config.EXE file of the app whose trace you want.  In its simplest form:
   /// </para>
   /// <code>
   ///  &lt;configuration&gt;
   ///      &lt;appSettings&gt;
   ///          &lt;add key="CYRIVO.DataGate.Common.TraceConfig.TraceWriter" value="CYRIVO.DataGate.Common.EventLogFileTraceWriter"/&gt;
   ///          &lt;add key="CYRIVO.DataGate.Common.TraceConfig.EventLogFileTraceWriter.EventLogName" value="<i>event-log-name</i>"/&gt;
   ///          &lt;add key="CYRIVO.DataGate.Common.TraceConfig.EventLogFileTraceWriter.EventLogApplicationName" value="<i>event-log-application-name</i>"/&gt;
   ///      &lt;/appSettings&gt;
   ///  &lt;/configuration&gt;
   /// </code>
   /// <para>
   /// Where the values are configured to your specific purpose.  For full detail on all the options available, see the
   /// TraceConfig class.
   /// </para>
   /// <para>
   /// This is a "back-door" facility that is used mostly during the development of an App and should only be enabled
   /// when continuous logging is needed.  So, it is not necessary for the source code to avail itself of these trace
   /// APIs, but it is a valuable tool.
   /// </para>
   /// </summary>
   [EditorBrowsable(EditorBrowsableState.Never)]
   public static class AdgTrace
   {
      private const string TimestampFmt = "yyyy-mm-ddTHH:mm:ss.fffffffzz";
      /// <summary>
      /// One TraceOption per TraceID, stored at the index equal to the enum value. This relies on
      /// TraceID values running from 0 with no gaps; otherwise configs[(int)id] goes out of range.
      /// </summary>
      private static readonly TraceOption[] s_logConfigs = GetLogConfigs();
      private static ActiveTraceQueue s_queue;
      private static ITraceWriter s_tw;
      private static volatile int s_lineSeq;
      private static bool s_headerWritten;

      /// <summary>
      /// Builds the switch table once, in the static initializer, before any trace call can index
      /// it.
      /// </summary>
      private static TraceOption[] GetLogConfigs()
      {
         Array ids = Enum.GetValues(typeof(TraceID));
         var configs = new TraceOption[ids.Length];
         foreach (TraceID id in ids)
         {
            var config = new TraceOption(id);
            configs[(int)id] = config;
         }
         return configs;
      }

      #region TraceOption class
      /// <summary>
      /// Pairs a BooleanSwitch and a TraceSwitch under the same name, so a single config entry
      /// turns an id on and also sets how much detail it writes.
      /// </summary>
      private class TraceOption
      {
         private readonly BooleanSwitch m_enabled;
         private readonly TraceSwitch m_level;
         private const string IdPrefix = "CYRIVO.DataGate.Common.TraceID";

         public TraceOption(TraceID id)
         {
            Name = IdPrefix + id.ToString();
            m_enabled = new BooleanSwitch(Name, Name);
            m_level = new TraceSwitch(Name, Name);
         }

         public string Name { get; }

         public bool Enabled { get { return m_enabled.Enabled; } set { m_enabled.Enabled = value; } }

         public TraceLevel Level => m_level.Level;

         public bool TraceError => m_level.TraceError;
         public bool TraceWarning => m_level.TraceWarning;
         public bool TraceInfo => m_level.TraceInfo;
         public bool TraceVerbose => m_level.TraceVerbose;
      }
      #endregion

      public const string TraceConfigPrefix = "CYRIVO.DataGate.Common.TraceConfig.";

      #region Queue
      /// <summary>
      /// Created on first use. When the ThreadPriority switch is Verbose, no thread is started and
      /// s_queue stays null, so Enqueue writes each message synchronously on the calling thread.
      /// </summary>
      private static ActiveTraceQueue Queue
      {
         get
         {
            if (s_queue == null)
            {
               var TraceConfigLevel = new TraceSwitch(TraceConfigPrefix + nameof(TraceConfig.ThreadPriority), nameof(TraceConfig.ThreadPriority));

               if ( !TraceConfigLevel.TraceVerbose )
               {
                  var thread = new InstIOThread(TraceWriter);
                  ActiveTraceQueue queue = thread.Queue;
                  var ioThread = new Thread(thread.Go)
                  {
                     Name = "<trace thread>",
                     IsBackground = true
                  };
                  // Info gives Normal, Warning gives BelowNormal, and anything else gives Lowest.
                  switch ( TraceConfigLevel.Level )
                  {
                     case TraceLevel.Info:
                        ioThread.Priority = ThreadPriority.Normal;
                        break;
                     case TraceLevel.Warning:
                        ioThread.Priority = ThreadPriority.BelowNormal;
                        break;
                     case TraceLevel.Off:    // Not pertinent since we are not in Verbose
                     case TraceLevel.Error:  // only thread death messages should get serviced
                     default:
                        ioThread.Priority = ThreadPriority.Lowest;
                        break;
                  }
                  ioThread.Start();
                  s_queue = queue;
               }
               // s_headerWritten is set before Enqueue because Enqueue reads Queue again. Setting
               // it afterwards would re-enter this block and write the header without end.
               if (!s_headerWritten)
               {
                  s_headerWritten = true;
                  string processName = Util.CurrentProcess.ProcessName;
                  int processId = Util.CurrentProcess.Id;
                  string header = $"{processId.ToString(CultureInfo.InvariantCulture)}({processName}) {DateTime.Now.ToLongDateString()} {DateTime.Now.ToLongTimeString()}";
                  Enqueue(EventID: 0, Type: TraceID.LineTrace, Message: header);
               }
            }
            return s_queue;
         }
      }

      /// <summary>
      /// The writer is built only once some id is enabled. A configuration error disables every id,
      /// so IsLogging turns false and construction is not attempted again.
      /// </summary>
      private static ITraceWriter TraceWriter
      {
         get
         {
            if (s_tw == null && IsLogging)
            {
               try
               {
                  s_tw = new TraceWriterMux();
               }
               catch (ConfigurationErrorsException)
               {
                  // If there's a problem in trace settings configuration
                  // for any reason, disable the trace
                  foreach (TraceOption to in s_logConfigs)
                     to.Enabled = false;
                  return null;
               }
            }
            return s_tw;
         }
      }

      // IsLogging only tells us whether tracing is on, but not to which particular trace mechanisms
      // trace would go to. This indeterminacy is retained elsewhere because the caller may be
      // interested in whether the trace is on or not, or which trace mux to use.  TraceWriterMux
      // is best suited to respond to such determinations.
      private static bool IsLogging => s_logConfigs.Any(to => to.Enabled);

      /// <summary>
      /// id must be a defined TraceID, or the array index throws.
      /// </summary>
      internal static bool IsTracing(TraceID id) { return s_logConfigs[(int)id].Enabled; }

      #endregion

      #region Trace Implementations

      /// <summary>
      /// Calls are removed from builds without DEBUG, and their arguments are not evaluated.
      /// </summary>
      [Conditional("DEBUG")]
      internal static void RecordOut(string formatName, byte[] record, int cBytes)
      {
         RecordDump(formatName, record, 0, cBytes, true);
      }

      [Conditional("DEBUG")]
      internal static void RecordIn(string formatName, byte[] record, int cBytes)
      {
         RecordDump(formatName, record, 0, cBytes, false);
      }

      private static void RecordDump(string formatName, byte[] record, int offset, int cBytes, bool toPeer)
      {
         if (IsTracing(TraceID.RecordDump))
         {
            string msg = "Format " + formatName + (toPeer ? " ->" : " <-");
            // The segment spans the whole record. The offset and byte count travel separately into
            // the TraceObject.
            var segment = new ArraySegment<byte>(record, 0, record.Length);
            Enqueue(0, TraceID.RecordDump, msg, segment, offset, cBytes);
         }
      }

      [Conditional("DEBUG")]
      internal static void DataLinkOut(MsgPacket packet)
      {
         DataLink(packet, true);
      }


      [Conditional("DEBUG")]
      internal static void DataLinkIn(MsgPacket packet)
      {
         DataLink(packet, false);
      }

      private static void DataLink(MsgPacket packet, bool ToPeer)
      {
         if (IsTracing(TraceID.DLHeader))
         {
            // Without verbose, only the first 16 bytes of the message are printed.
            const int cDefault = 16;

            // if verbose, show all data, otherwise only show header
            int cToPrint = cDefault;
            if (s_logConfigs[(int)TraceID.DLHeader].TraceVerbose)
               cToPrint = packet.MsgLength;

            var s = new StringBuilder(((MsgID)packet.MsgID).ToString());
            s.Append(ToPeer ? "->" : "<-");
            Enqueue(packet.MsgID, TraceID.DLHeader, s.ToString(), packet.Msg, 0, cToPrint);
         }
      }

      /// <summary>Zero-length / zero-argument version of line trace</summary>
      [Conditional("TRACE")]
      internal static void Line()
      {
         InternalLine(Array.Empty<object>());
      }


      /// <summary>
      /// A line tracer that shows the stack depth, method name, source file and line number.
      /// If in verbose mode, the source code that generated each line is shown as well as
      /// the argument list. See LogConfig for verbose mode configuration.
      /// </summary>
      [Conditional("TRACE")]
      internal static void Line(params object[] aValues)
      {
         InternalLine(aValues);
      }

      private static void InternalLine( object[] aValues )
      {
         if (IsTracing(TraceID.LineTrace))
         {
            bool bIsInfo = s_logConfigs[(int)TraceID.LineTrace].TraceInfo;
            // Skipping 2 frames drops InternalLine and Line, so frame 0 is the caller. Without
            // file info, GetFileName is null and the line number is 0.
            var st = new StackTrace(2, bIsInfo);
            StackFrame fr = st.GetFrame(0);
            MethodBase method = fr.GetMethod();
            string file = fr.GetFileName() ?? "<file unknown>";

            var s = new StringBuilder();
            // Indents two spaces per frame on the stack; a depth of 5 frames gives 10 spaces.
            s.Append(' ', st.FrameCount * 2);
            
            // This doesn't always work very well if the method is an iterator block or is instrumented
            // in some way by another utility (e.g., Edit & Continue mode)
            string source = method.DeclaringType.Name + "." + method.Name;
            int lineNo = fr.GetFileLineNumber();

            s.Append($"{source},{file},{lineNo}");
            if (s_logConfigs[(int)TraceID.LineTrace].TraceVerbose && aValues.Length > 0)
            {
               int index = 0;
               s.Append(",(");
               for (; ; )
               {
                  s.Append(aValues[index++].ToString());
                  if (index >= aValues.Length)
                     break;
                  s.Append(',');
               }
               s.Append(')');
            }
            // The running line sequence serves as the event id.
            Enqueue(s_lineSeq++, TraceID.LineTrace, s.ToString());
         }
      }

      /// <summary>
      /// Simple string-only message.  If parameterized strings are needed, use
      /// String.Format(CultureInfo.InvariantCulture, ...) to format them together.
      /// </summary>
      [Conditional("TRACE")]
      internal static void Message(string message)
      {
         if (IsTracing(TraceID.TimeTrace))
         {
            var s = new StringBuilder();
            // Timestamps follow the LineTrace verbosity, not TimeTrace's.
            if (s_logConfigs[(int)TraceID.LineTrace].TraceVerbose)
            {
               s.Append(DateTime.Now.ToString(TimestampFmt, CultureInfo.CurrentCulture));
               s.Append(' ');
            }
            s.Append(message);
            Enqueue(s_lineSeq++, TraceID.TimeTrace, s.ToString());
         }
      }
      #endregion

      #region Queue Send

      /// <summary>
      /// Data is copied so the caller may reuse its buffer once this returns; oData and cData index
      /// into the copy. With no queue, each message is written and flushed at once. With no writer,
      /// the message is dropped.
      /// </summary>
      private static void Enqueue(int EventID, TraceID Type, string Message, ArraySegment<byte>? Data = null, int oData = 0, int cData = 0)
      {
         byte[] data = null;
         if (Data.HasValue)
         {
            data = new byte[Data.Value.Count];
            System.Array.Copy(Data.Value.Array, Data.Value.Offset, data, 0, data.Length);
         }
         var to = new TraceObject(EventID, Type, Message, data, oData, cData);
         if (Queue == null)
         {
            TraceWriter?.WriteTrace(to);
            TraceWriter?.Flush();
         }
         else
            Queue.Enqueue(to);
      }
      #endregion
   }
}
