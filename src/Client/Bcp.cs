namespace CYRIVO.DataGate.Client
{
    using System;
    using System.Diagnostics;
    using System.Threading.Tasks;
    using System.Text;
    using System.Globalization;
    using System.ComponentModel;
    using CYRIVO.DataGate.Client.CopyData;

    /// <summary>
    /// Runs the external SQL Server "bcp" tool, found through the normal program search since no
    /// path is given.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal class Bcp
    {
        private const string Program = "bcp";

        #region Run the bulk copy program
        /// <summary>
        /// Consolodate arguments into one string and execute "bcp"
        /// </summary>
        internal static void Copy(BcpOptions args)
        {
            CopyImp(args, false);
        }

        /// <summary>
        /// Consolodate arguments into one string and execute "bcp"
        /// </summary>
        internal static void AsyncCopy(BcpOptions args)
        {
            CopyImp(args, true);
        }

        /// <summary>
        /// Implementation of the Copy method.
        /// </summary>
        private static void CopyImp(BcpOptions args, bool bRunAsync)
        {
            StringBuilder parms = new StringBuilder();
            foreach (var arg in args.StringArguments)
            {
                // Arguments are joined with single spaces and not quoted, so an argument with
                // spaces would be split by the tool.
                parms.AppendFormat(CultureInfo.InvariantCulture, "{0} ", arg);
            }
            if (parms.Length > 0)   // Remove extra " "
            {
                parms.Remove(parms.Length - 1, 1);
            }

            // An async call starts the process and returns at once without waiting for the exit
            // code.
            new Bcp().RunProcess(Bcp.Program, parms.ToString(), ! bRunAsync );
        }
        #endregion

        private Bcp()
        {}

        #region RunProcess - helper method to run an asynchronous process
        /// <summary>
        /// Starts a process and optionally waits for it to finish.
        /// </summary>
        /// <param name="programPath">
        /// An string defining a full and rooted physical or symbolic path to the program to execute.
        /// </param>
        /// <param name="arguments">
        /// String the corresponds to commmand-line arguments (an argument vector).
        /// </param>
        /// <param name="block">
        /// True if this routine is to wait for results before returning to the caller.
        /// </param>
        protected void RunProcess(string programPath, string arguments, bool block)
        {
            // Wait raises an AggregateException if the task fails.
            Task<int> t = RunProcessAsync(programPath, arguments);
            // Wait for the task to complete (or error out) if requested.
            if (block || t.IsFaulted)
                t.Wait();
            if (block && t.Result != 0)
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "{0} exited with code {1}.", programPath, t.Result));
        }
        #endregion

        #region Process Helper

        /// <summary>
        /// Starts and runs a process until it completes.
        /// </summary>
        /// <param name="programPath">
        /// Full and rooted path to program to execute.
        /// </param>
        /// <param name="arguments">
        /// Command-line arguments as a string, the content of which is as expected by the program.
        /// </param>
        /// <returns>
        /// Exit code.
        /// </returns>
        private static async Task<int> RunProcessAsync(string programPath, string arguments)
        {
            var process = new Process
            {
                StartInfo = { FileName = programPath,
                              Arguments = arguments,
                              CreateNoWindow = false,
                              UseShellExecute = false,
                              RedirectStandardOutput = true,
                              RedirectStandardError = true },
                EnableRaisingEvents = true
            };

            using (process)
            {
                return await RunProcessAsync(process).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs a process asynchronously.
        /// </summary>
        /// <param name="process">
        /// The process to run.
        /// </param>
        /// <returns>
        /// Exit code.
        /// </returns>
        private static Task<int> RunProcessAsync(Process process)
        {
            var tcs = new TaskCompletionSource<int>();

            // The handler is attached before Start so an early exit is not missed.
            process.Exited += (s, ea) => tcs.SetResult(process.ExitCode);
            process.OutputDataReceived += ProcessOutputReceived;
            process.ErrorDataReceived += ProcessErrorReceived;
            process.Start();
            // Both streams are read so the child process cannot block on a full output pipe; the
            // lines read are thrown away.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine(); 
            return tcs.Task;
        }

        private static void ProcessOutputReceived(object sender, DataReceivedEventArgs e)
        {
            return;
        }

        private static void ProcessErrorReceived(object sender, DataReceivedEventArgs e)
        {
            return;
        }
        #endregion
    }
}
