/*
 * Clones a logical file from a source database onto a target database, and declares an exception
 * type for bad agent parameters. The constructor can pre-build connections from profiles. Run then
 * fills in any missing connection from the named databases in the parameters, opens the source
 * file for reading and hands it to DataAccess.CloneLogical with the resolved target name. Both
 * connections and files live in two-slot arrays indexed by Indices, which Dispose empties after
 * releasing them. The expected order is construct, Run, then Dispose.
 */
using System;
using CYRIVO.DataGate.Common;
using System.Runtime.Serialization;

namespace CYRIVO.DataGate.Client.CopyData
{
    /// <summary>
    /// A DataCopierParmException is thrown is
    /// an error is detected in the parameters provided to the LogicalAgent.
    /// </summary>
    [Serializable]
    public class DataCopierParmException : Exception
    {
        /// <summary>
        /// Standard construtor
        /// </summary>
        public DataCopierParmException() : base(string.Empty) { }
        /// <summary>
        /// Standard construtor
        /// </summary>
        /// <param name="message">message to include in exception</param>
        public DataCopierParmException(string message) : base(message) { }
        /// <summary>
        /// Standard construtor
        /// </summary>
        /// <param name="message">message to include in exception</param>
        /// <param name="inner">inner exception (if one is known)</param>
        public DataCopierParmException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Standard construtor (special serialiation purposes)
        /// </summary>
        /// <param name="info">XML serialization information</param>
        /// <param name="context">XML streaming context</param>
        protected DataCopierParmException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// The LogicalAgent class serves as a vehicle for cloning DataGate logical files.
    /// </summary>
    public class LogicalAgent : IDisposable
    {
        #region Private Fields
        /// <summary>
        /// Array of two connections (for source system and target system)
        /// </summary>
        private readonly AdgConnection[] m_connection;
        /// <summary>
        /// Array of file objects, one for the source database, the other for the target database
        /// </summary>
        private readonly DataGateFile[] m_files;
        /// <summary>
        /// Logical froup of parameters specifying the agent operation
        /// </summary>
        private readonly CopyLogicalParms m_parms;
        #endregion Private Fields
        #region Public Constructors
        /// <summary>
        /// Standard constructor
        /// </summary>
        /// <param name="parms">Logical agent paramters</param>
        public LogicalAgent(CopyLogicalParms parms)
            : this(parms, null, null)
        {
        }

        /// <summary>
        /// Constructor with delegated profiles
        /// </summary>
        /// <param name="parms">Logical agent paramters</param>
        /// <param name="source">Profile of source system (that acquires source connection). Set to
        /// <see langword="null"/> if <paramref name="parms"/>.sourceDb is specified.</param>
        /// <param name="target">Profile of target system (that acquires target connection). Set to
        /// <see langword="null"/> if <paramref name="parms"/>.targetDb is specified.</param>
        public LogicalAgent(CopyLogicalParms parms, Providers.SourceProfile source, Providers.SourceProfile target)
        {
            // Indices.Count is 2, so each array has exactly one Source slot and one Target slot.
            m_connection = new AdgConnection[(int)Indices.Count];
            m_files = new DataGateFile[(int)Indices.Count];
            m_parms = parms;

            // A slot left null here is filled later by Connect from the matching named database in
            // m_parms.
            if (source != null)
                m_connection[(int)Indices.Source] = new AdgConnection(source);

            if (target != null)
                m_connection[(int)Indices.Target] = new AdgConnection(target);
        }
        #endregion Public Constructors

        #region Private Properties
        /// <summary>
        /// Resolves the target name, replacing a trailing "*SAME" (any case) with the source file's
        /// name.
        /// </summary>
        private string TargetFile
        {
            get
            {
                var targetFile = m_parms.targetFile;

                // Contains suffix '*same' (i.e., set target file to the same file name as the source file)?
                if (targetFile.EndsWith("*SAME", StringComparison.OrdinalIgnoreCase))
                {
                    var sourceFile = m_parms.sourceFile;
                    // If there is no slash, LastIndexOf returns -1, so Substring(0) keeps the
                    // whole source name.
                    var slashIndex = sourceFile.LastIndexOf('/');
                    var sourceFn = sourceFile.Substring(slashIndex + 1); // Includes suffix (i.e., <fileName>.<libraryname>)
                    // The suffix is taken from targetFile itself, so it keeps the caller's casing.
                    // The case-sensitive Replace below therefore still matches it, for example
                    // "*same".
                    var sourceFnSuffix = targetFile.Substring(targetFile.Length - 5, 5);
                    return targetFile.Replace(sourceFnSuffix, sourceFn);
                }
                else
                    return targetFile;
            }
        }
        #endregion Private Properties
        #region Public Methods
        /// <summary>
        /// Run agent. Creates a new file on the target database as a logical of the source
        /// file (defined in the parameters passed via the constructor).
        /// </summary>
        public void Run()
        {
            // No extra flags are set, so the source file is opened with AccessMode.Read alone.
            AccessMode access = 0;

            // Must run before the file is built, because the file takes the source connection from
            // m_connection.
            Connect();

            // The file is stored in m_files rather than a local variable, so Dispose releases it
            // even if the clone throws.
            m_files[(int)Indices.Source] = new DataGateFile(m_connection[(int)Indices.Source], m_parms.sourceFile, AccessMode.Read | access);
            m_files[(int)Indices.Source].Open(false);

            // Any failure reported by CloneLogical becomes an AgentException that includes its
            // message. The files and connections stay held until Dispose.
            if (!DataAccess.CloneLogical(m_files[(int)Indices.Source], m_connection[(int)Indices.Target], TargetFile, true, out string msg))
                throw new AgentException("Failed to copy logical file " + m_parms.sourceFile + " because of: " + msg);
        }
        #endregion Public Methods
        #region Private Methods
        /// <summary>
        /// If either source connection or target connection are not open, open them
        /// </summary>
        private void Connect()
        {
            // If connection for source or target or both were passed in the constructor use them;
            // otherwise, use the DataGate named database passed in CopyLogicalParms
            m_connection[(int)Indices.Source] = m_connection[(int)Indices.Source] != null ? Connect(m_connection[(int)Indices.Source]) : Connect(m_parms.sourceDb);
            // A connection supplied through a profile takes precedence over targetDb. If neither
            // exists, the slot ends up null; if opening fails, the exception propagates.
            m_connection[(int)Indices.Target] = m_connection[(int)Indices.Target] != null ? Connect(m_connection[(int)Indices.Target]) : Connect(m_parms.targetDb);
        }

        /// <summary>
        /// Builds and opens a connection for a named database. A null or empty name yields null
        /// rather than an exception.
        /// </summary>
        private static AdgConnection Connect(string dbName)
        {
            if (string.IsNullOrEmpty(dbName))
                return null;

            var cn = new AdgConnection(dbName);
            try
            {
                return Connect(cn);
            }
            catch
            {
                cn.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Opens the connection only if it is not already open, so an open connection is returned
        /// unchanged.
        /// </summary>
        private static AdgConnection Connect(AdgConnection cn)
        {
            if (cn == null)
                return null;

            if (cn.State != System.Data.ConnectionState.Open)
            {
                try
                {
                    // Any exception raised while opening propagates to the caller of Run.
                    cn.Open();
                }
                catch (Exception ex) when (ex is dgException || ex is ObjectDisposedException || ex is InvalidOperationException ||
                                           ex is System.Security.Cryptography.CryptographicException || ex is NotSupportedException ||
                                           ex is OutOfMemoryException || ex is PlatformNotSupportedException || ex is ArgumentNullException ||
                                           ex is System.IO.IOException || ex is ArgumentException || ex is System.IO.EndOfStreamException ||
                                           ex is ArgumentOutOfRangeException)
                { throw; }
            }
            // At this point the connection is either already open or has just opened successfully.
            return cn;
        }
        /// <summary>
        /// Disposes of file objects and connections
        /// </summary>
        public void Dispose()
        {
            // Runs the release logic and then suppresses finalization, since the resources have
            // already been released.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// bIsDisposing is not consulted, so the same release runs whichever way this is called.
        /// </summary>
        protected virtual void Dispose(bool bIsDisposing)
        {
            // Files are disposed before connections because each file was created over one of
            // them.
            foreach (DataGateFile f in m_files)
                f?.Dispose();

            foreach (AdgConnection cn in m_connection)
                cn?.Dispose();

            // Clearing both arrays leaves only null slots, so a second Dispose call skips every
            // entry through the null-conditional calls.
            Array.Clear(m_files, 0, m_files.Length);
            Array.Clear(m_connection, 0, m_connection.Length);
        }
        #endregion Private Methods
        #region Nested Types  =====================================================
        /// <summary>
        /// Source and Target index both arrays; Count equals their length, 2.
        /// </summary>
        private enum Indices
        {
            Source, Target, Count
        }
        #endregion Nested Types  =====================================================
    }
}
