// Tests of the server-object jobs through AdgFactory and IAdgObject against the stand-in server:
// create, rename, move, duplicate, copy and remove objects; members; logical files over physical
// ones; definitions and typed DataSets; XML export and import; authorities; object locks;
// inspect and repair; the server monitor. Each test works in libraries of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Xml;
using CYRIVO.DataGate.Common;
using Xunit;

namespace CYRIVO.DataGate.Client.Tests
{
    /// <summary>
    /// xUnit builds one StandIn for the whole class and hands it to each test's constructor, so
    /// every test talks to the same server process and sees the catalog left by earlier tests. A
    /// new test must use library paths that no other test uses.
    /// </summary>
    public sealed class ServerObjectsTests : IClassFixture<StandIn>
    {
        /// <summary>
        /// The fixture is owned by xUnit, which disposes it after the last test of the class. This
        /// class only borrows it.
        /// </summary>
        readonly StandIn m_server;
        public ServerObjectsTests(StandIn server) { m_server = server; }

        // A physical file keyed by CUSTNO, duplicates allowed so that default records can repeat.
        static readonly string s_physical = FileDefs.Physical("allowed", FileDefs.Customer);

        /// <summary>
        /// The directory handle is disposed right after Create, so a test that needs the library
        /// later opens it again by path.
        /// </summary>
        static void Library(AdgConnection cn, string path)
        {
            using (var d = AdgFactory.NewDirectory(cn, path)) d.Create();
        }

        /// <summary>
        /// Returns an open handle that the caller owns; tests that only need the object on the
        /// server dispose it at once. Every file gets room for 5 members, which the definition test
        /// reads back as maxMembers.
        /// </summary>
        static IFileObject NewFile(AdgConnection cn, string path) => FileDefs.Create(cn, path, s_physical, 5);

        /// <summary>
        /// Sorting makes the assertions independent of the order in which the server lists child
        /// objects. OrderBy uses the default string comparer.
        /// </summary>
        static string[] Names(AdgConnection cn, string dir)
        {
            using (var d = AdgFactory.NewDirectory(cn, dir))
                return d.ChildObjects.Select(o => o.Basename).OrderBy(n => n).ToArray();
        }

        /// <summary>
        /// A fresh member handle per call means the count is read from the server after earlier
        /// handles on the same member were disposed.
        /// </summary>
        static long Active(AdgConnection cn, string member)
        {
            using (var m = AdgFactory.NewMember(cn, member)) return m.ActiveRecords;
        }

        /// <summary>
        /// Assert.Throws demands exactly dgException, not a derived type, and returns it. Tests
        /// then compare only the error number.
        /// </summary>
        static dgErrorNumber Error(Action a) => Assert.Throws<dgException>(a).Error;

        [Fact]
        public void Objects_are_created_renamed_moved_and_removed()
        {
            using (var cn = m_server.Open())
            {
                Library(cn, "/OBJA");
                using (var lib = AdgFactory.NewDirectory(cn, "/OBJA")) lib.CreateSubDirectory("SUB").Dispose();
                // Rename and MoveTo go through one handle, so the move applies to the renamed
                // CLIENT, and Text is set on the object at its new place.
                using (var f = NewFile(cn, "/OBJA/CUST"))
                {
                    f.Rename("CLIENT");
                    f.MoveTo("/OBJA/SUB");
                    f.Text = "moved";
                }
                Assert.Equal(new[] { "SUB" }, Names(cn, "/OBJA"));
                Assert.Equal(new[] { "CLIENT" }, Names(cn, "/OBJA/SUB"));
                // /OBJA still holds SUB and CLIENT here, so this Remove takes the whole tree with
                // it, as the check on the root shows.
                using (var lib = AdgFactory.NewDirectory(cn, "/OBJA")) lib.Remove();
                Assert.DoesNotContain("OBJA", Names(cn, "/"));
            }
        }

        [Fact]
        public void Existing_and_unknown_objects_are_refused()
        {
            using (var cn = m_server.Open())
            {
                Library(cn, "/OBJB");
                NewFile(cn, "/OBJB/ONE").Dispose();
                // The first create succeeded just above, so creating the same path again is
                // refused. Nothing is returned to dispose, because the call throws.
                Assert.Equal(dgErrorNumber.dgEmDUPOBJ, Error(() => NewFile(cn, "/OBJB/ONE")));
                // NewFile here only builds a handle for a path that has no object; the missing
                // file shows up when Rename runs.
                using (var f = AdgFactory.NewFile(cn, "/OBJB/NONE"))
                    Assert.Equal(dgErrorNumber.dgEmFNOTFND, Error(() => f.Rename("X")));
                // The file exists, so this refusal comes from the target library and not from the
                // file: directory not found rather than file not found.
                using (var f = AdgFactory.NewFile(cn, "/OBJB/ONE"))
                    Assert.Equal(dgErrorNumber.dgEmDNOTFND, Error(() => f.MoveTo("/NOLIB")));
            }
        }

        [Fact]
        public void Members_are_added_initialized_and_cleared()
        {
            using (var cn = m_server.Open())
            {
                Library(cn, "/MBRS");
                using (var f = NewFile(cn, "/MBRS/CUST"))
                {
                    using (var m = AdgFactory.NewMember(cn, "/MBRS/CUST/SECOND")) m.Create();
                    // The file already had a member named after the file, CUST, before SECOND was
                    // added, and the server lists them in that order.
                    Assert.Equal(new[] { "CUST", "SECOND" }, f.MemberObjects.Select(m => m.Basename).ToArray());
                    using (var m = AdgFactory.NewMember(cn, "/MBRS/CUST/SECOND"))
                        Assert.Equal(dgErrorNumber.dgEmDUPOBJ, Error(() => m.Create()));
                }
                using (var m = AdgFactory.NewMember(cn, "/MBRS/CUST/SECOND"))
                {
                    // The two calls add to each other: 3 active default records, then 2 deleted
                    // ones, as the reads on a new handle below show. Repeated default records are
                    // possible only because the definition allows duplicate keys.
                    m.Initialize(InitMemberOptions.WithDefaults, 3);
                    m.Initialize(InitMemberOptions.WithDeleted, 2);
                }
                using (var m = AdgFactory.NewMember(cn, "/MBRS/CUST/SECOND"))
                {
                    Assert.Equal(3, m.ActiveRecords);
                    Assert.Equal(2, m.DeletedRecords);
                    // Clear empties the member, and the read through a new handle afterwards shows
                    // that the empty state stays on the server.
                    m.Clear();
                    Assert.Equal(0, m.ActiveRecords);
                }
                Assert.Equal(0, Active(cn, "/MBRS/CUST/SECOND"));
            }
        }

        [Fact]
        public void Duplicate_and_copy_carry_members_and_data_as_asked()
        {
            using (var cn = m_server.Open())
            {
                Library(cn, "/DUPA");
                Library(cn, "/DUPB");
                using (var f = NewFile(cn, "/DUPA/CUST"))
                {
                    // With 4 default records in the source member, the counts below show which
                    // operations carry data. WITHDATA and COPIED keep 4, NODATA keeps the member
                    // but 0 records.
                    using (var m = AdgFactory.NewMember(cn, "/DUPA/CUST/CUST")) m.Initialize(InitMemberOptions.WithDefaults, 4);
                    f.Duplicate("/DUPA", "/DUPB", "WITHDATA", DuplicateOptions.Members | DuplicateOptions.Data);
                    f.Duplicate("/DUPA", "/DUPB", "NODATA", DuplicateOptions.Members);
                    f.Copy("/DUPB", "COPIED").Dispose();
                    // CreateFile makes NEWFILE on the fly and copies from the first member into a
                    // new member PART. With the numeric arguments given, PART ends with 2 records.
                    f.CopyData("/DUPB", "NEWFILE", "*FIRST", "PART", CopyDataOptions.CreateFile, 2, 3, 0).Dispose();
                }
                Assert.Equal(4, Active(cn, "/DUPB/WITHDATA/CUST"));
                Assert.Equal(0, Active(cn, "/DUPB/NODATA/CUST"));
                Assert.Equal(4, Active(cn, "/DUPB/COPIED/CUST"));
                Assert.Equal(2, Active(cn, "/DUPB/NEWFILE/PART"));
                using (var f = AdgFactory.NewFile(cn, "/DUPA/CUST"))
                    Assert.Equal(dgErrorNumber.dgEmFNOTFND, Error(() => f.CopyData("/DUPB", "ABSENT", "*FIRST", "X", 0, 0, 0, 0)));
            }
        }

        [Fact]
        public void A_logical_file_stands_over_its_physical_file()
        {
            // The logical definition names /LGL/CUST as its base, which is why this test must use
            // the library /LGL.
            string logical = FileDefs.Logical(FileDefs.Customer);
            using (var cn = m_server.Open())
            {
                Library(cn, "/LGL");
                NewFile(cn, "/LGL/CUST").Dispose();
                // The trailing argument sets BaseObjects before Create, linking the logical file
                // to the physical one.
                FileDefs.Create(cn, "/LGL/BYNAME", logical, 5, "/LGL/CUST").Dispose();
                using (var lf = AdgFactory.NewFile(cn, "/LGL/BYNAME"))
                {
                    // The subtype matches fileType='simple' in the logical definition.
                    Assert.Equal(AdgSubTypes.Simple, lf.AdgSubType);
                    Assert.Equal(new[] { "/LGL/CUST" }, lf.BaseObjects.ToArray());
                }
                using (var pf = new FileAdapter(cn, "/LGL/CUST"))
                {
                    pf.AccessMode = AccessMode.RWCD;
                    pf.OpenNewAdgDataSet(out AdgDataSet ds);
                    // Records go in as CARL, ANNA, BEN with CUSTNO 1, 2, 3, so neither arrival
                    // order nor key order matches name order.
                    foreach (var (no, name) in new[] { (1m, "CARL"), (2m, "ANNA"), (3m, "BEN") })
                    {
                        // Format index 0 is CUSTREC, the only format of the physical file.
                        var row = ds.PrepareRow(ds.GetFormatName(0));
                        row["CUSTNO"] = no; row["NAME"] = name;
                        pf.AddRecord(ds);
                    }
                }
                using (var lf = new FileAdapter(cn, "/LGL/BYNAME"))
                {
                    lf.AccessMode = AccessMode.Read;
                    lf.OpenNewAdgDataSet(out AdgDataSet ds);
                    var names = new List<string>();
                    try
                    {
                        // The loop has no exit condition and ends only when reading past the last
                        // record throws dgEaEOF. The filter lets any other error number escape and
                        // fail the test.
                        for (lf.ReadSequential(ds, ReadSequentialMode.First, LockRequest.Default); ; lf.ReadSequential(ds, ReadSequentialMode.Next, LockRequest.Default))
                            names.Add(ds.ActiveRow["NAME"].ToString().Trim());
                    }
                    catch (dgException e) when (e.Error == dgErrorNumber.dgEaEOF) { }
                    // ANNA, BEN, CARL can only come from reading by the logical file's NAME key.
                    // Trim removes any blank padding of the fixed 20-byte field.
                    Assert.Equal(new[] { "ANNA", "BEN", "CARL" }, names);
                }
                using (var pf = AdgFactory.NewFile(cn, "/LGL/CUST"))
                {
                    var dep = Assert.Single(pf.DependentObjects);
                    Assert.Equal("/LGL/BYNAME", dep.PathName);
                    // The physical file cannot go while the logical file depends on it. For that
                    // reason the removals below take the logical file first.
                    Assert.Equal(dgErrorNumber.dgEmHASDEPEND, Error(() => pf.Remove()));
                }
                using (var lf = AdgFactory.NewFile(cn, "/LGL/BYNAME")) lf.Remove();
                using (var pf = AdgFactory.NewFile(cn, "/LGL/CUST")) pf.Remove();
                // With the base file gone, a logical file over it can no longer be created.
                Assert.Equal(dgErrorNumber.dgErBASFILENOTFND, Error(() => FileDefs.Create(cn, "/LGL/ORPHAN", logical, 5, "/LGL/CUST")));
            }
        }

        [Fact]
        public void A_library_and_a_file_give_their_names_on_the_server()
        {
            using (var cn = m_server.Open())
            {
                Library(cn, "/NAMES");
                NewFile(cn, "/NAMES/CUST").Dispose();
                // The names checked are the last parts of the paths, in the same upper case.
                using (var lib = AdgFactory.NewDirectory(cn, "/NAMES")) Assert.Equal("NAMES", lib.NameOnServer);
                using (var f = AdgFactory.NewFile(cn, "/NAMES/CUST")) Assert.Equal("CUST", f.NameOnServer);
            }
        }

        [Fact]
        public void Files_of_one_layout_share_their_format_id_and_another_layout_differs()
        {
            using (var cn = m_server.Open())
            {
                Library(cn, "/LEVELS");
                NewFile(cn, "/LEVELS/ONE").Dispose();
                NewFile(cn, "/LEVELS/TWO").Dispose();
                // Same field names as the customer layout, but NAME is 30 bytes instead of 20.
                string wider = FileDefs.Field("CUSTNO", "<zonedField precision='5' scale='0'/>") + FileDefs.Field("NAME", "<charField byteLength='30'/>");
                FileDefs.Create(cn, "/LEVELS/WIDER", FileDefs.Physical("allowed", wider), 1).Dispose();
                // The local function opens and disposes its own handle per call. FormatIDs is
                // looked up by format name and cast to string for comparison.
                string Id(string file) { using (var f = AdgFactory.NewFile(cn, "/LEVELS/" + file)) return (string)f.FormatIDs["CUSTREC"]; }
                Assert.Equal(Id("ONE"), Id("TWO"));
                // ONE and TWO come from the same definition and get the same id. The wider NAME
                // field alone makes WIDER's id differ.
                Assert.NotEqual(Id("ONE"), Id("WIDER"));
            }
        }

        [Fact]
        public void A_definition_is_read_back_written_and_turned_into_a_typed_DataSet()
        {
            using (var cn = m_server.Open())
            {
                Library(cn, "/DEFS");
                NewFile(cn, "/DEFS/CUST").Dispose();
                using (var f = AdgFactory.NewFile(cn, "/DEFS/CUST"))
                {
                    // XPath can only match the namespaced fieldAttr elements through a prefix, so
                    // the field-attribute namespace is mapped to "a".
                    var ns = new XmlNamespaceManager(new NameTable());
                    ns.AddNamespace("a", "http://schema.cyrivo.com/DataGate/FieldTypeAttr");
                    var names = f.Definition.SelectNodes("//a:fieldAttr/@name", ns).Cast<XmlNode>().Select(n => n.Value);
                    Assert.Equal(new[] { "CUSTNO", "NAME" }, names.ToArray());
                    Assert.True(f.HasKeys);
                    // The 5 is the maxMembers value that NewFile put into the creation attributes.
                    Assert.Equal("5", f.CreationAttributes.DocumentElement.GetAttribute("maxMembers"));

                    // Definition and creation attributes go out as XML text and are read into a
                    // handle for a new path, so AGAIN is created with the same layout as CUST.
                    var def = new StringWriter();
                    var attr = new StringWriter();
                    using (var xw = XmlWriter.Create(def)) f.WriteDefinition(xw);
                    using (var xw = XmlWriter.Create(attr)) f.WriteCreationAttributes(xw);
                    using (var copy = AdgFactory.NewFile(cn, "/DEFS/AGAIN"))
                    {
                        using (var xr = XmlReader.Create(new StringReader(def.ToString()))) copy.ReadDefinition(xr);
                        using (var xr = XmlReader.Create(new StringReader(attr.ToString()))) copy.ReadCreationAttributes(xr);
                        copy.Create();
                    }

                    // The dynamic assembly exists only in memory (Run access) and supplies the
                    // module into which GenTypedDataSet emits its type.
                    var mb = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("TypedSets"), AssemblyBuilderAccess.Run).DefineDynamicModule("TypedSets");
                    Type t = f.GenTypedDataSet(mb, "CustSet", TypeAttributes.Public, DataSetOptions.OmitKeys);
                    var ds = (System.Data.DataSet)Activator.CreateInstance(t);
                    // The generated DataSet has one table per format, named CUSTREC, with a column
                    // for each field in definition order.
                    Assert.Equal(new[] { "CUSTNO", "NAME" }, ds.Tables["CUSTREC"].Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName).ToArray());
                }
                Assert.Contains("AGAIN", Names(cn, "/DEFS"));
                using (var f = AdgFactory.NewFile(cn, "/DEFS/BAD"))
                {
                    // The key names a field that the format lacks, so Create must fail. Any
                    // exception type is accepted, and no BAD object may be left behind.
                    f.Definition = FileDefs.Xml(FileDefs.Physical("allowed", FileDefs.Customer, "<keyInfo name='NOFIELD'/>"));
                    f.CreationAttributes = FileDefs.Xml("<fileCreateAttr xmlns='http://schema.cyrivo.com/DataGate/FileCreateAttr' maxMembers='5'/>");
                    Assert.ThrowsAny<Exception>(() => f.Create());
                }
                Assert.DoesNotContain("BAD", Names(cn, "/DEFS"));
            }
        }

        [Fact]
        public void An_object_tree_is_written_as_XML_and_read_back()
        {
            using (var cn = m_server.Open())
            {
                Library(cn, "/XOUT");
                Library(cn, "/XIN");
                NewFile(cn, "/XOUT/CUST").Dispose();
                using (var m = AdgFactory.NewMember(cn, "/XOUT/CUST/CUST")) m.Initialize(InitMemberOptions.WithDefaults, 2);
                // Exports the whole /XOUT library with the given options. The cast on null selects
                // the WriteXml overload that takes an XmlCancelEventHandler.
                string Export(XmlOptions options)
                {
                    var text = new StringWriter();
                    using (var lib = AdgFactory.NewDirectory(cn, "/XOUT"))
                    using (var xw = XmlWriter.Create(text)) lib.WriteXml(xw, options, (XmlCancelEventHandler)null);
                    return text.ToString();
                }
                // WithSubObjects carries the member data: the 2 default records reappear under
                // /XIN/FULL. WithFiles brings the file over with an empty member.
                string withData = Export(XmlOptions.WithSubObjects);
                string bare = Export(XmlOptions.WithFiles);
                Assert.Contains("CUSTREC", withData);

                var reports = new List<XmlCancelEventArgs>();
                // Each import creates a new directory under /XIN from the XML. The handler
                // collects the progress events, and at least one of them must report a created
                // object.
                using (var xr = XmlReader.Create(new StringReader(withData)))
                    AdgFactory.ReadXml(cn, "/XIN", AdgObjectTypes.Directory, "FULL", xr,
                        XmlOptions.WithSubObjects | XmlOptions.CreateObjects | XmlOptions.IgnoreDuplicates,
                        (o, e) => reports.Add(e)).Dispose();
                using (var xr = XmlReader.Create(new StringReader(bare)))
                    AdgFactory.ReadXml(cn, "/XIN", AdgObjectTypes.Directory, "BARE", xr,
                        XmlOptions.WithFiles | XmlOptions.CreateObjects).Dispose();
                Assert.Equal(2, Active(cn, "/XIN/FULL/CUST/CUST"));
                Assert.Equal(new[] { "CUST" }, Names(cn, "/XIN/BARE"));
                Assert.Equal(0, Active(cn, "/XIN/BARE/CUST/CUST"));
                Assert.Contains(reports, e => e.MessageID == XmlInfoMsgType.ObjectCreated);
                // Importing BARE a second time without IgnoreDuplicates finds the directory
                // already there and fails with the duplicate-object error.
                using (var xr = XmlReader.Create(new StringReader(bare)))
                    Assert.Equal(dgErrorNumber.dgEmDUPOBJ, Error(() => AdgFactory.ReadXml(cn, "/XIN", AdgObjectTypes.Directory, "BARE", xr,
                        XmlOptions.WithFiles | XmlOptions.CreateObjects)));
            }
        }

        [Fact]
        public void Authorities_are_granted_revoked_and_replaced()
        {
            using (var cn = m_server.Open())
            {
                Library(cn, "/AUTH");
                using (var lib = AdgFactory.NewDirectory(cn, "/AUTH"))
                {
                    // The owner of a new library is the user the connection signed on with.
                    Assert.Equal(StandIn.User, lib.Owner);
                    // Two grants to the same user merge into one entry carrying both flags, and
                    // one revoke of both flags removes the entry entirely.
                    lib.GrantAuthority("BOB", AuthorityTypes.Read);
                    lib.GrantAuthority("BOB", AuthorityTypes.Update);
                    Assert.Equal(AuthorityTypes.Read | AuthorityTypes.Update, lib.Authorities.Single(a => a.Username == "BOB").AuthorityType);
                    lib.RevokeAuthority("BOB", AuthorityTypes.Read | AuthorityTypes.Update);
                    Assert.DoesNotContain(lib.Authorities, a => a.Username == "BOB");
                    // Revoking from a user who holds no entry is an error, not a silent no-op.
                    Assert.Equal(dgErrorNumber.dgEmNONEXISTAUTH, Error(() => lib.RevokeAuthority("BOB", AuthorityTypes.Read)));
                    // Assigning the list replaces all entries at once. The true on the second
                    // entry marks it as a group account, as read back below.
                    lib.Authorities = new[] { new AuthorityEntry("*PUBLIC", AuthorityTypes.Exclude), new AuthorityEntry("STAFF", AuthorityTypes.Use, true) };
                }
                using (var lib = AdgFactory.NewDirectory(cn, "/AUTH"))
                {
                    // Read back through a new handle, so the entries come from the server in the
                    // order they were assigned.
                    var entries = lib.Authorities.ToArray();
                    Assert.Equal(new[] { "*PUBLIC", "STAFF" }, entries.Select(a => a.Username).ToArray());
                    Assert.True(entries[1].IsGroupAccount);
                    Assert.Equal("*NONE", lib.PrimaryGroup);
                }
            }
        }

        [Fact]
        public void An_object_lock_holds_off_other_connections_until_released()
        {
            using (var one = m_server.Open())
            using (var two = m_server.Open())
            {
                Library(one, "/LOCKS");
                NewFile(one, "/LOCKS/CUST").Dispose();
                using (var mine = AdgFactory.NewFile(one, "/LOCKS/CUST"))
                using (var theirs = AdgFactory.NewFile(two, "/LOCKS/CUST"))
                {
                    mine.Lock(ShareTypes.Exclusive, WaitOptions.Immediate, 0);
                    // HasLock answers per connection: the lock taken through one shows, and
                    // through two it does not.
                    Assert.True(mine.HasLock(ShareTypes.Exclusive));
                    Assert.False(theirs.HasLock(ShareTypes.Exclusive));
                    // While one holds the exclusive lock, every access from two is refused at
                    // once, whether it is a shared lock, a remove or opening a data set.
                    Assert.Equal(dgErrorNumber.dgEmBUSYOBJ, Error(() => theirs.Lock(ShareTypes.ShareRead, WaitOptions.Immediate, 0)));
                    Assert.Equal(dgErrorNumber.dgEmBUSYOBJ, Error(() => theirs.Remove()));
                    using (var adapter = new FileAdapter(two, "/LOCKS/CUST"))
                        Assert.Equal(dgErrorNumber.dgEmBUSYOBJ, Error(() => adapter.OpenNewAdgDataSet(out _)));

                    // The release comes from another thread after 300 ms. The definite wait below
                    // therefore blocks until the unlock instead of failing at once like the
                    // immediate requests above.
                    var release = new Thread(() => { Thread.Sleep(300); mine.Unlock(ShareTypes.Exclusive); });
                    release.Start();
                    theirs.Lock(ShareTypes.ShareRead, WaitOptions.Definite, 10);
                    // Join waits for the release thread to finish with mine before the test uses
                    // that handle again.
                    release.Join();
                    // Two shared-read locks live side by side. Exclusive is refused because two
                    // still holds its shared lock, and mine already gave up its exclusive lock, so
                    // unlocking it again finds nothing.
                    mine.Lock(ShareTypes.ShareRead, WaitOptions.Immediate, 0);
                    Assert.Equal(dgErrorNumber.dgEmBUSYOBJ, Error(() => mine.Lock(ShareTypes.Exclusive, WaitOptions.Immediate, 0)));
                    Assert.Equal(dgErrorNumber.dgEmLCKNOTFND, Error(() => mine.Unlock(ShareTypes.Exclusive)));
                }
            }
        }

        [Fact]
        public void Files_directories_and_the_catalog_are_inspected_and_repaired()
        {
            using (var cn = m_server.Open())
            {
                Library(cn, "/FIX");
                NewFile(cn, "/FIX/CUST").Dispose();
                using (var m = AdgFactory.NewMember(cn, "/FIX/CUST/CUST")) m.Initialize(InitMemberOptions.WithDefaults, 3);
                var messages = new List<string>();
                using (var f = AdgFactory.NewFile(cn, "/FIX/CUST"))
                {
                    // The message "3 active" reflects the 3 default records written just above.
                    // The error count comes back through the out parameter.
                    f.InspectFile(InspectFileParts.Leaf, InspectFileOutput.Ascii, out int errors, messages.Add);
                    Assert.Equal(0, errors);
                    Assert.Contains(messages, s => s.Contains("3 active"));
                    messages.Clear();
                    f.RepairFile(RepairOptions.ForceRebuild, messages.Add);
                    Assert.Contains(messages, s => s.Contains("rebuilt"));
                }
                messages.Clear();
                // Repairing a library rebuilds the members under it and reports each one by its
                // full path.
                using (var lib = AdgFactory.NewDirectory(cn, "/FIX")) lib.RepairObjects(RepairOptions.ForceRebuild, messages.Add);
                Assert.Contains(messages, s => s.Contains("/FIX/CUST/CUST"));
                using (var f = AdgFactory.NewFile(cn, "/FIX/NONE"))
                    Assert.Equal(dgErrorNumber.dgEmFNOTFND, Error(() => f.InspectFile(InspectFileParts.Leaf, InspectFileOutput.None, out _, null)));

                messages.Clear();
                // RepairCatalog signs on from a profile and not from an open connection.
                RepairCatalog.Repair(m_server.Profile(), RepairOptions.Verbose, messages.Add);
                Assert.Contains(messages, s => s.Contains("objects checked"));
                // Profile returns a new object per call, so changing the user here leaves the
                // other profiles alone. StandIn accepts only its own user, so this sign-on is
                // refused.
                var wrong = m_server.Profile();
                wrong.User = "INTRUDER";
                Assert.ThrowsAny<dgException>(() => RepairCatalog.Repair(wrong, RepairOptions.None, null));
            }
        }

        [Fact]
        public void The_monitor_lists_clients_locks_and_open_members_and_ends_a_client()
        {
            using (var cn = m_server.Open())
            using (var other = m_server.Open())
            {
                Library(cn, "/MON");
                NewFile(cn, "/MON/CUST").Dispose();
                // The handle is disposed at once, yet the lock stays held by the other connection;
                // the monitor finds it below.
                using (var lib = AdgFactory.NewDirectory(other, "/MON")) lib.Lock(ShareTypes.ShareRead, WaitOptions.Immediate, 0);
                IClientMonitor victim;
                using (var adapter = new FileAdapter(other, "/MON/CUST"))
                {
                    // Opening the data set keeps the file's member open while the monitor lists
                    // clients, locks and open members.
                    adapter.OpenNewAdgDataSet(out AdgDataSet ds);
                    var monitor = cn.Monitor;
                    var clients = monitor.ActiveClients.ToArray();
                    // Both connections of this test count; clients that other tests opened on the
                    // same server may add to the total.
                    Assert.True(clients.Length >= 2);
                    Assert.Contains(clients, c => (c.ValidFields & 0x20) != 0);
                    // Exactly one lock entry is on /MON, and it is the shared read taken above.
                    var lck = Assert.Single(monitor.LocksHeld, l => l.Path == "/MON");
                    Assert.Equal(1, lck.ShareRead);
                    Assert.Contains(monitor.OpenMembers, m => m.Path == "/MON/CUST/CUST");

                    // The client holding the /MON lock is the other connection, whose one open
                    // file is the adapter's.
                    victim = clients.Single(c => c.CurrentLocks.Any(l => l.Path == "/MON"));
                    Assert.Single(victim.CurrentOpenFiles);
                }
                // Kill runs after the adapter is disposed. The pause gives the server time to end
                // the client before the other connection's next request, which must fail.
                victim.Kill(0);
                Thread.Sleep(300);
                Assert.ThrowsAny<Exception>(() => { using (var lib = AdgFactory.NewDirectory(other, "/MON")) _ = lib.Text; });
                // CacheData is turned off before the locks are listed again. The assertion then
                // expects the killed client's lock on /MON to be gone.
                cn.Monitor.CacheData = false;
                Assert.DoesNotContain(cn.Monitor.LocksHeld, l => l.Path == "/MON");
            }
        }
    }
}
