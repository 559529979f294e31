// Stands in for the DataGate server: the host services of a connection. Data areas (character,
// decimal, logical) kept in the catalog, calls of the programs this server hosts itself (QCMDEXC
// for the commands the client library sends, CALC as a sample, ASNALOGTXT for the open/close log,
// OAECHO and DSPPMT that call back the client's Open Access handler and 5250 terminal), the library
// list of each connection and the configured lists of each database, and commitment control with a
// per-connection log that commit keeps and rollback undoes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DataGateServer
{
    /// <summary>A data area: a character image (character and logical areas) or a decimal value.</summary>
    sealed class DataAreaObj : Obj
    {
        public int Length, Decimals;
        public string Image = "";
        public decimal Value;
        public DataAreaObj(Database db, string name, Dir parent, byte subType) : base(db, name, parent, (byte)'S', subType) { }
        public bool IsDecimal => SubType == 'D';
    }

    /// <summary>
    /// One program or data area parameter as ParmClientRpc sends it: the ParmTypeRep descriptor,
    /// the direction and (for input) the data, laid out for the UCS-2 transport.
    /// </summary>
    sealed class Parm
    {
        public byte Type;
        public int Count = 1, Len, Prec, Scale, Fmt, Direction;
        public readonly List<Parm> Members = new List<Parm>();
        public byte[] Data;

        public static Parm Read(Wire w)
        {
            var p = ReadType(w);
            p.Direction = w.U8();
            if ((p.Direction & 1) != 0) p.Data = w.Bytes(p.Size);
            else { p.Data = new byte[p.Size]; p.Zero(); }
            return p;
        }

        static Parm ReadType(Wire w)
        {
            var p = new Parm { Type = w.U8() };
            p.Count = Math.Max(1, w.I32());
            switch (p.Type)
            {
                case 1: case 6: case 10: case 14: case 17: p.Len = w.I32(); break;
                case 12: p.Len = w.I32(); p.Fmt = w.U8(); break;
                case 2: case 3: case 4: p.Prec = w.I16(); p.Scale = w.I16(); break;
                case 5: p.Prec = w.I16(); w.I16(); break;
                case 7: case 8: case 9: p.Fmt = w.U8(); break;
                case 13: for (int n = w.I32(), i = 0; i < n; i++) p.Members.Add(ReadType(w)); break;
                default: throw new DgError(703, "Parameter type " + p.Type + " is not valid.");
            }
            return p;
        }

        int Chars => Type == 1 || Type == 12 ? Len : Type == 7 ? (Fmt == 9 ? 6 : Fmt >= 6 && Fmt <= 8 ? 8 : 10) : Type == 8 ? 8 : 26;
        public bool IsText => Type == 1 || Type == 7 || Type == 8 || Type == 9 || Type == 12;
        public bool IsNumber => Type >= 2 && Type <= 6;

        /// <summary>Bytes of one element on the wire.</summary>
        public int Elem
        {
            get
            {
                switch (Type)
                {
                    case 2: return Prec <= 0 ? 0 : Prec / 2 + 1;
                    case 3: return 2 * (Prec - 1) + 1;
                    case 4: return Prec < 5 ? 2 : Prec < 10 ? 4 : 8;
                    case 5: return Prec <= 9 ? 4 : 8;
                    case 13: return Members.Sum(m => m.Size);
                    case 17: return 1;
                    case 6: case 10: case 14: return Len;
                    default: return 2 * Chars;
                }
            }
        }

        public int Size => Count * Elem;

        /// <summary>The scalar elements (struct members and array elements unfolded) with their offsets.</summary>
        public IEnumerable<(Parm p, int at)> Leaves(int at = 0)
        {
            for (int i = 0; i < Count; i++, at += Elem)
            {
                if (Type != 13) { yield return (this, at); continue; }
                int m = at;
                foreach (var x in Members) { foreach (var l in x.Leaves(m)) yield return l; m += x.Size; }
            }
        }

        public IEnumerable<(Parm p, int at)> Leaves(Func<Parm, bool> which) => Leaves().Where(l => which(l.p));

        void Zero()
        {
            foreach (var (p, at) in Leaves())
                if (p.IsText) p.PutText(Data, at, "");
                else if (p.IsNumber) p.PutNum(Data, at, 0, 702);
        }

        // ---- values of one element
        public string GetText(byte[] d, int at) => Encoding.Unicode.GetString(d, at, Elem);

        public void PutText(byte[] d, int at, string s)
        {
            s = (s ?? "").PadRight(Elem / 2);
            Encoding.Unicode.GetBytes(s, 0, Elem / 2, d, at);
        }

        public decimal GetNum(byte[] d, int at)
        {
            decimal v = 0;
            bool minus = false;
            switch (Type)
            {
                case 2:
                    for (int i = 0; i < Elem; i++)
                    {
                        v = v * 10 + (d[at + i] >> 4);
                        if (i < Elem - 1) v = v * 10 + (d[at + i] & 0x0F);
                    }
                    minus = (d[at + Elem - 1] & 0x0F) == 0x0B || (d[at + Elem - 1] & 0x0F) == 0x0D;
                    break;
                case 3:
                    for (int i = 0; i < Prec - 1; i++) v = v * 10 + (BitConverter.ToUInt16(d, at + 2 * i) & 0x0F);
                    v = v * 10 + (d[at + Elem - 1] & 0x0F);
                    int zone = d[at + Elem - 1] >> 4;
                    minus = zone == 0x07 || zone == 0x0B || zone == 0x0D;
                    break;
                case 4: v = Elem == 2 ? BitConverter.ToInt16(d, at) : Elem == 4 ? BitConverter.ToInt32(d, at) : BitConverter.ToInt64(d, at); break;
                case 6: return Len == 2 ? BitConverter.ToInt16(d, at) : BitConverter.ToInt32(d, at);
                case 5: return Elem == 4 ? (decimal)BitConverter.ToSingle(d, at) : (decimal)BitConverter.ToDouble(d, at);
            }
            v /= Pow10(Scale);
            return minus ? -v : v;
        }

        /// <summary>Stores a number; one that does not fit the precision gives the error number err.</summary>
        public void PutNum(byte[] d, int at, decimal v, int err)
        {
            switch (Type)
            {
                case 5:
                    (Elem == 4 ? BitConverter.GetBytes((float)v) : BitConverter.GetBytes((double)v)).CopyTo(d, at);
                    return;
                case 6:
                    if (Len == 2 ? v < short.MinValue || v > short.MaxValue : v < int.MinValue || v > int.MaxValue)
                        throw new DgError(err, "The value " + v + " does not fit a " + Len + "-byte integer.");
                    (Len == 2 ? BitConverter.GetBytes((short)v) : BitConverter.GetBytes((int)v)).CopyTo(d, at);
                    return;
            }
            decimal scaled = Fit(v, Prec, Scale, err) * Pow10(Scale);
            string digits = decimal.Truncate(Math.Abs(scaled)).ToString("0", CultureInfo.InvariantCulture);
            switch (Type)
            {
                case 2:
                    digits = digits.PadLeft(2 * Elem - 1, '0');
                    for (int i = 0; i < Elem; i++)
                    {
                        int hi = digits[2 * i] - '0', lo = i < Elem - 1 ? digits[2 * i + 1] - '0' : (scaled < 0 ? 0x0D : 0x0C);
                        d[at + i] = (byte)(hi << 4 | lo);
                    }
                    break;
                case 3:
                    digits = digits.PadLeft(Prec, '0');
                    Encoding.Unicode.GetBytes(digits, 0, Prec - 1, d, at);
                    d[at + Elem - 1] = (byte)((scaled < 0 ? 0x70 : 0x30) | (digits[Prec - 1] - '0'));
                    break;
                case 4:
                    long l = (long)decimal.Truncate(scaled);
                    (Elem == 2 ? BitConverter.GetBytes((short)l) : Elem == 4 ? BitConverter.GetBytes((int)l) : BitConverter.GetBytes(l)).CopyTo(d, at);
                    break;
            }
        }

        public static decimal Pow10(int n) { decimal r = 1; while (n-- > 0) r *= 10; return r; }

        /// <summary>The value cut to scale decimals; more whole digits than precision allows give the error err.</summary>
        public static decimal Fit(decimal v, int prec, int scale, int err)
        {
            decimal cut = decimal.Truncate(v * Pow10(scale));
            if (Math.Abs(cut) >= Pow10(prec)) throw new DgError(err, "The value " + v + " does not fit precision " + prec + " with " + scale + " decimals.");
            return cut / Pow10(scale);
        }

        // ---- the parameter as the bytes of a character data area: one char per host byte
        public string ToImage()
        {
            var sb = new StringBuilder();
            foreach (var (p, at) in Leaves())
            {
                if (p.IsText) sb.Append(p.GetText(Data, at));
                else if (p.Type == 3) sb.Append(Encoding.Unicode.GetString(Data, at, 2 * (p.Prec - 1))).Append((char)Data[at + p.Elem - 1]);
                else for (int i = 0; i < p.Elem; i++) sb.Append((char)Data[at + i]);
            }
            return sb.ToString();
        }

        public int ImageLength => Leaves().Sum(l => l.p.IsText ? l.p.Elem / 2 : l.p.Type == 3 ? l.p.Prec : l.p.Elem);

        public void FromImage(string image)
        {
            image = image.PadRight(ImageLength);
            int c = 0;
            foreach (var (p, at) in Leaves())
            {
                if (p.IsText) { p.PutText(Data, at, image.Substring(c, p.Elem / 2)); c += p.Elem / 2; }
                else if (p.Type == 3)
                {
                    Encoding.Unicode.GetBytes(image, c, p.Prec - 1, Data, at);
                    Data[at + p.Elem - 1] = (byte)image[c + p.Prec - 1];
                    c += p.Prec;
                }
                else for (int i = 0; i < p.Elem; i++) Data[at + i] = (byte)image[c++];
            }
        }
    }

    /// <summary>The library lists a database is configured with; a connection starts from them.</summary>
    sealed class LiblConfig
    {
        static readonly Dictionary<Database, LiblConfig> s_all = new Dictionary<Database, LiblConfig>();
        public List<string> System = new List<string>(), User = new List<string> { "QGPL" };
        public static LiblConfig Of(Database db)
        {
            if (!s_all.TryGetValue(db, out var c)) s_all.Add(db, c = new LiblConfig());
            return c;
        }
    }

    /// <summary>An open transaction: its level, name and the before-images of the records it changed.</summary>
    sealed class Transaction
    {
        public int Level;
        public string Name;
        public readonly List<(Member m, int rrn, byte[] before)> Log = new List<(Member, int, byte[])>();
        public void Record(Member m, int rrn, byte[] before) => Log.Add((m, rrn, before));
    }

    sealed partial class Session
    {
        const int COMMITCTL = 1400, PGMNOTFND = 701, PGMERR = 702, INVPARMCOUNT = 705, COMMAND = 1100,
            DUPLIBLE = 1022, NOTINLIBL = 1024, INVOTYPE = 608;

        Transaction m_tx;
        int m_openOptions;        // OpenDatabase options; 0x08 is an interactive (5250) connection
        string m_deviceName;      // the terminal device name the connection asked for
        int m_nSysLibl;           // m_libl holds the system part first, then the user part

        static readonly Dictionary<string, Action<Session, List<Parm>>> s_programs =
            new Dictionary<string, Action<Session, List<Parm>>>(StringComparer.OrdinalIgnoreCase)
            {
                ["QCMDEXC"] = (s, p) => s.Qcmdexc(p),
                ["CALC"] = (s, p) => Calc(p),
                ["ASNALOGTXT"] = (s, p) => Console.WriteLine(p.Count > 0 && p[0].Type == 1 ? p[0].GetText(p[0].Data, 0).TrimEnd() : ""),
                ["OAECHO"] = (s, p) => s.OpenAccess(p),
                ["DSPPMT"] = (s, p) => s.Prompt5250(p),
            };

        /// <summary>The host services; false when the message is none of them.</summary>
        bool Host(int id)
        {
            switch (id)
            {
                case 64:                                                              // CreateDataArea
                {
                    string path = w.Str();
                    int sub = w.I32(), length = w.I32(), decimals = w.I32();
                    string init = w.Str();
                    CreateDataArea(path, sub, length, decimals, init);
                    w.Begin(); Reply(id);
                    return true;
                }
                case 110:                                                             // GetDataAreaDef
                {
                    var a = (DataAreaObj)Find((byte)'S', w.Str());
                    w.Begin(); w.PutI32(a.SubType); w.PutI32(a.Length); w.PutI32(a.Decimals); Reply(id);
                    return true;
                }
                case 13:                                                              // ReadDataArea
                {
                    var a = (DataAreaObj)Find((byte)'S', w.Str());
                    int start = w.I32(), length = w.I32();
                    var p = Parm.Read(w);
                    if (a.IsDecimal) PutValue(p, a.Value);
                    else { var (at, len) = Slice(a, start, length, p.ImageLength); p.FromImage(a.Image.Substring(at, len)); }
                    w.Begin();
                    if ((p.Direction & 2) != 0) w.PutBytes(p.Data);
                    Reply(id);
                    return true;
                }
                case 10:                                                              // ChangeDataArea
                {
                    var a = (DataAreaObj)Find((byte)'S', w.Str());
                    int start = w.I32(), length = w.I32();
                    var p = Parm.Read(w);
                    ChangeDataArea(a, start, length, p);
                    w.Begin(); Reply(id);
                    return true;
                }
                case 175:                                                             // CallRemotePgmEx
                {
                    string path = w.Str();
                    int n = w.I16();
                    var parms = new List<Parm>();
                    for (int i = 0; i < n; i++) parms.Add(Parm.Read(w));
                    string name = path.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1);
                    if (!s_programs.TryGetValue(name, out var program)) throw new DgError(PGMNOTFND, "Program " + path + " not found.");
                    program(this, parms);
                    w.Begin();
                    foreach (var p in parms) if ((p.Direction & 2) != 0) w.PutBytes(p.Data);
                    Reply(id);
                    return true;
                }
                case 186:                                                             // StartTransaction
                {
                    int level = w.I32();
                    string name = TransName();
                    TransName();
                    StartTx(level, name);
                    w.Begin(); Reply(id);
                    return true;
                }
                case 133:                                                             // Commit
                    TransName();
                    ActiveTx().Log.Clear();
                    w.Begin(); Reply(id);
                    return true;
                case 134:                                                             // Rollback
                    Undo(ActiveTx());
                    w.Begin(); Reply(id);
                    return true;
                case 187:                                                             // EndTransaction
                    EndTx();
                    w.Begin(); Reply(id);
                    return true;
                case 145:                                                             // GetFullLibl
                {
                    var libs = m_libl.Select((l, i) => (dir: m_db.Root.Find(l) as Dir, sys: i < m_nSysLibl)).Where(x => x.dir != null).ToList();
                    int nSys = libs.Count(x => x.sys);
                    w.Begin(); w.PutI32(nSys); w.PutI32(libs.Count);
                    foreach (var x in libs) w.PutStr(x.dir.Name);
                    foreach (var x in libs) PutEntry(x.dir);
                    Reply(id);
                    return true;
                }
                case 147: case 148:                                                   // GetSystemLibl, GetUserLibl
                {
                    var c = LiblConfig.Of(m_db);
                    var list = id == 147 ? c.System : c.User;
                    w.Begin(); w.PutI32(list.Count);
                    foreach (var l in list) w.PutStr(l);
                    Reply(id);
                    return true;
                }
                case 150: case 151:                                                   // SetSystemLibl, SetUserLibl
                {
                    var libs = Libraries(w.I32());
                    var c = LiblConfig.Of(m_db);
                    if (id == 150) c.System = libs; else c.User = libs;
                    w.Begin(); Reply(id);
                    return true;
                }
                case 141:                                                             // AddLiblEntry
                {
                    string lib = Library(w.Str());
                    int pos = w.I32();
                    string reference = w.Str().Trim('/', '\\');
                    AddLiblEntry(lib, pos, reference);
                    w.Begin(); Reply(id);
                    return true;
                }
                case 149:                                                             // RemoveLiblEntry
                {
                    string lib = w.Str().Trim('/', '\\');
                    int i = LiblIndex(lib);
                    m_libl.RemoveAt(i);
                    if (i < m_nSysLibl) m_nSysLibl--;
                    w.Begin(); Reply(id);
                    return true;
                }
            }
            return false;
        }

        // ---- data areas
        void CreateDataArea(string path, int sub, int length, int decimals, string init)
        {
            int cut = path.TrimEnd('/', '\\').LastIndexOfAny(new[] { '/', '\\' });
            string lib = cut < 0 ? "*LIBL" : path.Substring(0, cut).Trim('/', '\\');
            var dir = lib.StartsWith("*") ? m_db.Root.Find(m_libl.Skip(m_nSysLibl).FirstOrDefault() ?? "QGPL") as Dir ?? throw new DgError(Err.DNOTFND, "No current library.")
                : (Dir)Find((byte)'D', lib);
            init = init ?? "";
            switch (sub)
            {
                case 'C':
                    if (length < 1 || length > 2000) throw new DgError(INVOTYPE, "A character data area holds 1 to 2000 characters.");
                    decimals = 0;
                    break;
                case 'D':
                    if (length < 1 || length > 24 || decimals < 0 || decimals > 9 || decimals > length)
                        throw new DgError(INVOTYPE, "A decimal data area has 1 to 24 digits and 0 to 9 decimals.");
                    break;
                case 'B':
                    if (length != 1 || (init.Trim() != "0" && init.Trim() != "1")) throw new DgError(INVOTYPE, "A logical data area holds '0' or '1'.");
                    init = init.Trim(); decimals = 0;
                    break;
                default:
                    throw new DgError(INVOTYPE, "Data area type " + sub + " is not valid.");
            }
            decimal value = 0;
            if (sub == 'D' && !decimal.TryParse(init.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out value))
                throw new DgError(Err.INVARG, "The initial value '" + init + "' is not a number.");
            if (sub == 'D') value = Parm.Fit(value, length, decimals, Err.INVARG);
            new DataAreaObj(m_db, path.Substring(cut + 1).Trim('/', '\\'), dir, (byte)sub)
            {
                Length = length, Decimals = decimals, Value = value,
                Image = sub == 'D' ? "" : init.Length > length ? init.Substring(0, length) : init.PadRight(length),
            };
        }

        /// <summary>Start and length of a substring of a character area; one outside the area is an error.</summary>
        static (int at, int len) Slice(DataAreaObj a, int start, int length, int given)
        {
            start = Math.Max(start, 0);
            if (length < 0) length = Math.Min(given, a.Length - start);
            if (start >= a.Length || length < 1 || start + length > a.Length)
                throw new DgError(Err.INVARG, "Substring start " + (start + 1) + " and length " + length + " lie outside data area " + a.Name + " of length " + a.Length + ".");
            return (start, length);
        }

        void ChangeDataArea(DataAreaObj a, int start, int length, Parm p)
        {
            if (a.IsDecimal)
            {
                var num = p.Leaves(x => x.IsNumber).Select(l => (decimal?)l.p.GetNum(p.Data, l.at)).FirstOrDefault()
                    ?? ParseNum(p.Leaves(x => x.IsText).Select(l => l.p.GetText(p.Data, l.at)).FirstOrDefault());
                a.Value = Parm.Fit(num, a.Length, a.Decimals, Err.INVARG);
            }
            else
            {
                string image = p.ToImage();
                var (at, len) = Slice(a, start, length, image.Length);
                image = image.Length >= len ? image.Substring(0, len) : image.PadRight(len);
                if (a.SubType == 'B' && image != "0" && image != "1") throw new DgError(Err.INVARG, "A logical data area holds '0' or '1'.");
                a.Image = a.Image.Substring(0, at) + image + a.Image.Substring(at + len);
            }
            a.Changed = DateTime.Now;
        }

        static decimal ParseNum(string s) =>
            decimal.TryParse((s ?? "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v
            : throw new DgError(Err.INVARG, "'" + s + "' is not a number.");

        /// <summary>A decimal value into the first number (or else the first text) of a parameter.</summary>
        static void PutValue(Parm p, decimal v)
        {
            foreach (var (x, at) in p.Leaves(x => x.IsNumber)) { x.PutNum(p.Data, at, v, Err.INVARG); return; }
            foreach (var (x, at) in p.Leaves(x => x.IsText)) { x.PutText(p.Data, at, v.ToString(CultureInfo.InvariantCulture)); return; }
        }

        // ---- programs
        /// <summary>
        /// The sample program: input and in/out numbers are summed and their texts joined; then
        /// in/out numbers are doubled and texts upper-cased, output numbers get the sum and output
        /// texts the joined text.
        /// </summary>
        static void Calc(List<Parm> parms)
        {
            decimal sum = 0;
            var texts = new List<string>();
            foreach (var p in parms.Where(x => (x.Direction & 1) != 0))
                foreach (var (x, at) in p.Leaves())
                    if (x.IsNumber) sum += x.GetNum(p.Data, at);
                    else if (x.IsText) texts.Add(x.GetText(p.Data, at).TrimEnd());
            string text = string.Join(" ", texts.Where(t => t.Length > 0));
            foreach (var p in parms)
                foreach (var (x, at) in p.Leaves())
                {
                    if (p.Direction == 3 && x.IsNumber) x.PutNum(p.Data, at, 2 * x.GetNum(p.Data, at), PGMERR);
                    else if (p.Direction == 3 && x.IsText) x.PutText(p.Data, at, x.GetText(p.Data, at).ToUpperInvariant());
                    else if (p.Direction == 2 && x.IsNumber) x.PutNum(p.Data, at, sum, PGMERR);
                    else if (p.Direction == 2 && x.IsText) x.PutText(p.Data, at, text);
                }
        }

        /// <summary>Text in, text out: the first two parameters must be character parameters.</summary>
        static (Parm, Parm) TextInOut(List<Parm> parms, string program)
        {
            if (parms.Count != 2 || parms[0].Type != 1 || parms[1].Type != 1 || (parms[1].Direction & 2) == 0)
                throw new DgError(INVPARMCOUNT, program + " takes an input and an output character parameter.");
            return (parms[0], parms[1]);
        }

        /// <summary>
        /// OAECHO, a program whose file I/O goes to the client's Open Access handler: it sends its
        /// input text (i32 count, UTF-16 chars) on the Open Access subchannel and returns the
        /// handler's answer, which comes back in the same form.
        /// </summary>
        void OpenAccess(List<Parm> parms)
        {
            var (input, output) = TextInOut(parms, "OAECHO");
            string text = input.GetText(input.Data, 0).TrimEnd();
            w.Begin(); w.PutI32(text.Length); w.PutChars(text);
            w.Send(175, 0, 0x08);
            if (!w.Next()) throw new System.IO.IOException("The client went away.");
            output.PutText(output.Data, 0, w.Chars(w.I32()));
        }

        /// <summary>
        /// DSPPMT, an interactive program: it writes its input text and the terminal's device name
        /// to the 5250 display of the connection (one EBCDIC record with Put/Get) and returns what
        /// the user typed.
        /// </summary>
        void Prompt5250(List<Parm> parms)
        {
            var (input, output) = TextInOut(parms, "DSPPMT");
            if ((m_openOptions & 0x08) == 0) throw new DgError(PGMERR, "DSPPMT needs an interactive (5250) connection.");
            var ebcdic = Encoding.GetEncoding(37);
            var ds = new List<byte> { 0x04, 0x11, 0x00, 0x18, 0x11, 0x01, 0x02 };      // ESC WTD, SBA row 1 col 2
            ds.AddRange(ebcdic.GetBytes(input.GetText(input.Data, 0).TrimEnd()));
            ds.AddRange(new byte[] { 0x11, 0x01, 0x46 });                                 // SBA row 1 col 70
            ds.AddRange(ebcdic.GetBytes(string.IsNullOrEmpty(m_deviceName) ? "QPADEV0001" : m_deviceName));
            ds.AddRange(new byte[] { 0x11, 0x02, 0x02, 0x1D, 0x40, 0x00, 0x24, 0x00, 0x20, 0x04, 0x52, 0x00, 0x00 });   // 32-char input field on row 2, ESC Read MDT
            w.Begin();
            int len = 7 + ds.Count + 2;
            w.PutU8(len >> 8); w.PutU8(len);
            w.PutBytes(new byte[] { 0x12, 0xA0, 0x00, 0x00, 0x04, 0x00, 0x03 });         // GDS header, opcode Put/Get
            foreach (byte b in ds) { w.PutU8(b); if (b == 0xFF) w.PutU8(b); }
            w.PutU8(0xFF); w.PutU8(0xEF);
            w.Send(175, 0, 0x04);
            if (!w.Next()) throw new System.IO.IOException("The client went away.");
            var raw = w.Bytes(w.Left);
            var answer = new List<byte>();
            for (int i = 0; i < raw.Length; i++) { answer.Add(raw[i]); if (raw[i] == 0xFF && i + 1 < raw.Length && raw[i + 1] == 0xFF) i++; }
            // length (2), header (7), cursor row and column and AID (3); then SBA orders and field data, then FF EF
            var text = new List<byte>();
            for (int i = 12; i < answer.Count - 2; i++)
                if (answer[i] == 0x11) i += 2; else text.Add(answer[i]);
            output.PutText(output.Data, 0, ebcdic.GetString(text.ToArray()));
        }

        /// <summary>QCMDEXC: the command text and its length (packed 15,5).</summary>
        void Qcmdexc(List<Parm> parms)
        {
            if (parms.Count != 2 || parms[0].Type != 1 || !parms[1].IsNumber) throw new DgError(INVPARMCOUNT, "QCMDEXC takes a command and its length.");
            string text = parms[0].GetText(parms[0].Data, 0);
            int length = (int)parms[1].GetNum(parms[1].Data, 0);
            var (cmd, kw) = ParseCommand(text.Substring(0, Math.Max(0, Math.Min(length, text.Length))));
            string Kw(string k, string dflt = null) => kw.TryGetValue(k, out var v) ? v : dflt ?? throw new DgError(COMMAND, cmd + " needs " + k + ".");
            // This stub's QCMDEXC knows only STRCMTCTL, ENDCMTCTL and DSPFD, and any other command
            // ends in error 1100. QCMDEXC on IBM i runs any CL command.
            switch (cmd)
            {
                case "STRCMTCTL":
                {
                    string lvl = Kw("LCKLVL");
                    int level = lvl == "*CHG" ? 1 : lvl == "*CS" ? 2 : lvl == "*ALL" ? 3 : throw new DgError(COMMAND, "LCKLVL " + lvl + " is not valid.");
                    StartTx(level, Kw("TEXT", "").Trim('\'').Replace("''", "'"));
                    break;
                }
                case "ENDCMTCTL":
                    EndTx();
                    break;
                case "DSPFD":
                    // DSPFD supports only TYPE(*ATR) with OUTPUT(*OUTFILE); every other type or
                    // output is refused as not implemented. On IBM i, DSPFD also gives the other
                    // information types and can print or display them.
                    if (Kw("TYPE", "*ATR") != "*ATR" || Kw("OUTPUT") != "*OUTFILE") throw new DgError(Err.NOTIMPL, "Only DSPFD TYPE(*ATR) OUTPUT(*OUTFILE) is supported.");
                    Dspfd(m_db.FindFile(Kw("FILE"), m_libl), Kw("OUTFILE"), Kw("OUTMBR", "*FIRST"));
                    break;
                default:
                    throw new DgError(COMMAND, "Command " + cmd + " is not supported by this server.");
            }
        }

        /// <summary>Splits "CMD KW(value) KW2('text')" into its name and keyword values.</summary>
        static (string, Dictionary<string, string>) ParseCommand(string s)
        {
            var kw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int i = 0;
            string Word() { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; int b = i; while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '(') i++; return s.Substring(b, i - b).ToUpperInvariant(); }
            string cmd = Word();
            while (true)
            {
                string k = Word();
                if (k.Length == 0) break;
                // Every parameter after the command name must be written as KEYWORD(value). A
                // positional value, which CL on IBM i accepts, is taken as a keyword here and
                // fails with "has no value".
                if (i >= s.Length || s[i] != '(') throw new DgError(COMMAND, "Keyword " + k + " has no value.");
                int depth = 0, b = ++i;
                bool quoted = false;
                for (; i < s.Length && (quoted || s[i] != ')' || depth > 0); i++)
                    if (s[i] == '\'') quoted = !quoted;
                    else if (!quoted && s[i] == '(') depth++;
                    else if (!quoted && s[i] == ')') depth--;
                if (i >= s.Length) throw new DgError(COMMAND, "Keyword " + k + " is not closed.");
                string v = s.Substring(b, i++ - b).Trim();
                kw[k] = v.StartsWith("'") ? v : v.ToUpperInvariant();
            }
            if (cmd.Length == 0) throw new DgError(COMMAND, "No command.");
            return (cmd, kw);
        }

        /// <summary>DSPFD to an outfile: one record with the file's name, library and CCSID.</summary>
        void Dspfd(DbFile file, string outFile, string outMember)
        {
            int cut = outFile.IndexOf('/');
            string lib = cut < 0 ? "QTEMP" : outFile.Substring(0, cut), name = outFile.Substring(cut + 1);
            var dir = m_db.Root.Find(lib) as Dir ?? (lib == "QTEMP" ? new Dir(m_db, lib, m_db.Root) : throw new DgError(Err.DNOTFND, "Library " + lib + " not found."));
            var outf = dir.Find(name) as DbFile;
            if (outf == null)
            {
                // The outfile format built here has only the file name, library and CCSID fields.
                // The QWHFDPHY outfile of IBM i has many more file attributes, so a caller that
                // reads other fields finds none here.
                var fmt = new Format { Name = "QWHFDPHY", Text = "", FormatId = new byte[20] };
                fmt.Fields.Add(new Field { Name = "PHFILE", Type = 1, Length = 10, DbLength = 10, Usage = 6 });
                fmt.Fields.Add(new Field { Name = "PHLIB", Type = 1, Length = 10, DbLength = 10, Usage = 6 });
                fmt.Fields.Add(new Field { Name = "PHCSID", Type = 2, Precision = 5, Scale = 0, DbLength = 3, Usage = 6 });
                fmt.Layout();
                var def = new FileDef { FileType = (byte)'P', Text = "DSPFD file attributes" };
                def.Formats.Add(fmt);
                outf = new DbFile(m_db, name, dir, new byte[18], def);
            }
            if (outMember.Equals("*FIRST", StringComparison.OrdinalIgnoreCase)) outMember = outf.Name;
            var m = outf.Members.FirstOrDefault(x => x.Name.Equals(outMember, StringComparison.OrdinalIgnoreCase)) ?? outf.AddMember(outMember);
            m.Clear();
            var rec = new byte[m.Fmt.FullLength];
            var text = new Parm { Type = 1, Len = 10 };
            text.PutText(rec, 0, file.Name);
            text.PutText(rec, 20, file.Parent?.Name ?? "");
            new Parm { Type = 2, Prec = 5 }.PutNum(rec, 40, file.Def.CodePage > 0 ? file.Def.CodePage : Ccsid, PGMERR);
            m.Add(rec);
        }

        // ---- commitment control
        Transaction ActiveTx() => m_tx ?? throw new DgError(COMMITCTL, "Commitment control is not started.");

        void StartTx(int level, string name)
        {
            if (m_tx != null) throw new DgError(COMMITCTL, "Commitment control is already started.");
            m_tx = new Transaction { Level = level, Name = name };
        }

        /// <summary>Ends commitment control; changes not committed are rolled back.</summary>
        void EndTx()
        {
            Undo(ActiveTx());
            m_tx = null;
        }

        static void Undo(Transaction tx)
        {
            for (int i = tx.Log.Count - 1; i >= 0; i--) tx.Log[i].m.Restore(tx.Log[i].rrn, tx.Log[i].before);
            tx.Log.Clear();
        }

        /// <summary>TransNameWrap: i16 n, then n chars, or an i32 0 when n is 0.</summary>
        string TransName()
        {
            int n = (ushort)w.I16();
            if (n > 0) return w.Chars(n);
            w.I32();
            return "";
        }

        // ---- library list
        string Library(string path)
        {
            var d = Find((byte)'D', path.Trim('/', '\\'));
            if (d.Parent != m_db.Root) throw new DgError(Err.DNOTFND, path + " is not a library.");
            return d.Name;
        }

        List<string> Libraries(int n)
        {
            var libs = new List<string>();
            // The list's length is not checked. IBM i limits the system part to 15 libraries and
            // the user part to 250.
            for (int i = 0; i < n; i++) libs.Add(Library(w.Str()));
            var dup = libs.GroupBy(x => x).FirstOrDefault(g => g.Count() > 1);
            if (dup != null) throw new DgError(DUPLIBLE, "Library " + dup.Key + " is in the list more than once.");
            return libs;
        }

        int LiblIndex(string lib)
        {
            int i = m_libl.FindIndex(x => x.Equals(lib, StringComparison.OrdinalIgnoreCase));
            return i >= 0 ? i : throw new DgError(NOTINLIBL, "Library " + lib + " is not in the library list.");
        }

        /// <summary>The current user part (ChangeLibl); the system part stays.</summary>
        void SetUserLibl(List<string> libs)
        {
            foreach (var l in libs) Find((byte)'D', l);
            m_libl.RemoveRange(m_nSysLibl, m_libl.Count - m_nSysLibl);
            m_libl.AddRange(libs);
        }

        /// <summary>A new connection starts with the database's configured lists.</summary>
        void InitLibl()
        {
            var c = LiblConfig.Of(m_db);
            m_libl.Clear();
            m_libl.AddRange(c.System);
            m_nSysLibl = c.System.Count;
            m_libl.AddRange(c.User.Where(u => !c.System.Contains(u)));
        }

        /// <summary>LiblPosition: 1 system part, 2 first, 3 last, 4 before, 5 after, 6 replace the reference library.</summary>
        void AddLiblEntry(string lib, int pos, string reference)
        {
            int at = pos == 1 ? m_nSysLibl : pos == 2 ? m_nSysLibl : pos == 3 ? m_libl.Count : LiblIndex(reference) + (pos == 5 ? 1 : 0);
            if (pos == 6)
            {
                if (!lib.Equals(m_libl[at], StringComparison.OrdinalIgnoreCase) && m_libl.Contains(lib, StringComparer.OrdinalIgnoreCase))
                    throw new DgError(DUPLIBLE, "Library " + lib + " is already in the library list.");
                m_libl[at] = lib;
                return;
            }
            if (pos < 1 || pos > 6) throw new DgError(Err.INVARG, "Library list position " + pos + " is not valid.");
            if (m_libl.Contains(lib, StringComparer.OrdinalIgnoreCase)) throw new DgError(DUPLIBLE, "Library " + lib + " is already in the library list.");
            m_libl.Insert(at, lib);
            if (pos == 1 || at < m_nSysLibl) m_nSysLibl++;
        }
    }
}
