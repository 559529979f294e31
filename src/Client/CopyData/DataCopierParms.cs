/*
 * Turns the data agent's options into one set of copy settings, whether they come as a
 * command-line array of "-x value" pairs or as a dictionary keyed by Option. Both public
 * constructors first run the private one, which sets the defaults, and then overwrite only the
 * options they receive, so anything not given keeps its default. The settings are readonly fields,
 * which is why all parsing happens inside constructors. Only the destination name can change
 * afterwards, and computed properties split the source and destination paths into library and name
 * parts.
 */
namespace CYRIVO.DataGate.Client.CopyData
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    public class DataCopierParms
    {
        #region Enums
        /// <summary>
        /// Each member name is the letter that follows '-' on the command line. The string-array
        /// constructor turns that letter into a member with a case-sensitive Enum.Parse, so "-O" or
        /// an unknown letter throws ArgumentException rather than DataCopierParmException.
        /// </summary>
        public enum Option
        {
            o, // source Database             - required 
            d, // target Database             - required
            f, // file (name or location)     - required
            s, // flag target is SQL_Server
            e, // create file
            c, // copy records
            l, // create library
            r, // replace file
            p, // preserve reference fields
            g, // GamePlan database
            n, // game plan name (library)
            h, // help
            m, // rename the target file
            a, // open file by arrival
            b, // member
            v, // destination member
            i, // dropped fields OK
            j, // do level check
            k, // map fields by index
        } ;
        #endregion

        #region Constants
        /// <summary>
        /// Composite format for the help text. Placeholders {0} to {8} receive, in order,
        /// targetSQL, createFile, copyData, createLibrary, replaceFileIfExist, preserveRefFields,
        /// accessByArrival, sourceMemberName and destinationMemberName, so the printed defaults are
        /// the values held when -h is reached. Any literal brace added here must be doubled to
        /// survive String.Format.
        /// </summary>
        private const string HelpOptFormat = "\r\n" +
"Monarch(TM) Cocoon(R) Data Agent Release 1.0\r\n" +
"Synopsis:\r\n" +
"Migrates one \"System i\" file into CYRIVO DataGate compatible database.\r\n" +
"Parameters are indicated by option(s), each starting with \"-\\\".\r\n" +
"\r\n" +
"Options:\r\n" +
" -o (O)rigin.        - Source Database name.\r\n" +
"                       (Required).\r\n" +
" -d (D)estination.   - Target Database name.\r\n" +
"                       (Required).\r\n" +
" -f (F)ilename.      - Filename using \"library/name\" format.\r\n" +
"                       (Required).\r\n" +
" -s (S)ql.           - \"True\" if target (destination) is MS SQL Server.\r\n" +
"                       Default is: {0}\r\n" +
" -e Cr(e)ate file.   - \"True\" if file is to be created, if it does not exist.\r\n" +
"                       Default is: {1}\r\n" +
" -c (C)opydata.      - \"True\" if data records in all formats are to be copied.\r\n" +
"                       Default is: {2}\r\n" +
" -l (L)ibrary.       - \"True\" if Target Library is to be created.\r\n" +
"                       Default is: {3}\r\n" +
" -r (R)eplace.       - \"True\" if file is to be cleared if it exists.\r\n" +
"                       Default is: {4}\r\n" +
" -p (P)reserve.      - \"True\" if Reference Fields are to be preseved.\r\n" +
"                       Default is: {5}\r\n" +
" -g (G)amePlan.      - GamePlan Database name.\r\n" +
"                       (If not given, no log will be produced.)\r\n" +
" -n Gameplan (N)ame. - GamePlan Name (library name).\r\n" +
"                       (If not given, no log will be produced.)\r\n" +
" -h (H)elp.          - Display this Help.\r\n" +
" -m Rena(m)e         - New name for the location of the file\r\n" +
"                       (Omit to preserve current path)\r\n" +
" -a (A)rrival        - Access a file by RRN\r\n" +
"                       Default is: {6}\r\n" +
"                       Valid values: \"True\", \"False\", \"-###\", \"###-\", \"###-###\"\r\n" +
" -b Source Mem(b)er  - member to use.\r\n" +
"                       Default is: {7}\r\n" +
" -v Dest. Member     - member to use.\r\n" +
"                       Default is: {8}\r\n" +
" -i                  - Field-mapped target may omit some fields of the source.\r\n" +
"                       Default is: False\r\n" +
" -j                  - Do level check.\r\n" +
"                       Default is: False\r\n" +
" -k                  - Map fields by index rather than name.\r\n" +
"                       Default is: False\r\n";
        #endregion

        #region Member Variables
        /// <summary>
        /// Rename target taken from -m. Null or empty means the destination keeps the source
        /// filename, as DestFileName shows.
        /// </summary>
        private string m_destFilename = null;
        #endregion

        #region Parm properties
        /// <summary>
        /// Set only by the string-array constructor when -h is seen; the dictionary constructor
        /// never sets it.
        /// </summary>
        public readonly bool helpRequested;
        public readonly string sourceDatabaseName;
        public readonly string targetDatabaseName;

        /// <summary>
        /// Source path in "library/name" form; libFile and nameFile split it on '/' or '\'.
        /// </summary>
        public readonly string filename; 

        public readonly string gameplanDatabaseName;
        public readonly string gameplanLibrary;

        public readonly bool targetSQL;
        public readonly bool createFile;
        public readonly bool copyData;
        public readonly bool createLibrary;
        public readonly bool replaceFileIfExist;
        public readonly bool preserveRefFields;

        /// <summary>
        /// Both range bounds stay -1 when a side of the "start-stop" value is empty or does not
        /// parse as an integer, so -1 marks a bound that was not given.
        /// </summary>
        public readonly bool accessByArrival;
        public readonly int accessByArrivalStart;
        public readonly int accessByArrivalStop;

        public readonly string sourceMemberName;
        public readonly string destinationMemberName;

        public readonly bool droppedFieldsOK;
        public readonly bool doLevelCheck;
        public readonly bool mapByIndex;

        #endregion

        #region Computed Parm Properties

        /// <summary>
        /// Falls back to filename whenever no rename was given or the rename is empty, so
        /// destLibFile and destNameFile then work on the source path. Its setter is the only way to
        /// change a setting after construction.
        /// </summary>
        public string DestFileName
        {
            get { return String.IsNullOrEmpty( m_destFilename) ? filename : m_destFilename; }
            set { m_destFilename = value; }
        }

        /// <summary>
        /// Given an array of strings, assemble a path using "/" as infix operator.
        /// </summary>
        private static string AssemblePathString( IEnumerable<string> aString )
        {
            // Appends every part followed by '/', then drops the final character. For {"A","B"}
            // the builder holds "A/B/" and the result is "A/B". For no parts the length is 0,
            // Math.Max keeps the count at 0, and the result is an empty string.
            return aString.Aggregate( new StringBuilder(),
                                      ( sb, p ) => { sb.Append(p); sb.Append('/'); return sb; },
                                      ( sb ) => { return sb.ToString(0, Math.Max(0, sb.Length - 1)); });
        }

        /// <summary>
        /// Extract the library portion of a fully-qualified file name/path.
        /// </summary>
        /// <returns>Library portion of complex rooted file path.</returns>
        private static string GetLibrary( string path )
        {
            // A null path is treated as empty, so the result is an empty library rather than an
            // exception.
            if (path == null) 
                path = string.Empty;
            // Both separators are accepted and empty pieces are dropped, so "LIB//FILE" and
            // "LIB\FILE" both give ["LIB", "FILE"].
            string[] parts = path.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // Every part except the last belongs to the library. ["A","B","C"] takes two parts and
            // yields "A/B"; a single-part path takes none and yields an empty string.
            var len = Math.Max( 0, parts.Length - 1);
            return AssemblePathString(parts.Take(len));
        }

        /// <summary>
        /// Extract the file portion of a fully-qualified file name/path.
        /// </summary>
        /// <returns>File portion of complex rooted file path.</returns>
        private static string GetFile(string path)
        {
            if (null == path)
                path = string.Empty;

            // Splits the same way as GetLibrary, so "LIB/FILE" gives "FILE", and null, empty or
            // separator-only input gives an empty string.
            string[] parts = path.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // The last one is the name of the file.
            return (parts.Length >= 1 ? parts[parts.Length - 1] : string.Empty);
        }

        /// <summary>
        /// Extract only the library portion.
        /// </summary>
        public string libFile { get { return GetLibrary(this.filename); } }

        /// <summary>
        /// Extract only the name portion.
        /// </summary>
        public string nameFile { get { return GetFile(this.filename); } }

        /// <summary>
        /// Same split as libFile, applied to DestFileName so that a -m rename is honoured.
        /// </summary>
        public string destLibFile { get { return GetLibrary(this.DestFileName); } }

        public string destNameFile { get { return GetFile(this.DestFileName); } }

        /// <summary>
        /// Takes a boxed bool as it is and parses a string with bool.Parse, which accepts "True" or
        /// "False" in any case and throws FormatException on other text. Null or any other type
        /// gives false.
        /// </summary>
        private bool BoolValueOf( object source )
        {
            return (source is bool) ? (bool)source 
                          : (source is string) ? bool.Parse(source as string) : false;
        }
        #endregion

        /// <summary>
        /// Holds the defaults that both public constructors start from. The help text reports these
        /// values when -h comes before any option that changes them.
        /// </summary>
        private DataCopierParms()
        {
            this.m_destFilename = null;
            this.targetSQL = false;
            this.createFile = true;
            this.copyData = true;
            this.createLibrary = true;
            this.replaceFileIfExist = false;
            this.preserveRefFields = true;
            this.accessByArrival = false;
            this.accessByArrivalStart = -1;
            this.accessByArrivalStop = -1;
            this.sourceMemberName = "*FIRST";
            this.destinationMemberName = "*SAME";
            this.droppedFieldsOK = false;
            this.doLevelCheck = false;
            this.mapByIndex = false;
        }

        /// <summary>
        /// Applies settings from a dictionary whose values may be typed or strings. A null
        /// dictionary leaves all defaults in place. String options ignore values that are not
        /// strings, and flag options go through BoolValueOf. Keys with no case here, such as
        /// Option.h, change nothing. A dictionary holds each key once, so no option is applied
        /// twice.
        /// </summary>
        public DataCopierParms( IDictionary<Option, object> parms)
        : this()
        {
            if (null == parms)
                return;

            foreach (var kvp in parms)
            {
                switch (kvp.Key)
                {
                    case Option.o:
                        #region Origin Server name
                        if (kvp.Value is string)
                            this.sourceDatabaseName = kvp.Value as string;
                        break;
                        #endregion
                    case Option.d:
                        #region Destination Server name
                        if (kvp.Value is string)
                            this.targetDatabaseName = kvp.Value as string;
                        break;
                        #endregion
                    case Option.f:
                        #region Record Format name
                        if (kvp.Value is string)
                            this.filename = kvp.Value as string;
                        break;
                        #endregion
                    case Option.s:
                        #region Target (destination) is SQL flag
                        this.targetSQL = this.BoolValueOf( kvp.Value);
                        break;
                        #endregion
                    case Option.e:
                        #region Create file if not exist
                        this.createFile = this.BoolValueOf(kvp.Value);
                        break;
                        #endregion
                    case Option.c:
                        #region Copy data
                        this.copyData = this.BoolValueOf(kvp.Value);
                        break;
                        #endregion
                    case Option.l:
                        #region Create library
                        this.createLibrary = this.BoolValueOf(kvp.Value);
                        break;
                        #endregion
                    case Option.r:
                        #region Replace file if it exists
                        this.replaceFileIfExist = this.BoolValueOf(kvp.Value);
                        break;
                        #endregion
                    case Option.p:
                        #region Preserve reference fields
                        this.preserveRefFields = this.BoolValueOf(kvp.Value);
                        break;
                        #endregion
                    case Option.g:
                        #region GamePlan database name
                        if (kvp.Value is string)
                            this.gameplanDatabaseName = kvp.Value as string;
                        break;
                        #endregion
                    case Option.n:
                        #region GamePlan Library name
                        if (kvp.Value is string)
                            this.gameplanLibrary = kvp.Value as string;
                        break;
                        #endregion
                    case Option.m:
                        #region Destination File Name
                        if (kvp.Value is string)
                            this.m_destFilename = kvp.Value as string;
                        break;
                        #endregion
                    case Option.a:
                        #region Access By Arrival
                        // A boxed bool only turns arrival access on or off and leaves both bounds
                        // at -1.
                        if (kvp.Value is bool)
                        {
                            this.accessByArrival = this.BoolValueOf(kvp.Value);
                        }
                        else if (kvp.Value is string)
                        {
                            // A string is read as "start-stop" and must contain exactly one '-'.
                            // "10-20" gives 10 and 20; "-20" keeps start at -1 and sets stop to
                            // 20; "10-" sets start to 10 and keeps stop at -1. A value such as "5"
                            // splits into one piece and turns arrival access back off.
                            this.accessByArrival = true;
                            string[] args = (kvp.Value as string).Split(new char[] { '-' });
                            if (args.Length != 2)
                                this.accessByArrival = false;
                            else
                            {
                                // TryParse writes 0 to its out field when it fails, so the bound
                                // is reset to -1 explicitly; "x-20" therefore ends with start -1
                                // and stop 20.
                                if( !string.IsNullOrEmpty( args[0]))
                                    if (!int.TryParse(args[0], out this.accessByArrivalStart))
                                        this.accessByArrivalStart = -1;
                                if (!string.IsNullOrEmpty(args[1]))
                                    if (!int.TryParse(args[1], out this.accessByArrivalStop))
                                        this.accessByArrivalStop = -1;
                            }
                        }
                        break;
                        #endregion
                    case Option.b:
                        #region Source Member
                        if (kvp.Value is string)
                            this.sourceMemberName = kvp.Value as string;
                        break;
                        #endregion
                    case Option.v:
                        #region Destination Member
                        if (kvp.Value is string)
                            this.destinationMemberName = kvp.Value as string;
                        break;
                        #endregion
                    case Option.i:
                        #region Dropped fields OK
                        this.droppedFieldsOK = this.BoolValueOf(kvp.Value);
                        break;
                        #endregion
                    case Option.j:
                        #region Do Level check
                        this.doLevelCheck = this.BoolValueOf(kvp.Value);
                        break;
                        #endregion
                    case Option.k:
                        #region map fields by index
                        this.mapByIndex = this.BoolValueOf(kvp.Value);
                        break;
                        #endregion

                } // switch
            }
        }

        /// <summary>
        /// Parses a command line as option/value pairs, stepping two entries at a time. Every
        /// option except -h needs a following value, and -h also advances by two, so the entry
        /// after it is skipped. Flags use bool.Parse and throw FormatException on text other than
        /// true or false. A null array throws ArgumentNullException.
        /// </summary>
        public DataCopierParms( string[] args)
        : this()
        {
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }

            for (int i = 0; i < args.Length; i += 2)
            {
                // Make sure the first character is a '-'.
                string aParm = args[i];
                // Each option must be exactly '-' plus one letter: "-o" passes, while "o" or "-oo"
                // throws DataCopierParmException.
                if (aParm.Length != 2 || aParm[0] != '-')
                {
                    throw new DataCopierParmException(Properties.DataAgentMessages.DataCopierParms_InvalidArgument);
                }
                var cOption = aParm[1].ToString(CultureInfo.InvariantCulture);

                Option option = (Option)Enum.Parse(typeof(Option), cOption);
                // Guards args[i + 1] for every option except -h. For {"-o"} alone, i + 1 is 1,
                // which equals the length, so it throws instead of indexing past the end.
                if (option != Option.h && i + 1 >= args.Length)
                {
                    throw new DataCopierParmException(Properties.DataAgentMessages.DataCopierParms_InvalidArgValue);
                }
                switch (option)
                {
                    case Option.o:
                        this.sourceDatabaseName = args[i + 1];
                        break;
                    case Option.d:
                        this.targetDatabaseName = args[i + 1];
                        break;
                    case Option.f:
                        this.filename = args[i + 1];
                        break;
                    case Option.s:
                        this.targetSQL = bool.Parse(args[i + 1]);
                        break;
                    case Option.e:
                        this.createFile = bool.Parse(args[i + 1]);
                        break;
                    case Option.c:
                        this.copyData = bool.Parse(args[i + 1]);
                        break;
                    case Option.l:
                        this.createLibrary = bool.Parse(args[i + 1]);
                        break;
                    case Option.r:
                        this.replaceFileIfExist = bool.Parse(args[i + 1]);
                        break;
                    case Option.p:
                        this.preserveRefFields = bool.Parse(args[i + 1]);
                        break;
                    case Option.g:
                        this.gameplanDatabaseName = args[i + 1];
                        break;
                    case Option.n:
                        this.gameplanLibrary = args[i + 1];
                        break;
                    case Option.h:
                        #region help
                        // Help prints the values parsed so far, so options placed before -h change
                        // the defaults shown and options after it do not. Parsing then continues,
                        // so later options are still applied.
                        this.helpRequested = true;
                        Console.Write(String.Format(CultureInfo.CurrentCulture, HelpOptFormat,
                                this.targetSQL,
                                this.createFile,
                                this.copyData,
                                this.createLibrary,
                                this.replaceFileIfExist,
                                this.preserveRefFields,
                                this.accessByArrival,
                                this.sourceMemberName,
                                this.destinationMemberName));
                        break;
                        #endregion
                    case Option.m:
                        this.m_destFilename = args[i + 1];
                        break;
                    case Option.a:
                        // "True" or "False" set the flag without a range. For any other value
                        // TryParse has left the flag false, so it is set true and the value is
                        // parsed as a "start-stop" range. Unlike the dictionary constructor, a
                        // value without exactly one '-' throws here.
                        if ( ! bool.TryParse(args[i+1], out this.accessByArrival))
                        {
                            this.accessByArrival = true;
                            string[] parms = args[i + 1].Split(new char[] { '-' });
                            if (parms.Length != 2)
                                throw new DataCopierParmException(Properties.DataAgentMessages.DataCopierParms_InvalidArgValue);
                            // An empty side keeps -1. A non-numeric side is also reset to -1,
                            // because TryParse stores 0 when it fails.
                            if (!String.IsNullOrEmpty(parms[0]))
                            {
                                if (!int.TryParse(parms[0], out this.accessByArrivalStart))
                                    this.accessByArrivalStart = -1;
                            }
                            if (!String.IsNullOrEmpty(parms[1]))
                            {
                                if (!int.TryParse(parms[1], out this.accessByArrivalStop))
                                    this.accessByArrivalStop = -1;
                            }
                        }
                        break;
                    case Option.b:
                        this.sourceMemberName = args[i + 1];
                        break;
                    case Option.v:
                        this.destinationMemberName = args[i + 1];
                        break;
                    case Option.i:
                        this.droppedFieldsOK = bool.Parse(args[i + 1]);
                        break;
                    case Option.j:
                        this.doLevelCheck = bool.Parse(args[i + 1]);
                        break;
                    case Option.k:
                        this.mapByIndex = bool.Parse(args[i + 1]);
                        break;
                    
                } // switch
            } // for

            return;
        }
    }
}
