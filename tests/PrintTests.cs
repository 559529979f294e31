// Tests of printing through a print file (subtype NetPrint) against the stand-in server: the file
// is created from its definition and print creation attributes, FileAdapter lays out each record
// written per its format, and the pages go to the renderer stand-in (stubs/PrintRenderer), which
// writes them as text: 6 lines and 10 columns to the inch, pages parted by a form feed line.
using System;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Xml;
using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;
using Xunit;

namespace CYRIVO.DataGate.Client.Tests
{
    /// <summary>
    /// The StandIn server is shared by every test here, so each test creates its own library (PRTA,
    /// PRTB, PRTC) to keep the files apart.
    /// </summary>
    public sealed class PrintTests : IClassFixture<StandIn>
    {
        readonly StandIn m_server;

        public PrintTests(StandIn server)
        {
            m_server = server;
            // The Renderer setting points at the built renderer executable, found four folders up
            // from the test assembly. Each test instance sets it again.
            PrintingProps.Default["Renderer"] = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(PrintTests).Assembly.Location),
                "../../../../stubs/PrintRenderer/bin/Debug/net48/PrintRenderer.exe"));
        }

        /// <summary>
        /// The rectangle attributes are spliced in as raw text. propData lands inside an attribute
        /// value, so callers pass markup already escaped, as the FLAG field does with its
        /// PrintCondition.
        /// </summary>
        static string PrintField(string name, string rectangle, string data, string propData = "") =>
@"<field xmlns='http://schema.cyrivo.com/DataGate/Field'>
  <fieldAttr xmlns='http://schema.cyrivo.com/DataGate/FieldTypeAttr' name='" + name + @"'>
    <fieldType><printField>
      <rectangle " + rectangle + @"/>
      <classInfo libType='32' clsID='Text' libName='' propData=""" + propData + @"""/>
      <printData><fieldType>" + data + @"</fieldType></printData>
    </printField></fieldType>
  </fieldAttr>
</field>";

        // A heading two lines high that starts a page, and a one-line detail whose FLAG prints
        // only under indicator 01. Positions are in 0.1 mm: a line is 42.3, a column 25.4.
        static readonly string s_definition =
@"<fileDef xmlns='http://schema.cyrivo.com/DataGate/FileDef' fileType='netPrint'>
  <format xmlns='http://schema.cyrivo.com/DataGate/Format' name='HEADER'>
    <printProperties startPage='true' height='84'/>
    <fields>" + PrintField("TITLE", "left='0' top='0' right='508' bottom='42'", "<charField byteLength='20'/>") + @"</fields>
  </format>
  <format xmlns='http://schema.cyrivo.com/DataGate/Format' name='DETAIL'>
    <printProperties height='42'/>
    <fields>" + PrintField("ITEM", "left='0' top='0' right='254' bottom='42'", "<charField byteLength='10'/>")
        + PrintField("QTY", "left='254' top='0' right='381' bottom='42'", "<zonedField precision='5' scale='0'/>")
        + PrintField("FLAG", "left='381' top='0' right='406' bottom='42'", "<charField byteLength='1'/>", "&lt;p PrintCondition='01'/&gt;") + @"</fields>
  </format>
</fileDef>";

        // Pages one inch long (paperLength in 1/10 inch).
        const string CreateAttr =
            "<printCreateAttr xmlns='http://schema.cyrivo.com/DataGate/PrintCreateAttr' docName='Stock'><printDevAttr paperLength='10'/></printCreateAttr>";

        static XmlDocument Xml(string text) { var d = new XmlDocument(); d.LoadXml(text); return d; }

        static void CreatePrintFile(AdgConnection cn, string lib)
        {
            // The library directory is created first, then the file. Definition and
            // PrintCreationAttributes are both set before Create, and the first test later reads
            // docName back from the created file.
            using (var d = AdgFactory.NewDirectory(cn, "/" + lib)) d.Create();
            using (var f = AdgFactory.NewFile(cn, "/" + lib + "/STOCK"))
            {
                f.Definition = Xml(s_definition);
                f.PrintCreationAttributes = Xml(CreateAttr);
                f.Create();
            }
        }

        static FileAdapter Open(AdgConnection cn, string lib, AccessMode mode, PrintFileOpenAttr attr, out AdgDataSet ds)
        {
            var fa = new FileAdapter(cn, "/" + lib + "/STOCK") { AccessMode = mode, OpenAttributes = attr };
            // The data set returned carries rows for the file's formats, so PrepareRow works for
            // both HEADER and DETAIL.
            fa.OpenNewAdgDataSet(out ds);
            return fa;
        }

        /// <summary>
        /// Element 1 of the hundred-character indicator array stands for indicator 01 here. FLAG is
        /// always "*", but it prints only when flag sets that element to '1'. QTY is 10 times n.
        /// </summary>
        static void Detail(FileAdapter fa, AdgDataSet ds, int n, bool flag)
        {
            var row = ds.PrepareRow("DETAIL");
            row["ITEM"] = "ITEM" + n; row["QTY"] = 10m * n; row["FLAG"] = "*";
            var indicators = new string('0', 100).ToCharArray();
            indicators[1] = flag ? '1' : '0';
            fa.AddRecord(ds, indicators);
        }

        /// <summary>What the renderer wrote, once it has written it.</summary>
        static string Printed(string path)
        {
            // The renderer writes its file on its own, so this polls up to 300 times 100 ms, 30 s
            // in all. If the file never appears, ReadAllText throws, and the file is deleted in
            // either case.
            for (int i = 0; i < 300 && !File.Exists(path); i++) Thread.Sleep(100);
            try { return File.ReadAllText(path); } finally { File.Delete(path); }
        }

        /// <summary>
        /// A new GUID per call keeps each job's output file separate.
        /// </summary>
        static string TempFile() => Path.Combine(Path.GetTempPath(), "dgprint-test-" + Guid.NewGuid().ToString("N") + ".txt");

        [Fact]
        public void Records_print_per_format_on_lines_and_pages()
        {
            string output = TempFile();
            using (var cn = m_server.Open())
            {
                CreatePrintFile(cn, "PRTA");
                using (var fa = Open(cn, "PRTA", AccessMode.Write, new PrintFileOpenAttr { PrintToFileName = output }, out AdgDataSet ds))
                {
                    fa.SetFormat("HEADER");
                    ds.PrepareRow("HEADER")["TITLE"] = "STOCK LIST";
                    fa.AddRecord(ds);
                    fa.SetFormat("DETAIL");
                    // A one-inch page at six lines per inch holds six lines: the two-line heading
                    // plus four details. ITEM5 therefore goes to page two after the form feed.
                    // Only ITEM2's detail sets indicator 01.
                    for (int n = 1; n <= 5; n++) Detail(fa, ds, n, n == 2);
                }
                // The output is read only after the adapter is disposed. Reopening the file reads
                // the print creation attributes back from the server.
                using (var f = AdgFactory.NewFile(cn, "/PRTA/STOCK"))
                    Assert.Equal("Stock", f.PrintCreationAttributes.DocumentElement.GetAttribute("docName"));
            }
            // The fifth detail does not fit on the first page.
            Assert.Equal("STOCK LIST\n\nITEM1     10\nITEM2     20   *\nITEM3     30\nITEM4     40\n\f\nITEM5     50\n", Printed(output));
        }

        [Fact]
        public void ResetPrintAttr_ends_the_job_and_takes_the_new_open_attributes()
        {
            string first = TempFile(), second = TempFile();
            using (var cn = m_server.Open())
            {
                CreatePrintFile(cn, "PRTB");
                // The adapter is given this same object, which is changed in place before the
                // reset.
                var attr = new PrintFileOpenAttr { PrintToFileName = first };
                using (var fa = Open(cn, "PRTB", AccessMode.Write, attr, out AdgDataSet ds))
                {
                    fa.SetFormat("DETAIL");
                    Detail(fa, ds, 1, false);
                    // Half-inch pages: three lines each.
                    attr.PrintToFileName = second;
                    // Length is in tenths of an inch, so 5 gives half-inch pages of three lines at
                    // six lines per inch.
                    attr.DevAttr = new PrintDevAttr { Length = 5 };
                    // ResetPrintAttr ends the first job, so its output holds only ITEM1 and can be
                    // read before any further records are written.
                    fa.ResetPrintAttr();
                    Assert.Equal("ITEM1     10\n", Printed(first));
                    // Every one of these details sets indicator 01, so each line carries the star.
                    // Three fit on a page, and ITEM5 starts the next.
                    for (int n = 2; n <= 5; n++) Detail(fa, ds, n, true);
                }
            }
            Assert.Equal("ITEM2     20   *\nITEM3     30   *\nITEM4     40   *\n\f\nITEM5     50   *\n", Printed(second));
        }

        [Fact]
        public void SetRendererPath_writes_the_renderer_into_a_fresh_configuration_file()
        {
            // The mapped configuration file does not exist yet; the name comes from TempFile with
            // ".config" appended.
            var map = new ExeConfigurationFileMap { ExeConfigFilename = TempFile() + ".config" };
            try
            {
                PrintingProps.SetRendererPath("/opt/renderer.exe", ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None));
                // The file is opened a second time, so the value is read from what SetRendererPath
                // saved to disk, not from the object it was given.
                var section = (ClientSettingsSection)ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None)
                    .GetSection("applicationSettings/" + typeof(PrintingProps).FullName);
                Assert.Equal("/opt/renderer.exe", section.Settings.Get("Renderer").Value.ValueXml.InnerText);
            }
            finally { File.Delete(map.ExeConfigFilename); }
        }

        [Fact]
        public void Unknown_formats_and_writes_to_a_file_opened_for_input_are_refused()
        {
            using (var cn = m_server.Open())
            {
                CreatePrintFile(cn, "PRTC");
                using (var fa = Open(cn, "PRTC", AccessMode.Write, new PrintFileOpenAttr(), out AdgDataSet ds))
                {
                    // SetFormat throws dgEaBADFRMT for an unknown format, while GetPrintProperties
                    // returns null for one.
                    Assert.Equal(dgErrorNumber.dgEaBADFRMT, Assert.Throws<dgException>(() => fa.SetFormat("NOSUCH")).Error);
                    Assert.Null(fa.GetPrintProperties("NOSUCH"));
                    Assert.NotNull(fa.GetPrintProperties("DETAIL"));
                }
                using (var fa = Open(cn, "PRTC", AccessMode.Read, new PrintFileOpenAttr(), out AdgDataSet ds))
                {
                    // A file opened for reading still accepts SetFormat and a prepared row. Only
                    // AddRecord is refused, with dgEaBADACCESS.
                    fa.SetFormat("DETAIL");
                    ds.PrepareRow("DETAIL")["ITEM"] = "X";
                    Assert.Equal(dgErrorNumber.dgEaBADACCESS, Assert.Throws<dgException>(() => fa.AddRecord(ds)).Error);
                }
            }
        }
    }
}
