#region Using directives
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Linq;
#endregion

namespace CYRIVO.DataGate.Client.DatabaseLabel
{
    /// <summary>
    /// Enumerates, via Windows-API, all computers on the network. Or all computers with the SQL server setting enabled.
    /// </summary>
    public sealed class NetworkBrowser
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public NetworkBrowser() 
        {
            // Defaults to listing plain servers. Set this before reading NetworkComputersAsArray
            // to get SQL servers instead.
            BrowseForSqlComputers = false;
        }

        /// <summary>
        /// Enumerate all servers in the current windows domain. Servers can have a bunch of flags
        /// attached to them, so we'll only show servers, or SQL servers when requested.
        /// </summary>
        /// <returns>A list of server names</returns>
        private string[] GetNetworkComputers()
        {
            // Array to store results in
            string[] networkComputers = Array.Empty<string>();

            // Various network variables
            IntPtr bufPtr = IntPtr.Zero;
            // Stays 0 unless the call succeeds, so the loop below never reads an unset buffer.
            int entriesRead = 0;
            // Stride used to step through the native array of SERVER_INFO_101 records in the
            // returned buffer.
            int structSize = Marshal.SizeOf(typeof(NativeMethods.ServerInfo101));
            // The single bit every returned entry must carry: SQLSERVER when browsing for SQL
            // machines, otherwise SERVER.
            NetworkBrowser.ServerType st = (NetworkBrowser.ServerType)(BrowseForSqlComputers ? (uint)ServerType.SQLSERVER : (uint)ServerType.SERVER);

            try
            {
                // Variables used in the enumeration
                int totalEntries;
                // A preferred max length of -1 asks NetServerEnum to allocate one buffer holding
                // all entries. The filter always includes SERVER, and st narrows it further.
                int resumeHandle;

                // Go query the network and return all machines we know about
                int retVal = NativeMethods.NetServerEnum(null, 101, ref bufPtr, -1, out entriesRead, out totalEntries, (int)(st | ServerType.SERVER), null, out resumeHandle);

                // Set the return array size appropriate to results
                if (retVal == NativeMethods.NERR_Success)
                {
                    // entriesRead is only the count held in the buffer, which may be fewer than
                    // totalEntries.
                    var names = new List<string>(entriesRead);
                    for (int i = 0; i < entriesRead; i++)
                    {
                        // Record i starts at bufPtr + i * structSize. Going to long keeps the
                        // address intact on 64-bit processes.
                        var info = (NativeMethods.ServerInfo101)Marshal.PtrToStructure(new IntPtr((long)bufPtr + (i * structSize)), typeof(NativeMethods.ServerInfo101));
                        // Drops the local machine by exact name match. Keeps only entries with
                        // every bit of st set.
                        if (info.sv101_name != SystemInformation.ComputerName && (info.sv101_type & (int)st) == (int)st)
                            names.Add(info.sv101_name ?? "");
                    }
                    // Any non-success code falls through and returns the empty array set at the
                    // start.
                    networkComputers = names.ToArray();
                }
            }
            catch (Exception ex)
            {
                // Three blank lines separate the lead text from the exception message in the
                // dialog.
                string b = Environment.NewLine + Environment.NewLine + Environment.NewLine;
                MessageBox.Show(
                    string.Format(Client.Properties.WinformsMessages.Culture
                                    , Client.Properties.WinformsMessages.MsgBox_MessageFormat
                                    , b, ex.Message),
                    Properties.WinformsMessages.MsgBox_MessageFormat,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                // The user sees the error first, then the exception still reaches the caller. The
                // finally block frees the buffer on this path too.
                throw;
            }
            finally
            {
                // Tidy up
                if (bufPtr != IntPtr.Zero)
                {
                    // The buffer was allocated by NetServerEnum and must be freed with
                    // NetApiBufferFree, even when the call failed after allocating.
                    NativeMethods.NetApiBufferFree(bufPtr);
                }
            }

            // Returns an empty array, not null, when nothing is found.
            return networkComputers;
        }

        /// <summary>
        /// Application flags to return only certain types of computers from the network browser
        /// </summary>
        [Flags]
        internal enum ServerType : uint
        {
            WORKSTATION     = 0x00000001,
            SERVER          = 0x00000002,
            SQLSERVER       = 0x00000004,
            DOMAIN_CTRL     = 0x00000008,
            DOMAIN_BAKCTRL  = 0x00000010,
            TIME_SOURCE     = 0x00000020,
            AFP             = 0x00000040,
            NOVELL          = 0x00000080,
            DOMAIN_MEMBER   = 0x00000100,
            PRINTQ_SERVER   = 0x00000200,
            DIALIN_SERVER   = 0x00000400,
            SERVER_UNIX     = 0x00000800,
            NT              = 0x00001000,
            WFW             = 0x00002000,
            SERVER_MFPN     = 0x00004000,
            SERVER_NT       = 0x00008000,
            POTENTIAL_BROWSER = 0x00010000,
            BACKUP_BROWSER  = 0x00020000,
            MASTER_BROWSER  = 0x00040000,
            DOMAIN_MASTER   = 0x00080000,
            SERVER_OSF      = 0x00100000,
            SERVER_VMS      = 0x00200000,
            WIN95_PLUS      = 0x00400000,
            DFS_SERVER      = 0x00800000,
            ALTERNATE_XPORT = 0x20000000,
            LOCAL_LIST_ONLY = 0x40000000,
            DOMAIN_ENUM     = 0x80000000,
            ALL             = 0xFFFFFFFF
        }

        /// <summary>
        /// Return all computers on the network
        /// </summary>
        /// <returns>An enumerator object which can be used to get all the computers known to the network, EXCEPT this one.</returns>
        [Obsolete("Use NetworkComputersAsArray instead.")]
        public IEnumerable<string> NetworkComputers { get { return NetworkComputersAsArray; } }
        /// <summary>
        /// Return all computers on the network
        /// </summary>
        /// <returns>An array of that contains all of the computers visible on the network, EXCEPT this one.</returns>
        public string[] NetworkComputersAsArray { get { return GetNetworkComputers(); } }

        /// <summary>
        /// So we can filter enumeration to only provide desired computers
        /// </summary>
        public bool BrowseForSqlComputers { get; set; }
    }
}
