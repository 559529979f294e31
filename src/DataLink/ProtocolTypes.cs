/*
 * Declares shared types for protocol exchange: a callback taking an open-access reader and writer,
 * a read and write contract over a DataLink, the protocol level numbers, reader and writer
 * callbacks with the same shape as that contract, and small enums for a field's null state and a
 * provider kind. ProtoLevel values are plain integers in several series marked by the high byte,
 * and many of its names share one value.
 */
using System.Net.Sockets;
using System.Security.Cryptography;

using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Providers;
using CYRIVO.Runtime;

namespace CYRIVO.DataGate.DataLink
{
    /// <summary>
    /// ISourceProvider.Open accepts one of these alongside an IExchange5250 and OpenOptions.
    /// </summary>
    public delegate void OpenAccessRpg(IOpenAccessReader rdr, IOpenAccessWriter wrt);

    interface Serializeable
    {
        void Write(DataLink dataLink);
        void Read(DataLink dataLink);
    }

    /// <summary>
    /// Levels compare as plain integers, so the high byte decides first: Ver7_2 (0x05000002) is
    /// below Ver6_0 (0x06000000), and Ver5_5 (0x05000005) is above Ver7_2, whatever the names
    /// suggest. A check such as level &gt;= ProtoLevel.Ver8_0 therefore covers every 0x08 level.
    /// </summary>
    public enum ProtoLevel
    {
          /// <summary>
          /// In the 0x04 series the low byte is the level number: Ver17 is 0x11, that is 17, and
          /// Ver34 is 0x22.
          /// </summary>
          Ver4     = 0x04000004,
          Ver5     = 0x04000005,
          Ver6     = 0x04000006,
          Ver7     = 0x04000007,
          Ver8     = 0x04000008,
          Ver9     = 0x04000009,
          Ver10    = 0x0400000A,
          Ver11    = 0x0400000B,
          Ver12    = 0x0400000C,
          Ver13    = 0x0400000D,
          Ver14    = 0x0400000E,
          Ver15    = 0x0400000F,
          Ver16    = 0x04000010,
          Ver17    = 0x04000011,
          Ver18    = 0x04000012,
          Ver19    = 0x04000013,
          Ver20    = 0x04000014,
          Ver21    = 0x04000015,
          Ver22    = 0x04000016,
          Ver23    = 0x04000017,
          Ver24    = 0x04000018,
          Ver25    = 0x04000019,
          Ver26    = 0x0400001A,
          Ver27    = 0x0400001B,
          Ver28    = 0x0400001C,
          Ver29    = 0x0400001D,
          Ver30    = 0x0400001E,
          Ver31    = 0x0400001F,
          Ver32    = 0x04000020,
          Ver33    = 0x04000021,
          Ver34    = 0x04000022,
          Ver7_0   = 0x05000000,
          Ver7_1   = 0x05000001,
          Ver7_2   = 0x05000002,
          Ver5_5   = 0x05000005,
          Ver5_6   = 0x05000006,
          /// <summary>
          /// The Ver6_x names put the minor number in the second byte, so Ver6_10 is 0x060A0000.
          /// </summary>
          Ver6_0   = 0x06000000,
          Ver6_1   = 0x06010000,
          Ver6_2   = 0x06020000,
          Ver6_3   = 0x06030000,
          Ver6_4   = 0x06040000,
          Ver6_5   = 0x06050000,
          Ver6_6   = 0x06060000,
          Ver6_7   = 0x06070000,
          Ver6_8   = 0x06080000,
          Ver6_9   = 0x06090000,
          Ver6_10  = 0x060A0000,
          Ver6_11  = 0x060B0000,
          Ver6_12  = 0x060C0000,
          Ver6_13  = 0x060D0000,
          Ver6_14  = 0x060E0000,
          Ver6_15  = 0x060F0000,
          /// <summary>
          /// The 0x08 series uses the second byte for the minor number and the third for the patch:
          /// Ver8_1_10 is 0x08010A00.
          /// </summary>
          Ver8_0   = 0x08000000,
          Ver8_0_1 = 0x08000100,
          Ver8_0_2 = 0x08000200,
          Ver8_0_3 = 0x08000300,
          Ver8_1   = 0x08010000,
          Ver8_1_1 = 0x08010100,
          Ver8_1_2 = 0x08010200,
          Ver8_1_3 = 0x08010300,
          Ver8_1_4 = 0x08010400,
          Ver8_1_5 = 0x08010500,
          Ver8_1_6 = 0x08010600,
          Ver8_1_7 = 0x08010700,
          Ver8_1_8 = 0x08010800,
          Ver8_1_9 = 0x08010900,
          Ver8_1_10 = 0x08010A00,
          Ver8_1_11 = 0x08010B00,
          Ver8_2   = 0x08020000,
          Ver8_2_1 = 0x08020100,
          Ver8_2_2 = 0x08020200,
          Ver8_3   = 0x08030000,
          Ver8_3_1 = 0x08030100,
          Ver8_3_2 = 0x08030200,
          /// <summary>
          /// Four-part 8.3 levels sit between Ver8_3 and Ver8_3_1: the last byte counts them.
          /// </summary>
          Ver8_3_0_2 = 0x08030002,
          Ver8_3_0_3 = 0x08030003,
          /// <summary>
          /// The 3.6 to 4.0 releases are levels of the 0x06 series: release 4.0 is minor 4
          /// (Version_4_0_v646 is 6.4.6), so 3.6 is minor 0. The third byte is the patch and the
          /// low byte a lettered revision (d is 4, j is 10).
          /// </summary>
          Ver36    = 0x06000000,
          Ver36d   = 0x06000004,
          Ver36j   = 0x0600000A,
          /// <summary>
          /// Ver36 to Ver40 share values with Ver6_0 to Ver6_4 (Ver37 equals Ver6_1, 0x06010000).
          /// Where names share a value, ToString or Enum.GetName may return either name, so compare
          /// values, not names.
          /// </summary>
          Ver37    = 0x06010000,
          Ver38_SqlOleDb = 0x06020000,
          Ver39    = 0x06030000,
          Ver39_2  = 0x06030200,
          Ver39_3  = 0x06030300,
          Ver39_3Patch = 0x06030301,
          Ver39_4  = 0x06030400,
          Ver40    = 0x06040000,
          Version_4_0_v646 = 0x06040600,
          Version_4_0_v647 = 0x06040700,
          /// <summary>
          /// Named levels of single features, each equal to the level that brought it.
          /// </summary>
          TheOld   = Ver4,
          v171     = Ver17,
          CS_RIGEL_RC1 = Ver34,
          ADG_92   = Ver34,
          /// <summary>
          /// These aliases add no new values; PV101_253_120 equals Ver36 and so also Ver6_0.
          /// </summary>
          PV101_253_120 = Ver36,
          V4_3     = Ver6_7,
          WEB30    = Ver6_7,
          CS_ORION_L2A1 = Version_4_0_v647,
          ssl      = Ver8_0,
          SupportAttributesisMember = Ver8_0,
          nov3_0_base_infrastructure_a = Ver8_2,
    }

    /// <summary>
    /// Their signature matches Serializeable.Read and Write, so those methods can be passed to them
    /// as method groups.
    /// </summary>
    internal delegate void ReaderDelegate(DataLink dataLink);
    internal delegate void WriterDelegate(DataLink dataLink);

    /// <summary>
    /// Per-field null state; value 2 is not given a name here.
    /// </summary>
    enum dgFieldStatus
    {
        /// <summary>
        /// dgFV_Default is 0, so a new dgFieldStatus array starts with every element set to
        /// dgFV_Default.
        /// </summary>
        dgFV_Default = 0,
        dgFV_Valid   = 1,
        dgFV_Null    = 3,
    }

    /// <summary>
    /// There is no zero member, so default(dgPalType), like any uninitialized field of this type,
    /// equals none of the named values.
    /// </summary>
    enum dgPalType
    {
        Atlas    = 1,
        SqlOleDb = 2,
    }
}
