/*
 * Declares the Netapi32 entry points for listing network servers and for freeing the buffer
 * NetServerEnum allocates, plus the structures that match its level-100 and level-101 entries. A
 * caller passes a pointer by ref and reads dwEntriesRead entries from the buffer written to it. It
 * then hands that pointer to NetApiBufferFree. NERR_Success is the return code that marks a
 * successful call.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security;
using CYRIVO.Runtime;

namespace CYRIVO.DataGate.Client.DatabaseLabel
{
    internal static class NativeMethods
    {
        /// <summary>
        /// The NetAPI return code for success.
        /// </summary>
        internal const int NERR_Success = 0;

        /// <summary>
        /// CharSet.Unicode marshals the string arguments as UTF-16. SetLastError lets a caller read
        /// Marshal.GetLastWin32Error after a failure, and DLL loading is limited to System32.
        /// </summary>
        [DllImport("Netapi32", CharSet = CharSet.Unicode, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int NetServerEnum(string ServerNane, int dwLevel,
            ref IntPtr pBuf, int dwPrefMaxLen, out int dwEntriesRead,
            out int dwTotalEntries, int dwServerType, string domain, out int dwResumeHandle);

        /// <summary>
        /// Takes the pointer NetServerEnum wrote into pBuf, after the entries have been copied out
        /// of it.
        /// </summary>
        [DllImport("Netapi32", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int NetApiBufferFree(IntPtr pBuf);

        public struct ServerInfo100 : IEquatable<ServerInfo100>
        {
            internal int sv100_platform_id;

            [MarshalAs(UnmanagedType.LPWStr)]
            internal string sv100_name;
            public override bool Equals(object obj)
            {
                // Null or any other type is not equal to this struct.
                if (!(obj is ServerInfo100))
                {
                    return false;
                }
                return Equals((ServerInfo100)obj);
            }

            public override int GetHashCode()
            {
                return sv100_platform_id.GetHashCode() ^ sv100_platform_id.GetHashCode();
            }

            public static bool operator ==(ServerInfo100 left, ServerInfo100 right)
            {
                return left.Equals(right);
            }

            public static bool operator !=(ServerInfo100 left, ServerInfo100 right)
            {
                return !(left == right);
            }
            /// <summary>
            /// Compares both fields by value. String == compares contents ordinally, so two null
            /// names count as equal.
            /// </summary>
            public bool Equals(ServerInfo100 other)
            {
                return this.sv100_platform_id == other.sv100_platform_id &&
                    this.sv100_name == other.sv100_name;
            }
        }

        /// <summary>
        /// The field order and types mirror the level-101 entry, and CharSet.Unicode marshals both
        /// string fields as UTF-16 pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ServerInfo101
        {
            public int sv101_platform_id;
            public string sv101_name;
            public int sv101_version_major;
            public int sv101_version_minor;
            public int sv101_type;
            public string sv101_comment;
        }
    }
}
