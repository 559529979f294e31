using System.Runtime.InteropServices;

namespace CYRIVO.DataGate.Common {
    internal class NativeMethods {
        /// <summary>
        /// The GetDeviceCaps function retrieves device-specific information for the specified device.
        /// </summary>
        /// <param name="hdc">Handle to the DC.</param>
        /// <param name="capindex">Index of capability to return.</param>
        /// <returns>The return value specifies the value of the desired item.</returns>
        [DllImport("gdi32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int GetDeviceCaps(System.IntPtr hdc, int capindex);
    }
}
