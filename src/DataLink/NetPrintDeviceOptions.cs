/*
 * Holds the mask bits that tell which print device attributes were given, as plain int constants
 * copied from PrintDeviceAttrGiven, so callers can build and test the mask without casting the
 * enum.
 */
using CYRIVO.DataGate.Providers;

namespace CYRIVO.DataGate.DataLink
{
  /// <summary>
  /// The bits of the print device attributes' "given" mask on the wire, as BitVector32 masks for
  /// NetPrintDeviceAttr. They are the PrintDeviceAttrGiven values.
  /// </summary>
  internal static class NetPrintDeviceOptions
  {
    /// <summary>
    /// The unchecked cast lets this value wrap to a negative int if the enum value is above
    /// int.MaxValue, where a checked constant cast would not compile; every other constant compiles
    /// without it, so its value fits in an int.
    /// </summary>
    public const int DEVICE             = unchecked((int)PrintDeviceAttrGiven.PrinterName);
    /// <summary>
    /// Each constant keeps the enum's bit exactly, so ANDing a given mask with one of these
    /// constants tests that attribute.
    /// </summary>
    public const int ORIENTATION        = (int)PrintDeviceAttrGiven.Orientation;
    public const int PAPER_SIZE         = (int)PrintDeviceAttrGiven.PaperSize;
    public const int PAGESIZE_LENGTH    = (int)PrintDeviceAttrGiven.PaperLength;
    public const int PAGESIZE_WIDTH     = (int)PrintDeviceAttrGiven.PaperWidth;
    public const int SCALE              = (int)PrintDeviceAttrGiven.Scale;
    public const int COPIES             = (int)PrintDeviceAttrGiven.Copies;
    public const int PAPER_SOURCE       = (int)PrintDeviceAttrGiven.DefaultSource;
    public const int DEFAULT_RESOLUTION = (int)PrintDeviceAttrGiven.PrintQuality;
    public const int COLOR              = (int)PrintDeviceAttrGiven.Color;
    public const int DUPLEX             = (int)PrintDeviceAttrGiven.Duplex;
    public const int YRESOLUTION        = (int)PrintDeviceAttrGiven.YResolution;
    public const int TODRIVER           = (int)PrintDeviceAttrGiven.TTOption;
    public const int COLLATE            = (int)PrintDeviceAttrGiven.Collate;
    public const int FORMSIZE           = (int)PrintDeviceAttrGiven.FormName;
    public const int LEFTMARGIN         = (int)PrintDeviceAttrGiven.LeftMargin;
    public const int TOPMARGIN          = (int)PrintDeviceAttrGiven.TopMargin;
  }
}
