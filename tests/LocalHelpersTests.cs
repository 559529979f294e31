// Tests of the local helpers (no server): RPG edit codes and edit words, packed/zoned/decimal
// conversions, EBCDIC conversion with its MEF converter plug-ins, and records as flat buffers.
using System;
using System.ComponentModel.Composition;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading;
using CYRIVO.Common;
using CYRIVO.DataGate.Client;
using CYRIVO.Runtime;
using Xunit;

namespace CYRIVO.DataGate.Client.Tests
{
    /// <summary>Edit codes and edit words read the current culture: pin en-US for each test.</summary>
    public class LocalEditTests : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so this captures the culture
        /// that was in force before en-US is pinned. xUnit builds a new instance for each test and
        /// calls Dispose after it, so every test starts on en-US and the earlier culture is
        /// restored afterwards.
        /// </summary>
        readonly CultureInfo m_saved = Thread.CurrentThread.CurrentCulture;
        public LocalEditTests() { Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US"); }
        public void Dispose() { Thread.CurrentThread.CurrentCulture = m_saved; }

        [Fact]
        public void EditCodeAndEditWordFormatANumber()
        {
            // Edit code 1 puts the thousands comma into the seven-digit field. The edit word "  ,
            // 0.  " has seven digit positions. The six digits of 1234.56 fill them from the right,
            // and the unused leftmost position is blanked.
            Assert.Equal("12,345.67", EditCode.Apply(12345.67m, 2, 7, EditCode.GetEditCodeEnumFromChar('1'), 0));
            Assert.Equal(" 1,234.56", EditWord.Apply(1234.56m, 2, 6, "  ,  0.  "));
        }

        /// <summary>
        /// Seven digits with two decimals print as nine characters once the comma and point are
        /// added. The codes differ only in how they mark the sign. A appends CR, or two blanks for
        /// a positive value. J appends a minus or one blank. N floats a minus just left of the
        /// first digit in a ten-character result. Code 4 drops both the comma and the sign.
        /// </summary>
        [Theory]
        [InlineData('A', 12345.67, "12,345.67  ")]
        [InlineData('A', -12345.67, "12,345.67CR")]
        [InlineData('J', 12345.67, "12,345.67 ")]
        [InlineData('J', -12345.67, "12,345.67-")]
        [InlineData('N', 12345.67, " 12,345.67")]
        [InlineData('N', -45.67, "    -45.67")]
        [InlineData('4', -12345.67, "12345.67")]
        public void EditCodeSignForms(char code, double value, string expected)
        {
            // InlineData holds doubles because decimal cannot be an attribute argument. Casting
            // back to decimal keeps at most 15 significant digits, which restores these values
            // exactly.
            Assert.Equal(expected, EditCode.Apply((decimal)value, 2, 7, EditCode.GetEditCodeEnumFromChar(code), 0));
        }

        /// <summary>
        /// For zero, code 1 with two decimals keeps the point and its zeros. With no decimals it
        /// prints a single 0 in the last of the nine positions. Code 2 returns a lone blank, and Q
        /// blanks the whole nine-character width.
        /// </summary>
        [Theory]
        [InlineData(EditCodes.One, 2, "      .00")]
        [InlineData(EditCodes.One, 0, "        0")]
        [InlineData(EditCodes.Two, 2, " ")]
        [InlineData(EditCodes.Q, 2, "         ")]
        public void EditCodeZeroValues(EditCodes code, int decimals, string expected)
        {
            Assert.Equal(expected, EditCode.Apply(0m, decimals, 7, code, 0));
        }

        /// <summary>
        /// Y splits six digits into month/day/year and suppresses only a leading zero, so 10199
        /// gives 1/01/99. W splits eight digits as year/month/day. Z drops the sign and the point.
        /// X gives the zoned form that DecimalToMemUnits produces for -123.45. Code 3 with -1 for
        /// decimals and length takes its size from the value: five digits, two of them decimals.
        /// </summary>
        [Theory]
        [InlineData(EditCodes.Y, 0, 6, 123199, "12/31/99")]
        [InlineData(EditCodes.Y, 0, 6, 10199, "1/01/99")]
        [InlineData(EditCodes.W, 0, 8, 20240229, "2024/02/29")]
        [InlineData(EditCodes.Z, 2, 5, -123.45, "12345")]
        [InlineData(EditCodes.X, 2, 5, -123.45, "1234E")]
        [InlineData(EditCodes.Three, -1, -1, 123.45, "123.45")]
        public void EditCodeDatesSpecialCodesAndDerivedSize(EditCodes code, int decimals, int length, double value, string expected)
        {
            Assert.Equal(expected, EditCode.Apply((decimal)value, decimals, length, code, 0));
        }

        [Fact]
        public void EditCodeFillsWithAsterisksOrFloatsACurrencySymbol()
        {
            // A last argument of 1 fills suppressed leading positions with asterisks. Passing a
            // string instead floats that symbol just left of the first printed character, which
            // widens the result from nine to ten characters.
            Assert.Equal("****45.67", EditCode.Apply(45.67m, 2, 7, EditCodes.One, 1));
            Assert.Equal("    $45.67", EditCode.Apply(45.67m, 2, 7, EditCodes.One, "$"));
            Assert.Equal("$12,345.67", EditCode.Apply(12345.67m, 2, 7, EditCodes.One, "$"));
        }

        /// <summary>
        /// Zero suppression covers positions up to and including the 0, so 0.05 prints as .05. A
        /// trailing minus or CR appears only for a negative value and becomes blanks otherwise. *
        /// sets asterisk fill, $ after the blanks floats, and $ at the front stays fixed. Extra
        /// decimals are cut, not rounded (1.239 gives 1.23). High digits beyond the length are
        /// dropped (123456 in four digits gives 3456). 12 with two decimals prints as 12.00.
        /// </summary>
        [Theory]
        [InlineData("0.05", 2, 6, "  ,  0.  ", "      .05")]
        [InlineData("-1234.56", 2, 6, "  ,  0.  -", " 1,234.56-")]
        [InlineData("1.50", 2, 3, "  0.  CR", "  1.50  ")]
        [InlineData("34.56", 2, 6, "  ,  *.  ", "****34.56")]
        [InlineData("34.56", 2, 6, "  ,  $0.  ", "    $34.56")]
        [InlineData("1234.56", 2, 6, "$  ,  0.  ", "$ 1,234.56")]
        [InlineData("1.239", 2, 3, " 0.  ", " 1.23")]
        [InlineData("123456", 0, 4, "    ", "3456")]
        [InlineData("12", 2, 4, "  0.  ", " 12.00")]
        [InlineData("-12.34", 2, 4, "\u00ff  0.  ", "-12.34")]
        public void EditWordRules(string value, int decimals, int length, string editWord, string expected)
        {
            // Values are parsed with the invariant culture, so the point is read as the decimal
            // separator under any current culture and the digits stay exactly as written.
            Assert.Equal(expected, EditWord.Apply(decimal.Parse(value, CultureInfo.InvariantCulture), decimals, length, editWord));
        }

        [Fact]
        public void EditErrors()
        {
            // Lowercase a is accepted as A, while E is not an edit code. Three decimals cannot fit
            // in two digits, and W is refused for a four-digit field.
            Assert.Equal(EditCodes.A, EditCode.GetEditCodeEnumFromChar('a'));
            Assert.Throws<ArgumentException>(() => EditCode.GetEditCodeEnumFromChar('E'));
            Assert.Throws<ArgumentException>(() => EditCode.Apply(1m, 3, 2, EditCodes.One, 0));
            Assert.Throws<ArgumentException>(() => EditCode.Apply(1m, 0, 4, EditCodes.W, 0));
            // The edit word " 0.  " has four digit positions, so the six digits of 123456 cannot
            // be placed. The FormatException names those digits.
            var e = Assert.Throws<FormatException>(() => EditWord.ApplyEditWord(" 0.  ", "123456", '.', ',', '$', false, false));
            Assert.Contains("123456", e.Message);
        }
    }

    public class LocalDataConversionsTests
    {
        [Fact]
        public void ZonedAndPackedRoundTrip()
        {
            // The second argument counts integer digits, so (3, 2) gives five digits, 12345. The
            // last digit carries the sign as a letter, and MemUnitsToDecimal reads the same form
            // back.
            Assert.Equal("1234E", DataConversions.DecimalToMemUnits(-123.45m, 3, 2));
            Assert.Equal(-123.45m, DataConversions.MemUnitsToDecimal("1234E", 3, 2));
            // The seven digits 1234567 and a D sign nibble fill four bytes: 12 34 56 7D, one byte
            // value per char. MapToPacked needs only the scale, 2, because the length comes from
            // the string.
            Assert.Equal("\u0012\u0034\u0056\u007D", DataConversions.MapFromPacked(-12345.67m, 7));
            Assert.Equal(-12345.67m, DataConversions.MapToPacked("\u0012\u0034\u0056\u007D", 2));
        }

        /// <summary>
        /// An even digit count gets a leading zero nibble. 1234 in four digits becomes nibbles 0 1
        /// 2 3 4 F, giving bytes 01 23 4F. 5 in five digits pads to 00 00 5F.
        /// </summary>
        [Theory]
        [InlineData(1234, 4, "\u0001\u0023\u004F")]
        [InlineData(5, 5, "\u0000\u0000\u005F")]
        public void PackedPadsToTheDeclaredDigits(int value, int digits, string packed)
        {
            Assert.Equal(packed, DataConversions.MapFromPacked(value, digits));
            Assert.Equal(value, DataConversions.MapToPacked(packed, 0));
        }

        [Fact]
        public void SignedZonedShiftsEveryDigit()
        {
            // The signed form marks every digit of -12.3, turning 1 2 3 into A B C.
            // DecimalToMemUnits marks only the last digit, giving 12C.
            Assert.Equal("ABC", DataConversions.DecimalToMemUnitsSigned(-12.3m, 2, 1));
            Assert.Equal("12C", DataConversions.DecimalToMemUnits(-12.3m, 2, 1));
        }

        [Fact]
        public void FixateDecimalFitsTheField()
        {
            // With overflow checking off, five digits with two decimals leave three integer
            // digits. The high 12 of 12345.6 is dropped to give 345.60, and the scale is raised to
            // two, as ToString shows.
            Assert.Equal("345.60", DataConversions.FixateDecimal(5, 2, 12345.6m, false).ToString(CultureInfo.InvariantCulture));
            Assert.Equal(1.23m, DataConversions.FixateDecimal(5, 2, 1.239m, false));
            Assert.Equal("0.00", DataConversions.FixateDecimal(5, 2, 0m, false).ToString(CultureInfo.InvariantCulture));
            // Precision 28 is accepted, and a 28-digit value passes unchanged even with overflow
            // checking on.
            var max = 1234567890123456789012345678m;
            Assert.Equal(max, DataConversions.FixateDecimal(28, 0, max, true));
        }

        [Fact]
        public void ConversionErrors()
        {
            // The value cut above throws once the last argument is true. Precision 0, precision 29
            // and a scale above the precision are refused, as is a packed scale of 29. The colon
            // is not a digit, so the zoned text fails to parse.
            Assert.Throws<OverflowException>(() => DataConversions.FixateDecimal(5, 2, 12345.6m, true));
            Assert.Throws<ArgumentException>(() => DataConversions.FixateDecimal(2, 3, 1m, false));
            Assert.Throws<ArgumentException>(() => DataConversions.FixateDecimal(0, 0, 1m, false));
            Assert.Throws<ArgumentException>(() => DataConversions.FixateDecimal(29, 0, 1m, false));
            Assert.Throws<ArgumentException>(() => DataConversions.MapToPacked("\u000F", 29));
            Assert.Throws<FormatException>(() => DataConversions.MemUnitsToDecimal("12:", 3, 0));
        }
    }

    public class LocalEncodingTests
    {
        // CodePageMapper and ExternalConverter build a path from CommonProgramFiles, which Mono
        // leaves unset; a user sets it, and so does this test.
        static LocalEncodingTests()
        {
            // The variable is set only when it is unset, so a value already present is kept. The
            // change is process-wide and lasts for the remaining tests in the run.
            if (Environment.GetEnvironmentVariable("CommonProgramFiles") == null)
                Environment.SetEnvironmentVariable("CommonProgramFiles", Path.GetTempPath());
        }

        [Fact]
        public void ConvertsAStringThroughACodePageBothWays()
        {
            var ebcdic = new CYRIVO.Runtime.Encoding(37);
            byte[] bytes = ebcdic.UnicodeToEbcdic("Aa 0");
            // In CCSID 37, A, a, space and 0 map to C1, 81, 40 and F0.
            Assert.Equal(new byte[] { 0xC1, 0x81, 0x40, 0xF0 }, bytes);
            Assert.Equal("Aa 0", ebcdic.EbcdicToUnicode(bytes));
            var buffer = new byte[6];
            // Characters 1 and 2 of "xAay" ("Aa") go into the buffer starting at index 3. Reading
            // two bytes from index 3 returns them, so offsets apply on both sides.
            ebcdic.UnicodeToEbcdic("xAay", 1, 2, buffer, 3);
            Assert.Equal("Aa", ebcdic.EbcdicToUnicode(buffer, 3, 2));
        }

        [Fact]
        public void UsesAConverterPlugIn()
        {
            var plugged = new CYRIVO.Runtime.Encoding(LocalAsciiConverterFactory.Ccsid);
            // The bytes are the ASCII codes of "Aa", which shows that the plug-in, not a built-in
            // code page, did the conversion.
            Assert.Equal(new byte[] { 0x41, 0x61 }, plugged.UnicodeToEbcdic("Aa"));
            Assert.Equal("Aa", plugged.EbcdicToUnicode(new byte[] { 0x41, 0x61 }));
        }

        [Fact]
        public void MapsAnIbmCcsidToItsWindowsCodePageAndRejectsAnUnknownOne()
        {
            Assert.Equal(new byte[] { 0x4A }, new CYRIVO.Runtime.Encoding(273).UnicodeToEbcdic("\u00C4"));
            // A CCSID known neither to a plug-in nor to the code-page mapping makes the
            // constructor throw.
            Assert.Throws<ArgumentException>(() => new CYRIVO.Runtime.Encoding(12345));
        }
    }

    /// <summary>A converter plug-in, found by MEF in the folder of the library.</summary>
    [Export(typeof(IConverterFactory))]
    public class LocalAsciiConverterFactory : IConverterFactory, IConverter
    {
        public const int Ccsid = 65123;
        static readonly System.Text.Encoding Ascii = System.Text.Encoding.ASCII;
        public bool SupportsCcsid(int ccsid) { return ccsid == Ccsid; }
        /// <summary>
        /// The same object serves as both factory and converter and keeps no per-CCSID state, so it
        /// returns itself for any CCSID.
        /// </summary>
        public IConverter GetConverter(int ccsid) { return this; }
        public string EbcdicToUnicode(byte[] source) { return Ascii.GetString(source); }
        public string EbcdicToUnicode(byte[] source, int offset, int length) { return Ascii.GetString(source, offset, length); }
        /// <summary>
        /// System.Text.Encoding.ASCII turns characters outside ASCII into '?' and decodes bytes
        /// above 0x7F as '?', so only ASCII text survives a round trip.
        /// </summary>
        public byte[] UnicodeToEbcdic(string source) { return Ascii.GetBytes(source); }
        public void UnicodeToEbcdic(string source, int charIndex, int charCount, byte[] bytes, int byteIndex) { Ascii.GetBytes(source, charIndex, charCount, bytes, byteIndex); }
    }

    public class LocalRecordAsBufferTests
    {
        /// <summary>A typed data set with one format holding a field of each kind.</summary>
        sealed class LocalRecordSet : AdgDataSet
        {
            public LocalRecordSet() : base("LOCALREC") { }
            public override void InitializeFormats() { }
            public override void Initialize()
            {
                ExtendedProperties.Add("cFormats", "1");
                DataTable t = Tables.Add("RECFMT");
                t.ExtendedProperties.Add("iFormat", "0");
                t.ExtendedProperties.Add("format", "RECFMT");
                // The twelve fields make up the 78-character layout of Record: packed 7,2 takes 4
                // bytes, zoned 5,2 five, binary 9,2 four, short two, int four, boolean two and hex
                // three. The date takes 10, time 8, timestamp 26, then 6 and 4 for the text
                // fields.
                Field(t, "PACK", typeof(decimal), "Packed", "precision", "7", "scale", "2");
                Field(t, "ZONE", typeof(decimal), "Zoned", "precision", "5", "scale", "2");
                Field(t, "BIN", typeof(decimal), "Binary", "precision", "9", "scale", "2");
                Field(t, "SHORT", typeof(short), "Integer");
                Field(t, "INT", typeof(int), "Integer");
                Field(t, "FLAG", typeof(bool), "Boolean");
                Field(t, "HEX", typeof(byte[]), "Hex", "length", "3");
                Field(t, "DATE", typeof(DateTime), "Date", "subType", "2");
                Field(t, "TIME", typeof(DateTime), "Time", "subType", "2");
                Field(t, "STAMP", typeof(DateTime), "Timestamp", "subType", "0");
                Field(t, "NAME", typeof(string), "Char", "length", "6");
                Field(t, "PRT", typeof(string), "Print", "printDataType", "Char", "length", "4");
            }
        }

        /// <summary>
        /// props holds name/value pairs read two at a time, so an odd count throws
        /// IndexOutOfRangeException at props[i + 1]. Every column gets the same direction value
        /// along with its fieldType.
        /// </summary>
        static void Field(DataTable t, string name, Type type, string fieldType, params string[] props)
        {
            DataColumn c = t.Columns.Add(name, type);
            c.ExtendedProperties.Add("direction", "6");
            c.ExtendedProperties.Add("fieldType", fieldType);
            for (int i = 0; i < props.Length; i += 2)
                c.ExtendedProperties.Add(props[i], props[i + 1]);
        }

        /// <summary>
        /// Packed -12345.6 at scale 2 is digits 1234560 with sign D: 12 34 56 0D. The binary field
        /// FFFFFB2E is big-endian two's complement -1234, read as -12.34 at scale 2. FFFE is -2 and
        /// 0001E240 is 123456. Then come the hex bytes as they stand, the date, time and timestamp
        /// text, and "ABC" and "XY" padded to 6 and 4 characters.
        /// </summary>
        const string Record = "\u0012\u0034\u0056\u000D" + "1234E" + "\u00FF\u00FF\u00FB\u002E" + "\u00FF\u00FE"
            + "\u0000\u0001\u00E2\u0040" + "\u0000\u0001" + "\u0000\u00FF\u0010" + "2024-02-29" + "13.45.30"
            + "2024-02-29-13.45.30.123456" + "ABC   " + "XY  ";

        static LocalRecordSet NewRecord()
        {
            var ds = new LocalRecordSet();
            ds.PrepareRow("RECFMT");
            // The set returned holds one RECFMT row, added from the row that PrepareRow made.
            ds.AddRow("RECFMT");
            return ds;
        }

        [Fact]
        public void RecordToBufferAndBack()
        {
            LocalRecordSet ds = NewRecord();
            // 1234560 ticks of 100 ns are 0.123456 s, the six fraction digits of the timestamp
            // text.
            var stamp = new DateTime(2024, 2, 29, 13, 45, 30).AddTicks(1234560);
            // Row 0 becomes ActiveRow, and its ItemArray is then filled in column order.
            ds.SetActive("RECFMT", 0);
            // The packed value has fewer decimals than its field: it is fitted to the field's scale.
            ds.ActiveRow.ItemArray = new object[] { -12345.6m, -123.45m, -12.34m, (short)-2, 123456, true,
                new byte[] { 0x00, 0xFF, 0x10 }, stamp.Date, stamp, stamp, "ABC", "XY" };

            Assert.True(RecordAsBuffer.RecordToBuffer(ds, "RECFMT", out string buffer));
            Assert.Equal(Record, buffer);

            LocalRecordSet copy = NewRecord();
            Assert.True(RecordAsBuffer.BufferToRecord(copy, "RECFMT", buffer));
            DataRow row = copy.ActiveRow;
            // Decimal equality ignores scale, so -12345.60 read back equals -12345.6. TIME is
            // compared through TimeOfDay because only the time is in the buffer. The text fields
            // return padded to their lengths.
            Assert.Equal(new object[] { -12345.6m, -123.45m, -12.34m, (short)-2, 123456, true, new byte[] { 0x00, 0xFF, 0x10 },
                stamp.Date, new TimeSpan(13, 45, 30), stamp, "ABC   ", "XY  " },
                new[] { row["PACK"], row["ZONE"], row["BIN"], row["SHORT"], row["INT"], row["FLAG"], row["HEX"],
                row["DATE"], ((DateTime)row["TIME"]).TimeOfDay, row["STAMP"], row["NAME"], row["PRT"] });

            // A USA date keeps its '/' under a culture whose date separator is '.', as the reader expects.
            CultureInfo saved = CultureInfo.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // The subType is changed in both sets' format tables, since the writing set and
                // the reading set each carry their own DATE column.
                foreach (LocalRecordSet set in new[] { ds, copy })
                    set.GetFormatTable("RECFMT").Columns["DATE"].ExtendedProperties["subType"] = "3";
                Assert.True(RecordAsBuffer.RecordToBuffer(ds, "RECFMT", out buffer));
                Assert.Contains("02/29/2024", buffer);
                Assert.True(RecordAsBuffer.BufferToRecord(copy, "RECFMT", buffer));
            }
            finally { Thread.CurrentThread.CurrentCulture = saved; }
        }

        [Fact]
        public void RecordToBufferAndBackTakeTheCurrentRecord()
        {
            // Each read adds its record to the data set and makes it the current one.
            var ds = new LocalRecordSet();
            // The second buffer differs from Record only in its NAME field.
            string second = Record.Replace("ABC   ", "SECOND");
            foreach (string buffer in new[] { Record, second })
            {
                ds.PrepareRow("RECFMT");
                ds.AddPreparedRowAndSetActive(0);
                // This overload fills the given row directly, with no format name to look up.
                RecordAsBuffer.BufferToRecord(ds.ActiveRow, buffer);
            }
            // Without the out argument, RecordToBuffer returns an object whose text is the active
            // record, here the second one.
            Assert.Equal(second, RecordAsBuffer.RecordToBuffer(ds, "RECFMT").ToString());
            // The table-name overload writes into the current row, row 1, instead of adding a new
            // row. That is why Rows[1] now reads "ABC   ".
            RecordAsBuffer.BufferToRecord(ds, "RECFMT", Record);
            Assert.Equal("ABC   ", ds.GetFormatTable("RECFMT").Rows[1]["NAME"]);
        }

        [Fact]
        public void BufferErrors()
        {
            // Twenty characters end partway through the record, so reading past them throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => RecordAsBuffer.BufferToRecord(NewRecord(), "RECFMT", Record.Substring(0, 20)));
            LocalRecordSet ds = NewRecord();
            Field(ds.GetFormatTable("RECFMT"), "REAL", typeof(double), "Float");
            // The eight extra characters give the added Float column room in the buffer, so the
            // failure comes from the field type, which the message names.
            var e = Assert.Throws<ArgumentException>(() => RecordAsBuffer.BufferToRecord(ds, "RECFMT", Record + "12345678"));
            Assert.Contains("Float", e.Message);
        }
    }
}
