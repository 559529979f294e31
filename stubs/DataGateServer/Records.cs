// Stands in for the DataGate server: record storage of a member (relative record numbers in
// arrival order, an access path in key order), typed key comparison, cursors, ranges, record
// locks, multi-format views and simple queries.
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
        readonly Dictionary<int, int> m_formats = new Dictionary<int, int>();   // format of a record of a multi-format view, when not the first
        public readonly Dictionary<int, OpenFile> Locks = new Dictionary<int, OpenFile>();

        public Member(DbFile file, string name) { File = file; Name = name; }

        /// <summary>Set while a record message works on a member opened under commitment control (on the connection's thread).</summary>
        [ThreadStatic] public static Action<Member, int, byte[]> Journal;

        public Format Fmt => File.Def.Formats[0];
        public int Active => m_order.Count;
        public int Deleted => Recs.Count - m_order.Count;
        public byte[] Rec(int rrn) => rrn >= 1 && rrn <= Recs.Count ? Recs[rrn - 1] : null;
        public int FormatOf(int rrn) => m_formats.TryGetValue(rrn, out int i) ? i : 0;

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

        /// <summary>
        /// Adds a record; the record of a multi-format view gives its format (whose key layout
        /// must be the first format's).
        /// </summary>
        public int Add(byte[] rec, int format = 0)
        {
            var key = File.Def.Formats[format].KeyOf(rec);
            CheckUnique(key, 0);
            Recs.Add(rec); m_keys.Add(key);
            int rrn = Recs.Count;
            if (format != 0) m_formats[rrn] = format;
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

        /// <summary>Writes a record into the place of a deleted one (ReuseRRN).</summary>
        public void Reuse(int rrn, byte[] rec)
        {
            var key = Fmt.KeyOf(rec);
            CheckUnique(key, rrn);
            Journal?.Invoke(this, rrn, null);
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

        public void Clear() { Recs.Clear(); m_keys.Clear(); m_order.Clear(); m_formats.Clear(); Locks.Clear(); }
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
        public int Want = -1;                                       // the format a request reads, -1 for any
        public bool ExactSeek;
        public Pos RangeLo, RangeHi;                                // the range that ReadRange or SeekRange set; null when none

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

        /// <summary>The next (forward) or previous record from p of the format asked for; 0 when there is none.</summary>
        public int Step(Pos p, bool forward, bool arrival)
        {
            int rrn = M.Step(p, forward, arrival);
            while (rrn != 0 && Want >= 0 && M.FormatOf(rrn) != Want)
                rrn = M.Step(arrival ? new Pos { P = 2L * rrn } : M.On(rrn), forward, arrival);
            return rrn;
        }

        /// <summary>
        /// Refuses a write, change or delete on a member opened for reading only: any of the
        /// Write, Change and Delete modes opens it for output, as the open's share lock counts it.
        /// </summary>
        public void NeedOutput()
        {
            if ((Mode & (64 | 4 | 8)) == 0) throw new DgError(BADACCESS, "The member is not open for output.");
        }

        const int BADACCESS = 110;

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

        /// <summary>
        /// ReadSeq modes: Next 1, Previous 2, Current 3, First 5, Last 6. Next and Previous stay
        /// within the range that a range read or seek set; First and Last end it.
        /// </summary>
        public int Seq(int mode)
        {
            int rrn;
            switch (mode)
            {
                case 3: rrn = CurRrn != 0 && M.Rec(CurRrn) != null ? CurRrn : throw new DgError(Err.NOCURR, "No current record."); break;
                case 5: RangeLo = RangeHi = null; rrn = Step(Pos.Bof, true, Arrival); break;
                case 6: RangeLo = RangeHi = null; rrn = Step(Pos.Eof, false, Arrival); break;
                case 2: rrn = Step(Cur, false, Arrival); break;
                default: rrn = Step(Cur, true, Arrival); break;
            }
            if (rrn != 0 && !Within(rrn)) rrn = 0;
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
            int rrn = Step(M.Probe(key, parts, after), true, false);
            if (mode == 0x0d && rrn != 0 && !M.KeyEquals(rrn, key, parts)) rrn = 0;
            return rrn;
        }

        /// <summary>Positions without reading; the next ReadSeq Next reads the record found.</summary>
        public void Seek(int mode, byte[] key, int parts)
        {
            Release(); CurRrn = 0; RangeLo = RangeHi = null;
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
            Release(); CurRrn = 0; RangeLo = RangeHi = null;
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

        /// <summary>
        /// Sets the range [first, last] as the range flags say, for this and the following reads;
        /// returns its first or last record, 0 when it is empty.
        /// </summary>
        public int Range(int mode, byte[] k1, int parts1, int rangeFirst, byte[] k2, int parts2, int rangeLast)
        {
            (RangeLo, RangeHi) = Bounds(k1, parts1, rangeFirst, k2, parts2, rangeLast);
            int rrn = mode == 6 ? Step(RangeHi, false, false) : Step(RangeLo, true, false);
            return rrn != 0 && Within(rrn) ? rrn : 0;
        }

        public (Pos, Pos) Bounds(byte[] k1, int parts1, int rangeFirst, byte[] k2, int parts2, int rangeLast) =>
            (rangeFirst == 2 ? Pos.Bof : M.Probe(k1, parts1, rangeFirst == 0), rangeLast == 4 ? Pos.Eof : M.Probe(k2, parts2, rangeLast != 0));

        public bool Within(int rrn) => Within(rrn, RangeLo, RangeHi);

        bool Within(int rrn, Pos lo, Pos hi) => lo == null || (Compare(M.On(rrn), lo) > 0 && Compare(M.On(rrn), hi) < 0);

        /// <summary>The records whose keys lie between lo and hi, in key order.</summary>
        public List<int> Between(Pos lo, Pos hi)
        {
            var rrns = new List<int>();
            for (int r = Step(lo, true, false); r != 0 && Within(r, lo, hi); r = Step(M.On(r), true, false)) rrns.Add(r);
            return rrns;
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

        /// <summary>A field's value in a record buffer: its text, or its number.</summary>
        public static object Value(Field f, byte[] buf)
        {
            switch (f.Type)
            {
                case 2: case 3:
                    var d = decimal.Parse(Digits(f, buf, out bool negative), System.Globalization.CultureInfo.InvariantCulture);
                    for (int i = 0; i < f.Scale; i++) d /= 10;
                    return negative ? -d : d;
                case 4: case 6: return (decimal)Int(buf, f.Offset, f.WireLength);
                case 5: return (decimal)(f.WireLength == 4 ? BitConverter.ToSingle(buf, f.Offset) : BitConverter.ToDouble(buf, f.Offset));
                default: return Text(f, buf);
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
    /// <summary>
    /// A simple query over a member: the file definition with the query's keys, and the selection
    /// "FIELD op value" joined by AND and OR (AND binds closer), op one of = &lt;&gt; &lt; &gt; &lt;= &gt;=
    /// or *EQ *NE *LT *GT *LE *GE, value a number or a 'quoted' text; an empty query or *ALL selects all.
    /// </summary>
    static class Query
    {
        public static FileDef Def(FileDef file, List<(string name, byte usage)> keys)
        {
            var o = file.Formats[0];
            var q = new Format { Name = o.Name, Text = o.Text, FormatId = o.FormatId, DefFieldsLength = o.DefFieldsLength };
            q.Fields.AddRange(o.Fields);
            foreach (var (name, usage) in keys)
            {
                int ix = o.Fields.FindIndex(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (ix < 0) throw new DgError(Err.INVARG, "The query key " + name + " is not a field of " + o.Name + ".");
                q.KeyIndex.Add(ix); q.KeyUsage.Add(usage);
            }
            if (keys.Count == 0) { q.KeyIndex.AddRange(o.KeyIndex); q.KeyUsage.AddRange(o.KeyUsage); }
            q.Layout();
            var d = new FileDef { FileType = file.FileType, FileUsage = (byte)(file.FileUsage & 0xF0), CodePage = file.CodePage, Text = file.Text };
            d.Formats.Add(q);
            return d;
        }

        public static Func<byte[], bool> Selection(string query, Format f)
        {
            var t = System.Text.RegularExpressions.Regex.Matches(query ?? "", @"'(?:[^']|'')*'|<=|>=|<>|[=<>]|-?\d+(?:\.\d+)?|\*?\w+")
                .Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).ToList();
            if (t.Count == 0 || (t.Count == 1 && t[0].Equals("*ALL", StringComparison.OrdinalIgnoreCase))) return r => true;
            var any = new List<List<Func<byte[], bool>>> { new List<Func<byte[], bool>>() };
            for (int i = 0; i < t.Count; i += 4)
            {
                if (i + 2 >= t.Count) throw new DgError(Err.INVARG, "The query '" + query + "' is not valid.");
                any[any.Count - 1].Add(Condition(f, t[i], t[i + 1], t[i + 2], query));
                if (i + 3 < t.Count)
                {
                    string join = t[i + 3].TrimStart('*').ToUpperInvariant();
                    if (join == "OR") any.Add(new List<Func<byte[], bool>>());
                    else if (join != "AND") throw new DgError(Err.INVARG, "The query '" + query + "' is not valid.");
                }
            }
            return r => any.Any(all => all.All(c => c(r)));
        }

        static Func<byte[], bool> Condition(Format f, string name, string op, string value, string query)
        {
            var field = f.Fields.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? throw new DgError(Err.INVARG, "The query field " + name + " is not a field of " + f.Name + ".");
            Func<int, bool> test;
            switch (op.TrimStart('*').ToUpperInvariant())
            {
                case "=": case "EQ": test = c => c == 0; break;
                case "<>": case "NE": test = c => c != 0; break;
                case "<": case "LT": test = c => c < 0; break;
                case ">": case "GT": test = c => c > 0; break;
                case "<=": case "LE": test = c => c <= 0; break;
                case ">=": case "GE": test = c => c >= 0; break;
                default: throw new DgError(Err.INVARG, "The query '" + query + "' is not valid.");
            }
            if (value.StartsWith("'"))
            {
                string text = value.Substring(1, value.Length - 2).Replace("''", "'");
                return r => test(string.CompareOrdinal(Keys.Value(field, r).ToString().TrimEnd(), text));
            }
            decimal number = decimal.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
            return r => test(Convert.ToDecimal(Keys.Value(field, r)).CompareTo(number));
        }
    }

    /// <summary>The record messages of an open member (all start with the 16-byte handle).</summary>
    sealed partial class Session
    {
        int m_format;                                                             // the format index of the request

        /// <summary>Reads past the open attributes of an open request (OpenAttr.Write).</summary>
        void SkipOpenAttr()
        {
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
            w.I32();                                                              // print flags
        }

        OpenFile Open()
        {
            var h = w.Bytes(16);
            var f = m_open.TryGetValue(BitConverter.ToInt32(h, 0), out var o) ? o : throw new DgError(6, "Invalid file handle.");
            f.Want = m_format < f.M.File.Def.Formats.Count ? m_format : -1;
            if ((f.Mode & 16) != 0 && m_tx != null) Member.Journal = m_tx.Record;
            return f;
        }

        /// <summary>
        /// A record (or key) buffer from the client; in a session of the alternate code page its text
        /// takes one byte a character, and it is kept here as UTF-16.
        /// </summary>
        byte[] In(Format f, bool key = false) =>
            w.Text.IsSingleByte ? f.Recode(w.Bytes(f.AltLength(key)), key, w.Text, false) : w.Bytes(key ? f.FullKeyLength : f.FullLength);

        /// <summary>A record (or key) buffer to the client, in the session's characters.</summary>
        byte[] Out(Format f, byte[] buf, bool key = false) => w.Text.IsSingleByte ? f.Recode(buf, key, w.Text, true) : buf;

        void PutRecord(OpenFile f, int rrn, int id)
        {
            w.Begin(); w.PutBytes(Out(f.M.File.Def.Formats[f.M.FormatOf(rrn)], f.M.Rec(rrn))); Reply(id, f.M.FormatOf(rrn));
        }

        /// <summary>Reads a block of records (ReadSeqEx, ReadRange) and replies with count, first key, records and RRNs.</summary>
        void Block(OpenFile f, int id, int first, bool forward, int lockRequest, int bytes, int capacity)
        {
            var rrns = new List<int>();
            for (int rrn = first; rrn != 0 && f.Within(rrn) && f.M.FormatOf(rrn) == f.M.FormatOf(first) && rrns.Count < capacity && (rrns.Count + 1) * f.Fmt.FullLength <= bytes;
                 rrn = f.Step(f.Cur, forward, f.Arrival))
            {
                f.Take(rrn, lockRequest);
                rrns.Add(rrn);
            }
            if (rrns.Count == 0) throw new DgError(Err.EOF, "End of file.");
            w.Begin();
            w.PutI16(rrns.Count);
            w.PutI16(f.Fmt.KeyFields.Sum(k => k.DbLength));
            w.PutBytes(Out(f.Fmt, f.Fmt.KeyOf(f.M.Rec(rrns[0])), true));
            foreach (int r in rrns) w.PutBytes(Out(f.M.File.Def.Formats[f.M.FormatOf(r)], f.M.Rec(r)));
            foreach (int r in rrns) w.PutI32(r);
            Reply(id, f.M.FormatOf(first));
        }

        bool Record(int id, int fmt)
        {
            m_format = fmt;
            switch (id)
            {
                case 174: case 41:                                                    // OpenFileNoAttr, OpenFile
                {
                    string path = w.Str(), member = w.Str();
                    int mode = w.U8();
                    SkipOpenAttr();
                    var file = m_db.FindFile(path, m_libl);
                    if ((mode & 16) != 0 && m_tx == null) throw new DgError(COMMITCTL, "Commitment control is not started.");
                    var f = new OpenFile(this, Opening(file.Member(member), mode), mode);
                    m_open.Add(f.Id, f);
                    w.Begin(); w.PutBytes(f.Handle());
                    if (id == 41) file.Def.WriteAttr(w);
                    Reply(id);
                    return true;
                }
                case 139:                                                             // OpenSimpleQueryFile
                {
                    string path = w.Str(), member = w.Str();
                    int mode = w.U8();
                    SkipOpenAttr();
                    w.Str();                                                          // the query file's name
                    string query = w.Str();
                    var keys = new List<(string, byte)>();
                    for (int n = w.I32(), i = 0; i < n; i++) keys.Add((w.Str(), (byte)w.U8()));
                    var file = m_db.FindFile(path, m_libl);
                    if ((mode & (64 | 4 | 8)) != 0) throw new DgError(Err.NOTIMPL, "A query file can only be read on this server.");
                    var source = Opening(file.Member(member), mode);
                    var def = Query.Def(file.Def, keys);
                    var view = new Member(new DbFile(m_db, file.Name, null, new byte[0], def), source.Name);
                    var selected = Query.Selection(query, def.Formats[0]);
                    foreach (var rec in source.Recs.Where(r => r != null && selected(r))) view.Add((byte[])rec.Clone());
                    var f = new OpenFile(this, view, mode);
                    m_open.Add(f.Id, f);
                    w.Begin(); w.PutBytes(f.Handle()); def.WriteAttr(w);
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
                    f.NeedOutput();
                    f.M.Add(In(f.Fmt));
                    w.Begin(); Reply(id, 0);
                    return true;
                }
                case 180:                                                             // AddRecordArray
                {
                    var f = Open();
                    f.NeedOutput();
                    w.I32();
                    int n = w.I16();
                    var recs = new List<byte[]>();
                    for (int i = 0; i < n; i++) recs.Add(In(f.Fmt));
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
                    var key = In(f.Fmt, true);
                    f.RangeLo = f.RangeHi = null;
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
                    f.RangeLo = f.RangeHi = null;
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
                    var key = In(f.Fmt, true);
                    int parts = f.Fmt.PartsOf(w.I16());
                    var syncKey = In(f.Fmt, true);
                    int syncLength = w.I16(), syncRrn = w.I32();
                    if (syncLength > 0 || syncRrn > 0) f.Sync(syncKey, syncLength, syncRrn);
                    int rrn = f.Step(f.Cur, mode != 0x12, false);
                    if (rrn == 0 || !f.M.KeyEquals(rrn, key, parts)) throw new DgError(Err.NOTFND, "Record not found.");
                    f.Take(rrn, lr);
                    PutRecord(f, rrn, id);
                    return true;
                }
                case 177: case 176:                                                   // ReadRangeOneRecord, ReadRange (blocked)
                {
                    var f = Open();
                    int mode = w.U8(), lr = w.U8();
                    var k1 = In(f.Fmt, true); int p1 = w.I16(), rf = w.U8();
                    var k2 = In(f.Fmt, true); int p2 = w.I16(), rl = w.U8();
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
                        Block(f, id, rrn, mode != 6, lr, bytes, capacity);
                    }
                    return true;
                }
                case 45:                                                              // ReadSeqEx
                {
                    var f = Open();
                    int mode = w.U8(), lr = w.U8(), bytes = w.I32(), capacity = w.I16();
                    bool sync = w.U8() != 0;
                    var syncKey = In(f.Fmt, true);
                    int syncLength = w.I16(), syncRrn = w.I32();
                    if (sync) f.Sync(syncKey, syncLength, syncRrn);
                    int first = f.Seq(mode);
                    Block(f, id, first, mode != 2 && mode != 6, lr, bytes, capacity);
                    return true;
                }
                case 29:                                                              // ChangeCurrent
                {
                    var f = Open();
                    var rec = In(f.Fmt);
                    f.NeedOutput();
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
                    var rec = In(f.Fmt);
                    f.NeedOutput();
                    f.CheckWrite(rrn);
                    f.M.Change(rrn, rec);
                    f.ReleaseRrn(rrn);
                    w.Begin(); Reply(id, 0);
                    return true;
                }
                case 32:                                                              // DeleteCurrent
                {
                    var f = Open();
                    f.NeedOutput();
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
                    var key = In(f.Fmt, true);
                    f.NeedOutput();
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
                    f.NeedOutput();
                    f.CheckWrite(rrn);
                    f.ReleaseRrn(rrn);
                    f.M.Delete(rrn);
                    w.Begin(); Reply(id, 0);
                    return true;
                }
                case 31:                                                              // DeleteAllRecords
                {
                    var f = Open();
                    f.NeedOutput();
                    if (f.M.Locks.Values.Any(x => x != f)) throw new DgError(Err.BUSYREC, "Records are locked by another job.");
                    f.M.Clear(); f.LockRrn = 0; f.CurRrn = 0; f.Cur = Pos.Bof;
                    w.Begin(); Reply(id, 0);
                    return true;
                }
                case 49:                                                              // ReuseRRN
                {
                    var f = Open();
                    int rrn = w.I32();
                    var rec = In(f.Fmt);
                    f.NeedOutput();
                    if (rrn < 1 || rrn > f.M.Recs.Count) throw new DgError(Err.NOTFND, "Record " + rrn + " not found.");
                    if (f.M.Rec(rrn) != null) throw new DgError(Err.INVARG, "Record " + rrn + " is not deleted.");
                    f.M.Reuse(rrn, rec);
                    w.Begin(); Reply(id, 0);
                    return true;
                }
                case 178: case 179:                                                   // SeekRange, DeleteRange
                {
                    var f = Open();
                    int mode = id == 178 ? w.U8() : 0;
                    var k1 = In(f.Fmt, true); int p1 = w.I16(), rf = w.U8();
                    var k2 = In(f.Fmt, true); int p2 = w.I16(), rl = w.U8();
                    if (id == 178)
                    {
                        f.Release(); f.CurRrn = 0;
                        f.ExactSeek = f.Range(mode, k1, p1, rf, k2, p2, rl) != 0;
                        f.Cur = mode == 6 ? f.RangeHi : f.RangeLo;
                    }
                    else
                    {
                        f.NeedOutput();
                        var (lo, hi) = f.Bounds(k1, p1, rf, k2, p2, rl);
                        var rrns = f.Between(lo, hi);
                        foreach (int r in rrns) f.CheckWrite(r);
                        foreach (int r in rrns) { f.ReleaseRrn(r); f.M.Delete(r); }
                    }
                    w.Begin(); Reply(id, 0);
                    return true;
                }
                case 36:                                                              // GetFileLength
                {
                    var f = Open();
                    w.Begin(); w.PutI32(f.M.Recs.Count); Reply(id, 0);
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
                    w.PutFixed(f.M.File.Def.Formats[f.M.FormatOf(f.CurRrn)].Name, 32); w.PutBytes(new byte[12]);
                    foreach (var s in new[] { f.M.File.Parent?.Name ?? "", f.M.File.Name, f.M.Name }) { w.PutI32(s.Length + 1); w.PutChars(s + "\0"); }
                    Reply(id, 0);
                    return true;
                }
                case 50:                                                              // SeekKeyBuf
                {
                    var f = Open();
                    int mode = w.U8();
                    var key = In(f.Fmt, true);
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
                    var key = In(f.Fmt, true);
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
    }
}
