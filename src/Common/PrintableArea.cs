using System.Drawing;
using System.Drawing.Printing;

namespace CYRIVO.DataGate.Common {
  /// <summary>
  /// Provides information about the dimensions of the printable area
  /// of the page set in the specified printer.
  /// </summary>
    internal class PrintableArea {

        /// <summary>
        /// The Windows "GDI" constants
        /// </summary>
        private const int PHYSICALOFFSETX = 112;
        private const int PHYSICALOFFSETY = 113;
        private const int HORZRES = 8;
        private const int VERTRES = 10;

        /// <summary>
        /// Initializes a new instance of the <see cref="PrintableArea"/> class
        /// based on the PrinterSettings object provided.
        /// </summary>
        /// <param name="ps"><see cref="PrinterSettings"/> object used to
        /// calculate the printable area.</param>
        public PrintableArea(PrinterSettings ps) {
            // A measurement Graphics reflects the selected printer and page settings without
            // starting a print job.
            Graphics g = ps.CreateMeasurementGraphics();

            using (g) {
                // Create device context.
                var hdc = g.GetHdc();
                // Query the device context for print-related information.
                MarginLeft = NativeMethods.GetDeviceCaps(hdc, PHYSICALOFFSETX);
                MarginTop = NativeMethods.GetDeviceCaps(hdc, PHYSICALOFFSETY);
                Width = NativeMethods.GetDeviceCaps(hdc, HORZRES);
                Height = NativeMethods.GetDeviceCaps(hdc, VERTRES);
                // Release device context.
                g.ReleaseHdc(hdc);

                // Convert all printable data into Laredo rectangle metrics...
                MarginLeft = Laredo.InchesToLoMetric(MarginLeft / g.DpiX);
                MarginTop = Laredo.InchesToLoMetric(MarginTop / g.DpiY);
                Width = Laredo.InchesToLoMetric(Width / g.DpiX);
                Height = Laredo.InchesToLoMetric(Height / g.DpiY);
            }
        }

        /// <summary>
        /// Gets the left margin of the printer page.
        /// </summary>
        public int MarginLeft { get; }

        /// <summary>
        /// Gets the top margin of the printer page.
        /// </summary>
        public int MarginTop { get; }

        /// <summary>
        /// Gets the width of the page set for the printer.
        /// </summary>
        public int Width { get; }

        /// <summary>
        /// Gets the height of the page set for the printer.
        /// </summary>
        public int Height { get; }
    }
}
