/*
 * Gathers integer size and count limits as compile-time constants in one class, so every use
 * shares a single value; const values are fixed when the code that reads them is compiled.
 */
namespace CYRIVO.DataGate.Common
{
  internal class Constants
  {
    public const int ExpressionTextSize = 2000;
    public const int ExtensionSize = 16;
    public const int FormatIDLength = 20;
    public const int MaxBaseFiles = 32;
    public const int MaxDataAreaLength = 2000;
    public const int MaxHeadings = 3;
    public const int MaxSqlFields = 1024;
    public const int MaxSqlKeyParts = 32;
    public const int MaxSysLibl = 15;
    public const int MaxUsrLibl = 250;
    public const int Name512Size = 512;
    public const int NameSize = 32;
    public const int PathSize = 256;
    public const int TextSize = 50;
  }
}
