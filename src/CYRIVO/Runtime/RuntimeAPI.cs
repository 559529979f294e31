/*
 * Defines bit flags for how a field is used, such as its direction, whether it takes nulls and
 * whether it is hidden. It also declares interfaces that convert text between EBCDIC bytes and
 * Unicode strings, map an IBM code page to a Microsoft one, and supply a converter for each CCSID.
 */
namespace CYRIVO.Runtime
{
    [System.Flags]
    public enum FieldUsages
    {
        /// <summary>
        /// HIDDEN sets both direction bits as well as 0x0001, so HIDDEN &amp; DirectionMask gives
        /// BOTH (0x0006); HiddenMask picks out its 0x0001 bit.
        /// </summary>
        HIDDEN = (0x0001 | 0x0002 | 0x0004),
        INPUT = 0x0002,
        OUTPUT = 0x0004,
        BOTH = (0x0002 | 0x0004),
        DirectionMask = (0x0002 | 0x0004),

        NULLS = 0x0008,
        VARLEN = 0x0010, // VariableLength
        PROGRAMTOSYSTEM = (0x0004 | 0x0020),    // 36
        MESSAGE = (0x0004 | 0x0040),   // 68
        HiddenMask = (0x0001 | 0x0020),
        NoRowColumnMask = (0x0001 | 0x0020 | 0x0040),
    }

    public interface IConverter
    {
        string EbcdicToUnicode(byte[] source);
        string EbcdicToUnicode(byte[] source, int offset, int length);
        byte[] UnicodeToEbcdic(string source);
        void UnicodeToEbcdic(string source, int charIndex, int charCount, byte[] bytes, int byteIndex);
    }

    public interface ICodePageConverter
    {
        bool MSCodePageFromIBMCodePage(int ibmCodePage, out int msCodePage);
    }

    public interface IConverterFactory
    {
        bool SupportsCcsid(int ccsid);
        IConverter GetConverter(int ccsid);
    }
}
