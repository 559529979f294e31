/*
 * Tests host services against one StandIn server shared by the whole class, so objects stay on the
 * server between tests and each test uses distinct names (DACHR, DASTRUCT, LIBA, TXLIB, CCSLIB and
 * so on). Helpers build a one-field keyed file, wrap parameter definitions and turn a thrown
 * dgException into its error number, so each refusal is checked by its code. Program calls follow
 * one order: declare parameters with AppendParm(s), fill inputs with ObjectToParm, call Execute,
 * then read outputs with ParmToObject. The library-list test changes the configured lists that new
 * connections start with and restores them in a finally block.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Threading;
using System.Xml;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.DataLink;
using CYRIVO.DataGate.Providers;
using Xunit;

namespace CYRIVO.DataGate.Client.Tests
{
    /// <summary>Host services against the stand-in server: data areas, program calls, library list, transactions, CCSID, 5250 and Open Access callbacks.</summary>
    public sealed class HostServicesTests : IClassFixture<StandIn>
    {
        readonly StandIn m_server;
        public HostServicesTests(StandIn server) { m_server = server; }

        static void CreateFile(AdgConnection cn, string lib, string file)
        {
            // Creating the library does not tolerate a duplicate, so every call needs a new
            // library name.
            using (var dir = AdgFactory.NewDirectory(cn, "/" + lib)) dir.Create();
            // Defines a physical file with code page 37 and no duplicate keys, holding one ITEMREC
            // format whose packed ITEMNO (5,0) is also the key; FileCcsidComesFromTheServer
            // expects that 37 back.
            FileDefs.Create(cn, "/" + lib + "/" + file, "<fileDef xmlns='http://schema.cyrivo.com/DataGate/FileDef' fileType='physical' dupKeys='none' codePage='37'>"
                + FileDefs.Format("ITEMREC", FileDefs.Field("ITEMNO", "<packedField precision='5' scale='0'/>"), "<keyInfo name='ITEMNO'/>") + "</fileDef>", 1).Dispose();
        }

        static dgErrorNumber ErrorOf(Action action) => Assert.Throws<dgException>(action).Error;

        /// <summary>
        /// count is the number of elements, 3 for QTYS; the other parameters pass 0.
        /// </summary>
        static ProgParm Parm(string name, FieldType type, DataDirection dir, int count = 0) =>
            new ProgParm(new ProgParmType(name, count, type), dir);

        [Fact]
        public void DataAreasOfEachTypeAreCreatedChangedAndRead()
        {
            using (var cn = m_server.Open())
            {
                using (var chr = AdgFactory.NewDataArea(cn, "/QGPL/DACHR", AdgSubTypes.DataAreaChr))
                {
                    // The length must be set before Create.
                    chr.Length = 100;
                    chr.SetInitialValue("HELLO");
                    chr.Create();
                    // Offsets start at zero: position 2 with length 2 replaces "LL" in "HELLO"
                    // padded to 100, giving "HEXYO", and Retrieve(2, 2) reads back "XY".
                    chr.Change("XY", 2, 2);
                    Assert.Equal("HEXYO".PadRight(100), chr.Retrieve());
                    Assert.Equal("XY", chr.Retrieve(2, 2));
                }
                using (var dec = AdgFactory.NewDataArea(cn, "/QGPL/DADEC", AdgSubTypes.DataAreaDec))
                {
                    // Seven digits with two decimals, so -12345.67 fits exactly.
                    dec.Length = 7; dec.Decimals = 2;
                    dec.Create();
                }
                using (var lgl = AdgFactory.NewDataArea(cn, "/QGPL/DALGL", AdgSubTypes.DataAreaLgl))
                {
                    // A new logical data area reads back as false.
                    lgl.Create();
                    Assert.False((bool)lgl.Retrieve());
                    lgl.Change(true);
                    Assert.True((bool)lgl.Retrieve());
                }
                // A new proxy learns type, length and decimals from the server.
                using (var dec = AdgFactory.NewDataArea(cn, "*LIBL/DADEC"))
                {
                    // *LIBL resolves to QGPL, the only user library on the list by default, and
                    // the proxy is given no type or length of its own.
                    dec.Change(-12345.67m);
                    Assert.Equal(-12345.67m, (decimal)dec.Retrieve());
                    Assert.Equal((AdgSubTypes.DataAreaDec, 7, 2), (dec.AdgSubType, dec.Length, dec.Decimals));
                    // The value is written for XmlConvert to read back, whatever the culture.
                    var culture = Thread.CurrentThread.CurrentCulture;
                    var text = new StringWriter();
                    // de-DE uses a comma as its decimal separator, so the "-12345.67" checked
                    // below shows that the value is written independently of culture; the finally
                    // block restores the thread's culture for the rest of the test.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                    try { using (var xw = XmlWriter.Create(text)) dec.WriteXml(xw, XmlOptions.Default); }
                    finally { Thread.CurrentThread.CurrentCulture = culture; }
                    Assert.Contains("value=\"-12345.67\"", text.ToString());
                }
            }
        }

        [Fact]
        public void DataAreaTakesAndGivesBackAStructuredParameter()
        {
            using (var cn = m_server.Open())
            using (var da = AdgFactory.NewDataArea(cn, "/QGPL/DASTRUCT", AdgSubTypes.DataAreaChr))
            {
                // 20 characters leave room for CODE, a 3-character field, followed by AMT, packed
                // (5,2).
                da.Length = 20;
                da.Create();
                object[] members = { new ProgParmType("CODE", 0, FieldType.NewChar(3)), new ProgParmType("AMT", 0, FieldType.NewPacked(5, 2)) };
                var ds = new ProgParm(new StructureType("DS", 0, members), DataDirection.InputOutput);
                da.AppendParm(ds);
                // Members of the structure are addressed by dotted names such as "DS.CODE".
                da.ObjectToParm("ABC", "DS.CODE");
                da.ObjectToParm(123.45m, "DS.AMT");
                da.Change(ds);
                // Clearing both members before Retrieve means the final assertion can only pass if
                // Retrieve filled them from the data area.
                da.ObjectToParm("", "DS.CODE");
                da.ObjectToParm(0m, "DS.AMT");
                da.Retrieve(ds);
                Assert.Equal(("ABC", 123.45m), ((string)da.ParmToObject(typeof(string), "DS.CODE"), (decimal)da.ParmToObject(typeof(decimal), "DS.AMT")));
            }
        }

        [Fact]
        public void AStructureHoldsSeveralStructures()
        {
            // Each member added is checked for circularity against the structure's nesting.
            StructureType Inner(string name) => new StructureType(name, 0, new object[] { new ProgParmType(name + "1", 0, FieldType.NewChar(3)) });
            // Record.Exception returns null when nothing is thrown; the two sibling structures
            // share no member names.
            Assert.Null(Record.Exception(() => new StructureType("OUTER", 0, new object[] { Inner("A"), Inner("B") })));
        }

        [Fact]
        public void HostedProgramComputesItsOutputParameters()
        {
            using (var cn = m_server.Open())
            using (var pgm = new As400Program(cn, "QGPL/CALC"))
            {
                // The asserted totals equal PRICE plus the sum of QTYS: 1.25 + 1 + 2 + 3 = 7.25,
                // then 2 + 0 = 2 after the zeroing, and 3 on the wrapper below. NAME comes back
                // upper-cased.
                pgm.AppendParms(new[]
                {
                    Parm("PRICE", FieldType.NewPacked(5, 2), DataDirection.Input),
                    Parm("QTYS", FieldType.NewInteger(4), DataDirection.Input, 3),
                    Parm("NAME", FieldType.NewChar(10), DataDirection.InputOutput),
                    Parm("TOTAL", FieldType.NewZoned(7, 2), DataDirection.Output),
                });
                pgm.ObjectToParm(1.25m, "PRICE");
                // Gives indexed int access to the three QTYS elements.
                var qtys = new VectorParm(pgm, new int[0], -1, "QTYS", typeof(int), 3);
                for (int i = 0; i < qtys.Length; i++) qtys[i] = i + 1;
                pgm.ObjectToParm("widget", "NAME");
                pgm.Execute();
                Assert.Equal(7.25m, pgm.ParmToObject(typeof(decimal), "TOTAL"));
                Assert.Equal("WIDGET", ((string)pgm.ParmToObject(typeof(string), "NAME")).TrimEnd());
                // QTYS is input only, so the call leaves its values unchanged.
                Assert.Equal(new object[] { 1, 2, 3 }, qtys.ToArray());
                // Zeroing every parameter, QTYS included, is why the second call returns PRICE
                // alone.
                pgm.SetParmsZeroValue();
                pgm.ObjectToParm(2m, "PRICE");
                pgm.Execute();
                Assert.Equal(2m, pgm.ParmToObject(typeof(decimal), "TOTAL"));

                // A typed wrapper made from the parameter list (kept as XML) calls the same program.
                var module = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("HostCalc"), AssemblyBuilderAccess.Run).DefineDynamicModule("HostCalc");
                var type = pgm.CreateType(module, "CalcProgram", TypeAttributes.Public);
                using (var calc = (As400Program)Activator.CreateInstance(type, cn))
                {
                    // The wrapper carries all four parameters of pgm.
                    Assert.Equal(4, calc.GetParameters().Count());
                    type.GetProperty("PRICE").SetValue(calc, 3m);
                    calc.Execute();
                    // The 3 matches PRICE plus QTYS, which are all zero on the new instance.
                    Assert.Equal(3m, type.GetProperty("TOTAL").GetValue(calc));
                }
            }
        }

        [Fact]
        public void OutOfRangeDataAreaAccessAndUnknownProgramAreRefused()
        {
            using (var cn = m_server.Open())
            {
                using (var chr = AdgFactory.NewDataArea(cn, "/QGPL/DASHORT", AdgSubTypes.DataAreaChr))
                {
                    chr.Length = 5;
                    chr.Create();
                    // Zero-based offsets on a 5-character area: writing 3 characters at 4 would
                    // reach offset 6, and reading 1 at 5 starts past the end, so both calls are
                    // refused with dgEINVARG.
                    Assert.Equal(dgErrorNumber.dgEINVARG, ErrorOf(() => chr.Change("ABC", 4, 3)));
                    Assert.Equal(dgErrorNumber.dgEINVARG, ErrorOf(() => chr.Retrieve(5, 1)));
                    // The refused change wrote nothing, so the area is still the blanks it was
                    // created with.
                    Assert.Equal("     ", chr.Retrieve());
                }
                using (var pgm = new As400Program(cn, "QGPL/NOSUCHPGM"))
                {
                    pgm.AppendParm(Parm("P", FieldType.NewChar(1), DataDirection.Input));
                    // Execute is passed as a method group; an unknown program is reported as
                    // dgEpPGMNOTFND.
                    Assert.Equal(dgErrorNumber.dgEpPGMNOTFND, ErrorOf(pgm.Execute));
                }
            }
        }

        [Fact]
        public void LibraryListResolvesLiblNames()
        {
            using (var cn = m_server.Open())
            {
                foreach (var lib in new[] { "LIBA", "LIBB" })
                    using (var dir = AdgFactory.NewDirectory(cn, "/" + lib)) dir.Create();
                using (var da = AdgFactory.NewDataArea(cn, "/LIBB/ONLYB", AdgSubTypes.DataAreaChr)) { da.Length = 4; da.SetInitialValue("BBBB"); da.Create(); }
                using (var libl = AdgFactory.NewLibraryList(cn))
                {
                    // A new connection's user list starts as QGPL alone.
                    Assert.Equal(new[] { "QGPL" }, libl.CurrentUserLibraries);
                    libl.AddEntry("LIBA", LiblPosition.First, "");
                    // After with "LIBA" puts LIBB directly behind LIBA, in front of QGPL.
                    libl.AddEntry("LIBB", LiblPosition.After, "LIBA");
                    Assert.Equal(new[] { "LIBA", "LIBB", "QGPL" }, libl.CurrentUserLibraries);
                    // ONLYB exists only in LIBB, so it is found through *LIBL only while LIBB is
                    // on the list.
                    using (var da = AdgFactory.NewDataArea(cn, "*LIBL/ONLYB")) Assert.Equal("BBBB", da.Retrieve());
                    libl.RemoveEntry("LIBB");
                    Assert.Equal(new[] { "LIBA", "QGPL" }, libl.CurrentUserLibraries);
                    using (var da = AdgFactory.NewDataArea(cn, "*LIBL/ONLYB")) Assert.Throws<dgException>(() => da.Retrieve());
                    // Removing a library that is no longer on the list is refused with
                    // dgEdbNOTINLIBL.
                    Assert.Equal(dgErrorNumber.dgEdbNOTINLIBL, ErrorOf(() => libl.RemoveEntry("LIBB")));

                    // The configured lists are what the next connection starts with.
                    libl.SystemLibrariesConfig = new[] { "LIBB" };
                    libl.UserLibrariesConfig = new[] { "LIBA", "QGPL" };
                }
                try
                {
                    using (var cn2 = m_server.Open())
                    using (var libl2 = AdgFactory.NewLibraryList(cn2))
                    {
                        Assert.Equal(new[] { "LIBB" }, libl2.CurrentSystemLibraries);
                        Assert.Equal(new[] { "LIBA", "QGPL" }, libl2.CurrentUserLibraries);
                    }
                    var profile = m_server.Profile();
                    // A profile's InitialLibraryList takes precedence over the configured user
                    // list, so cn3 starts with QGPL only.
                    profile.InitialLibraryList = new[] { "QGPL" };
                    using (var cn3 = new AdgConnection(profile))
                    {
                        cn3.Open();
                        using (var libl3 = AdgFactory.NewLibraryList(cn3)) Assert.Equal(new[] { "QGPL" }, libl3.CurrentUserLibraries);
                    }
                }
                finally
                {
                    // Resets to an empty system list and QGPL, the user list this test started
                    // from, so other tests' connections are not affected.
                    using (var libl = AdgFactory.NewLibraryList(cn))
                    {
                        libl.SystemLibrariesConfig = new string[0];
                        libl.UserLibrariesConfig = new[] { "QGPL" };
                    }
                }
            }
        }

        static int Count(AdgConnection cn, string path)
        {
            using (var fa = new FileAdapter(cn, path))
            {
                fa.AccessMode = AccessMode.Read;
                fa.OpenNewAdgDataSet(out AdgDataSet ds);
                // The count is read right after opening, through a separate adapter on the same
                // connection.
                return (int)fa.RecordCount;
            }
        }

        static void Add(FileAdapter fa, AdgDataSet ds, decimal itemNo)
        {
            // PrepareRow returns the row it prepares, which AddRecord then writes.
            ds.PrepareRow(ds.GetFormatName(0))["ITEMNO"] = itemNo;
            fa.AddRecord(ds);
        }

        [Fact]
        public void CommitKeepsAndRollbackUndoesRecordChanges()
        {
            using (var cn = m_server.Open())
            {
                CreateFile(cn, "TXLIB", "ITEMS");
                // The transaction is kept after disposal so the test can show that an ended
                // transaction refuses Commit.
                IAdgTransaction ended;
                using (var tx = cn.BeginTransaction(TransactionLevel.Medium, "T1"))
                using (var fa = new FileAdapter(cn, "/TXLIB/ITEMS"))
                {
                    // CommitmentControl access is what ties these adds to the open transaction.
                    fa.AccessMode = AccessMode.RWCD | AccessMode.CommitmentControl;
                    fa.OpenNewAdgDataSet(out AdgDataSet ds);
                    Add(fa, ds, 1);
                    tx.Commit();
                    Add(fa, ds, 2);
                    tx.Rollback();
                    // Record 1 was committed and record 2 rolled back, leaving 1.
                    Assert.Equal(1, Count(cn, "/TXLIB/ITEMS"));
                    ended = tx;
                }
                // An automatic transaction rolls back what is not committed when it ends.
                using (var tx = cn.BeginAutoTransaction(TransactionLevel.Low, "T2", ""))
                using (var fa = new FileAdapter(cn, "/TXLIB/ITEMS"))
                {
                    fa.AccessMode = AccessMode.RWCD | AccessMode.CommitmentControl;
                    fa.OpenNewAdgDataSet(out AdgDataSet ds);
                    // Record 3 is never committed, so ending the automatic transaction removes it
                    // and the count below stays 1.
                    Add(fa, ds, 3);
                }
                Assert.Equal(1, Count(cn, "/TXLIB/ITEMS"));

                // With no transaction active, committing an ended transaction and opening with
                // CommitmentControl both fail with dgECOMMITCTL.
                Assert.Equal(dgErrorNumber.dgECOMMITCTL, ErrorOf(() => ended.Commit()));
                using (var fa = new FileAdapter(cn, "/TXLIB/ITEMS"))
                {
                    fa.AccessMode = AccessMode.RWCD | AccessMode.CommitmentControl;
                    Assert.Equal(dgErrorNumber.dgECOMMITCTL, ErrorOf(() => fa.OpenNewAdgDataSet(out AdgDataSet ds)));
                }
            }
        }

        [Fact]
        public void OpenAccessHandlerAnswersTheHostProgram()
        {
            // The handler has to be set before Open, which is why the connection is only put in a
            // using block afterwards.
            var cn = new AdgConnection(m_server.Profile());
            // The handler reads a 4-byte character count in BitConverter's byte order followed by
            // that many UTF-16 characters, and replies the same way, calling Prepare before
            // writing and Flush to send. Worked example: "order 7" is 7 characters or 14 bytes,
            // and the answer "seen order 7" is 12 characters or 24 bytes.
            cn.OpenAccessRpg = (rdr, wrt) =>
            {
                var count = new byte[4];
                rdr.Read(count, 0, 4);
                var chars = new byte[2 * BitConverter.ToInt32(count, 0)];
                rdr.Read(chars, 0, chars.Length);
                var answer = Encoding.Unicode.GetBytes("seen " + Encoding.Unicode.GetString(chars));
                wrt.Prepare();
                wrt.Write(BitConverter.GetBytes(answer.Length / 2), 0, 4);
                wrt.Write(answer, 0, answer.Length);
                wrt.Flush();
            };
            using (cn)
            {
                cn.Open();
                using (var pgm = new As400Program(cn, "*LIBL/OAECHO"))
                {
                    pgm.AppendParm(Parm("REQ", FieldType.NewChar(10), DataDirection.Input));
                    pgm.AppendParm(Parm("ANS", FieldType.NewChar(20), DataDirection.Output));
                    pgm.ObjectToParm("order 7", "REQ");
                    pgm.Execute();
                    // ANS is 20 wide, so the answer is padded and TrimEnd removes the blanks.
                    Assert.Equal("seen order 7", ((string)pgm.ParmToObject(typeof(string), "ANS")).TrimEnd());
                }
            }
        }

        /// <summary>A terminal that remembers the screen it was sent and answers with one typed field.</summary>
        sealed class Terminal : IExchange5250
        {
            /// <summary>
            /// Code page 37, the EBCDIC encoding the terminal data streams use here.
            /// </summary>
            static readonly Encoding Ebcdic = Encoding.GetEncoding(37);
            /// <summary>
            /// Gathers every data stream sent to the terminal so the test can search the text
            /// shown.
            /// </summary>
            public string Screen = "";
            /// <summary>
            /// Decodes InDsLength bytes starting at iBegin and answers with a fixed byte prefix
            /// followed by "yes" in code page 37, reporting the whole array as the answer's length.
            /// </summary>
            public void Exchange5250DS(int iBegin, ref byte[] aInDs, int InDsLength, out byte[] aOutDs, out int OutDsLength, out byte TelnetFlags)
            {
                Screen += Ebcdic.GetString(aInDs, iBegin, InDsLength);
                aOutDs = new byte[] { 2, 3, 0xF1, 0x11, 2, 3 }.Concat(Ebcdic.GetBytes("yes")).ToArray();
                OutDsLength = aOutDs.Length;
                TelnetFlags = 0;
            }
            public void GetDeviceInfo(out string deviceSN, out string deviceClient, out string deviceServer) { deviceSN = deviceClient = deviceServer = ""; }
            public void CompleteOpen(int peerAltCodePageID) { }
        }

        [Fact]
        public void InteractiveProgramTalksToThe5250Terminal()
        {
            var terminal = new Terminal();
            using (var cn = new AdgConnection(m_server.Profile(), terminal))
            {
                // The device name has to be set before Open; the test expects it to appear on the
                // screen that is sent.
                cn.TerminalDeviceName = "QPADEV0042";
                cn.Open();
                using (var pgm = new As400Program(cn, "DSPPMT"))
                {
                    pgm.AppendParm(Parm("PROMPT", FieldType.NewChar(20), DataDirection.Input));
                    pgm.AppendParm(Parm("REPLY", FieldType.NewChar(10), DataDirection.Output));
                    pgm.ObjectToParm("Continue?", "PROMPT");
                    pgm.Execute();
                    Assert.Contains("Continue?", terminal.Screen);
                    Assert.Contains("QPADEV0042", terminal.Screen);
                    // REPLY receives the "yes" that the terminal typed.
                    Assert.Equal("yes", ((string)pgm.ParmToObject(typeof(string), "REPLY")).TrimEnd());
                }
            }
        }

        [Fact]
        public void FileCcsidComesFromTheServer()
        {
            using (var cn = m_server.Open())
            {
                CreateFile(cn, "CCSLIB", "CCSFILE");
                // 37 matches the codePage='37' that CreateFile gives the file; the path has no
                // leading slash.
                Assert.Equal(37m, CodePage.GetFileCCSIDAttr(cn, "CCSLIB/CCSFILE"));
            }
        }
    }
}
