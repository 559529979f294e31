// Tests of the connection jobs through AdgConnection and AdgFactory against the stand-in server:
// open and close (pooled or not), session and server properties, cancelling, the synchronized
// wrappers, server licence information, browsing libraries, files, members and data areas
// made from an XML definition, connections in an alternate code page, and sessions that wait
// without stalling the others.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.DataLink;
using CYRIVO.DataGate.DataLink.Text;
using CYRIVO.DataGate.Providers;
using Xunit;

namespace CYRIVO.DataGate.Client.Tests
{
    public sealed class ConnectionTests : IClassFixture<StandIn>
    {
        readonly StandIn m_server;
        public ConnectionTests(StandIn server) { m_server = server; }

        /// <summary>
        /// Assert.Throws demands exactly dgException, not a derived type, and fails the test if
        /// nothing or something else is thrown; the error number is returned so callers can compare
        /// it.
        /// </summary>
        static dgErrorNumber Error(Action a) => Assert.Throws<dgException>(a).Error;

        /// <summary>
        /// The caller owns the opened connection and must close or dispose it.
        /// </summary>
        static AdgConnection Open(SourceProfile sp)
        {
            var cn = new AdgConnection(sp);
            cn.Open();
            return cn;
        }

        /// <summary>Sessions on the database besides the asking one, polled until the stand-in has ended those closed.</summary>
        static int SettledSeats(AdgConnection cn, int expected)
        {
            int seats = -1;
            // BusySeats counts the asking session too, hence the minus one: with one other session
            // open, BusySeats is 2 and seats is 1. The loop always reads at least once and polls
            // up to 50 times, 100 ms apart. If the count never settles, it returns the last
            // reading, so the caller's assertion shows the actual number.
            for (int i = 0; i < 50 && (seats = cn.GetDatabaseAttributes().BusySeats - 1) != expected; i++) Thread.Sleep(100);
            return seats;
        }

        [Fact]
        public void A_connection_opens_on_its_database_closes_and_opens_again()
        {
            // A fresh context is installed so the assertion below can tell whether Open, Close or
            // Dispose swapped it. The final reset to null keeps later tests on this thread from
            // inheriting it.
            var callers = new SynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(callers);
            var cn = new AdgConnection(m_server.Profile("OPENDB"));
            Assert.Equal(ConnectionState.Closed, cn.State);
            cn.Open();
            Assert.Equal(ConnectionState.Open, cn.State);
            Assert.Equal("OPENDB", cn.GetDatabaseAttributes().Database);
            cn.Close();
            Assert.Equal(ConnectionState.Closed, cn.State);
            // A closed AdgConnection can be opened again on the same object.
            cn.Open();
            Assert.Equal("OPENDB", cn.GetDatabaseAttributes().Database);
            cn.Dispose();
            // The calls leave the caller's synchronization context as they found it.
            Assert.Same(callers, SynchronizationContext.Current);
            SynchronizationContext.SetSynchronizationContext(null);
        }

        [Fact]
        public void A_pooled_connection_keeps_its_session_for_the_next_open_of_the_same_profile()
        {
            var pooled = m_server.Profile("POOLDB");
            // This profile instance gets a nonzero pooling timeout. The other POOLDB profiles
            // built below do not.
            pooled.PoolingTimeout = 1;
            Open(pooled).Close();
            // The pooled session kept by the Close above is the one other seat this unpooled
            // connection sees.
            using (var other = Open(m_server.Profile("POOLDB"))) Assert.Equal(1, SettledSeats(other, 1));
            // Opening the pooled profile again takes over the kept session, so no seat besides its
            // own is busy. The unpooled session of the previous line has ended by then.
            using (var cn = Open(pooled)) Assert.Equal(0, SettledSeats(cn, 0));

            // Without pooling, the closed session ends, so the next connection finds no other
            // seat.
            Open(m_server.Profile("PLAINDB")).Close();
            using (var other = Open(m_server.Profile("PLAINDB"))) Assert.Equal(0, SettledSeats(other, 0));
        }

        [Fact]
        public void An_unknown_user_is_refused_and_the_connection_stays_closed()
        {
            var sp = m_server.Profile();
            sp.User = "INTRUDER";
            var cn = new AdgConnection(sp);
            // The refused Open surfaces as dgException with the credentials error, not as a
            // generic exception.
            Assert.Equal(dgErrorNumber.dgEsINVALIDCREDS, Error(() => cn.Open()));
            Assert.Equal(ConnectionState.Closed, cn.State);
        }

        [Fact]
        public void Session_and_server_properties_come_from_the_server()
        {
            using (var cn = m_server.Open())
            {
                Assert.Equal(ProtoLevel.Ver8_3_2, cn.GetPeerVersion());
                var attrs = cn.GetDatabaseAttributes();
                // The three values are compared as one array, so a failure shows all of them
                // together.
                Assert.Equal(new object[] { "*DEFAULT", "8.3.2", false }, new object[] { attrs.Database, attrs.ProxyVersion, attrs.Secure });
                var channel = cn.ChannelInfo;
                Assert.Equal(new object[] { false, true, AuthenticationType.UserPassword },
                             new object[] { channel.IsEncrypted, channel.IsAuthenticated, channel.AuthenticationType });
                Assert.Equal(37, cn.GetDeviceCodePageID());
                Assert.Equal(1252, cn.GetPeerAltCodePageID());
            }
        }

        [Fact]
        public void Server_calls_on_a_closed_connection_are_refused()
        {
            var cn = m_server.Open();
            cn.Close();
            // On a closed connection the server calls throw ApplicationException rather than
            // dgException. ChannelInfo is null, and setting Canceler is refused with
            // InvalidOperationException.
            Assert.Throws<ApplicationException>(() => cn.GetPeerVersion());
            Assert.Throws<ApplicationException>(() => cn.GetDatabaseAttributes());
            Assert.Throws<ApplicationException>(() => cn.GetDeviceCodePageID());
            Assert.Throws<ApplicationException>(() => cn.GetPeerAltCodePageID());
            Assert.Null(cn.ChannelInfo);
            Assert.Throws<InvalidOperationException>(() => cn.Canceler = new CancellationTokenSource().Token);
        }

        [Fact]
        public void A_cancelled_token_stops_the_open_and_the_calls_of_a_connection()
        {
            var cts = new CancellationTokenSource();
            cts.Cancel();
            var cn = new AdgConnection(m_server.Profile());
            // The token is already cancelled before Open starts. ThrowsAny also accepts types
            // derived from OperationCanceledException, and NotEqual allows any state except Open.
            Assert.ThrowsAny<OperationCanceledException>(() => cn.Open(cts.Token));
            Assert.NotEqual(ConnectionState.Open, cn.State);

            using (var open = m_server.Open())
            {
                open.Canceler = cts.Token;
                // The exception type of a cancelled call is not fixed, so IsCanceledException is
                // what identifies it.
                var e = Assert.ThrowsAny<Exception>(() => open.GetDatabaseAttributes());
                Assert.True(open.IsCanceledException(e));
                // An OperationCanceledException carrying an unrelated token is not taken as this
                // connection's cancellation.
                Assert.False(open.IsCanceledException(new OperationCanceledException(new CancellationTokenSource().Token)));
            }
        }

        [Fact]
        public void After_a_cancelled_call_the_next_call_fails_and_the_connection_closes_at_once_and_opens_again()
        {
            var cn = new AdgConnection(m_server.Profile("CANCELDB"));
            cn.Open();
            var cts = new CancellationTokenSource();
            cn.Canceler = cts.Token;
            cts.Cancel();
            Assert.True(cn.IsCanceledException(Assert.ThrowsAny<Exception>(() => cn.GetDatabaseAttributes())));
            Thread.Sleep(200); // the cancelled call's reply comes meanwhile
            // A fresh token replaces the cancelled one, which would otherwise cancel the next call
            // as well.
            cn.Canceler = new CancellationTokenSource().Token;
            // The next call and the Close run together on a pool thread, so a hang in either one
            // shows up as the 10 s timeout instead of blocking the test.
            var after = Task.Run(() => { try { return Error(() => cn.GetDatabaseAttributes()); } finally { cn.Close(); } });
            Assert.True(after.Wait(10000), "the next call or the close hangs");
            // After a cancelled call, the following call reports the connection as lost.
            Assert.Equal(dgErrorNumber.dgEiCONNLOST, after.Result);
            cn.Open();
            Assert.Equal("CANCELDB", cn.GetDatabaseAttributes().Database);
            cn.Dispose();
        }

        [Fact]
        public void Synchronized_wrappers_serve_several_threads()
        {
            using (var cn = m_server.Open())
            {
                // /SYNC gives the root listing below a name that is known to be present.
                using (var lib = AdgFactory.NewDirectory(cn, "/SYNC")) lib.Create();
                using (var sync = AdgConnection.Synchronized(cn))
                {
                    Assert.NotSame(cn, sync);
                    // Wrapping an existing wrapper returns that same wrapper, not a second layer.
                    Assert.Same(sync, AdgConnection.Synchronized(sync));
                    Assert.Equal(ConnectionState.Open, sync.State);
                    // The factory's wrapper is cast back to IDirectory so ChildObjects can be read
                    // through it.
                    using (var dir = (IDirectory)AdgFactory.Synchronized(AdgFactory.NewDirectory(sync, "/")))
                    {
                        // Eight listings run on up to four threads at once, all through the same
                        // wrapped directory and wrapped connection.
                        var names = Enumerable.Range(0, 8).AsParallel().WithDegreeOfParallelism(4)
                            .Select(_ => dir.ChildObjects.Select(o => o.Basename).ToArray()).ToArray();
                        Assert.All(names, n => Assert.Contains("SYNC", n));
                    }

                    // A call through the AdgConnection type waits while another thread holds the wrapper's lock.
                    object wrapperLock = sync.GetType().GetField("m_myLock", System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Instance).GetValue(sync);
                    // The wrapper's private lock is read by reflection. The test holds it for 300
                    // ms and checks that GetPeerVersion has not finished; after release, the call
                    // must return the same value as the inner connection.
                    Task<ProtoLevel> peer;
                    lock (wrapperLock)
                    {
                        peer = Task.Run(() => sync.GetPeerVersion());
                        Assert.False(peer.Wait(300));
                    }
                    Assert.Equal(cn.GetPeerVersion(), peer.Result);
                }
                // Disposing the wrapper leaves the inner connection open.
                Assert.Equal(ConnectionState.Open, cn.State);
                // A null argument is reported as dgException with the invalid-argument number, not
                // as ArgumentNullException.
                Assert.Equal(dgErrorNumber.dgEINVARG, Error(() => AdgConnection.Synchronized(null)));
            }
        }

        [Fact]
        public void The_server_licence_reports_that_the_stand_in_holds_none()
        {
            using (var cn = m_server.Open())
            using (var licence = AdgFactory.ServerLicense(cn))
            {
                // With no licence, IsValid is false and Expiration is DateTime.MinValue. The
                // licence's Source carries the port of the connection it came from.
                Assert.False(licence.IsValid);
                Assert.Equal("DataGate", licence.ProductName);
                Assert.Equal(DateTime.MinValue, licence.Expiration);
                Assert.Equal(m_server.Port, licence.Source.Port);
            }
        }

        [Fact]
        public void A_library_and_a_file_from_an_XML_definition_are_created_and_browsed()
        {
            using (var cn = m_server.Open())
            {
                using (var lib = AdgFactory.NewDirectory(cn, "/BROWSE")) lib.Create();
                // The physical file is defined in XML with one zoned field of 5 digits and scale
                // 0. Its text is set here and read back further down.
                using (var f = FileDefs.Create(cn, "/BROWSE/CUST", FileDefs.Physical("none", FileDefs.Field("CUSTNO", "<zonedField precision='5' scale='0'/>")), 2))
                    f.Text = "customers";
                using (var m = AdgFactory.NewMember(cn, "/BROWSE/CUST/MORE")) m.Create();
                using (var da = AdgFactory.NewDataArea(cn, "/BROWSE/SETTINGS", AdgSubTypes.DataAreaChr)) { da.Length = 4; da.Create(); }
                // CreateSubDirectory returns an object, and that object is disposed at once.
                using (var lib = AdgFactory.NewDirectory(cn, "/BROWSE")) lib.CreateSubDirectory("SUB").Dispose();

                using (var lib = AdgFactory.NewDirectory(cn, "/BROWSE"))
                {
                    var seen = new List<IAdgObject>();
                    lib.Enumerate(seen.Add);    // a server call inside the callback would cut the listing short
                    // The listing order is not relied on, so the entries are sorted. The member
                    // MORE belongs to the file and does not appear among the library's three
                    // children.
                    Assert.Equal(new[] { "CUST:File/Physical", "SETTINGS:DataArea/DataAreaChr", "SUB:Directory/Local" },
                                 seen.Select(o => o.Basename + ":" + o.AdgObjectType + "/" + o.AdgSubType).OrderBy(n => n));
                    // ItemList and ChildObjects must agree with the callback listing on the count.
                    Assert.Equal(3, lib.ItemList.Count);
                    Assert.Equal(seen.Count, lib.ChildObjects.Count());
                }
                // Lists /BROWSE through the type-filtered Enumerate overload and returns the
                // sorted base names.
                string[] Filtered(FileTypes type)
                {
                    var names = new List<string>();
                    using (var lib = AdgFactory.NewDirectory(cn, "/BROWSE")) lib.Enumerate(o => names.Add(o.Basename), type, false);
                    return names.OrderBy(n => n).ToArray();
                }
                // As asserted, the subdirectory passes both the Physical and the DataArea filter,
                // while the file and the data area each pass only their own.
                Assert.Equal(new[] { "CUST", "SUB" }, Filtered(FileTypes.Physical));
                Assert.Equal(new[] { "SETTINGS", "SUB" }, Filtered(FileTypes.DataArea));
                using (var f = AdgFactory.NewFile(cn, "/BROWSE/CUST"))
                {
                    // The file counts two members: the one named like the file and MORE. Their
                    // order is asserted unsorted here.
                    Assert.Equal(2, f.MemberCount);
                    Assert.Equal(new[] { "CUST", "MORE" }, f.MemberObjects.Select(m => m.Basename).ToArray());
                    Assert.Equal("customers", f.Text);
                    // A file's ParentID is the ObjectID of the library holding it.
                    using (var lib = AdgFactory.NewDirectory(cn, "/BROWSE")) Assert.Equal(lib.ObjectID, f.ParentID);
                }
                // The data area's subtype is read back from the server, not taken from the caller.
                using (var o = AdgFactory.NewObject(cn, AdgObjectTypes.DataArea, "/BROWSE/SETTINGS"))
                    Assert.Equal(AdgSubTypes.DataAreaChr, o.AdgSubType);
            }
        }

        [Fact]
        public void Objects_of_a_closed_connection_open_it_for_each_call_and_close_it_again()
        {
            var cn = new AdgConnection(m_server.Profile());
            // The connection is never opened explicitly. The listing opens it for the call and
            // leaves it Closed afterwards.
            using (var root = AdgFactory.NewDirectory(cn, "/"))
                Assert.Contains("QGPL", root.ChildObjects.Select(o => o.Basename));
            Assert.Equal(ConnectionState.Closed, cn.State);
        }

        /// <summary>
        /// A profile in an alternate code page of CodePages, named as a program's .exe.config names
        /// its encoding factory (the EncodingFactoryImpl setting, which Mono reads from there only).
        /// </summary>
        SourceProfile InCodePage(string codePage)
        {
            // The client's internal settings type is reached by reflection through its static
            // Default property. Pointing EncodingFactoryImpl at CodePages makes the client build
            // alternate encodings with that class.
            var props = typeof(AdgConnection).Assembly.GetType("CYRIVO.DataGate.Client.Properties.AltEncodingProps").GetProperty("Default").GetValue(null);
            ((System.Configuration.ApplicationSettingsBase)props)["EncodingFactoryImpl"] = typeof(CodePages).AssemblyQualifiedName;
            var sp = m_server.Profile();
            // The code page is passed as a number in text, which CodePages.GetEncoding parses.
            sp.AltEncodingName = codePage;
            return sp;
        }

        /// <summary>
        /// The action runs on a pool thread, and false means it took longer than 10 s. A hung
        /// action keeps running after that. If the action throws, Wait rethrows it wrapped in an
        /// AggregateException.
        /// </summary>
        static bool InTime(Action a) => Task.Run(a).Wait(TimeSpan.FromSeconds(10));

        /// <summary>
        /// Reads the first record in sequential order. NAME comes back padded, so trailing blanks
        /// are trimmed before comparing.
        /// </summary>
        static string NameOfFirst(AdgConnection cn, string file)
        {
            using (var fa = new FileAdapter(cn, file))
            {
                fa.OpenNewAdgDataSet(out AdgDataSet ds);
                fa.ReadSequential(ds, ReadSequentialMode.First, LockRequest.Default);
                return ds.ActiveRow["NAME"].ToString().TrimEnd();
            }
        }

        [Fact]
        public void A_connection_in_an_alternate_code_page_lists_a_library_and_writes_and_reads_its_text()
        {
            var names = new List<string>();
            // All work in the alternate code page runs under InTime, so a hang fails the test
            // instead of stalling it.
            Assert.True(InTime(() =>
            {
                using (var cn = Open(InCodePage("1252")))
                {
                    using (var lib = AdgFactory.NewDirectory(cn, "/ALTCP")) lib.Create();
                    FileDefs.Create(cn, "/ALTCP/CUST", FileDefs.Physical("none", FileDefs.Customer), 1).Dispose();
                    using (var lib = AdgFactory.NewDirectory(cn, "/ALTCP")) lib.Enumerate(o => names.Add(o.Basename));
                    using (var fa = new FileAdapter(cn, "/ALTCP/CUST"))
                    {
                        fa.AccessMode = AccessMode.RWCD;
                        fa.OpenNewAdgDataSet(out AdgDataSet ds);
                        // A row is prepared in the first record format of the data set and filled
                        // before AddRecord.
                        var row = ds.PrepareRow(ds.GetFormatName(0));
                        // "Zoë" has a letter outside ASCII, so the name has to pass through code
                        // page 1252 on the way in and on the way out.
                        row["CUSTNO"] = 1m; row["NAME"] = "Zoë";
                        fa.AddRecord(ds);
                    }
                    names.Add(NameOfFirst(cn, "/ALTCP/CUST"));
                }
            }));
            // A connection without the alternate code page must read back the same text. The
            // expected order is the listed file name, then the read in the alternate code page,
            // then this read.
            using (var plain = m_server.Open()) names.Add(NameOfFirst(plain, "/ALTCP/CUST"));
            Assert.Equal(new[] { "CUST", "Zoë", "Zoë" }, names);
        }

        [Fact]
        public void No_session_stalls_the_others_while_it_waits_for_its_client_or_after_an_open_given_up()
        {
            // The server does not offer code page 1250, so the client gives up the open after the server's reply.
            var given = new AdgConnection(InCodePage("1250"));
            Assert.Equal(dgErrorNumber.dgEsNOCODEPAGE, Error(() => given.Open()));
            // After the given-up open, another session is still served within 10 s, and disposing
            // the refused connection finishes in time as well.
            Assert.True(InTime(() => { using (var other = m_server.Open()) other.GetDatabaseAttributes(); }));
            Assert.True(InTime(given.Dispose));

            // A host program waits for the client's Open Access handler.
            var inside = new ManualResetEventSlim();
            var answer = new ManualResetEventSlim();
            var cn = new AdgConnection(m_server.Profile());
            // The handler signals that the server is waiting on it, then blocks until the test
            // releases it. After that it writes four zero bytes and flushes.
            cn.OpenAccessRpg = (rdr, wrt) => { inside.Set(); answer.Wait(); wrt.Prepare(); wrt.Write(new byte[4], 0, 4); wrt.Flush(); };   // answers no text
            cn.Open();
            var pgm = new As400Program(cn, "OAECHO");
            // OAECHO gets one 4-character input parameter and one 4-character output parameter.
            pgm.AppendParm(new ProgParm(new ProgParmType("REQ", 0, FieldType.NewChar(4)), DataDirection.Input));
            pgm.AppendParm(new ProgParm(new ProgParmType("ANS", 0, FieldType.NewChar(4)), DataDirection.Output));
            // Execute blocks until the handler returns, so it runs on a pool thread.
            var call = Task.Run(() => pgm.Execute());
            inside.Wait();
            // This is checked only after the server is inside the handler. The result is stored so
            // that the handler is released and the call ends before the assertion can fail.
            bool served = InTime(() => { using (var other = m_server.Open()) other.GetDatabaseAttributes(); });
            answer.Set();
            call.Wait();
            cn.Dispose();
            Assert.True(served);
        }
    }

    /// <summary>Alternate encodings by code page number: Windows code pages of one byte a character.</summary>
    public sealed class CodePages : IAltEncodingFactory
    {
        /// <summary>
        /// A name that is not a number gives null. A number goes to Encoding.GetEncoding, which
        /// throws for code pages it does not know.
        /// </summary>
        public AltEncoding GetEncoding(string name) => int.TryParse(name, out int cp) ? new SingleByte(Encoding.GetEncoding(cp)) : null;
        /// <summary>
        /// No encodings are offered for listing, even though GetEncoding accepts any numeric code
        /// page.
        /// </summary>
        public IEnumerable<AltEncodingInfo> Encodings => new AltEncodingInfo[0];

        sealed class SingleByte : AltEncoding
        {
            readonly Encoding m_e;
            public SingleByte(Encoding e) { m_e = e; }
            public override int CodePage => m_e.CodePage;
            public override int GetByteCount(char[] c, int i, int n) => m_e.GetByteCount(c, i, n);
            public override int GetBytes(char[] c, int i, int n, byte[] b, int j) => m_e.GetBytes(c, i, n, b, j);
            public override int GetCharCount(byte[] b, int i, int n) => m_e.GetCharCount(b, i, n);
            public override int GetChars(byte[] b, int i, int n, char[] c, int j) => m_e.GetChars(b, i, n, c, j);
            /// <summary>
            /// The byte and char maxima equal n on the assumption of one byte per character.
            /// </summary>
            public override int GetMaxByteCount(int n) => n;
            public override int GetMaxCharCount(int n) => n;
            protected override AltEncoder GetEncoderImpl() => new ToBytes { E = m_e };
            protected override AltDecoder GetDecoderImpl() => new ToChars { E = m_e };
            /// <summary>
            /// No transform properties are kept: reading returns null and writing stores nothing.
            /// </summary>
            public override ITransformProperties TransformPropertiesFromStream(BinaryReader br) => null;
            public override void TransformPropertiesToStream(ITransformProperties t, BinaryWriter bw) { }
        }

        sealed class ToBytes : AltEncoder
        {
            public Encoding E;
            /// <summary>
            /// The flush flag is ignored. Each call encodes on its own through the stateless
            /// Encoding methods, which is enough for a single-byte code page.
            /// </summary>
            public override int GetByteCount(char[] c, int i, int n, bool flush) => E.GetByteCount(c, i, n);
            public override int GetBytes(char[] c, int i, int n, byte[] b, int j, bool flush) => E.GetBytes(c, i, n, b, j);
        }

        sealed class ToChars : AltDecoder
        {
            public Encoding E;
            /// <summary>
            /// Decoding likewise keeps no state between calls.
            /// </summary>
            public override int GetCharCount(byte[] b, int i, int n) => E.GetCharCount(b, i, n);
            public override int GetChars(byte[] b, int i, int n, char[] c, int j) => E.GetChars(b, i, n, c, j);
        }
    }
}
