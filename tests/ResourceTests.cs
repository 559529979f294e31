// Tests of the string tables: a known DataGate error carries its message, every key the code asks
// for is there, and each message holds exactly the placeholders its callers fill.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;
using Xunit;

namespace CYRIVO.DataGate.Client.Tests
{
    /// <summary>
    /// The tests reach the string tables by reflection on the library assembly, so the resource
    /// classes and their keys are found by name.
    /// </summary>
    public class ResourceTests
    {
        /// <summary>
        /// The assembly that defines dgException holds every table listed below.
        /// </summary>
        static readonly Assembly Library = typeof(dgException).Assembly;
        /// <summary>
        /// Each name is a resource class in the CYRIVO.DataGate.Client.Properties namespace.
        /// </summary>
        static readonly string[] Tables = { "Resources", "MiscMessages", "Strings", "XmlInfo", "CopyDataMessages", "DataAgentMessages", "WinformsMessages" };

        /// <summary>
        /// The keys whose callers pass arguments, by count; every other message takes none. The keys
        /// under '-' have no caller and are not checked.
        /// </summary>
        const string ArgumentCounts =
            "1: AddDataOpenError AddRecordErrorCount Agent_CopyFailed BeginReadXml BeginWriteXml CompletedPath CreateDirIfNecessary "
            + "CreateObject DataAreaCreationFailure DataConversions_PrecOverflowFmt DataConversions_ScaleOverflowFmt DbXmlNameConverter_DecodeExc "
            + "DbXmlNameConverter_EncodeExc ExportTo_LogCsvRecordsStalledFmt ExportTo_LogCsvRecordsWrittenFmt ExportTo_LogCsvTotalRecordsFmt "
            + "ExportTo_XformToCsvException ExportTo_XformToXmlException FileAdapter_OpenQKeySpecFmt FileCreationFailure "
            + "ImportFrom_LogAddRecordException ImportFrom_LogOpenFile ImportFrom_LogTotalRecords MplxChannel_IOFailure_AggregateFormat "
            + "ObjectCreated PackedField_InvalidDataFmt ParmTypeRep_AttrMissingFmt ParmTypeRep_ParmDupNameFmt ReadInterimRecordCountClose "
            + "ReadRecordErrorCount RecordAsBuffer_InvFieldTypeFmt SkippingStarFieldRefFile SkippingUnknownObject SqlSource_CredentialPromptFormat "
            + "SslAsyncHelper_IpParseFailureFmt StarFileMbrExport StarFirstMbrExport WriteInterimRecordCountClose _9020 _9022 _9026 "
            + "SqlBulkWriteFileBase_ErrRecNumFmt SqlBulkWriteFileBase_InvalidFormatFmt SqlTimeConverter_TimeValueOverflow "
            + "StarFileMemberExport StarFirstMemberExport dgEsMTSPCODE dgEsMTSTRLEXP dgEsMTSPRCCNT|"
            + "2: AddRecordBatchErrorCount ExportCompleteElementWithPath ExportingElementWithPath FieldType_UnsupportedColumnDataTypeFormat "
            + "IgnoreInvalidObjectByName ImportFrom_LogExceptionDump ImportFrom_LogRecordCounter ImportingElementWithPath MergeMemberExport "
            + "MsgBox_MessageFormat OpCompleteIn PackedField_InvalidTransFmt ReadRecordCount ReadRecordDataError RenamingObject "
            + "SkippingElementWithPath SkippingOnUserRequest SqlFileAttr_InvDtColDfltFmt _9006 _9007 _9013 SqlBulkWriteFileBase_ErrorFmt|"
            + "3: AddRecordCount AddRecordDataError AddRecordError ColumnConverters_ReaderUnavailable ExceptionWriteDir ExportTo_LogCsvBegin "
            + "ExportTo_LogCsvEnd ImportFrom_LogCsvBegin ImportFrom_LogCsvEnd PackedField_ConversionOverflowFmt ReadInterimRecordCount "
            + "ReadInterimRecordCountStall SslExc_PromptFormat WriteInterimRecordCount WriteInterimRecordCountStall "
            + "ZonedField_ConversionOverflowFmt _9003 _9004 _9005 _9008 _9011 _9012|"
            + "4: EditCode_BadFmt _9010 _9023|"
            + "-: GenericMarshaller_ColFormatExcFmt GenericMarshaller_FldFormatExcFmt SqlBulkWriteFileBase_AdoExcRecCountFmt "
            + "SqlBulkWriteFileBase_BackgroundExcFmt SqlBulkWriteFileBase_FormatExcFmt SqlFileAttr_InvBinColDfltFmt";

        /// <summary>
        /// Matches {n}, {n,width} and {n:format} and captures n. The lookbehind skips a brace
        /// preceded by '{', so "{{0}" is not counted while "{1:N0}" counts as 1.
        /// </summary>
        static readonly Regex Placeholder = new Regex(@"(?<!\{)\{(\d+)(?:[,:][^}]*)?\}");

        /// <summary>
        /// Passing true makes GetType throw when a table's class is absent, instead of returning
        /// null.
        /// </summary>
        static Type Table(string name) { return Library.GetType("CYRIVO.DataGate.Client.Properties." + name, true); }

        static ResourceManager Manager(string table)
        {
            // The ResourceManager property is looked up as either public or non-public, since
            // generated resource classes may declare it with either access.
            return (ResourceManager)Table(table).GetProperty("ResourceManager", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
        }

        [Fact]
        public void KnownErrorCarriesNumberClassAndMessage()
        {
            // Unregister with an empty name throws NoDbNameException. Its message must equal the
            // invariant resource string and read as a sentence: a capitalized word, a space, more
            // text and a final full stop.
            var e = Assert.Throws<NoDbNameException>(() => DatabaseName.Unregister(""));
            Assert.Equal(dgErrorNumber.dgEdbNODBNAME, e.Error);
            Assert.Equal(dgErrorClass.dgEC_Base, e.ErrorClass);
            Assert.Equal(Manager("Resources").GetString("dgEdbNODBNAME", CultureInfo.InvariantCulture), e.Message);
            Assert.Matches(@"^[A-Z][a-z]+ .+\.$", e.Message);
        }

        [Fact]
        public void EveryKeyTheCodeAsksForHasAString()
        {
            var missing = new List<string>();
            foreach (string table in Tables)
                foreach (PropertyInfo p in Table(table).GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (p.PropertyType == typeof(string) && p.GetValue(null) == null)
                        missing.Add(table + "." + p.Name);
            // messages looked up by the names of enum members
            var byEnumName = new[] { (typeof(dgErrorNumber), "Resources"), (typeof(XmlInfoMsgType), "XmlInfo"),
                (Library.GetType("CYRIVO.DataGate.Client.Common.NegotiateErrorCode", true), "MiscMessages") };
            // Member names of these enums are used as keys, except those starting with "aaa" or
            // "zzz".
            foreach (var (type, table) in byEnumName)
                foreach (string name in Enum.GetNames(type).Where(n => !n.StartsWith("aaa") && !n.StartsWith("zzz")))
                    if (Manager(table).GetString(name, CultureInfo.InvariantCulture) == null)
                        missing.Add(table + "." + name);
            Assert.True(missing.Count == 0, string.Join(Environment.NewLine, missing));
        }

        [Fact]
        public void PlaceholdersMatchWhatCallersPass()
        {
            var counts = new Dictionary<string, int>();
            foreach (string group in ArgumentCounts.Split('|'))
                foreach (string key in group.Substring(3).Split(' '))
                    counts.Add(key, group[0] == '-' ? -1 : group[0] - '0');
            var wrong = new List<string>();
            foreach (string table in Tables)
                foreach (DictionaryEntry entry in Manager(table).GetResourceSet(CultureInfo.InvariantCulture, true, true))
                {
                    string key = (string)entry.Key, text = entry.Value as string;
                    // Keys not in the list must have no placeholders. Non-string entries and keys
                    // listed under '-' are skipped.
                    if (text == null || !counts.TryGetValue(key, out int count)) count = 0;
                    if (count < 0 || text == null) continue;
                    var used = Placeholder.Matches(text).Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).Distinct().OrderBy(i => i);
                    // The distinct indexes used must be exactly 0 to count - 1. With count 2, a
                    // text using {0} and {1} passes, while one using {0} and {2} fails.
                    if (!used.SequenceEqual(Enumerable.Range(0, count)))
                        wrong.Add(table + "." + key + " (callers pass " + count + "): " + text);
                    else if (count > 0)
                        string.Format(text, new object[count]);
                }
            // All mismatches are gathered first, so a failure lists every bad message at once.
            Assert.True(wrong.Count == 0, string.Join(Environment.NewLine, wrong));
        }
    }
}
