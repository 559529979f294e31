/*
 * Imports a CSV or XML file into a target member as a task. With checks the options and returns an
 * unstarted Task, which opens the source file and, unless told to use the target's connection, its
 * own AdgConnection. CSV is parsed by CsvToXmlReader. XML is piped through an embedded XSLT into a
 * CircularMemoryStream on a second task. FromCsvXmlReader expects a csv root holding one fmt0
 * element per record, with attributes f0, f1 and so on, from either path, and writes each one to
 * the target file. RecordCount logs progress on a timer while records are added, and every stage
 * reports through options.RaiseLogMessage.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Xsl;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Client.CopyData
{
    public static class Import
    {
        private const string XsltScript = "CYRIVO.DataGate.Client.CopyData.XSLT.ImportToXml.xslt";
        private const bool EnableXslDebugger = false;
        /// <summary>
        /// The compiled transform is held weakly, so the garbage collector may reclaim it between
        /// imports, and XformToCsvXml then loads it again.
        /// </summary>
        private static readonly System.WeakReference<XslCompiledTransform> s_xformToCsvXml = new System.WeakReference<XslCompiledTransform>(null);
        private static readonly object s_lockObject = new object();

        private static void Log( ImportOptions options, IFormatProvider formatProvider, string fmt, params object[] values )
        {
            string msg = String.Format( formatProvider, fmt, values );
            options.RaiseLogMessage( msg );
        }
        public static Task With( ImportOptions options ) { return With( options, null ); }
        public static Task With( ImportOptions options, CancellationToken? cancellationToken ) { return With( options, cancellationToken, TaskCreationOptions.None ); }

        /// <summary>
        /// The Task is created but not started, so nothing is opened or read until the caller
        /// starts it. Argument errors, by contrast, are thrown here at once as dgException
        /// dgEINVARG wrapping an ArgumentException.
        /// </summary>
        public static Task With( ImportOptions options, CancellationToken? token, TaskCreationOptions taskOpts )
        {
            if (options == null)
            {
                var innerExc = new ArgumentException( Properties.CopyDataMessages.ImportFrom_OptionsNullExc, nameof( options ) );
                throw new dgException( dgErrorNumber.dgEINVARG, innerExc );
            }
            if (options == null)
            {
                var innerExc = new ArgumentException( Properties.CopyDataMessages.ImportFrom_OptionsTypeExc, nameof( options ) );
                throw new dgException( dgErrorNumber.dgEINVARG, innerExc );
            }
            if (options.TargetMember == null)
            {
                var innerExc = new ArgumentException( Properties.CopyDataMessages.ImportFrom_TargetNullExc, nameof( options ) );
                throw new dgException( dgErrorNumber.dgEINVARG, innerExc );
            }
            // The check passes when the file exists or when its directory does; a missing file in
            // an existing directory is then reported by the FileStream opened with FileMode.Open
            // inside the task.
            if (!File.Exists( options.SourcePath ) && !Directory.Exists( Path.GetDirectoryName( options.SourcePath ) ))
            {
                var innerExc = new ArgumentException( Properties.CopyDataMessages.ImportFrom_SourcePathExc, nameof( options ) );
                throw new dgException( dgErrorNumber.dgEINVARG, innerExc );
            }

            if (token == null) token = new CancellationToken();         // Simplify life for people who would prefer to use null in place of CancellationToken.None.
            // token is never null from here on, so token.Value below cannot throw.
            options.Token = token;

            return new Task( () =>
            {
                AdgConnection cx = options.TargetMember.Connection;

                IDisposable disposable = null;
                // Unless UseTargetConnection is set, the task opens a private connection built
                // from a copy of the source profile. The profile copy is disposed once the
                // connection is built, and the connection at the end of the using below. A using
                // on a null disposable does nothing, so the target's own connection is left open.
                if (!options.UseTargetConnection)
                {
                    using (var sourceProfileCopy = cx.GetSourceProfileCopy())      // Make our own task-local AdgConnection.
                    {
                        disposable = new AdgConnection( sourceProfileCopy );
                        cx = disposable as AdgConnection;
                        cx.Open();
                    }
                }

                using (disposable)        // Dispose of (if instantiated) our own private source connection regardless of phase of execution that we are in.
                {
                    bool bIsCSV = options is ImportFromCsvOptions;

                    try
                    {
                        const FileMode fileMode = FileMode.Open;        // User must prepare path as required.
                        const FileAccess fileAccess = FileAccess.Read;
                        const FileShare fileShare = FileShare.Read;     // We'll read the whole file, so shouldn't block anybody.

                        // Stored on options so that FromCsv and FromXml reach the stream through
                        // it, and so that the finally log below can name it.
                        options.OpenSource = new FileStream( options.SourcePath, fileMode, fileAccess, fileShare );
                        using (options.OpenSource)
                        {
                            Log( options, Properties.CopyDataMessages.Culture, Properties.CopyDataMessages.ImportFrom_LogCsvBegin, options.TargetMember, options.OpenSource.Name, (bIsCSV) ? "CSV" : "XML" );

                            // The options' runtime type picks the path: ImportFromCsvOptions
                            // parses CSV, and any other options type is read as XML.
                            if (bIsCSV)
                                FromCsv( cx, options as ImportFromCsvOptions, token.Value );
                            else
                                FromXml( cx, options, token.Value );
                        }
                    }
                    finally
                    {
                        // Runs on success, failure and cancellation alike, naming the stream if
                        // one is set, and otherwise the source path.
                        Log( options, Properties.CopyDataMessages.Culture, Properties.CopyDataMessages.ImportFrom_LogCsvEnd, options.TargetMember, options.OpenSource?.Name ?? options.SourcePath, (bIsCSV) ? "CSV" : "XML" );
                    }
                }
            }, token.Value, taskOpts );
        }

        /// <summary>
        /// Turns XML into the csv/fmt0 shape while importing it: a task runs the XSLT from the
        /// source into a CircularMemoryStream, and this thread reads the transform's output from
        /// the same stream, so the output is consumed as it is produced rather than collected
        /// first.
        /// </summary>
        private static void FromXml( AdgConnection cx, ImportOptions opts, CancellationToken cancellationToken )
        {
            const int k_MemoryStreamBufferPayloadSize = 32767;     // Virtual memory mgr's making us waste 4K in MemoryStream buffer so use -1 in array size and approximate real instead.
            var memStream = new CircularMemoryStream( k_MemoryStreamBufferPayloadSize, cancellationToken );

            // MaxCharactersInDocument 0 sets no size limit. The same settings serve both the
            // source reader and the reader over memStream, and CloseInput makes each reader close
            // its stream when disposed.
            var xrs = new XmlReaderSettings {
                CloseInput = true,
                CheckCharacters = false,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                IgnoreWhitespace = true,
                MaxCharactersInDocument = 0,
                NameTable = new NameTable(),
                ValidationType = ValidationType.None
            };

            using (memStream)
            {
                // Not disposed: a task still running when the reader fails cannot be, and the
                // attempt would hide the reader's error.
                var transformerTask = new Task( () =>
                {
                    using (opts.OpenSource)
                    {
                        XmlReader xformReader = XmlReader.Create( opts.OpenSource, xrs );
                        using (xformReader)
                        {
                            var xrwrs = new XmlWriterSettings
                            {
                                NamespaceHandling = NamespaceHandling.OmitDuplicates,
                                CloseOutput = true,
                                CheckCharacters = false
                            };
                            // CloseOutput closes memStream when this writer is disposed at the end
                            // of the transform.
                            XmlWriter outWriter = XmlWriter.Create(memStream, xrwrs);
                            using (outWriter)
                            {
                                try
                                {
                                    var xformArgs = new XsltArgumentList();
                                    // The stylesheet reaches the DbXmlNameConverter object through
                                    // the urn:DbXmlNameConverter namespace.
                                    xformArgs.AddExtensionObject("urn:DbXmlNameConverter", DbXmlNameConverter.Default);
                                    XformToCsvXml.Transform(xformReader, xformArgs, outWriter);
                                }
                                catch (OperationCanceledException)
                                {
                                    Log(opts, Properties.CopyDataMessages.Culture, Properties.CopyDataMessages.ImportFrom_LogTransformCancelled);
                                    throw;
                                }
                            }
                        }
                    }
                }, cancellationToken);

                    // The producer is started first; the reader created below consumes what it
                    // writes into memStream.
                    transformerTask.Start();

                    var xrd = XmlReader.Create(memStream, xrs);
                    using (xrd)
                    {
                        FromCsvXmlReader(xrd, cx, opts, cancellationToken);
                    }

                    // Waiting after the import lets an exception from the transform task surface
                    // here, wrapped in an AggregateException, while a cancelled token ends the
                    // wait with OperationCanceledException.
                    transformerTask.Wait( cancellationToken );
                }
        }

        private static void FromCsv( AdgConnection cx, ImportFromCsvOptions opts, CancellationToken cancellationToken )
        {
            var baseUri = "file://" + opts.OpenSource.Name;             // Ensure it has a file:// prefix

            // The false argument selects KeepSpacesOf rather than TrimSpacesOf for every field.
            var xsrc = new CsvToXmlReader(
                opts.OpenSource,                        // CsvToXmlReader will get exclusive ownership of the stream and do the disposing.
                opts.TargetMember.Basename,             // Element name for the output reader
                baseUri,
                false,
                opts.SkipFirstLine,
                opts.TextDelimiter, opts.FieldDelimiter, opts.DecimalPoint
                );

            FromCsvXmlReader( xsrc, cx, opts, cancellationToken );
        }

        /// <summary>
        /// Reads an element named csv and then each following fmt0 element as one record. A
        /// document whose first element is not csv imports nothing and leaves the target untouched,
        /// not even cleared.
        /// </summary>
        private static void FromCsvXmlReader( XmlReader xr, AdgConnection cx, ImportOptions opts, CancellationToken cancellationToken )
        {
            try
            {
                using (xr)
                {
                    if (xr.IsStartElement( "csv" ))
                    {
                        xr.ReadStartElement();

                        if (opts.ClearTargetBeforeImport)
                        {
                            // Clearing happens only once a csv root has been found, and before the
                            // target file is opened.
                            opts.TargetMember.Clear();
                        }

                        using (FileAdapter file = opts.GetTargetFile( cx ))
                        {
                            Log( opts, Properties.CopyDataMessages.Culture, Properties.CopyDataMessages.ImportFrom_LogOpenFile, opts.TargetMember.ToString() );

                            // The inner using disposes RecordCount before the FileAdapter, so the
                            // progress timer has stopped before the file is closed.
                            var recordCount = new RecordCount( ( fp, msg ) => Log( opts, fp, msg ) );
                            try
                            {
                                using (recordCount)
                                {
                                    file.AccessMode = AccessMode.WriteCache;         // Cache writes
                                    file.OpenAttributes.BlockingFactor = -1;         // Try and max our block size in cache
                                    file.OpenNewAdgDataSet( out var ds );

                                    while (xr.IsStartElement("fmt0"))
                                    {
                                        // Checked before each record, so cancellation keeps the
                                        // records already added and stops before the next one.
                                        cancellationToken.ThrowIfCancellationRequested();

                                        file.AddRecord( xr, ds );     // CAN THROW
                                        recordCount.Increment();

                                        // Skip moves the reader past this fmt0 element, so the
                                        // loop test sees the next one.
                                        xr.Skip();
                                    }
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                throw;     // Don't log this as an exception.   It's a valid termination because the user or caller asked us to stop.
                            }
                            catch (ObjectDisposedException)
                            {
                                // ObjectDisposedException also passes through unlogged here and is
                                // logged by the outer handler.
                                throw;
                            }
                            catch (Exception exc)
                            {
                                // Logs how many records were added before the failure, then the
                                // full exception chain.
                                Log( opts, Properties.CopyDataMessages.Culture, String.Format(Properties.CopyDataMessages.Culture, Properties.CopyDataMessages.ImportFrom_LogAddRecordException, recordCount.AddedTotal) );
                                LogException( opts, exc );
                                throw; // Then pass the buck, because xait a minute!, partly added is NOT the same as unadded.
                            }
                            finally
                            {
                                // Runs whatever the outcome, so the final count is logged after
                                // failure or cancellation too.
                                Log( opts, Properties.CopyDataMessages.Culture, Properties.CopyDataMessages.ImportFrom_LogTotalRecords, recordCount.AddedTotal );
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Log( opts, Properties.CopyDataMessages.Culture, Properties.CopyDataMessages.ImportFrom_LogTaskCancelled );
                throw;                  // Normal if requested -- don't log this as an exception.
            }
            catch (ObjectDisposedException)
            {
                Log( opts, Properties.CopyDataMessages.Culture, Properties.CopyDataMessages.ImportFrom_LogTaskInterrupted );
                throw;           // throw the ball to somebody else.   If we don't do this we will have skipped the target file .Dispose() phase which can lose data.
            }
        }
        /// <summary>
        /// Logs the deepest causes first: the inner exceptions of an AggregateException, then the
        /// InnerException chain from the innermost outwards, then the exception itself. A null
        /// exception ends the recursion.
        /// </summary>
        private static void LogException( ImportOptions opts, Exception e )
        {
            if (e is AggregateException aex) foreach (Exception inner in aex.InnerExceptions) LogException( opts, inner );
            if (e != null)
            {
                LogException( opts, e.InnerException );
                Log( opts, Properties.CopyDataMessages.Culture, Properties.CopyDataMessages.ImportFrom_LogExceptionDump, e.ToString(), Environment.NewLine );
            }
        }
        /// <summary>
        /// Presents a CSV stream as an XmlReader through CustomXmlReader's GetNextElement callback:
        /// a csv root with a member attribute, then one fmt0 element per line, with its fields in
        /// attributes f0, f1 and so on, in column order.
        /// </summary>
        private class CsvToXmlReader : CustomXmlReader
        {
            private StreamReader m_in;
            private readonly string m_baseURI;
            private readonly string m_member;
            private readonly Func<string, string> m_trimmer;
            private string[] m_items;
            private readonly char m_text, m_decimalPoint;
            private readonly Regex m_lineRegex;

            private string KeepSpacesOf( string s )
            {
                // A field between text delimiters loses them, and each doubled delimiter inside
                // becomes one. Any other field that reads as a number with the decimal point
                // given is passed on with '.'.
                if (s.Length > 1 && s[0] == m_text && s[s.Length - 1] == m_text)
                    return s.Substring( 1, s.Length - 2 ).Replace( new string( m_text, 2 ), m_text.ToString() );
                // Example: with decimal point ',' and field delimiter ';', the field 3,5 becomes
                // 3.5, while abc does not parse and is returned as it was. A lone text delimiter
                // is too short to be stripped and is kept.
                string number = s.Replace( m_decimalPoint, '.' );
                return decimal.TryParse( number, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _ ) ? number : s;
            }

            private string TrimSpacesOf( string s )
            {
                return KeepSpacesOf( s ).Trim();
            }

            public CsvToXmlReader( Stream instream, string member, string baseURI, bool bTrimRightSpaces, bool bSkipFirstLine, char? textDelim, char? fieldDelim, char decimalPoint )
            {
                // A null delimiter is none: '\n', which no line read holds, stands in for it.
                m_text = textDelim ?? '\n';
                m_decimalPoint = decimalPoint;
                // With no field delimiter the regex never splits a line, so each line becomes a
                // single field f0.
                m_lineRegex = ReadLineRegex( m_text, fieldDelim ?? '\n' );
                // A byte order mark at the start of the stream selects the encoding; without one
                // the reader uses UTF-8.
                m_in = new StreamReader( instream, /* detectEncoding: */ true );
                m_baseURI = baseURI;
                m_member = member;
                m_trimmer = (bTrimRightSpaces) ? TrimSpacesOf : (Func<string, string>) KeepSpacesOf ;
                // The first line is read and discarded before any element is produced, so it never
                // becomes a record.
                if (bSkipFirstLine) m_in.ReadLine();
            }

            protected override void Dispose( bool disposing )
            {
                base.Dispose( disposing );
                // m_in is null after the first call, so a second Dispose closes nothing more here.
                m_in?.Dispose();
                m_in = null;
            }

            /// <summary>
            /// State "+" gives the root and reads the first line. "csv" (after the root) and
            /// "fmt0/" (after a record) give the next record and read the line after it. Any other
            /// state, or no line left (m_items null), returns null.
            /// </summary>
            protected override CustomXmlElement GetNextElement( string state )
            {
                CustomXmlElement element = null;

                switch (state)
                {
                    case "+":
                        element = m_elemFactory.NewElement( "csv", String.Empty, false, m_baseURI );
                        element.Attrs.Add( m_attrFactory.NewAttribute( "member", String.Empty, m_member, m_baseURI ) );
                        ReadNextLine();
                        break;

                    case "csv":
                    case "fmt0/":
                        if (m_items != null)
                        {
                            element = m_elemFactory.NewElement( "fmt0", String.Empty, true, m_baseURI );
                            for (int i = 0; i < m_items.Length; i++)
                            {
                                CustomXmlElement.Attribute newAttr = m_attrFactory.NewAttribute( String.Format("f{0}", i), String.Empty, m_items[i], m_baseURI );
                                element.Attrs.Add( newAttr );
                            }
                            ReadNextLine();
                        }
                        break;
                }

                return element;
            }

            private static Regex ReadLineRegex( char text, char field )
            {
                // 'tis Regex is used to grossly divide a line of text read from CSV stream into columns, counted from left-to-right
                string t = @"\u" + ((int)text).ToString( "X4" ), f = @"\u" + ((int)field).ToString( "X4" );
                string regex = $@"(?:^|{f})({t}(?:[^{t}]+|{t}{t})*{t}|[^{f}]*)";
                const RegexOptions options = RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace;

                return new Regex( regex, options );
            }
            private bool ReadNextLine()
            {
                m_items = null;                // Clear coz next call to GetNextElement() will check for valid items to determine (effectively) EOF.
                {
                    // At the end of the stream m_items stays null, and GetNextElement takes that
                    // as the end of the records.
                    if (m_in == null || m_in.EndOfStream)
                        return false;

                    string line = m_in.ReadLine();
                    if (line == null)
                        return false;

                    MatchCollection matches = m_lineRegex.Matches( line );

                    // An empty line still gives one match with an empty group, so it becomes a
                    // record with a single empty f0.
                    m_items = new string[matches.Count];
                    int index = 0;
                    foreach (Match mCol in matches)
                    {
                        // Group 1 is the field without its leading field delimiter.
                        m_items[index++] = m_trimmer( mCol.Groups[1].Value );
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Counts added records and, every eight seconds on a thread-pool timer, logs the count
        /// since the previous tick and the total. Example: 100 records by the first tick and 250 by
        /// the second log 100 and 100, then 150 and 250. m_cAdded is written only by the importing
        /// thread, and m_cAddedCP only by the timer callback.
        /// </summary>
        private class RecordCount : IDisposable
        {
            const int LOG_INTERVAL_IN_SECONDS = 8;
            volatile int m_cAdded = 0;
            volatile int m_cAddedCP = 0;
            AutoResetEvent m_logInProc;
            readonly Action<IFormatProvider, string> m_logger;
            Timer m_logTask;

            public RecordCount( Action<IFormatProvider, string> logger )
            {
                m_logger = logger;
                // Created signalled, so the first callback can take it with WaitOne(0).
                m_logInProc = new AutoResetEvent( true );
                var itvl = TimeSpan.FromSeconds( LOG_INTERVAL_IN_SECONDS );
                m_logTask = new Timer( TimerExpired, this, itvl, itvl );
            }

            private static void TimerExpired( object o )
            {
                var self = o as RecordCount;
                if (!self.m_logInProc.WaitOne( 0 )) return;     // Skip this expiration while a previous one is still in flight.
                try
                {
                    string line = String.Format( Properties.CopyDataMessages.Culture, Properties.CopyDataMessages.ImportFrom_LogRecordCounter, self.AddedThisQuantum, self.AddedTotal );
                    self.m_logger( Properties.CopyDataMessages.Culture, line );
                }
                finally
                {
                    self.m_logInProc.Set();
                }
            }

            public void Stop()      // So we can stop logging BEFORE we dispose of the file.
            {
                if (m_logTask == null) return;
                using (WaitHandle waitAllDone = new ManualResetEvent( false ))
                {
                    // Timer.Dispose(WaitHandle) signals the handle once every queued callback has
                    // finished, so no progress line is logged after Stop returns.
                    m_logTask.Dispose( waitAllDone );
                    m_logTask = null;
                    waitAllDone.WaitOne();
                }
            }

            public void Increment()
            {
                m_cAdded++;       // Only written by caller, and only read otherwise.
            }

            public int AddedTotal { get { return m_cAdded; } }

            public int AddedThisQuantum
            {
                get
                {
                    int cThisTime = m_cAdded - m_cAddedCP;
                    // Moves the checkpoint to the current total, so each read starts the next
                    // interval from zero; only the timer callback reads this property.
                    m_cAddedCP = m_cAdded;
                    return cThisTime;
                }
            }

            public void Dispose()
            {
                Dispose( true );
            }

            protected virtual void Dispose( bool bIsDisposing )
            {
                try
                {
                    // Stop runs first, so any running timer callback has finished before the event
                    // it uses is disposed.
                    Stop();
                }
                finally
                {
                    m_logInProc?.Dispose();
                    m_logInProc = null;
                    m_logTask?.Dispose();
                    m_logTask = null;
                }
            }
        }
        /// <summary>
        /// The lock is taken only when the weak reference is empty, and the second check inside it
        /// keeps two threads from each loading the stylesheet. The stylesheet comes from a resource
        /// embedded in this assembly, and EnableXslDebugger is passed to the XslCompiledTransform
        /// constructor.
        /// </summary>
        private static XslCompiledTransform XformToCsvXml
        {
            get {
                if ( !s_xformToCsvXml.TryGetTarget(out XslCompiledTransform xct) )
                  lock (s_lockObject)
                    if ( !s_xformToCsvXml.TryGetTarget(out xct) )
                    {
                        xct = new XslCompiledTransform( EnableXslDebugger );
                        var rdr = XmlReader.Create(typeof(Import).Assembly.GetManifestResourceStream(XsltScript));
                        using (rdr)
                        {
                            xct.Load( rdr );
                        }
                        s_xformToCsvXml.SetTarget( xct );
                    }
                return xct;
            }
        }
    }
}
