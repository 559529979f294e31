// Tests of the data movement jobs against the stand-in server: export of a member to CSV and XML
// and import back (Export.With, Import.With), CopyFromImportFile of a delimited file, and a copy
// of a file from one database to another (CopyData.Agent). Each test works in libraries of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using CYRIVO.DataGate.Client.CopyData;
using CYRIVO.DataGate.Common;
using Xunit;

namespace CYRIVO.DataGate.Client.Tests
{
    /// <summary>
    /// xUnit builds a new instance of this class for each test and shares one StandIn across all of
    /// them, so every test gets its own m_dir folder while the server keeps what earlier tests
    /// created.
    /// </summary>
    public sealed class CopyDataTests : IClassFixture<StandIn>, IDisposable
    {
        readonly StandIn m_server;
        /// <summary>
        /// A GUID in "N" form gives each test instance a folder name no other run shares.
        /// </summary>
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "dgcopy-" + Guid.NewGuid().ToString("N"));

        public CopyDataTests(StandIn server) { m_server = server; Directory.CreateDirectory(m_dir); }
        /// <summary>
        /// Only IOException is swallowed, which includes a folder that is already gone, so a
        /// leftover temporary folder does not fail a test; any other exception still surfaces.
        /// </summary>
        public void Dispose() { try { Directory.Delete(m_dir, true); } catch (IOException) { } }

        /// <summary>
        /// Adds a packed BALANCE field with precision 7 and scale 2 to the FileDefs.Customer
        /// fields, so balances up to 99999.99 fit; the NewFile and Records helpers assume the
        /// fields CUSTNO, NAME and BALANCE in that order.
        /// </summary>
        static readonly string s_fields = FileDefs.Customer + FileDefs.Field("BALANCE", "<packedField precision='7' scale='2'/>");

        /// <summary>
        /// The sample records cover a comma inside a name, embedded double quotes, a negative
        /// balance and a zero balance, which are the cases the CSV quoting and number format must
        /// handle.
        /// </summary>
        static readonly string[] s_customers = { "1|Berg, Anna|120.50", "2|Okafor \"Ben\"|-75.25", "3|Diaz|0.00" };

        /// <summary>Creates the library (if new) and the file with its first member, holding the given records.</summary>
        static void NewFile(AdgConnection cn, string lib, string file, params string[] records)
        {
            // A dgEmDUPOBJ error from Create is ignored, so the same library can receive several
            // files; the first test makes both CUST and BACK in EXP.
            using (var d = AdgFactory.NewDirectory(cn, "/" + lib))
                try { d.Create(); } catch (dgException e) when (e.Error == dgErrorNumber.dgEmDUPOBJ) { }
            // Only the file's existence is needed here, so the object returned by FileDefs.Create
            // is disposed at once.
            FileDefs.Create(cn, "/" + lib + "/" + file, FileDefs.Physical("allowed", s_fields), 5).Dispose();
            using (var fa = new FileAdapter(cn, "/" + lib + "/" + file))
            {
                // RWCD access is needed to add records.
                fa.AccessMode = AccessMode.RWCD;
                fa.OpenNewAdgDataSet(out AdgDataSet ds);
                foreach (var r in records)
                {
                    // Splits "CUSTNO|NAME|BALANCE" into three parts; BALANCE is parsed with the
                    // invariant culture so that "120.50" gives 120.50 whatever the current culture
                    // is.
                    var v = r.Split('|');
                    // PrepareRow has to come before the field assignments, because AddRecord
                    // writes the row that was prepared on ds for the first record format.
                    var row = ds.PrepareRow(ds.GetFormatName(0));
                    row["CUSTNO"] = decimal.Parse(v[0]);
                    row["NAME"] = v[1];
                    row["BALANCE"] = decimal.Parse(v[2], System.Globalization.CultureInfo.InvariantCulture);
                    fa.AddRecord(ds);
                }
            }
        }

        /// <summary>The records of a file's first member in arrival order, as "CUSTNO|NAME|BALANCE".</summary>
        static string[] Records(AdgConnection cn, string path)
        {
            var list = new List<string>();
            using (var fa = new FileAdapter(cn, path))
            {
                // Arrival access returns records in the order they were added, so expected arrays
                // list appended records after older ones, as with "9|Old|9.00" coming first in the
                // CopyFromImportFile test.
                fa.AccessMode = AccessMode.Read | AccessMode.Arrival;
                fa.OpenNewAdgDataSet(out AdgDataSet ds);
                try
                {
                    // The loop has no condition and ends only when ReadSequential throws dgEaEOF,
                    // which the catch below absorbs, so an empty member returns an empty array.
                    // NAME is stripped of its trailing pad blanks and BALANCE is written with two
                    // decimals, so 0.5 reads back as "0.50".
                    for (fa.ReadSequential(ds, ReadSequentialMode.First, LockRequest.NoLock); ;
                         fa.ReadSequential(ds, ReadSequentialMode.Next, LockRequest.NoLock))
                        list.Add(string.Join("|", ds.ActiveRow["CUSTNO"], ds.ActiveRow["NAME"].ToString().TrimEnd(),
                            ((decimal)ds.ActiveRow["BALANCE"]).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));
                }
                catch (dgException e) when (e.Error == dgErrorNumber.dgEaEOF) { }
            }
            // The array holds one formatted string per record read, in arrival order.
            return list.ToArray();
        }

        /// <summary>
        /// Member paths have the form /LIBRARY/FILE/MEMBER; in these tests the first member has the
        /// same name as its file.
        /// </summary>
        static IMember Member(AdgConnection cn, string path) => AdgFactory.NewMember(cn, path);

        /// <summary>
        /// The Export.With and Import.With tasks are started here and then waited on; Wait wraps
        /// any failure or cancellation in an AggregateException, which is what the failure tests
        /// assert.
        /// </summary>
        static void Run(Task task) { task.Start(); task.Wait(); }

        [Fact]
        public void A_member_exported_to_CSV_and_to_XML_imports_back_with_the_same_records()
        {
            using (var cn = m_server.Open())
            {
                // BACK starts with one old record, so the comparison after the import shows that
                // the import replaced what was there rather than adding to it.
                NewFile(cn, "EXP", "CUST", s_customers);
                NewFile(cn, "EXP", "BACK", "9|Old record|1.00");
                string csv = Path.Combine(m_dir, "cust.csv"), xml = Path.Combine(m_dir, "cust.xml");
                var messages = new List<string>();
                using (var source = Member(cn, "/EXP/CUST/CUST"))
                using (var target = Member(cn, "/EXP/BACK/BACK"))
                {
                    var export = new ExportToCsvOptions(source, csv);
                    // Messages are collected so the test can check the final count message the
                    // export logs.
                    export.LogMessageEvent += (s, e) => messages.Add(e.Message);
                    // Worked example of the expected CSV line: the record "2|Okafor
                    // \"Ben\"|-75.25" has a 12-character NAME, which is padded to 20 with 8 blanks
                    // and has each quote doubled, so the line reads 2,"Okafor ""Ben""
                    // ",-75.25, with a trailing comma.
                    Run(Export.With(export));
                    // Text quoted with its blanks and its quotes doubled, numbers with the decimal point, a delimiter after the last field.
                    Assert.Equal(s_customers.Select(r => r.Split('|')).Select(v => v[0] + ",\"" + v[1].PadRight(20).Replace("\"", "\"\"") + "\"," + v[2] + ","),
                        File.ReadAllLines(csv));
                    // The total in this message is 3 because all of s_customers was exported.
                    Assert.Contains("3 records written in total.", messages);

                    // The import clears the member first: the old record goes.
                    Run(Import.With(new ImportFromCsvOptions(target, csv)));
                    // Records is given the file path and reads its first member, BACK.
                    Assert.Equal(s_customers, Records(cn, "/EXP/BACK"));

                    // With this flag set, the exported XML holds a schema element beside one
                    // CUSTREC element per record, as the next two asserts check.
                    Run(Export.With(new ExportToXmlOptions(source, xml, true)));
                    var doc = new XmlDocument(); doc.Load(xml);
                    Assert.Equal(3, doc.DocumentElement.SelectNodes("CUSTREC").Count);
                    Assert.NotNull(doc.DocumentElement.SelectSingleNode("schema"));

                    // Clearing the member first means the comparison below checks the XML import
                    // alone, with none of the records left by the CSV import.
                    target.Clear();
                    Run(Import.With(new ImportOptions(target, xml, false, true)));
                    Assert.Equal(s_customers, Records(cn, "/EXP/BACK"));
                }
            }
        }

        [Fact]
        public void A_CSV_import_reads_the_field_and_text_delimiters_and_the_decimal_point_given()
        {
            using (var cn = m_server.Open())
            {
                // No records are passed, so the member starts empty.
                NewFile(cn, "OPT", "CUST");
                string csv = Path.Combine(m_dir, "semi.csv");
                // Worked example: with ' as the text delimiter, ; as the field delimiter and , as
                // the decimal point, 'Gear ''big'', ok' becomes Gear 'big', ok, since the doubled
                // delimiter turns into one and the comma is text; -0,75 becomes -0.75.
                File.WriteAllText(csv, "12;'Gear ''big'', ok';-0,75\n");
                using (var target = Member(cn, "/OPT/CUST/CUST"))
                    Run(Import.With(new ImportFromCsvOptions(target, csv, true, true, false, '\'', ';', ',')));
                Assert.Equal(new[] { "12|Gear 'big', ok|-0.75" }, Records(cn, "/OPT/CUST"));
            }
        }

        [Fact]
        public void A_malformed_CSV_line_or_a_cancel_stops_the_import()
        {
            using (var cn = m_server.Open())
            {
                NewFile(cn, "BAD", "CUST");
                string csv = Path.Combine(m_dir, "bad.csv");
                // The second line's balance cannot be parsed, so the third line is never reached.
                File.WriteAllText(csv, "1,\"Anna\",1.00\n2,\"Ben\",not a number\n3,\"Carl\",3.00\n");
                using (var target = Member(cn, "/BAD/CUST/CUST"))
                {
                    // The records before the bad line stay; the import fails at that line.
                    var messages = new List<string>();
                    var options = new ImportFromCsvOptions(target, csv);
                    options.LogMessageEvent += (s, e) => messages.Add(e.Message);
                    // The task is kept so that after the failure the test can check that it ended
                    // faulted and not cancelled.
                    var failed = Import.With(options);
                    Assert.Throws<AggregateException>(() => Run(failed));
                    Assert.False(failed.IsCanceled);
                    // The count in this message is 1 because only Anna's record was added before
                    // the bad line.
                    Assert.Contains("Adding a record failed after 1 records were added.", messages);
                    Assert.Equal(new[] { "1|Anna|1.00" }, Records(cn, "/BAD/CUST"));

                    // An XML import whose first record fails while the rest is still being transformed reports the add's error.
                    string xml = Path.Combine(m_dir, "bad.xml");
                    Run(Export.With(new ExportToXmlOptions(target, xml, true)));
                    var doc = new XmlDocument(); doc.Load(xml);
                    var rec = doc.DocumentElement.SelectSingleNode("CUSTREC");
                    // The 2000 clones make the document large; the original first CUSTREC is
                    // spoiled only after cloning, so the copies keep a valid balance and only the
                    // first record fails.
                    for (int i = 0; i < 2000; i++) doc.DocumentElement.AppendChild(rec.CloneNode(true));
                    rec.SelectSingleNode("BALANCE").InnerText = "not a number";
                    doc.Save(xml);
                    var xmlError = Assert.Throws<AggregateException>(() => Run(Import.With(new ImportOptions(target, xml, false, true))));
                    // The inner exception is the FormatException raised by the bad number itself.
                    Assert.IsType<FormatException>(xmlError.InnerException);

                    // Cancelled at its first log message, before the member is cleared or a record added.
                    File.WriteAllText(csv, "4,\"Dora\",4.00\n");
                    options = new ImportFromCsvOptions(target, csv);
                    using (var cancel = new CancellationTokenSource())
                    {
                        // The handler cancels the token on the first log message, so cancellation
                        // comes before any record is written.
                        options.LogMessageEvent += (s, e) => cancel.Cancel();
                        var import = Import.With(options, cancel.Token);
                        Assert.Throws<AggregateException>(() => Run(import));
                        // IsCanceled is true here, unlike the faulted CSV import earlier, because
                        // the token was cancelled.
                        Assert.True(import.IsCanceled);
                    }
                    // Only Anna's record remains, which shows the cancelled import neither cleared
                    // the member nor added Dora.
                    Assert.Equal(new[] { "1|Anna|1.00" }, Records(cn, "/BAD/CUST"));
                }
            }
        }

        [Fact]
        public void CopyFromImportFile_adds_or_replaces_the_records_of_a_delimited_file()
        {
            using (var cn = m_server.Open())
            {
                // The file starts with one record, so the result shows that NewOptions adds
                // records instead of replacing them.
                NewFile(cn, "CFI", "CUST", "9|Old|9.00");
                string path = Path.Combine(m_dir, "import.txt");
                // The default options handle comma-separated fields with double-quoted text, which
                // keeps "Berg, Anna" as one field.
                File.WriteAllText(path, "1,\"Berg, Anna\",120.50\r\n2,\"Okafor\",-75.25\r\n");
                using (var file = AdgFactory.NewFile(cn, "/CFI/CUST"))
                {
                    file.CopyFromImportFile(path, CopyFromImportFileOptions.NewOptions);
                    // The old record comes first because Records reads in arrival order.
                    Assert.Equal(new[] { "9|Old|9.00", "1|Berg, Anna|120.50", "2|Okafor|-75.25" }, Records(cn, "/CFI/CUST"));

                    var replace = CopyFromImportFileOptions.NewOptions;
                    replace.MemberOptions = CopyMemberOptions.Replace;
                    // Worked example: with no string delimiter and ; as the field delimiter,
                    // 3;Diaz;0.5 becomes 3|Diaz|0.50 after Records formats it.
                    File.WriteAllText(path, "3;Diaz;0.5");
                    replace.StringDelimiter = Delimiter.None;
                    // The field delimiter is given as the Delimiter value cast from the character
                    // ';'.
                    replace.FieldDelimiter = (Delimiter)';';
                    file.CopyFromImportFile(path, replace);
                    Assert.Equal(new[] { "3|Diaz|0.50" }, Records(cn, "/CFI/CUST"));

                    File.WriteAllText(path, "4,\"Unclosed,1.00");
                    // Assert.Throws requires the exact type, so a quote left open must raise a
                    // plain Exception and not a subclass of it.
                    Assert.Throws<Exception>(() => file.CopyFromImportFile(path, CopyFromImportFileOptions.NewOptions));
                    // A path that does not exist is reported as a dgException carrying dgEaNOFILE.
                    Assert.Equal(dgErrorNumber.dgEaNOFILE,
                        Assert.Throws<dgException>(() => file.CopyFromImportFile(path + ".none", CopyFromImportFileOptions.NewOptions)).Error);
                }
                // The member is no longer open after the bad line: another connection may remove the file.
                using (var other = m_server.Open())
                using (var theirs = AdgFactory.NewFile(other, "/CFI/CUST")) theirs.Remove();
            }
        }

        [Fact]
        public void The_agent_copies_a_file_to_another_database_and_adds_to_or_replaces_an_existing_one()
        {
            // This connection is used only to build the source file and is closed before the agent
            // runs.
            using (var src = new AdgConnection(m_server.Profile("COPYSRC")))
            {
                src.Open();
                // The records are written in reverse (3, 2, 1), yet the target must end up in the
                // order 1, 2, 3, so the order of the copy does not follow the source's arrival
                // order.
                NewFile(src, "AGT", "CUST", s_customers.Reverse().ToArray());
            }
            var messages = new List<string>();
            // Each call creates and disposes its own Agent, but all of them add to the shared
            // messages list, so the later Contains checks can match a message from any copy.
            void Copy(DataCopierParms parms)
            {
                using (var agent = new Agent(parms))
                {
                    agent.LogMessageEvent += (s, e) => messages.Add(e.Message);
                    agent.Run(m_server.Profile("COPYSRC"), m_server.Profile("COPYTGT"));
                }
            }

            // The target library and file do not exist yet: the agent creates them.
            Copy(new DataCopierParms(new[] { "-o", "COPYSRC", "-d", "COPYTGT", "-f", "AGT/CUST" }));
            using (var tgt = new AdgConnection(m_server.Profile("COPYTGT")))
            {
                tgt.Open();
                Assert.Equal(s_customers, Records(tgt, "/AGT/CUST"));

                // The target exists: without the replace option the records are added to it.
                Copy(new DataCopierParms(new[] { "-o", "COPYSRC", "-d", "COPYTGT", "-f", "AGT/CUST" }));
                // The second copy without -r appends to the target, giving the three records
                // twice, six in all.
                Assert.Equal(s_customers.Concat(s_customers), Records(tgt, "/AGT/CUST"));
                Assert.Contains(messages, m => m.Contains("already exists"));
                Assert.Contains(messages, m => m.Contains("already has records"));

                // With it, they replace its records; arrival access "2-" leaves out the first two that arrived.
                Copy(new DataCopierParms(new Dictionary<DataCopierParms.Option, object> {
                    [DataCopierParms.Option.o] = "COPYSRC", [DataCopierParms.Option.d] = "COPYTGT",
                    [DataCopierParms.Option.f] = "AGT/CUST", [DataCopierParms.Option.r] = true, [DataCopierParms.Option.a] = "2-" }));
                // Worked example: the source arrived in the order 3, 2, 1, so "2-" skips 3 and 2
                // and leaves only customer 1, which is s_customers.Take(1).
                Assert.Equal(s_customers.Take(1), Records(tgt, "/AGT/CUST"));
            }
            // An option given without a leading dash is refused when the arguments are parsed.
            Assert.Throws<DataCopierParmException>(() => new DataCopierParms(new[] { "o", "COPYSRC" }));
            // With no options at all and no profiles passed to Run, the agent throws
            // AgentException.
            Assert.Throws<AgentException>(() => new Agent(new DataCopierParms(new string[0])).Run());
        }

        [Fact]
        public void The_logical_agent_copies_a_logical_file_with_its_base_file_to_another_database()
        {
            // The source and target use separate profiles, LGLSRC and LGLTGT, so the target starts
            // without LGL.
            var source = m_server.Profile("LGLSRC");
            using (var src = new AdgConnection(source))
            {
                src.Open();
                NewFile(src, "LGL", "CUST", s_customers);
                // BYNAME is a logical file over the base file /LGL/CUST and uses the same field
                // list.
                FileDefs.Create(src, "/LGL/BYNAME", FileDefs.Logical(s_fields), 5, "/LGL/CUST").Dispose();
            }
            // The copy finds the base file, named relative to its library, without a library list.
            using (var agent = new LogicalAgent(new CopyLogicalParms("-sf", "/LGL/BYNAME", "-df", "/LGL/*SAME"), source, m_server.Profile("LGLTGT")))
                agent.Run();
            using (var tgt = new AdgConnection(m_server.Profile("LGLTGT")))
            {
                tgt.Open();
                using (var lf = AdgFactory.NewFile(tgt, "/LGL/BYNAME"))
                {
                    // The copied logical file keeps its Simple subtype and points at the copied
                    // base file, which exists on the target as a physical file.
                    Assert.Equal(AdgSubTypes.Simple, lf.AdgSubType);
                    Assert.Equal(new[] { "/LGL/CUST" }, lf.BaseObjects.ToArray());
                }
                using (var pf = AdgFactory.NewFile(tgt, "/LGL/CUST")) Assert.Equal(AdgSubTypes.Physical, pf.AdgSubType);
            }
        }
    }
}
