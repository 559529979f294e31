/*
 * Measures a printer's printable area from its device capabilities and stores the offsets and size
 * in tenths of a millimetre.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Printing;

namespace CYRIVO.DataGate.DataLink
{
	class PrintableArea
	{
		private const int	PHYSICALOFFSETX	= 112;
		private const int	PHYSICALOFFSETY	= 113;
		private const int	HORZRES			= 8;
		private const int	VERTRES			= 10;

		public readonly int MarginLeft;
		public readonly int MarginTop;
		public readonly int Width;
		public readonly int Height;

		[DllImport("gdi32.dll")]
		private static extern int GetDeviceCaps(IntPtr hdc, int capindex);

		public PrintableArea(PrinterSettings ps)
		{
			Graphics g = ps.CreateMeasurementGraphics();
			using (g)
			{
				IntPtr gHDC = g.GetHdc();
				MarginLeft = GetDeviceCaps(gHDC, PHYSICALOFFSETX);
				MarginTop = GetDeviceCaps(gHDC, PHYSICALOFFSETY);
				Width = GetDeviceCaps(gHDC, HORZRES);
				Height = GetDeviceCaps(gHDC, VERTRES);
				// The HDC is released before g is used again, since GDI+ rejects calls on a
				// Graphics while its HDC is held.
				g.ReleaseHdc(gHDC);
				// Pixels divided by the float DPI give inches; e.g. 100 pixels at 600 dpi is
				// 0.1667 inch, stored as 42.
				MarginLeft = Laredo.InchesToLoMetric(MarginLeft / g.DpiX);
				MarginTop = Laredo.InchesToLoMetric(MarginTop / g.DpiY);
				Width = Laredo.InchesToLoMetric(Width / g.DpiX);
				Height = Laredo.InchesToLoMetric(Height / g.DpiY);
			}
		}
	}
}
