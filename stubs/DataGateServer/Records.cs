// Stands in for the DataGate server: record storage of a member (relative record numbers in
// arrival order, an access path in key order), typed key comparison, cursors and record locks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DataGateServer
{
    /// <summary>A position in an access path: on a record, between records, or at an end.</summary>
    sealed class Pos
    {
        public int Edge;        // -1 before all, +1 after all, 0 keyed by Key/Parts/P
        public byte[] Key;
        public int Parts;
        public long P;          // record order among equal keys; odd values lie between records
        public static readonly Pos Bof = new Pos { Edge = -1 }, Eof = new Pos { Edge = 1 };
    }

    sealed partial class Member
    {
        public readonly DbFile File;
        public string Name;
        public string Text = "", Ext = "";
        public readonly List<byte[]> Recs = new List<byte[]>();     // RRN = index + 1, null once deleted
        readonly List<byte[]> m_keys = new List<byte[]>();
        readonly List<int> m_order = new List<int>();              // active RRNs in key order
        public readonly Dictionary<int, OpenFile> Locks = new Dictionary<int, OpenFile>();

        public Member(DbFile file, string name) { File = file; Name = name; }

        /// <summary>Set while a record message works on a member opened under commitment control.</summary>
        public static Action<Member, int, byte[]> Journal;

        public Format Fmt => File.Def.Formats[0];
        public int Active => m_order.Count;
        public int Deleted => Recs.Count - m_order.Count;
        public byte[] Rec(int rrn) => rrn >= 1 && rrn <= Recs.Count ? Recs[rrn - 1] : null;

        long PosOf(int rrn) => File.Lifo ? -2L * rrn : 2L * rrn;
        public Pos On(int rrn) => new Pos { Key = m_keys[rrn - 1], Parts = Fmt.KeyFields.Count, P = PosOf(rrn) };
        public Pos Probe(byte[] key, int parts, bool after) => new Pos { Key = key, Parts = parts, P = after ? long.MaxValue : long.MinValue };

        int Cmp(int rrn, Pos p)
        {
            if (p.Edge != 0) return -p.Edge;
            int c = Keys.Compare(Fmt, m_keys[rrn - 1], p.Key, p.Parts);
            return c != 0 ? c : PosOf(rrn).CompareTo(p.P);
        }

        /// <summary>Index of the first entry of the access path that sorts after p (or at or after it).</summary>
        int Bound(Pos p, bool orEqual)
        {
            int lo = 0, hi = m_order.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2, c = Cmp(m_order[mid], p);
                if (c > 0 || (orEqual && c == 0)) hi = mid; else lo = mid + 1;
            }
            return lo;
        }

        /// <summary>The next (forward) or previous record from p; 0 when there is none.</summary>
        public int Step(Pos p, bool forward, bool arrival)
        {
            if (arrival)
            {
                long from = p.Edge != 0 ? (p.Edge < 0 ? 1 : Recs.Count + 1) : forward ? (long)Math.Floor(p.P / 2.0) + 1 : (long)Math.Ceiling(p.P / 2.0) - 1;
                if (!forward && p.Edge > 0) from = Recs.Count;
                if (!forward && p.Edge < 0) from = 0;
                if (forward) { for (long r = Math.Max(1, from); r <= Recs.Count; r++) if (Recs[(int)r - 1] != null) return (int)r; }
                else { for (long r = Math.Min(Recs.Count, from); r >= 1; r--) if (Recs[(int)r - 1] != null) return (int)r; }
                return 0;
            }
            int i = forward ? Bound(p, false) : Bound(p, true) - 1;
            return i >= 0 && i < m_order.Count ? m_order[i] : 0;
        }

        public bool KeyEquals(int rrn, byte[] key, int parts) => Keys.Compare(Fmt, m_keys[rrn - 1], key, parts) == 0;

        public void CheckUnique(byte[] key, int self)
        {
            if (!File.Unique || Fmt.KeyFields.Count == 0) return;
            int r = Step(Probe(key, Fmt.KeyFields.Count, false), true, false);
            if (r != 0 && r != self && KeyEquals(r, key, Fmt.KeyFields.Count)) throw new DgError(Err.DUPKEY, "Duplicate key.");
        }

        public int Add(byte[] rec)
        {
            var key = Fmt.KeyOf(rec);
            CheckUnique(key, 0);
            Recs.Add(rec); m_keys.Add(key);
            int rrn = Recs.Count;
            Journal?.Invoke(this, rrn, null);
            m_order.Insert(Bound(On(rrn), true), rrn);
            return rrn;
        }

        public void Change(int rrn, byte[] rec)
        {
            var key = Fmt.KeyOf(rec);
            CheckUnique(key, rrn);
            Journal?.Invoke(this, rrn, Recs[rrn - 1]);
            m_order.RemoveAt(Bound(On(rrn), true));
            Recs[rrn - 1] = rec; m_keys[rrn - 1] = key;
            m_order.Insert(Bound(On(rrn), true), rrn);
        }

        public void Delete(int rrn)
        {
            Journal?.Invoke(this, rrn, Recs[rrn - 1]);
            m_order.RemoveAt(Bound(On(rrn), true));
            Recs[rrn - 1] = null;
            Locks.Remove(rrn);
        }

        /// <summary>Puts a record back as it was before a change, or deletes it (rollback).</summary>
        public void Restore(int rrn, byte[] rec)
        {
            if (Recs[rrn - 1] != null) m_order.RemoveAt(Bound(On(rrn), true));
            Recs[rrn - 1] = rec;
            if (rec == null) { Locks.Remove(rrn); return; }
            m_keys[rrn - 1] = Fmt.KeyOf(rec);
            m_order.Insert(Bound(On(rrn), true), rrn);
        }

        public void Clear() { Recs.Clear(); m_keys.Clear(); m_order.Clear(); Locks.Clear(); }
    }

    /// <summary>An open member: its cursor, current record and record lock, owned by one connection.</summary>
    sealed class OpenFile
    {
        static int s_next;
        public readonly int Id = System.Threading.Interlocked.Increment(ref s_next);
        public readonly Session Owner;
        public readonly Member M;
        public readonly int Mode;
        public Pos Cur = Pos.Bof;
        public int CurRrn, LockRrn;
        public bool ExactSeek;

        public OpenFile(Session owner, Member m, int mode) { Owner = owner; M = m; Mode = mode; }

        public bool Arrival => (Mode & 2) != 0 || M.Fmt.KeyFields.Count == 0;
        public Format Fmt => M.Fmt;

        public byte[] Handle()
        {
            var h = new byte[16];
            BitConverter.GetBytes(Id).CopyTo(h, 0);
            Encoding.ASCII.GetBytes("DGSV").CopyTo(h, 4);
            return h;
        }

        Pos PosOf(int rrn) => Arrival ? new Pos { P = 2L * rrn } : M.On(rrn);

        void Busy(int rrn)
        {
            if (M.Locks.TryGetValue(rrn, out var holder) && holder != this)
                throw new DgError(Err.BUSYREC, "Record " + rrn + " is locked by another job.");
        }

        /// <summary>
        /// Makes rrn the current record. A write lock is taken when asked for, or by default when
        /// the member is open for change or delete; a record locked by another open is refused.
        /// </summary>
        public byte[] Take(int rrn, int lockRequest)
        {
            bool write = (lockRequest & 8) == 0 && ((lockRequest & 4) != 0 || ((lockRequest & 6) == 0 && (Mode & 12) != 0));
            if (write || (lockRequest & 2) != 0) Busy(rrn);
            Release();
            if (write) { M.Locks[rrn] = this; LockRrn = rrn; }
            CurRrn = rrn; Cur = PosOf(rrn);
            return M.Rec(rrn);
        }

        public void Release()
        {
            if (LockRrn != 0 && M.Locks.TryGetValue(LockRrn, out var h) && h == this) M.Locks.Remove(LockRrn);
            LockRrn = 0;
        }

        public void ReleaseRrn(int rrn)
        {
            if (M.Locks.TryGetValue(rrn, out var h) && h == this) M.Locks.Remove(rrn);
            if (LockRrn == rrn) LockRrn = 0;
        }

        /// <summary>ReadSeq modes: Next 1, Previous 2, Current 3, First 5, Last 6.</summary>
        public int Seq(int mode)
        {
            int rrn;
            switch (mode)
            {
                case 3: rrn = CurRrn != 0 && M.Rec(CurRrn) != null ? CurRrn : throw new DgError(Err.NOCURR, "No current record."); break;
                case 5: rrn = M.Step(Pos.Bof, true, Arrival); break;
                case 6: rrn = M.Step(Pos.Eof, false, Arrival); break;
                case 2: rrn = M.Step(Cur, false, Arrival); break;
                default: rrn = M.Step(Cur, true, Arrival); break;
            }
            if (rrn == 0)
            {
                Release(); CurRrn = 0;
                Cur = mode == 2 || mode == 6 ? Pos.Bof : Pos.Eof;
                throw new DgError(Err.EOF, "End of file.");
            }
            return rrn;
        }

        /// <summary>Keyed lookups: Equal 0x0d, Greater 0x0e, GTEQ 0x0f (also SetLL 0x2f, SetGT 0x2e).</summary>
        public int Find(int mode, byte[] key, int parts)
        {
            if (Fmt.KeyFields.Count == 0) throw new DgError(Err.INVARG, "The file has no key.");
            bool after = mode == 0x0e || mode == 0x2e;
            int rrn = M.Step(M.Probe(key, parts, after), true, false);
            if (mode == 0x0d && rrn != 0 && !M.KeyEquals(rrn, key, parts)) rrn = 0;
            return rrn;
        }

        /// <summary>Positions without reading; the next ReadSeq Next reads the record found.</summary>
        public void Seek(int mode, byte[] key, int parts)
        {
            Release(); CurRrn = 0;
            if (mode == 5) { Cur = Pos.Bof; return; }
            if (mode == 6) { Cur = Pos.Eof; return; }
            int rrn = Find(mode, key, parts);
            ExactSeek = rrn != 0 && M.KeyEquals(rrn, key, parts);
            if (mode == 0x2f || mode == 0x2e) { Cur = M.Probe(key, parts, mode == 0x2e); return; }
            if (rrn == 0) throw new DgError(Err.NOTFND, "Record not found.");
            var on = M.On(rrn);
            Cur = new Pos { Key = on.Key, Parts = on.Parts, P = on.P - 1 };
        }

        public void SeekRrn(int mode, int rrn)
        {
            Release(); CurRrn = 0;
            if (mode == 5) { Cur = Pos.Bof; return; }
            if (mode == 6) { Cur = Pos.Eof; return; }
            if (M.Rec(rrn) == null) throw new DgError(Err.NOTFND, "Record " + rrn + " not found.");
            var on = PosOf(rrn);
            ExactSeek = true;
            Cur = new Pos { Key = on.Key, Parts = on.Parts, P = on.P - 1 };
        }

        /// <summary>Puts the cursor back on the record the client's block reader stopped at.</summary>
        public void Sync(byte[] syncKey, int syncKeyLength, int syncRrn)
        {
            if (M.Rec(syncRrn) != null) Cur = PosOf(syncRrn);
            else if (syncKeyLength > 0 && !Arrival) Cur = new Pos { Key = syncKey, Parts = Fmt.KeyFields.Count, P = 2L * syncRrn };
            else if (Arrival) Cur = new Pos { P = 2L * syncRrn };
        }

        /// <summary>First or last record whose key lies in the range [first, last] as the range flags say.</summary>
        public int Range(int mode, byte[] k1, int parts1, int rangeFirst, byte[] k2, int parts2, int rangeLast)
        {
            var lo = rangeFirst == 2 ? Pos.Bof : M.Probe(k1, parts1, rangeFirst == 0);
            var hi = rangeLast == 4 ? Pos.Eof : M.Probe(k2, parts2, rangeLast != 0);
            int rrn = mode == 6 ? M.Step(hi, false, false) : M.Step(lo, true, false);
            if (rrn == 0) return 0;
            var at = M.On(rrn);
            bool inside = Compare(at, lo) > 0 && Compare(at, hi) < 0;
            return inside ? rrn : 0;
        }

        int Compare(Pos a, Pos b)
        {
            if (b.Edge != 0) return -b.Edge;
            int c = Keys.Compare(Fmt, a.Key, b.Key, b.Parts);
            return c != 0 ? c : a.P.CompareTo(b.P);
        }

        public void CheckWrite(int rrn)
        {
            if (M.Rec(rrn) == null) throw new DgError(Err.NOTFND, "Record " + rrn + " not found.");
            Busy(rrn);
        }
    }

    /// <summary>Compares key buffers field by field as their data types order them.</summary>
    static class Keys
    {
        public static int Compare(Format f, byte[] a, byte[] b, int parts)
        {
            for (int k = 0; k < parts && k < f.KeyFields.Count; k++)
            {
                var kf = f.KeyFields[k];
                byte usage = f.KeyUsage[k];
                int c;
                bool na = kf.StatusOffset >= 0 && BitConverter.ToInt32(a, kf.StatusOffset) == 3;
                bool nb = kf.StatusOffset >= 0 && BitConverter.ToInt32(b, kf.StatusOffset) == 3;
                if (na || nb) c = na.CompareTo(nb);
                else c = Field(kf, a, b, (usage & 2) != 0);
                if ((usage & 1) != 0) c = -c;
                if (c != 0) return c;
            }
            return 0;
        }

        static int Field(Field f, byte[] a, byte[] b, bool abs)
        {
            int o = f.Offset;
            switch (f.Type)
            {
                case 1: case 7: case 8: case 9: case 12: case 16:
                    return string.CompareOrdinal(Text(f, a), Text(f, b));
                case 2: case 3:
                    return Num(Digits(f, a, out bool ma), ma, Digits(f, b, out bool mb), mb, abs);
                case 4: case 6:
                    long x = Int(a, o, f.WireLength), y = Int(b, o, f.WireLength);
                    return abs ? Math.Abs(x).CompareTo(Math.Abs(y)) : x.CompareTo(y);
                case 5:
                    double u = f.WireLength == 4 ? BitConverter.ToSingle(a, o) : BitConverter.ToDouble(a, o);
                    double v = f.WireLength == 4 ? BitConverter.ToSingle(b, o) : BitConverter.ToDouble(b, o);
                    return abs ? Math.Abs(u).CompareTo(Math.Abs(v)) : u.CompareTo(v);
                default:
                    for (int i = 0; i < f.WireLength; i++) if (a[o + i] != b[o + i]) return a[o + i].CompareTo(b[o + i]);
                    return 0;
            }
        }

        static string Text(Field f, byte[] buf)
        {
            int chars = f.WireLength / 2;
            if (f.VarlenOffset >= 0) chars = Math.Max(0, Math.Min(chars, BitConverter.ToInt32(buf, f.VarlenOffset)));
            return Encoding.Unicode.GetString(buf, f.Offset, 2 * chars).PadRight(f.WireLength / 2, ' ');
        }

        static long Int(byte[] buf, int o, int len) =>
            len == 1 ? (sbyte)buf[o] : len == 2 ? BitConverter.ToInt16(buf, o) : len == 4 ? BitConverter.ToInt32(buf, o) : BitConverter.ToInt64(buf, o);

        /// <summary>The digits of a packed or zoned value, and whether its sign is negative.</summary>
        static string Digits(Field f, byte[] buf, out bool negative)
        {
            var sb = new StringBuilder();
            int o = f.Offset;
            byte last = buf[o + f.WireLength - 1];
            if (f.Type == 2)
            {
                for (int i = 0; i < f.WireLength; i++)
                {
                    sb.Append((char)('0' + (buf[o + i] >> 4)));
                    if (i < f.WireLength - 1) sb.Append((char)('0' + (buf[o + i] & 0x0F)));
                }
                int sign = last & 0x0F;
                negative = sign == 0x0B || sign == 0x0D;
            }
            else
            {
                for (int i = 0; i < f.Precision - 1; i++) sb.Append((char)('0' + (BitConverter.ToUInt16(buf, o + 2 * i) & 0x0F)));
                sb.Append((char)('0' + (last & 0x0F)));
                int zone = last >> 4;
                negative = zone == 0x07 || zone == 0x0B || zone == 0x0D;
            }
            return sb.ToString();
        }

        static int Num(string da, bool ma, string db, bool mb, bool abs)
        {
            int sa = da.Trim('0').Length == 0 ? 0 : (ma && !abs ? -1 : 1);
            int sb = db.Trim('0').Length == 0 ? 0 : (mb && !abs ? -1 : 1);
            if (sa != sb) return sa.CompareTo(sb);
            return sa * string.CompareOrdinal(da, db);
        }
    }
}

namespace DataGateServer
{
    /// <summary>The record messages of an open member (all start with the 16-byte handle).</summary>
    sealed partial class Session
    {
        OpenFile Open()
        {
            var h = w.Bytes(16);
            var f = m_open.TryGetValue(BitConverter.ToInt32(h, 0), out var o) ? o : throw new DgError(6, "Invalid file handle.");
            if ((f.Mode & 16) != 0 && m_tx != null) Member.Journal = m_tx.Record;
            return f;
        }

        void PutRecord(OpenFile f, int rrn, int id)
        {
            w.Begin(); w.PutBytes(f.M.Rec(rrn)); Reply(id, 0);
        }

        /// <summary>Reads a block of records (ReadSeqEx, ReadRange) and replies with count, first key, records and RRNs.</summary>
        void Block(OpenFile f, int id, int first, bool forward, int lockRequest, int bytes, int capacity, Func<int, bool> inside)
        {
            var rrns = new List<int>();
            for (int rrn = first; rrn != 0 && inside(rrn) && rrns.Count < capacity && (rrns.Count + 1) * f.Fmt.FullLength <= bytes;
                 rrn = f.M.Step(f.Cur, forward, f.Arrival))
            {
                f.Take(rrn, lockRequest);
                rrns.Add(rrn);
            }
            if (rrns.Count == 0) throw new DgError(Err.EOF, "End of file.");
            w.Begin();
            w.PutI16(rrns.Count);
            w.PutI16(f.Fmt.KeyFields.Sum(k => k.DbLength));
            w.PutBytes(f.Fmt.KeyOf(f.M.Rec(rrns[0])));
            foreach (int r in rrns) w.PutBytes(f.M.Rec(r));
            foreach (int r in rrns) w.PutI32(r);
            Reply(id, 0);
        }

        bool Record(int id, int fmt)
        {
            switch (id)
            {
                case 174: case 41:                                                    // OpenFileNoAttr, OpenFile
                {
                    string path = w.Str(), member = w.Str();
                    int mode = w.U8();
                    int given = w.I32();
                    if ((given & 0x01) != 0) w.U8();
                    if ((given & 0x02) != 0) w.U8();
                    if ((given & 0x04) != 0) w.U8();
                    if ((given & 0x100) != 0) w.U8();
                    if ((given & 0x08) != 0) w.I32();
                    if ((given & 0x10) != 0) w.I16();
                    if ((given & 0x20) != 0) w.I16();
                    if ((given & 0x40) != 0) w.I16();
                    if ((given & 0x80) != 0) w.Skip(20 * w.I16());
                    if ((given & 0x1000) != 0) w.Chars(32);
                    w.I32();                                                          // print flags
                    var file = m_db.FindFile(path, m_libl);
                    if ((mode & 16) != 0 && m_tx == null) throw new DgError(COMMITCTL, "Commitment control is not started.");
                    var f = new OpenFile(this, Opening(file.Member(member), mode), mode);
                    m_open.Add(f.Id, f);
                    w.Begin(); w.PutBytes(f.Handle());
                    if (id == 41) file.Def.WriteAttr(w);
                    Reply(id);
                    return true;
                }
                case 30:                                                              // CloseFile
                {
                    var f = Open();
                    f.Release(); m_open.Remove(f.Id);
                    w.Begin(); Reply(id);
                    return true;
                }
                case 27:                                                              // AddRecord
                {
                    var f = Open();
                    f.M.Add(w.Bytes(f.Fmt.FullLength));
                    w.Begin(); Reply(id, 0);
                    return true;
                }
                case 180:                                                             // AddRecordArray
                {
                    var f = Open();
                    w.I32();
                    int n = w.I16();
                    var recs = new List<byte[]>();
                    for (int i = 0; i < n; i++) recs.Add(w.Bytes(f.Fmt.FullLength));
                    foreach (var r in recs) f.M.Add(r);
                    w.Begin(); w.PutI16(n); Reply(id, 0);
                    return true;
                }
                case 44:                                                              // ReadSeq
                {
                    var f = Open();
                    int mode = w.U8(), lr = w.U8();
                    int rrn = f.Seq(mode);
                    f.Take(rrn, lr);
                    PutRecord(f, rrn, id);
                    return true;
                }
                case 42:                                                              // ReadRandKeyBuf
                {
                    var f = Open();
                    int mode = w.U8(), lr = w.U8();
                    var key = w.Bytes(f.Fmt.FullKeyLength);
                    int rrn = f.Find(mode, key, f.Fmt.PartsOf(w.I16()));
                    if (rrn == 0) throw new DgError(Err.NOTFND, "Record not found.");
                    f.Take(rrn, lr);
                    PutRecord(f, rrn, id);
                    return true;
                }
                case 43:                                                              // ReadRandRRN
                {
                    var f = Open();
                    w.U8();
                    int lr = w.U8(), rrn = w.I32();
                    if (f.M.Rec(rrn) == null)
                        throw rrn >= 1 && rrn <= f.M.Recs.Count ? new DgError(Err.RECDEL, "Record " + rrn + " is deleted.") : new DgError(Err.NOTFND, "Record " + rrn + " not found.");
                    f.Take(rrn, lr);
                    PutRecord(f, rrn, id);
                    return true;
                }
                case 120:                                                             // ReadSeqEqual
                {
                    var f = Open();
                    int mode = w.U8(), lr = w.U8();
                    var key = w.Bytes(f.Fmt.FullKeyLength);
                    int parts = f.Fmt.PartsOf(w.I16());
                    var syncKey = w.Bytes(f.Fmt.FullKeyLength);
                    int syncLength = w.I16(), syncRrn = w.I32();
                    if (syncLength > 0 || syncRrn > 0) f.Sync(syncKey, syncLength, syncRrn);
                    int rrn = f.M.Step(f.Cur, mode != 0x12, false);
                    if (rrn == 0 || !f.M.KeyEquals(rrn, key, parts)) throw new DgError(Err.NOTFND, "Record not found.");
                    f.Take(rrn, lr);
                    PutRecord(f, rrn, id);
                    return true;
                }
                case 177: case 176:                                                   // ReadRangeOneRecord, ReadRange (blocked)
                {
                    var f = Open();
                    int mode = w.U8(), lr = w.U8();
                    var k1 = w.Bytes(f.Fmt.FullKeyLength); int p1 = w.I16(), rf = w.U8();
                    var k2 = w.Bytes(f.Fmt.FullKeyLength); int p2 = w.I16(), rl = w.U8();
                    if (rl == 8) { k2 = k1; p2 = p1; rl = 1; }
                    int rrn = f.Range(mode, k1, p1, rf, k2, p2, rl);
                    if (id == 177)
                    {
                        if (rrn == 0) throw new DgError(Err.NOTFND, "No record in the range.");
                        f.Take(rrn, lr);
                        PutRecord(f, rrn, id);
                    }
                    else
                    {
                        int bytes = w.I32(), capacity = w.I16();
                        Block(f, id, rrn, mode != 6, lr, bytes, capacity, r => InRange(f, r, k1, p1, rf, k2, p2, rl));
                    }
                    return true;
                }
                case 45:                                                              // ReadSeqEx
                {
                    var f = Open();
                    int mode = w.U8(), lr = w.U8(), bytes = w.I32(), capacity = w.I16();
                    bool sync = w.U8() != 0;
                    var syncKey = w.Bytes(f.Fmt.FullKeyLength);
                    int syncLength = w.I16(), syncRrn = w.I32();
                    if (sync) f.Sync(syncKey, syncLength, syncRrn);
                    int first = f.Seq(mode);
                    Block(f, id, first, mode != 2 && mode != 6, lr, bytes, capacity, r => true);
                    return true;
                }
                case 29:                                                              // ChangeCurrent
                {
                    var f = Open();
                    var rec = w.Bytes(f.Fmt.FullLength);
                    if (f.CurRrn == 0 || f.M.Rec(f.CurRrn) == null) throw new DgError(Err.NOCURR, "No current record.");
                    f.CheckWrite(f.CurRrn);
                    f.M.Change(f.CurRrn, rec);
                    f.Release();
                    w.Begin(); Reply(id, 0);
                    return true;
                }
                case 166:                                                             // ChangeRRN
                {
                    var f = Open();
                    int rrn = w.I32();
                    var rec = w.Bytes(f.Fmt.FullLength);
                    f.CheckWrite(rrn);
                    f.M.Change(rrn, rec);
                    f.ReleaseRrn(rrn);
                    w.Begin(); Reply(id, 0);
                    return true;
                }
                case 32:                                                              // DeleteCurrent
                {
                    var f = Open();
                    if (f.CurRrn == 0 || f.M.Rec(f.CurRrn) == null) throw new DgError(Err.NOCURR, "No current record.");
                    f.CheckWrite(f.CurRrn);
                    f.Release();
                    f.M.Delete(f.CurRrn);
                    w.Begin(); Reply(id, 0);
                    return true;
                }
                case 33:                                                              // DeleteKeyBuf
                {
                    var f = Open();
                    var key = w.Bytes(f.Fmt.FullKeyLength);
                    int rrn = f.Find(0x0d, key, f.Fmt.KeyFields.Count);
                    if (rrn == 0) throw new DgError(Err.NOTFND, "Record not found.");
                    f.CheckWrite(rrn);
                    f.ReleaseRrn(rrn);
                    f.M.Delete(rrn);
                    w.Begin(); Reply(id, 0);
                    return true;
                }
                case 34:                                                              // DeleteRRN
                {
                    var f = Open();
                    int rrn = w.I32();
                    f.CheckWrite(rrn);
                    f.ReleaseRrn(rrn);
                    f.M.Delete(rrn);
                    w.Begin(); Reply(id, 0);
                    return true;
                }
                case 31:                                                              // DeleteAllRecords
                {
                    var f = Open();
                    if (f.M.Locks.Values.Any(x => x != f)) throw new DgError(Err.BUSYREC, "Records are locked by another job.");
                    f.M.Clear(); f.LockRrn = 0; f.CurRrn = 0; f.Cur = Pos.Bof;
                    w.Begin(); Reply(id, 0);
                    return true;
                }
                case 38:                                                              // GetRecordCount
                {
                    var f = Open();
                    w.Begin(); w.PutI32(f.M.Active); Reply(id, 0);
                    return true;
                }
                case 35:                                                              // GetAccessFeedback
                {
                    var f = Open();
                    w.Begin();
                    w.PutI32(f.CurRrn); w.PutI32(f.ExactSeek ? 1 : 0);
                    w.PutFixed(f.Fmt.Name, 32); w.PutBytes(new byte[12]);
                    foreach (var s in new[] { f.M.File.Parent?.Name ?? "", f.M.File.Name, f.M.Name }) { w.PutI32(s.Length + 1); w.PutChars(s + "\0"); }
                    Reply(id, 0);
                    return true;
                }
                case 50:                                                              // SeekKeyBuf
                {
                    var f = Open();
                    int mode = w.U8();
                    var key = w.Bytes(f.Fmt.FullKeyLength);
                    f.Seek(mode, key, f.Fmt.PartsOf(w.I16()));
                    w.Begin(); Reply(id, 0);
                    return true;
                }
                case 51:                                                              // SeekRRN
                {
                    var f = Open();
                    int mode = w.U8();
                    f.SeekRrn(mode, w.I32());
                    w.Begin(); Reply(id, 0);
                    return true;
                }
                case 192:                                                             // CheckKeyBuf
                {
                    var f = Open();
                    var key = w.Bytes(f.Fmt.FullKeyLength);
                    if (f.Find(0x0d, key, f.Fmt.PartsOf(w.I16())) == 0) throw new DgError(Err.NOTFND, "Record not found.");
                    w.Begin(); Reply(id, 0);
                    return true;
                }
                case 47:                                                              // ReleaseCurrent
                    Open().Release(); w.Begin(); Reply(id, 0);
                    return true;
                case 167:                                                             // ReleaseRRN
                {
                    var f = Open();
                    w.U8();
                    f.ReleaseRrn(w.I32());
                    w.Begin(); Reply(id, 0);
                    return true;
                }
                case 52: case 48:                                                     // SyncFile, ResetFormat
                    Open(); w.Begin(); Reply(id, 0);
                    return true;
            }
            return false;
        }

        static bool InRange(OpenFile f, int rrn, byte[] k1, int p1, int rf, byte[] k2, int p2, int rl)
        {
            var at = f.M.On(rrn);
            int lo = rf == 2 ? 1 : Keys.Compare(f.Fmt, at.Key, k1, p1), hi = rl == 4 ? -1 : Keys.Compare(f.Fmt, at.Key, k2, p2);
            return (lo > 0 || (lo == 0 && rf == 1)) && (hi < 0 || (hi == 0 && rl == 1));
        }
    }
}
