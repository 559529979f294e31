/*
 * Exports a data source to a CSV or XML file as a task. A producer task streams the source as XML
 * into an in-memory stream, and the export task reads that stream through an XSLT embedded in the
 * assembly, writing the result to the target file. With checks the options and returns an
 * unstarted task. That task opens the target, dispatches to ToXml or ToCsv by options type, and
 * disposes the target in a finally block. Compiled stylesheets are cached behind weak references
 * and shared by every export, and progress and errors are reported through Log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;

using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Client.CopyData
{
    /// <summary>
    /// Entry point for exports; only ExportToCsvOptions and ExportToXmlOptions are accepted, and
    /// each export runs as its own task.
    /// </summary>
    public static class Export
    {
        /// <summary>
        /// Weak cache for the compiled XML stylesheet: it can be collected while no export holds
        /// it, and GetXform then reloads it on the next use.
        /// </summary>
        private static readonly WeakReference<XslCompiledTransform> s_xformToXml = new WeakReference<XslCompiledTransform>(null);
        private static readonly WeakReference<XslCompiledTransform> s_xformToCsv = new WeakReference<XslCompiledTransform>(null);
        /// <summary>
        /// One lock serves both caches, so at most one stylesheet is compiled at a time.
        /// </summary>
        private static readonly object s_lockObj = new object();
        private const string NsPrefix = "CYRIVO.DataGate.Client.CopyData.XSLT.";
        private const string XmlScript = NsPrefix + "ExportToXml.xslt";
        private const string CsvScript = NsPrefix + "ExportToCsv.xslt";
        private const bool EnableXslDebugger = false;

        /// <summary>
        /// Double-checked lookup: the lock-free TryGetTarget covers the common hit, and the second
        /// check under the lock stops two threads that both missed from compiling the same
        /// stylesheet twice.
        /// </summary>
        private static XslCompiledTransform GetXform(string script, WeakReference<XslCompiledTransform> reference)
        {
            XslCompiledTransform xform;
            if (!reference.TryGetTarget(out xform))
                lock (s_lockObj)
                    if (!reference.TryGetTarget(out xform))
                    {
                        xform = new XslCompiledTransform(EnableXslDebugger);
                        // The script name is the full manifest resource name, namespace prefix
                        // plus file name, for example
                        // "CYRIVO.DataGate.Client.CopyData.XSLT.ExportToCsv.xslt".
                        using (var reader = XmlReader.Create(Assembly.GetExecutingAssembly().GetManifestResourceStream(script))) xform.Load(reader);
                        reference.SetTarget(xform);
                    }

            return xform;
        }

        private static XslCompiledTransform XformToXml => GetXform(XmlScript, s_xformToXml);
        private static XslCompiledTransform XformToCsv => GetXform(CsvScript, s_xformToCsv);

        /// <summary>
        /// Uses a default (non-cancellable) token and default task creation options.
        /// </summary>
        public static Task With(ExportOptions options)
            => With(options, default(CancellationToken));
        public static Task With(ExportOptions options, CancellationToken? token)
            => With(options, token, TaskCreationOptions.None);

        /// <summary>
        /// Validation runs on the caller's thread, so bad options throw dgException here, before
        /// any task exists, with the ArgumentException as its inner exception.
        /// </summary>
        public static Task With(ExportOptions options, CancellationToken? token, TaskCreationOptions taskOpts)
        {
            if (options == null)
                throw new dgException(dgErrorNumber.dgEINVARG, new ArgumentException(CopyDataMessages.ExportTo_OptionsNullExc, nameof(options)));

            if (!(options is ExportToCsvOptions || options is ExportToXmlOptions))
                throw new dgException(dgErrorNumber.dgEINVARG, new ArgumentException(CopyDataMessages.ExportTo_OptionsTypeExc, nameof(options)));

            if (options.SourceData == null)
                throw new dgException(dgErrorNumber.dgEINVARG, new ArgumentException(CopyDataMessages.ExportTo_SourceNullExc, nameof(options)));

            // Throws only when the target file does not exist and its directory is also missing;
            // for "C:\out\a.csv" with no "C:\out", this throws.
            if (!File.Exists(options.TargetPath) && !Directory.Exists(Path.GetDirectoryName(options.TargetPath)))
                throw new dgException(dgErrorNumber.dgEINVARG, new ArgumentException(CopyDataMessages.ExportTo_OuputPathExc, nameof(options)));

            // A missing token becomes the default token, so the token.Value reads below are valid.
            if (!token.HasValue)
                token = default(CancellationToken);

            PathUtil.SplitName(options.SourceData.ToString(), out StringBuilder libName, out StringBuilder fileName);

            // The options carry the same token that the task is created with.
            options.Token = token;

            // The task is returned unstarted; the caller must Start it or nothing is exported. If
            // the token is cancelled before it runs, the body never executes.
            return new Task(() =>
            {
                bool bCsv = options is ExportToCsvOptions;
                try
                {
                    // FileMode.Create truncates an existing file, and FileShare.None keeps other
                    // readers and writers out while the export runs.
                    options.OpenTarget = new FileStream(options.TargetPath, FileMode.Create, FileAccess.Write, FileShare.None);
                    Log(options, CopyDataMessages.ExportTo_LogCsvBegin, options.SourceData, options.OpenTarget.Name, bCsv ? "CSV" : "XML");
                    if(bCsv)
                        ToCsv(options as ExportToCsvOptions, token.Value);
                    else
                        ToXml(options as ExportToXmlOptions, token.Value);
                }
                finally
                {
                    // The finally block disposes the target and logs the end message whether the
                    // conversion succeeded, failed or was cancelled.
                    if (options.OpenTarget != null)
                        options.OpenTarget.Dispose();
                    Log(options, CopyDataMessages.ExportTo_LogCsvEnd, options.SourceData, options.OpenTarget?.Name ?? options.TargetPath, bCsv ? "CSV" : "XML");
                }
            }, token.Value, taskOpts);
        }

        /// <summary>
        /// Formats with the invariant culture so logged numbers do not depend on the user's locale.
        /// </summary>
        private static void Log(ExportOptions options, string fmt, params object[] values)
        {
            var msg = string.Format(CultureInfo.InvariantCulture, fmt, values);
            options.RaiseLogMessage(msg);
        }

        private static void ToXml(ExportToXmlOptions opts, CancellationToken token)
        {
            // The stream is a buffer between two parties: the producer task writes the source XML
            // into it, and this thread reads it back through the stylesheet.
            using (var memStream = new CircularMemoryStream(32767, token))
            {
                var xs = new XmlWriterSettings
                {
                    CheckCharacters = false,
                    CloseOutput = true,
                    Encoding = Encoding.UTF8,
                    NamespaceHandling = NamespaceHandling.OmitDuplicates
                };
                // The writer's CloseOutput closes memStream when the producer finishes, which the
                // reader sees as end of document. An ObjectDisposedException here means the
                // consumer side tore the buffer down first.
                // Not disposed: a task still running when the reader fails or is cancelled cannot
                // be, and the attempt would hide the reader's error.
                var wTask = new Task (() =>
                    {
                        try
                        {
                            using (var writer = XmlWriter.Create(memStream, xs))
                            {
                                // Both the data and the member information are written into the
                                // XML fed to the stylesheet.
                                const XmlOptions xmlOpts = XmlOptions.WithData | XmlOptions.WithMembers;
                                // The source file is disposed as soon as its XML has been written.
                                // The options' event handler receives the streamer's progress
                                // events and can cancel elements.
                                using (var srcData = opts.GetSourceFile())
                                    srcData.WriteXml(writer, xmlOpts, opts.XmlStreamerEventHandler, opts.OpenDumpFile); ;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            Log(opts, CopyDataMessages.ExportTo_LogTaskCancelled);
                            throw;
                        }
                        catch (ObjectDisposedException)
                        {
                            Log(opts, CopyDataMessages.ExportTo_LogTaskInterrupted);
                            throw;
                        }
                    }
                    , token);
                {
                    // The producer runs on its own task while this thread consumes, so reading and
                    // writing overlap through the buffer.
                    wTask.Start();

                    var xmlReaderSettings = new XmlReaderSettings
                    {
                        CheckCharacters = false,
                        CloseInput = true,
                        IgnoreComments = true,
                        IgnoreProcessingInstructions = true,
                        IgnoreWhitespace = true,
                        MaxCharactersInDocument = 0,
                        NameTable = new NameTable(),
                        ValidationType = ValidationType.None,
                    };
                    // CloseInput closes memStream when the reader is disposed, which is how a
                    // reader-side failure reaches the producer as ObjectDisposedException.
                    using (var reader = XmlReader.Create(memStream, xmlReaderSettings))
                    {
                        var writerSettings = new XmlWriterSettings
                        {
                            CheckCharacters = false,
                            CloseOutput = true,
                            Encoding = Encoding.UTF8,
                            OmitXmlDeclaration = false,
                            Indent = true,
                            IndentChars = "    ",
                            NamespaceHandling = NamespaceHandling.OmitDuplicates
                        };
                        using (var writer = XmlWriter.Create(opts.OpenTarget, writerSettings))
                        {
                            try
                            {
                                var args = new XsltArgumentList();
                                // Passes IncludeSchema to the stylesheet's withSchema parameter.
                                args.AddParam("withSchema", string.Empty, opts.IncludeSchema);
                                args.AddExtensionObject("urn:DbXmlNameConverter", DbXmlNameConverter.Default);

                                // The transform pulls from the reader until the producer closes
                                // the stream, writing indented UTF-8 XML to the target.
                                XformToXml.Transform(reader, args, writer);
                            }
                            catch (OperationCanceledException)
                            {
                                Log(opts, CopyDataMessages.ExportTo_LogTransformCancelled);
                                throw;
                            }
                            catch (Exception ex) when (ex is XsltException || ex is SecurityException || ex is ArgumentException || wTask.Exception != null)
                            {
                                // Gathers the producer's inner exceptions first, then the
                                // reader's, and logs each message.
                                var exceptions = new List<Exception>();
                                if (wTask.Exception != null) {
                                    var aex = wTask.Exception;
                                    if (aex != null) { exceptions.AddRange(aex.InnerExceptions); }
                                    else { exceptions.Add(wTask.Exception); }
                                }
                                exceptions.Add(ex);
                                foreach (var e in exceptions)
                                    Log(opts, CopyDataMessages.ExportTo_XformToXmlException, e.Message);
                                // With only the reader's exception it is rethrown unchanged; with
                                // producer errors too, everything is raised together as one
                                // flattened AggregateException.
                                if (exceptions.Count > 1)
                                    throw new AggregateException(exceptions).Flatten();
                                throw;
                            }
                        }
                    }
                    // Waits for the producer so its failure or cancellation surfaces after a
                    // successful transform; a faulted producer throws here as AggregateException.
                    wTask.Wait(token);
                }
            }
        }

        /// <summary>
        /// Same producer and reader pipeline as ToXml, but with the CSV stylesheet, delimiter
        /// parameters, decimal formatting and a progress counter.
        /// </summary>
        private static void ToCsv(ExportToCsvOptions opts, CancellationToken token)
        {
            using (var memStream = new CircularMemoryStream(32767, token))
            {
                var xs = new XmlWriterSettings
                {
                    CheckCharacters = false,
                    CloseOutput = true,
                    Encoding = Encoding.UTF8,
                    NamespaceHandling = NamespaceHandling.OmitDuplicates
                };
                // Not disposed: a task still running when the reader fails or is cancelled cannot
                // be, and the attempt would hide the reader's error.
                var wTask = new Task(() =>
                {
                    try
                    {
                        using (var writer = XmlWriter.Create(memStream, xs))
                        {
                            const XmlOptions xmlOpts = XmlOptions.WithData | XmlOptions.WithMembers;
                            using (var srcData = opts.GetSourceFile())
                                srcData.WriteXml(writer, xmlOpts, opts.XmlStreamerEventHandler, opts.OpenDumpFile); ;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        Log(opts, CopyDataMessages.ExportTo_LogTaskCancelled);
                        throw;
                    }
                    catch (ObjectDisposedException)
                    {
                        Log(opts, CopyDataMessages.ExportTo_LogTaskInterrupted);
                        throw;
                    }
                    }
                    , token);
                {
                    wTask.Start();

                    var xmlReaderSettings = new XmlReaderSettings
                    {
                        CloseInput = true,
                        IgnoreComments = true,
                        IgnoreProcessingInstructions = true,
                        IgnoreWhitespace = true,
                        MaxCharactersInDocument = 0,
                        NameTable = new NameTable(),
                        ValidationType = ValidationType.None,
                        CheckCharacters = false
                    };
                    using (var reader = XmlReader.Create(memStream, xmlReaderSettings))
                    {
                        var args = new XsltArgumentList();
                        // A null delimiter reaches the stylesheet as an empty string, for example
                        // no text quoting when TextDelimiter is null.
                        var fieldDelim = opts.FieldDelimiter.HasValue ? new string(opts.FieldDelimiter.Value, 1) : string.Empty;
                        var textDelim = opts.TextDelimiter.HasValue ? new string(opts.TextDelimiter.Value, 1) : string.Empty;
                        args.AddParam("fieldDelim", string.Empty, fieldDelim);
                        args.AddParam("textDelim", string.Empty, textDelim);
                        args.AddParam("doFieldNamesLine", string.Empty, opts.IncludeNames);
                        // The stylesheet takes a positive flag, so OmitTrailingDelimiter is
                        // inverted.
                        args.AddParam("trailingDelim", string.Empty, !opts.OmitTrailingDelimiter);
                        // Decimal quoting always uses a double quote, independent of
                        // TextDelimiter; the formatter compares the decimal point with the field
                        // delimiter.
                        var decFormatter = new DecimalFormatter(new string(opts.DecimalPoint, 1), fieldDelim, "\"");
                        args.AddExtensionObject("urn:decimal-format", decFormatter);
                        // Every 10 seconds the counter reports its count. Nothing is logged at
                        // zero, and an unchanged count logs the stalled message; for ticks of 120
                        // then 120, the second tick reports a stall.
                        var interval = TimeSpan.FromSeconds(10);
                        var lastCount = 0;
                        var xsltCsvValueCounter = new XsltCsvValueCounter(count => {
                            if (count == 0)
                                return;
                            var msgFmt = CopyDataMessages.ExportTo_LogCsvRecordsWrittenFmt;
                            if (count == lastCount)
                                msgFmt = CopyDataMessages.ExportTo_LogCsvRecordsStalledFmt;
                            Log(opts, msgFmt, count);
                            lastCount = count;
                        }, interval);
                        args.AddExtensionObject("urn:line-counter",  xsltCsvValueCounter);
                        using (xsltCsvValueCounter)

                            try
                            {
                                // The stylesheet's own output settings are cloned, so the writer
                                // keeps its output method and encoding while character checking is
                                // turned off without changing the cached transform.
                                var outSettings = XformToCsv.OutputSettings.Clone();
                                outSettings.CheckCharacters = false;
                                using (var writer = XmlWriter.Create(opts.OpenTarget, outSettings))

                                    XformToCsv.Transform(reader, args, writer);
                            }
                            catch (OperationCanceledException)
                            {
                                Log(opts, CopyDataMessages.ExportTo_LogTransformCancelled);
                                throw;
                            }
                            catch (Exception ex) when (wTask.Exception != null)
                            {
                                var exceptions = new List<Exception>();
                                var aex = wTask.Exception;
                                if (aex != null) { exceptions.AddRange(aex.InnerExceptions); }
                                else { exceptions.Add(wTask.Exception); }
                                exceptions.Add(ex);
                                foreach (var e in exceptions)
                                    Log(opts, 
                                        string.Format(CultureInfo.InvariantCulture, CopyDataMessages.ExportTo_XformToCsvException, e.Message));
                                // Here the producer has always failed, so the result is always a
                                // flattened AggregateException holding the producer's errors
                                // followed by the reader's.
                                throw new AggregateException(exceptions).Flatten();
                            }
                        Thread.Sleep(100);
                        // Logs the final number of values counted by the stylesheet.
                        Log(opts, CopyDataMessages.ExportTo_LogCsvTotalRecordsFmt, xsltCsvValueCounter.Count);
                    }
                    // Surfaces a producer failure or cancellation that did not break the
                    // transform.
                    wTask.Wait(token);
                }
            }
        }

        /// <summary>
        /// Reached from the CSV stylesheet through the "urn:decimal-format" extension object; it
        /// rewrites decimal values with the configured decimal point.
        /// </summary>
        private class DecimalFormatter
        {
            private struct FormatInfo
            {
                public NumberFormatInfo format;
                public string textDelim;
                public string fieldDelim;
            }
            private readonly FormatInfo m_fmt;
            private readonly Func<string, FormatInfo, string> m_formatter;
            /// <summary>
            /// Parses the value with the invariant culture ('.' separator), then prints it in
            /// general format with the configured separator; with ',' the value "3.5" becomes
            /// "3,5".
            /// </summary>
            private static string Convert(string str, FormatInfo fmt) => decimal.Parse(str, CultureInfo.InvariantCulture.NumberFormat)
                .ToString("G", fmt.format);
            /// <summary>
            /// Wraps the converted number in the text delimiter so its separator is not read as a
            /// field break.
            /// </summary>
            private static string Quote(string str, FormatInfo fmt) => fmt.textDelim + Convert(str, fmt) + fmt.textDelim;
            public DecimalFormatter(string decimalSeparator = ".", string fieldDelim = ",", string textDelim = "\"")
            {
                m_fmt.format = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone();
                m_fmt.format.NumberDecimalSeparator = decimalSeparator;
                m_fmt.textDelim = textDelim;
                m_fmt.fieldDelim = fieldDelim;
                // Quoting is chosen once: with decimal point ',' and field delimiter ',', "3.5"
                // becomes "\"3,5\""; otherwise values are only converted.
                m_formatter = decimalSeparator == fieldDelim ? (Func<string, FormatInfo, string>)Quote : Convert;
            }
            /// <summary>
            /// Works on the node's typed value as a string, so it must parse with the invariant
            /// culture as a decimal.
            /// </summary>
            public string FormatDecimal(XPathNavigator numberNode)
                => m_formatter(numberNode.TypedValue.ToString(), m_fmt);
        }

        /// <summary>
        /// Counts values as the stylesheet produces them and reports the running total to a
        /// listener on a timer, through the "urn:line-counter" extension object.
        /// </summary>
        private class XsltCsvValueCounter : IDisposable
        {
            private readonly object m_countLock;
            private readonly Action<int> m_listener;
            private int m_count;
            private Timer m_intervalTimer;

            public XsltCsvValueCounter(Action<int> countListener, TimeSpan interval)
            {
                m_listener = countListener;
                m_intervalTimer = new Timer(TimerElapsed);
                // The first tick and every later tick come after one interval.
                m_intervalTimer.Change(interval, interval);
                m_count = 0;
                m_countLock = new object();
            }
            public int Count { get { lock (m_countLock) { return m_count; } } }

            /// <summary>
            /// Runs on a timer thread. It holds the count lock while the listener runs, so
            /// ProduceAndCountValue waits until the report is finished.
            /// </summary>
            private void TimerElapsed(object state)
            {
                lock (m_countLock)
                    m_listener(m_count);
            }
            /// <summary>
            /// Called by the stylesheet for each value; it increments the count and returns the
            /// node's text unchanged.
            /// </summary>
            public string ProduceAndCountValue(XPathNavigator stringValueNode)
            {
                lock (m_countLock)
                    m_count++;
                return stringValueNode.TypedValue.ToString();
            }
            public void Dispose() => Dispose(true);
            /// <summary>
            /// The field is cleared before the timer is disposed, so a second Dispose call does
            /// nothing.
            /// </summary>
            protected virtual void Dispose(bool bIsDisposing)
            {
                if (m_intervalTimer != null)
                {
                    var it = m_intervalTimer;
                    m_intervalTimer = null;
                    it.Dispose();
                }
            }
        }
   }
}
