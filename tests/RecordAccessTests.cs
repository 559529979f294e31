// Tests of record access through FileAdapter against the stand-in server: sequential, keyed, RRN
// and range reads and seeks, writes, changes and deletes, record locks between two connections,
// blocked reads and writes, and the errors these rest on. Each test works in a library of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;
using Xunit;

namespace CYRIVO.DataGate.Client.Tests
{
    /// <summary>
    /// The class fixture is one server object shared by every test in the class; each test opens
    /// its own connections from it and disposes them before it ends.
    /// </summary>
    public sealed class RecordAccessTests : IClassFixture<StandIn>
    {
        readonly StandIn m_server;
        public RecordAccessTests(StandIn server) { m_server = server; }

        /// <summary>
        /// This counter is shared by all tests and feeds library names. Interlocked.Increment hands
        /// each caller a distinct number even when calls overlap, so the first library is /REC1,
        /// the next /REC2, and no test sees another's records.
        /// </summary>
        static int s_library;

        /// <summary>Creates a library and a physical file in it keyed by CUSTNO (or by the keys given); dupKeys is 'none' (unique) or 'allowed'. Returns the file's path.</summary>
        static string NewFile(AdgConnection cn, string dupKeys = "none", string keys = "<keyInfo name='CUSTNO'/>")
        {
            // With the counter at 6 this yields "/REC7", so the file path returned below is
            // "/REC7/CUST".
            string lib = "/REC" + Interlocked.Increment(ref s_library);
            using (var d = AdgFactory.NewDirectory(cn, lib)) d.Create();
            // The value FileDefs.Create returns is disposed at once; only the file it leaves on
            // the server is used afterwards, by path.
            FileDefs.Create(cn, lib + "/CUST", FileDefs.Physical(dupKeys, FileDefs.Customer, keys), 1).Dispose();
            return lib + "/CUST";
        }

        static FileAdapter Open(AdgConnection cn, string path, AccessMode mode, out AdgDataSet ds, int blockingFactor = 0)
        {
            // Zero stands for "leave the default", so the blocking factor is only set when a
            // caller asks for one, and it is set before OpenNewAdgDataSet opens the file and hands
            // back the data set that the other helpers fill and read.
            var a = new FileAdapter(cn, path) { AccessMode = mode };
            if (blockingFactor != 0) a.OpenAttributes.BlockingFactor = blockingFactor;
            a.OpenNewAdgDataSet(out ds);
            return a;
        }

        static void Add(FileAdapter a, AdgDataSet ds, params int[] numbers)
        {
            // Each number n becomes a record with CUSTNO n and NAME "N" + n, written in the order
            // given; for example 3, 1, 2 writes N3, N1, N2 in that order, which the arrival-order
            // read relies on.
            foreach (int n in numbers) Add(a, ds, n, "N" + n);
        }

        static void Add(FileAdapter a, AdgDataSet ds, int n, string name)
        {
            // PrepareRow sets up an empty row of the CUSTREC format; its fields are filled and
            // AddRecord then writes that row as a new record.
            var row = ds.PrepareRow("CUSTREC");
            row["CUSTNO"] = (decimal)n;
            row["NAME"] = name;
            a.AddRecord(ds);
        }

        /// <summary>A key of CUSTNO alone, or of CUSTNO and NAME where the file is keyed by both.</summary>
        static AdgKeyTable Key(AdgDataSet ds, int n, string name = null)
        {
            var k = ds.NewKeyTable("CUSTREC");
            // KeyPartCount tells how many leading key fields take part. With one part, only CUSTNO
            // is compared, so the key matches every record with that number when duplicates are
            // allowed.
            k.KeyPartCount = name == null ? 1 : 2;
            k.Row["CUSTNO"] = (decimal)n;
            if (name != null) k.Row["NAME"] = name;
            return k;
        }

        /// <summary>
        /// The field holds a boxed decimal, so it is unboxed as decimal first and then converted. A
        /// direct (int) cast of the object would throw InvalidCastException.
        /// </summary>
        static int No(AdgDataSet ds) => (int)(decimal)ds.ActiveRow["CUSTNO"];

        /// <summary>
        /// Trailing blanks are trimmed so the value compares equal to the shorter string that was
        /// written.
        /// </summary>
        static string Name(AdgDataSet ds) => ds.ActiveRow["NAME"].ToString().TrimEnd();

        /// <summary>Reads with 'first' and then 'next' until end of file; returns the keys read.</summary>
        static List<int> ReadAll(FileAdapter a, AdgDataSet ds, ReadSequentialMode first = ReadSequentialMode.First,
            ReadSequentialMode next = ReadSequentialMode.Next)
        {
            var read = new List<int>();
            // The first read is not wrapped in Error, so an empty file makes it throw. The loop
            // then records each key and stops on the first failed read, which must be end of file.
            a.ReadSequential(ds, first, LockRequest.NoLock);
            while (true)
            {
                read.Add(No(ds));
                // Any error other than dgEaEOF fails the assertion rather than ending the list
                // quietly.
                if (Error(() => a.ReadSequential(ds, next, LockRequest.NoLock)) is dgErrorNumber e)
                {
                    Assert.Equal(dgErrorNumber.dgEaEOF, e);
                    return read;
                }
            }
        }

        static dgErrorNumber? Error(Action action)
        {
            // Returns null when the action succeeds and the error number of a dgException when it
            // fails. Any other exception passes through to the test.
            try { action(); return null; }
            catch (dgException e) { return e.Error; }
        }

        [Fact]
        public void Sequential_reads_follow_key_or_arrival_order_and_end_at_end_of_file()
        {
            using (var cn = m_server.Open())
            {
                string path = NewFile(cn);
                using (var a = Open(cn, path, AccessMode.RWCD, out var ds))
                {
                    // Keys are written out of order so that key order 1, 2, 3 differs from arrival
                    // order 3, 1, 2.
                    Add(a, ds, 3, 1, 2);
                    Assert.Equal(3, a.RecordCount);
                    Assert.Equal(new[] { 1, 2, 3 }, ReadAll(a, ds));
                    Assert.Equal(new[] { 3, 2, 1 }, ReadAll(a, ds, ReadSequentialMode.Last, ReadSequentialMode.Previous));
                    a.ReadSequential(ds, ReadSequentialMode.First, LockRequest.NoLock);
                    a.ReadSequential(ds, ReadSequentialMode.Next, LockRequest.NoLock);
                    // Current reads the record last positioned on again: after First (1) and Next
                    // (2) it is record 2.
                    a.ReadSequential(ds, ReadSequentialMode.Current, LockRequest.NoLock);
                    Assert.Equal(2, No(ds));
                    Assert.Equal("N2", Name(ds));
                    // Key 2 was the third record written, so its relative record number is 3 even
                    // though it is second in key order.
                    Assert.Equal(3, a.RRN);
                }
                // A read-only open with the Arrival flag walks records in write order, ignoring
                // the key.
                using (var a = Open(cn, path, AccessMode.Read | AccessMode.Arrival, out var ds))
                    Assert.Equal(new[] { 3, 1, 2 }, ReadAll(a, ds));
            }
        }

        [Fact]
        public void Keyed_reads_and_seeks_find_equal_greater_and_partial_keys_or_report_not_found()
        {
            // The key is CUSTNO ascending and then NAME descending, with duplicates allowed. The
            // writes below give RRN 1 = 10, RRN 2 = 30, RRN 3 = 20/A and RRN 4 = 20/B.
            using (var cn = m_server.Open())
            using (var a = Open(cn, NewFile(cn, "allowed", "<keyInfo name='CUSTNO'/><keyInfo name='NAME' descending='true'/>"), AccessMode.RWCD, out var ds))
            {
                Add(a, ds, 10, 30);
                Add(a, ds, 20, "A");
                Add(a, ds, 20, "B");
                a.ReadRandomKey(ds, ReadRandomMode.Equal, LockRequest.NoLock, Key(ds, 30));
                Assert.Equal(30, No(ds));
                // Greater than 10 skips 10 and finds the next key, 20. GTEQ 25 then lands on 30,
                // because there is no 25.
                a.ReadRandomKey(ds, ReadRandomMode.Greater, LockRequest.NoLock, Key(ds, 10));
                Assert.Equal(20, No(ds));
                a.ReadRandomKey(ds, ReadRandomMode.GTEQ, LockRequest.NoLock, Key(ds, 25));
                Assert.Equal(30, No(ds));
                Assert.Equal(dgErrorNumber.dgEaNOTFND, Error(() => a.ReadRandomKey(ds, ReadRandomMode.Equal, LockRequest.NoLock, Key(ds, 25))));
                // Nothing has a key above 30, so Greater reports dgEaNOTFND, the same as an Equal
                // search for the missing 25.
                Assert.Equal(dgErrorNumber.dgEaNOTFND, Error(() => a.ReadRandomKey(ds, ReadRandomMode.Greater, LockRequest.NoLock, Key(ds, 30))));

                // Both records of CUSTNO 20, NAME descending; no third one reads as end of file.
                a.SeekKey(SeekMode.SetLL, Key(ds, 20));
                // NAME is descending, so after SetLL on the partial key 20 the first NextEqual
                // reads 20/B (RRN 4) and the second reads 20/A (RRN 3).
                a.ReadSequentialEqual(ds, ReadEqualMode.NextEqual, LockRequest.NoLock, Key(ds, 20));
                long first = a.RRN;
                a.ReadSequentialEqual(ds, ReadEqualMode.NextEqual, LockRequest.NoLock, Key(ds, 20));
                Assert.Equal(new[] { 4L, 3L }, new[] { first, a.RRN });
                Assert.Equal(dgErrorNumber.dgEaEOF, Error(() => a.ReadSequentialEqual(ds, ReadEqualMode.NextEqual, LockRequest.NoLock, Key(ds, 20))));
                // Giving both key parts selects one record exactly: 20/A, at RRN 3.
                a.ReadRandomKey(ds, ReadRandomMode.Equal, LockRequest.NoLock, Key(ds, 20, "A"));
                Assert.Equal(3, a.RRN);

                // SetGT with the partial key 20 positions past both records of 20, so Next reads
                // 30.
                a.SeekKey(SeekMode.SetGT, Key(ds, 20));
                a.ReadSequential(ds, ReadSequentialMode.Next, LockRequest.NoLock);
                Assert.Equal(30, No(ds));
                // SetLL on the missing key 15 still positions, just before the next higher key,
                // and ExactSeek reports that no record matched. Next therefore reads 20.
                a.SeekKey(SeekMode.SetLL, Key(ds, 15));
                Assert.False(a.ExactSeek);
                a.ReadSequential(ds, ReadSequentialMode.Next, LockRequest.NoLock);
                Assert.Equal(20, No(ds));
                // Unlike SetLL, a seek with SeekMode.Equal needs the key to exist, and fails with
                // dgEaNOTFND for 15.
                Assert.Equal(dgErrorNumber.dgEaNOTFND, Error(() => a.SeekKey(SeekMode.Equal, Key(ds, 15))));

                // CheckKey only tests whether a key exists: it returns quietly for 10 and throws
                // dgEaNOTFND for 11.
                a.CheckKey(Key(ds, 10));
                Assert.Equal(dgErrorNumber.dgEaNOTFND, Error(() => a.CheckKey(Key(ds, 11))));

                // A partial key deletes the first record of its key.
                a.DeleteKey(Key(ds, 20));
                // With NAME descending, the first record under key 20 is 20/B, so that one is gone
                // and 20/A remains.
                Assert.Equal(dgErrorNumber.dgEaNOTFND, Error(() => a.CheckKey(Key(ds, 20, "B"))));
                a.CheckKey(Key(ds, 20, "A"));
            }
        }

        [Fact]
        public void Records_are_read_changed_and_deleted_by_relative_record_number()
        {
            using (var cn = m_server.Open())
            using (var a = Open(cn, NewFile(cn), AccessMode.RWCD, out var ds))
            {
                // The three records take RRNs 1, 2 and 3, holding keys 5, 6 and 7.
                Add(a, ds, 5, 6, 7);
                a.ReadRandomRRN(ds, ReadRandomMode.Equal, LockRequest.NoLock, 2);
                Assert.Equal(6, No(ds));

                // The record is read with a write lock before ChangeRRN updates it.
                a.ReadRandomRRN(ds, ReadRandomMode.Equal, LockRequest.Write, 1);
                ds.ActiveRow["NAME"] = "Changed";
                a.ChangeRRN(ds, 1);
                a.DeleteRRN(2);
                // A deleted slot reports dgEaRECDEL, while an RRN beyond the file reports
                // dgEaNOTFND.
                Assert.Equal(dgErrorNumber.dgEaRECDEL, Error(() => a.ReadRandomRRN(ds, ReadRandomMode.Equal, LockRequest.NoLock, 2)));
                Assert.Equal(dgErrorNumber.dgEaNOTFND, Error(() => a.ReadRandomRRN(ds, ReadRandomMode.Equal, LockRequest.NoLock, 9)));
                // RecordCount counts live records (2). FileLength still counts the deleted slot
                // (3).
                Assert.Equal(new[] { 2L, 3L }, new[] { a.RecordCount, a.FileLength });

                // The deleted record's place is used again.
                ds.PrepareRow("CUSTREC");
                // After PrepareRow, ActiveRow is the newly prepared row, so these assignments fill
                // the record that ReuseRRN writes into slot 2.
                ds.ActiveRow["CUSTNO"] = 8m;
                ds.ActiveRow["NAME"] = "Reused";
                a.ReuseRRN(ds, 2);
                a.ReadRandomRRN(ds, ReadRandomMode.Equal, LockRequest.NoLock, 2);
                Assert.Equal("Reused", Name(ds));

                // A seek with SeekMode.Equal positions before RRN 1, so the following Next reads
                // record 1 itself and not the one after it.
                a.SeekRRN(SeekMode.Equal, 1);
                a.ReadSequential(ds, ReadSequentialMode.Next, LockRequest.NoLock);
                Assert.Equal("Changed", Name(ds));
                Assert.Equal(1, a.RRN);
                // Reusing slot 2 brings the live count back to 3.
                Assert.Equal(3, a.RecordCount);
            }
        }

        [Fact]
        public void Ranges_are_read_seeked_and_deleted_within_their_bounds()
        {
            using (var cn = m_server.Open())
            using (var a = Open(cn, NewFile(cn), AccessMode.RWCD, out var ds))
            {
                Add(a, ds, 1, 2, 3, 4, 5, 6);
                // The range excludes 2 and includes 5, so the first read gives 3. Next then
                // continues within the bounds until it fails past 5, giving 3, 4, 5.
                a.ReadRange(ds, RangeMode.First, LockRequest.NoLock, Key(ds, 2), RangeFirst.Exclude, Key(ds, 5), RangeLast.Include);
                var read = new List<int> { No(ds) };
                while (Error(() => a.ReadSequential(ds, ReadSequentialMode.Next, LockRequest.NoLock)) == null) read.Add(No(ds));
                Assert.Equal(new[] { 3, 4, 5 }, read);

                // RangeMode.Last reads from the top of the range. With 5 excluded, that is 4.
                a.ReadRange(ds, RangeMode.Last, LockRequest.NoLock, Key(ds, 2), RangeFirst.Include, Key(ds, 5), RangeLast.Exclude);
                Assert.Equal(4, No(ds));
                // Between an excluded 2 and an excluded 3 there is no key, so the range read fails
                // with dgEaNOTFND.
                Assert.Equal(dgErrorNumber.dgEaNOTFND, Error(() => a.ReadRange(ds, RangeMode.First, LockRequest.NoLock,
                    Key(ds, 2), RangeFirst.Exclude, Key(ds, 3), RangeLast.Exclude)));

                // SameAsFirst makes the upper bound equal to the lower one, so the range holds
                // only key 4 and the second read hits end of file.
                a.SeekRange(RangeMode.First, Key(ds, 4), RangeFirst.Include, Key(ds, 4), RangeLast.SameAsFirst);
                a.ReadSequential(ds, ReadSequentialMode.Next, LockRequest.NoLock);
                Assert.Equal(4, No(ds));
                Assert.Equal(dgErrorNumber.dgEaEOF, Error(() => a.ReadSequential(ds, ReadSequentialMode.Next, LockRequest.NoLock)));

                // With RangeLast.Bottom, the range runs from 2 inclusive to the end of the file.
                // Records 2 to 6 are deleted and only 1 is left; the test shows the last key of 0
                // does not narrow the range.
                a.DeleteRange(Key(ds, 2), RangeFirst.Include, Key(ds, 0), RangeLast.Bottom);
                Assert.Equal(new[] { 1 }, ReadAll(a, ds));
            }
        }

        [Fact]
        public void Records_are_written_from_rows_and_xml_changed_and_deleted_and_unique_keys_hold()
        {
            using (var cn = m_server.Open())
            using (var a = Open(cn, NewFile(cn), AccessMode.RWCD, out var ds))
            {
                Add(a, ds, 1, 2, 3);
                using (var xr = XmlReader.Create(new StringReader("<fmt0 f0='4' f1='From XML'/>")))
                {
                    // MoveToContent places the reader on the element before AddRecord reads it.
                    // The attributes f0 and f1 end up as CUSTNO 4 and NAME, as the read below
                    // checks.
                    xr.MoveToContent();
                    a.AddRecord(xr, ds);
                }
                a.ReadRandomKey(ds, ReadRandomMode.Equal, LockRequest.NoLock, Key(ds, 4));
                Assert.Equal("From XML", Name(ds));

                // The file takes unique keys, so writing 2 a second time fails with dgEaDUPKEY.
                Assert.Equal(dgErrorNumber.dgEaDUPKEY, Error(() => Add(a, ds, 2)));
                a.ReadRandomKey(ds, ReadRandomMode.Equal, LockRequest.Write, Key(ds, 1));
                ds.ActiveRow["CUSTNO"] = 3m;
                // Changing record 1's key to the existing 3 is refused the same way as a duplicate
                // write.
                Assert.Equal(dgErrorNumber.dgEaDUPKEY, Error(() => a.ChangeCurrent(ds)));
                // The record is read again with a write lock before the next change. The change to
                // the free key 9 then succeeds.
                a.ReadRandomKey(ds, ReadRandomMode.Equal, LockRequest.Write, Key(ds, 1));
                ds.ActiveRow["CUSTNO"] = 9m;
                a.ChangeCurrent(ds);

                a.ReadRandomKey(ds, ReadRandomMode.Equal, LockRequest.Write, Key(ds, 2));
                // DeleteCurrent removes the record just read and locked (key 2). DeleteKey removes
                // key 3 without reading it first, and a second delete of 3 finds nothing.
                a.DeleteCurrent();
                a.DeleteKey(Key(ds, 3));
                Assert.Equal(dgErrorNumber.dgEaNOTFND, Error(() => a.DeleteKey(Key(ds, 3))));
                Assert.Equal(new[] { 4, 9 }, ReadAll(a, ds));

                // After DeleteAllRecords, First reports end of file rather than returning a
                // record.
                a.DeleteAllRecords();
                Assert.Equal(0, a.RecordCount);
                Assert.Equal(dgErrorNumber.dgEaEOF, Error(() => a.ReadSequential(ds, ReadSequentialMode.First, LockRequest.NoLock)));
            }
        }

        [Fact]
        public void A_record_locked_by_one_connection_is_refused_to_another_until_released()
        {
            using (var cn1 = m_server.Open())
            using (var cn2 = m_server.Open())
            {
                string path = NewFile(cn1);
                using (var a1 = Open(cn1, path, AccessMode.RWCD, out var ds1))
                using (var a2 = Open(cn2, path, AccessMode.RWCD, out var ds2))
                {
                    Add(a1, ds1, 1, 2);
                    // A write lock held through the first connection blocks the second from both
                    // locking and deleting the record, but a NoLock read still succeeds.
                    a1.ReadRandomKey(ds1, ReadRandomMode.Equal, LockRequest.Write, Key(ds1, 1));
                    Assert.Equal(dgErrorNumber.dgEaBUSYREC, Error(() => a2.ReadRandomKey(ds2, ReadRandomMode.Equal, LockRequest.Write, Key(ds2, 1))));
                    Assert.Equal(dgErrorNumber.dgEaBUSYREC, Error(() => a2.DeleteRRN(1)));
                    a2.ReadRandomKey(ds2, ReadRandomMode.Equal, LockRequest.NoLock, Key(ds2, 1));
                    // ReleaseCurrent frees the lock on the current record, after which the second
                    // connection can lock it.
                    a1.ReleaseCurrent();
                    a2.ReadRandomKey(ds2, ReadRandomMode.Equal, LockRequest.Write, Key(ds2, 1));

                    a1.ReadRandomRRN(ds1, ReadRandomMode.Equal, LockRequest.Write, 2);
                    Assert.Equal(dgErrorNumber.dgEaBUSYREC, Error(() => a2.ReadRandomRRN(ds2, ReadRandomMode.Equal, LockRequest.Write, 2)));
                    // ReleaseRRN frees a lock by record number. The delete from the other
                    // connection then succeeds where it would have got dgEaBUSYREC.
                    a1.ReleaseRRN(LockRequest.Write, 2);
                    a2.DeleteRRN(2);
                }
            }
        }

        [Fact]
        public void A_file_opened_for_reading_refuses_writes_changes_and_deletes()
        {
            using (var cn = m_server.Open())
            {
                string path = NewFile(cn);
                // The record is written through a writable adapter that is closed before the
                // read-only one opens.
                using (var a = Open(cn, path, AccessMode.RWCD, out var ds)) Add(a, ds, 1);
                // This adapter is opened by CreateDataSet and Open instead of the helper, with
                // Read access only.
                using (var a = new FileAdapter(cn, path) { AccessMode = AccessMode.Read })
                {
                    AdgDataSet ds = a.CreateDataSet();
                    a.Open(ds);
                    // Writes, changes and deletes all fail with dgEaBADACCESS, while the read in
                    // between succeeds. RecordCount confirms nothing changed.
                    Assert.Equal(dgErrorNumber.dgEaBADACCESS, Error(() => Add(a, ds, 2)));
                    a.ReadRandomKey(ds, ReadRandomMode.Equal, LockRequest.Default, Key(ds, 1));
                    Assert.Equal(dgErrorNumber.dgEaBADACCESS, Error(() => a.ChangeCurrent(ds)));
                    Assert.Equal(dgErrorNumber.dgEaBADACCESS, Error(() => a.DeleteCurrent()));
                    Assert.Equal(1, a.RecordCount);
                }
            }
        }

        [Fact]
        public void An_adapter_dropped_open_sends_nothing_when_finalized_so_the_next_calls_get_their_own_replies()
        {
            using (var cn = m_server.Open())
            {
                // The library is the path up to its last slash: "/REC7/CUST" gives "/REC7".
                string path = NewFile(cn), lib = path.Substring(0, path.LastIndexOf('/'));
                using (var f = AdgFactory.NewFile(cn, path))
                {
                    // A copy from an absent file gives a known error, dgEmFNOTFND, which the same
                    // call must give again after finalization.
                    Assert.Equal(dgErrorNumber.dgEmFNOTFND, Error(() => f.CopyData(lib, "ABSENT", "*FIRST", "X", 0, 0, 0, 0)));
                    // The adapter is opened on a thread that then ends and is never disposed. No
                    // reference to it stays in this method, so GC.Collect and
                    // WaitForPendingFinalizers can run its finalizer.
                    var drop = new Thread(() => Open(cn, path, AccessMode.Read, out _));
                    drop.Start();
                    drop.Join();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    Assert.Equal(dgErrorNumber.dgEmFNOTFND, Error(() => f.CopyData(lib, "ABSENT", "*FIRST", "X", 0, 0, 0, 0)));
                    // A different call must get its own, different error (dgEmMNOTFND), showing
                    // that each reply still matches its request on the shared connection.
                    Assert.Equal(dgErrorNumber.dgEmMNOTFND, Error(() => f.CopyData(lib, "NEW", "NOSUCH", "X", CopyDataOptions.CreateFile, 0, 0, 0)));
                }
            }
        }

        // A format of ORDNO and one text field; the logical file's format has the key.
        static string OrderFormat(string name, string text, bool keyed) =>
            FileDefs.Format(name, FileDefs.Field("ORDNO", "<zonedField precision='5' scale='0'/>") + FileDefs.Field(text, "<charField byteLength='10'/>"),
                keyed ? "<keyInfo name='ORDNO'/>" : null);

        [Fact]
        public void A_multi_format_file_reads_each_record_in_its_format_and_a_set_format_limits_reads_and_writes()
        {
            using (var cn = m_server.Open())
            {
                string lib = "/REC" + Interlocked.Increment(ref s_library);
                using (var d = AdgFactory.NewDirectory(cn, lib)) d.Create();
                foreach (var (file, format, text) in new[] { ("ORDHDR", "HDRREC", "CUST"), ("ORDLIN", "LINREC", "ITEM") })
                {
                    // Each physical file has one keyed format (ORDNO plus one text field) and
                    // allows duplicate keys.
                    FileDefs.Create(cn, lib + "/" + file, "<fileDef xmlns='http://schema.cyrivo.com/DataGate/FileDef' fileType='physical' dupKeys='allowed'>"
                        + OrderFormat(format, text, true) + "</fileDef>", 1).Dispose();
                    using (var a = Open(cn, lib + "/" + file, AccessMode.RWCD, out var ds))
                        foreach (var (no, value) in file == "ORDHDR" ? new[] { (2, "Ben"), (1, "Anna") } : new[] { (1, "Apples"), (2, "Bread"), (1, "Cheese") })
                        {
                            var row = ds.PrepareRow(format);
                            row["ORDNO"] = (decimal)no;
                            row[text] = value;
                            a.AddRecord(ds);
                        }
                }
                // The multi-format logical file lists its base files with unkeyed formats, then
                // its own keyed formats. The last two arguments name the same base files.
                FileDefs.Create(cn, lib + "/ORDERS", "<fileDef xmlns='http://schema.cyrivo.com/DataGate/FileDef' fileType='multiformat' dupKeys='allowed'><baseFiles>"
                    + "<baseFile name='" + lib + "/ORDHDR'>" + OrderFormat("HDRREC", "CUST", false) + "</baseFile>"
                    + "<baseFile name='" + lib + "/ORDLIN'>" + OrderFormat("LINREC", "ITEM", false) + "</baseFile></baseFiles>"
                    + OrderFormat("HDRREC", "CUST", true) + OrderFormat("LINREC", "ITEM", true) + "</fileDef>", 1, lib + "/ORDHDR", lib + "/ORDLIN").Dispose();
                using (var a = Open(cn, lib + "/ORDERS", AccessMode.Read, out var ds))
                {
                    // Format indexes follow the order of the formats in the definition: HDRREC is
                    // 0 and LINREC is 1.
                    Assert.Equal(new[] { "HDRREC", "LINREC" }, new[] { a.GetFormatName(0), a.GetFormatName(1) });
                    var read = new List<string>();
                    a.ReadSequential(ds, ReadSequentialMode.First, LockRequest.NoLock);
                    // Column 1 is the text field in either format, since ORDNO is first in both.
                    do read.Add(ds.CurrentFormatName + " " + ds.ActiveRow[1].ToString().TrimEnd());
                    while (Error(() => a.ReadSequential(ds, ReadSequentialMode.Next, LockRequest.NoLock)) == null);
                    // The expected order merges both files by ORDNO. Within one key, the header
                    // comes before its lines, and the lines keep their write order.
                    Assert.Equal(new[] { "HDRREC Anna", "LINREC Apples", "LINREC Cheese", "HDRREC Ben", "LINREC Bread" }, read);

                    var key = ds.NewKeyTable("LINREC");
                    key.KeyPartCount = 1;
                    key.Row["ORDNO"] = 2m;
                    // With LINREC set, a key read for order 2 returns the line record and not the
                    // header.
                    a.SetFormat("LINREC");
                    a.ReadRandomKey(ds, ReadRandomMode.Equal, LockRequest.NoLock, key);
                    Assert.Equal("Bread", ds.ActiveRow["ITEM"].ToString().TrimEnd());
                    Assert.Equal(dgErrorNumber.dgEaEOF, Error(() => a.ReadSequential(ds, ReadSequentialMode.Next, LockRequest.NoLock)));
                    a.ResetFormat();
                    // After ResetFormat, the same key finds the header record, which comes first
                    // under ORDNO 2.
                    a.ReadRandomKey(ds, ReadRandomMode.Equal, LockRequest.NoLock, key);
                    Assert.Equal("HDRREC", ds.CurrentFormatName);
                    // With no format set, a write to the multi-format file fails with
                    // dgEaNEEDFRMT, and setting an unknown format fails with dgEaBADFRMT.
                    Assert.Equal(dgErrorNumber.dgEaNEEDFRMT, Error(() => a.AddRecord(ds)));
                    Assert.Equal(dgErrorNumber.dgEaBADFRMT, Error(() => a.SetFormat("NOSUCH")));
                }
            }
        }

        [Fact]
        public void A_simple_query_selects_records_and_orders_them_by_its_own_keys()
        {
            using (var cn = m_server.Open())
            {
                string path = NewFile(cn);
                using (var a = Open(cn, path, AccessMode.RWCD, out var ds))
                {
                    Add(a, ds, 1, "Berg");
                    Add(a, ds, 2, "Okafor");
                    Add(a, ds, 3, "Diaz");
                    Add(a, ds, 4, "Adams");
                }
                using (var a = new FileAdapter(cn, path))
                {
                    AdgDataSet ds = null;
                    // The query creates the data set, passed in as null by ref. The selection
                    // drops CUSTNO 1 and one named record, and orders what remains by NAME
                    // descending, giving records 3 then 4.
                    a.OpenSimpleQuery(ref ds, "QTEMP/BYNAME", "CUSTNO > 1 AND NAME <> 'Okafor'", new[] { "NAME" }, new[] { KeyUsages.DESCEND });
                    var names = new List<string>();
                    a.ReadSequential(ds, ReadSequentialMode.First, LockRequest.NoLock);
                    do names.Add(Name(ds));
                    while (Error(() => a.ReadSequential(ds, ReadSequentialMode.Next, LockRequest.NoLock)) == null);
                    Assert.Equal(new[] { "Diaz", "Adams" }, names);

                    // The query's key is NAME alone, not CUSTNO, so this one-part key looks a
                    // record up by name.
                    var key = ds.NewKeyTable("CUSTREC");
                    key.KeyPartCount = 1;
                    key.Row["NAME"] = "Adams";
                    a.ReadRandomKey(ds, ReadRandomMode.Equal, LockRequest.NoLock, key);
                    Assert.Equal(4, No(ds));
                }
            }
        }

        [Fact]
        public void Blocked_writes_and_reads_move_records_in_blocks()
        {
            using (var cn = m_server.Open())
            {
                string path = NewFile(cn);
                // With a blocking factor of 4, the ten writes below fill two blocks of four and
                // leave two records in a third.
                using (var w = Open(cn, path, AccessMode.WriteCache, out var wds, blockingFactor: 4))
                {
                    // Two blocks go out as they fill; ForceEOD sends the last, part-filled one.
                    Add(w, wds, 5, 3, 1, 4, 2, 9, 8, 7, 6, 10);
                    w.ForceEOD();
                    // The reader opens while the writer is still open, after ForceEOD has pushed
                    // the last block out.
                    using (var a = Open(cn, path, AccessMode.Read, out var ds, blockingFactor: 4))
                    {
                        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, ReadAll(a, ds));
                        Assert.Equal(new[] { 10, 9, 8, 7, 6, 5, 4, 3, 2, 1 }, ReadAll(a, ds, ReadSequentialMode.Last, ReadSequentialMode.Previous));
                        // A random read in the middle of the blocks sets the position, so the
                        // following Next continues to 8.
                        a.ReadRandomKey(ds, ReadRandomMode.Equal, LockRequest.Default, Key(ds, 7));
                        a.ReadSequential(ds, ReadSequentialMode.Next, LockRequest.Default);
                        Assert.Equal(8, No(ds));
                        // Range reads also work through blocked reads: 3 to 5 inclusive gives 3,
                        // 4, 5.
                        a.ReadRange(ds, RangeMode.First, LockRequest.Default, Key(ds, 3), RangeFirst.Include, Key(ds, 5), RangeLast.Include);
                        var range = new List<int> { No(ds) };
                        while (Error(() => a.ReadSequential(ds, ReadSequentialMode.Next, LockRequest.Default)) == null) range.Add(No(ds));
                        Assert.Equal(new[] { 3, 4, 5 }, range);
                    }
                }
            }
        }
    }
}
