/*
 * Sets up and runs DataGate tracing. A configuration section handler turns the tracesink section
 * into a NameValueCollection; TraceWriterMux reads that collection, builds writers for each
 * configured sink and passes every TraceObject to all of them. Writers target
 * System.Diagnostics.Trace, a per-process text or CSV file, or a CSV stream over TCP. TraceObject
 * snapshots the message, thread details and a slice of the caller's buffer, and ActiveTraceQueue
 * holds traces in a synchronized queue and calls a handler for each one enqueued.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Collections.Specialized;
using System.Diagnostics;
using CYRIVO.DataGate.Common.Util;

namespace CYRIVO.DataGate.Common {

	#region TraceSinkSectionHandler
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class TraceSinkSectionHandler : IConfigurationSectionHandler {
		string m_keyName = "name";
		string m_valName = "value";
		protected TraceSinkSectionHandler(bool appendValues) {
			AppendValues = appendValues;
		}
		public TraceSinkSectionHandler()
			: this(true) { }

		public string KeyName { get { return m_keyName; } protected set { m_keyName = value; } }
		public string ValueName { get { return m_valName; } protected set { m_valName = value; } }
		public bool  AppendValues {	get; }
		#region IConfigurationSectionHandler Members
#pragma warning disable CS1591 //XML comment missing
		public object Create(object parent, object context, System.Xml.XmlNode section) {
			if (section == null)
				throw new ArgumentNullException("section");
			var items = section.ChildNodes;
			// Seeded with a SystemTrace entry, so that sink is on unless the section contains a
			// remove for it.
			var res = new NameValueCollection(items.Count + 1) {
				{ TraceSink.SystemTrace.ToString(), String.Empty }
			};
			foreach (System.Xml.XmlNode item in items) {
				if (item.NodeType != System.Xml.XmlNodeType.Element)
					continue;
				// Every element child needs the key attribute; without it this throws a
				// NullReferenceException. The value attribute may be absent.
				string nm = item.Attributes[m_keyName].Value;
				string val = item.Attributes[m_valName]?.Value;

				switch (item.Name) {
				case "add":
					// NameValueCollection.Add appends to an existing key, so two add elements with
					// the same name give that sink two values, and TraceWriterMux builds a writer
					// for each.
					res.Add(nm, val ?? String.Empty);
					break;
				case "remove":
					// Removes every value stored under the name; a remove for a name that is not
					// present is ignored.
					if (res[nm] != null) res.Remove(nm);
					break;
				}
			}
			return res;
		}
#pragma warning restore CS1591
		#endregion
	}
	#endregion

	#region Trace Objects

	internal class TraceObject {
		public int EventID { get; }
		public TraceID Type { get; }
		public int ThreadID { get; }
		public string ThreadName { get; }
		public string Message { get; }
		public byte[] Data { get; }

		static readonly BooleanSwitch s_threadInfo = new BooleanSwitch("CYRIVO.DataGate.Common.TraceConfig." + TraceConfig.ThreadInfo.ToString(), TraceConfig.ThreadInfo.ToString());

		public TraceObject(int eventID, TraceID type, string message, byte[] data,
			int oData, int cData) {
			EventID = eventID;
			Type = type;
			Message = message ?? "No message.";
			// ThreadID is the thread's hash code. With the switch off, both fields get placeholder
			// values.
			if (s_threadInfo.Enabled) {
				var thread = Thread.CurrentThread;
				ThreadID = thread.GetHashCode();
				ThreadName = thread.Name;
			} else {
				ThreadID = 0;
				ThreadName = "*no thread info*";
			}
			// Copies cData bytes starting at oData, so later changes to the caller's buffer do not
			// alter the trace; when data is null, Data stays null.
			if (data != null) {
				Data = new byte[cData];
				Array.Copy(data, oData, Data, 0, cData);
			}
		}
	}
	#region Writers 

	internal abstract class TextWriterTrace : ITraceWriter {
		protected TextWriter Writer { get; set; }
		public TextWriterTrace(TextWriter tw) {
			Writer = tw;
		}
		#region ITraceWriter Members

		public abstract void WriteTrace(TraceObject o);

		public virtual void Flush() {
			Writer.Flush();
		}

		public virtual void Close() {
			Writer.Close();
		}

		#endregion
	}

	internal class NetCsvTrace : TextWriterTrace, IDisposable {
		System.Net.Sockets.TcpClient m_csock;
		public NetCsvTrace(string server)
			: base(null) {
			const int basePort = 6042;
			int port = basePort;
			string host;
			// Text after the separator is parsed as the port, e.g. "loghost:7000" gives port 7000.
			// Without a separator the whole string is the host and port 6042 is used. A
			// non-numeric port throws FormatException.
			int p = server.IndexOfOrdinal(':');
			if (p > -1) {
				host = server.Substring(0, p);
				port = int.Parse(server.Substring(p + 1, server.Length - (p + 1)), CultureInfo.InvariantCulture);
			} else {
				host = server;
			}
			m_csock = new System.Net.Sockets.TcpClient(host, port);
			Writer = new StreamWriter(m_csock.GetStream());
		}

		public override void WriteTrace(TraceObject trace) {
			Writer.WriteLine(CsvTextTrace.GetCsv(trace));
		}

		/// <summary>
		/// Closing the writer flushes it first; Dispose then releases the socket and nulls it, so a
		/// later Dispose does nothing.
		/// </summary>
		public override void Close() {
			base.Close();
			Dispose();
		}

		public void Dispose() { Dispose(true); }
		protected virtual void Dispose(bool bIsDisposing) {
			if (bIsDisposing) {
				m_csock?.Dispose();
				m_csock = null;
			}
		}
	}

	internal class TrcTextTrace : ITraceWriter {
		readonly TraceSink m_traceSinkID;

		void WriteLine(string msg) {
			// Writes to System.Diagnostics.Trace only when the sink is not SystemDebug.
			if (m_traceSinkID != TraceSink.SystemDebug) {
				System.Diagnostics.Trace.WriteLine(msg);
			}
		}
		public TrcTextTrace(TraceSink id) {
			m_traceSinkID = id;
		}
		#region ITraceWriter Members

		public void WriteTrace(TraceObject trace) {
			WriteLine("DG8TRC> " + trace.Message);
		}

		public void Flush() {
			System.Diagnostics.Trace.Flush();
		}

		public void Close() {
			System.Diagnostics.Trace.Close();
		}

		#endregion
	}

	internal class MsgTextTrace : TextWriterTrace {
		/// <summary>
		/// Replaces '*' in the path with the process ID as eight hex digits, e.g. pid 4660 turns
		/// "trc*.log" into "trc00001234.log", so separate processes write separate files. The file
		/// is overwritten, not appended to.
		/// </summary>
		static string GetStreamFile(string file) {
			int pid = CurrentProcess.Id;
			string spid = pid.ToString("X8", CultureInfo.InvariantCulture);
			return file.ReplaceOrdinal("*", spid);
		}
		public MsgTextTrace(string file)
			: base(new StreamWriter(GetStreamFile(file), false)) {
		}
		public override void WriteTrace(TraceObject trace) {
			Writer.WriteLine(trace.Message);
		}

	}

	internal class CsvTextTrace : MsgTextTrace {
		public CsvTextTrace(string filename)
			: base(filename) {
		}
		/// <summary>
		/// Produces Type,EventID,ThreadID(ThreadName),"Message", followed by the base64 of Data
		/// when there is any. For example, event 12 on thread 5 with no name and no data ends in
		/// 12,5(),"msg", and the trailing comma is kept.
		/// </summary>
		public static string GetCsv(TraceObject trace) {
			var sb = new StringBuilder();
			const string fmt = "{0},{1},{2}({3}),\"{4}\",";
			sb.AppendFormat(CultureInfo.InvariantCulture,
				fmt, 
				trace.Type.ToString(),
				trace.EventID.ToString(CultureInfo.InvariantCulture),
				trace.ThreadID,
				trace.ThreadName,
				trace.Message);
			if (trace.Data != null) {
				sb.Append(Convert.ToBase64String(trace.Data));
			}
			return sb.ToString();
		}

		public override void WriteTrace(TraceObject trace) {
			Writer.WriteLine(GetCsv(trace));
		}
	}

	internal class TraceWriterMux : ITraceWriter {
		readonly ITraceWriter[] m_writers;
		
		/// <summary>
		/// Only TextWriterTrace instances are closed; TrcTextTrace writers are not closed here.
		/// </summary>
		static void CloseAll(ArrayList list) {
			foreach (var w in list)
				(w as TextWriterTrace)?.Close();
		}

		static void GetWriter(ArrayList writers,TraceSink id, string[] parms) {
			var tmp = new ArrayList();
			// If building any writer throws, the writers already made in this call and those from
			// earlier sinks are closed before the exception is rethrown.
			try {
			switch (id) {
			case TraceSink.CSVTextWriter:
				foreach (var p in parms)
					tmp.Add(new CsvTextTrace(p));
				break;
			case TraceSink.MsgTextWriter:
				foreach (var p in parms)
					tmp.Add(new MsgTextTrace(p));
				break;
			case TraceSink.CSVNetWriter:
				foreach (var p in parms)
					tmp.Add(new NetCsvTrace(p));
				break;
			// The System.Diagnostics sinks get exactly one writer, however many values they have.
			case TraceSink.SystemDebug:
				tmp.Add(new TrcTextTrace(id));
				break;
			case TraceSink.SystemTrace:
				tmp.Add(new TrcTextTrace(id));
				break;
			}
			} catch {
				CloseAll(tmp);
				CloseAll(writers);
				throw;
			}
			writers.AddRange(tmp);
		}
		public TraceWriterMux() {
			var ts = ConfigurationManager.GetSection("cyrivo.datagate.common/tracesink")
				as NameValueCollection;
			var tmp = new ArrayList();
			// Without the section, the writer array is empty, and WriteTrace, Flush and Close do
			// nothing.
			if (ts != null) {
				// Sinks are looked up by their enum names in Enum.GetValues order, which sets the
				// order in which writers receive each trace.
				foreach (TraceSink v in Enum.GetValues(typeof(TraceSink))) {
					string[] parms = ts.GetValues(v.ToString());
					if (parms != null)
						GetWriter(tmp, v, parms);
				}
			}
			m_writers = tmp.ToArray(typeof(ITraceWriter)) as ITraceWriter[];
		}
		#region ITraceWriter Members

		public void WriteTrace(TraceObject trace) {
			foreach (var w in m_writers)
				w.WriteTrace(trace);
		}

		public void Flush() {
			foreach (ITraceWriter w in m_writers)
				w.Flush();
		}

		public void Close() {
			foreach (var w in m_writers)
				w.Close();
		}

		#endregion
	}

	#endregion

	#region Trace Queues

#pragma warning disable CS1591 //XML comment missing

	#region ActiveTraceQueue
	internal class ActiveTraceQueue {
		readonly NewTraceHandler m_newTraceHdlr;
		readonly Queue m_q;

		public delegate void NewTraceHandler(TraceObject trace);
		public ActiveTraceQueue(NewTraceHandler hdlr) {
			m_q = Queue.Synchronized(new Queue());
			m_newTraceHdlr = hdlr;
		}
		public TraceObject Dequeue() {
			return m_q.Dequeue() as TraceObject;
		}
		/// <summary>
		/// The handler runs synchronously on the enqueuing thread after the item is queued, so it
		/// can dequeue it. Dequeue on an empty queue throws InvalidOperationException.
		/// </summary>
		public void Enqueue(TraceObject trace) {
			m_q.Enqueue(trace);
			m_newTraceHdlr(trace);
		}
		public int Count { get { return m_q.Count;  } }
	}
	#endregion

	#endregion
	#endregion

#pragma warning restore CS1591
}
