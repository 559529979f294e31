// Stands in for the DataGate server: the in-memory catalog (databases, directories/libraries,
// files with their definitions, members) and the file-definition codec (CreatePhysicalFile in,
// FileAttr out), laid out as src/DataLink writes and reads them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DataGateServer
{
    sealed partial class Database
    {
        static readonly Dictionary<string, Database> s_all = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
        public readonly object Gate = new object();
        public string Name;
        public readonly Dir Root;
        int m_nextId;

        Database(string name)
        {
            Name = name;
            Root = new Dir(this, "", null);
            new Dir(this, "QGPL", Root) { Text = "General purpose library" };
        }

        /// <summary>A database is made on its first open, with the general purpose library in it.</summary>
        public static Database Open(string name)
        {
            lock (s_all)
            {
                if (!s_all.TryGetValue(name, out var db)) s_all.Add(name, db = new Database(name));
                return db;
            }
        }

        public int NewId() => ++m_nextId;

        static string[] Parts(string path) =>
            (path ?? "").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>Finds an object by path: the last part in its directory, "*LIBL/x" or an unqualified name through the library list.</summary>
        public Obj FindObj(string path, IList<string> libl, bool must = true)
        {
            var parts = Parts(path);
            if (parts.Length == 0) return Root;
            Obj o = null;
            if (parts[0].Equals("*LIBL", StringComparison.OrdinalIgnoreCase) && parts.Length > 1)
            {
                foreach (var lib in libl.Concat(new[] { "QGPL" }))
                    if ((o = (Root.Find(lib) as Dir)?.Find(parts[1])) != null) break;
                for (int i = 2; i < parts.Length && o != null; i++) o = (o as Dir)?.Find(parts[i]);
            }
            else
            {
                o = Root;
                for (int i = 0; i < parts.Length && o != null; i++) o = (o as Dir)?.Find(parts[i]);
                if (o == null && parts.Length == 1) return FindObj("*LIBL/" + parts[0], libl, must);   // an unqualified name goes through the library list
            }
            if (o == null && must) throw new DgError(Err.OBJNOTFND, "Object " + path + " not found.");
            return o;
        }

        public DbFile FindFile(string path, IList<string> libl) =>
            FindObj(path, libl, false) as DbFile ?? throw new DgError(Err.FNOTFND, "File " + path + " not found.");

        /// <summary>A member path is "dir/file/member"; "*first" names the file's first member.</summary>
        public Member FindMember(string path, IList<string> libl)
        {
            int cut = path.TrimEnd('/', '\\').LastIndexOfAny(new[] { '/', '\\' });
            if (cut < 0) throw new DgError(Err.MNOTFND, "Member " + path + " not found.");
            return FindFile(path.Substring(0, cut), libl).Member(path.Substring(cut + 1));
        }
    }

    abstract class Obj
    {
        public readonly Database Db;
        public string Name;
        public readonly byte Type, SubType;
        public string Text = "";
        public readonly int Id;
        public Dir Parent;
        public readonly DateTime Created = DateTime.Now;
        public DateTime Changed = DateTime.Now;

        protected Obj(Database db, string name, Dir parent, byte type, byte subType)
        {
            Db = db; Name = name.ToUpperInvariant(); Type = type; SubType = subType; Id = db.NewId();
            if (parent != null)
            {
                if (parent.Find(Name) != null) throw new DgError(Err.DUPOBJ, "Object " + Name + " already exists.");
                Parent = parent;
                parent.Items.Add(this);
            }
        }

        public string Path => Parent == null ? "/" : Parent.Parent == null ? "/" + Name : Parent.Path + "/" + Name;
    }

    sealed class Dir : Obj
    {
        public readonly List<Obj> Items = new List<Obj>();
        public Dir(Database db, string name, Dir parent) : base(db, name, parent, (byte)'D', (byte)'L') { }
        public Obj Find(string name) => Items.FirstOrDefault(o => o.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    sealed class DbFile : Obj
    {
        public readonly FileDef Def;
        public readonly byte[] CreateAttr;
        public readonly List<Member> Members = new List<Member>();
        public bool Unique => (Def.FileUsage & 0x0F) == 0x01;
        public bool Lifo => (Def.FileUsage & 0x0F) == 0x04;

        public DbFile(Database db, string name, Dir parent, byte[] createAttr, FileDef def)
            : base(db, name, parent, (byte)'F', def.FileType)
        { CreateAttr = createAttr; Def = def; Text = def.Text; }

        public Member Member(string name)
        {
            var m = name.Equals("*FIRST", StringComparison.OrdinalIgnoreCase) ? Members.FirstOrDefault()
                : Members.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            return m ?? throw new DgError(Err.MNOTFND, "Member " + name + " not found in " + Name + ".");
        }

        public Member AddMember(string name)
        {
            name = name.ToUpperInvariant();
            if (Members.Any(x => x.Name == name)) throw new DgError(Err.DUPOBJ, "Member " + name + " already exists.");
            var m = new Member(this, name);
            Members.Add(m);
            return m;
        }
    }

    sealed class Field
    {
        public string Name;
        public byte Type, Usage, DtFormat, DbcsFormat;
        public int Length, Precision, Scale, DefOffset;
        public int DbLength, WireLength, Offset, StatusOffset = -1, VarlenOffset = -1;
        public bool Nulls => (Usage & 0x08) != 0;
        public bool Varlen => (Usage & 0x10) != 0;
    }

    sealed class Format
    {
        public string Name, Text;
        public byte[] FormatId;
        public readonly List<Field> Fields = new List<Field>();
        public readonly List<Field> KeyFields = new List<Field>(); // copies laid out in the key buffer
        public readonly List<int> KeyIndex = new List<int>();
        public readonly List<byte> KeyUsage = new List<byte>();
        public int DefFieldsLength, DataLength, FullLength, KeyDataLength, FullKeyLength;

        /// <summary>
        /// Lays out the record and key buffers the way the client computes them from the FileAttr, and
        /// makes the format level id from the fields' names, types and lengths.
        /// </summary>
        public void Layout()
        {
            for (int i = 0; i < Fields.Count; i++)
            {
                var f = Fields[i];
                if (f.Type == 6 || f.Type == 5)
                {
                    // The create message sends no Integer/Float width; take it from the definition's offsets.
                    int next = i + 1 < Fields.Count ? Fields[i + 1].DefOffset : DefFieldsLength;
                    int w = next - f.DefOffset;
                    f.DbLength = f.Type == 6 ? (w == 2 || w == 4 ? w : 4) : (w == 4 || w == 8 ? w : 8);
                }
                f.WireLength = WireLength(f);
            }
            DataLength = Lay(Fields, out FullLength);
            foreach (int ix in KeyIndex)
            {
                var s = Fields[ix];
                KeyFields.Add(new Field { Name = s.Name, Type = s.Type, Usage = s.Usage, Length = s.Length, Precision = s.Precision,
                    Scale = s.Scale, DbLength = s.DbLength, WireLength = s.WireLength });
            }
            KeyDataLength = Lay(KeyFields, out FullKeyLength);
            FormatId = System.Security.Cryptography.SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(
                string.Join(";", Fields.Select(f => f.Name + " " + f.Type + " " + f.DbLength + " " + f.Precision + " " + f.Scale))));
        }

        static int Lay(List<Field> fields, out int full)
        {
            int pos = 0;
            foreach (var f in fields) { f.Offset = pos; pos += f.WireLength; }
            int data = pos;
            foreach (var f in fields.Where(x => x.Nulls)) { f.StatusOffset = pos; pos += 4; }
            foreach (var f in fields.Where(x => x.Varlen)) { f.VarlenOffset = pos; pos += 4; }
            full = pos;
            return data;
        }

        static int WireLength(Field f)
        {
            switch (f.Type)
            {
                case 1: case 7: case 8: case 9: case 12: return 2 * f.DbLength;   // chars travel as UTF-16
                case 3: return 2 * (f.Precision - 1) + 1;                          // zoned: digits as chars, sign byte
                default: return f.DbLength;
            }
        }

        /// <summary>The characters of a field that travel as UTF-16 here: its text, or a zoned field's digits but the last.</summary>
        static int Chars(Field f) => f.Type == 3 ? f.Precision - 1 : f.Type == 1 || f.Type == 12 || (f.Type >= 7 && f.Type <= 9) ? f.WireLength / 2 : 0;

        /// <summary>Bytes of a record (or key) buffer in a session of a single-byte alternate code page.</summary>
        public int AltLength(bool key) => key ? FullKeyLength - KeyFields.Sum(Chars) : FullLength - Fields.Sum(Chars);

        /// <summary>
        /// A record (or key) buffer of this layout in a session of a single-byte alternate code page,
        /// whose text takes one byte a character (toAlt), or back from there.
        /// </summary>
        public byte[] Recode(byte[] buf, bool key, Encoding alt, bool toAlt)
        {
            int data = key ? KeyDataLength : DataLength, full = key ? FullKeyLength : FullLength, a = 0;
            var o = new byte[toAlt ? AltLength(key) : full];
            foreach (var f in key ? KeyFields : Fields)
            {
                int c = Chars(f), rest = f.WireLength - 2 * c;
                if (toAlt) { alt.GetBytes(Encoding.Unicode.GetString(buf, f.Offset, 2 * c)).CopyTo(o, a); Buffer.BlockCopy(buf, f.Offset + 2 * c, o, a + c, rest); }
                else { Encoding.Unicode.GetBytes(alt.GetString(buf, a, c)).CopyTo(o, f.Offset); Buffer.BlockCopy(buf, a + c, o, f.Offset + 2 * c, rest); }
                a += c + rest;
            }
            Buffer.BlockCopy(buf, toAlt ? data : a, o, toAlt ? a : data, full - data);
            return o;
        }

        /// <summary>Builds the key buffer (key layout) of a record buffer.</summary>
        public byte[] KeyOf(byte[] rec)
        {
            var key = new byte[FullKeyLength];
            for (int k = 0; k < KeyFields.Count; k++)
            {
                Field kf = KeyFields[k], rf = Fields[KeyIndex[k]];
                Buffer.BlockCopy(rec, rf.Offset, key, kf.Offset, rf.WireLength);
                if (kf.StatusOffset >= 0) Buffer.BlockCopy(rec, rf.StatusOffset, key, kf.StatusOffset, 4);
                if (kf.VarlenOffset >= 0) Buffer.BlockCopy(rec, rf.VarlenOffset, key, kf.VarlenOffset, 4);
            }
            return key;
        }

        /// <summary>Number of key parts that a partial key byte length covers (wire or database lengths).</summary>
        public int PartsOf(int partialLength)
        {
            if (partialLength <= 0) return KeyFields.Count;
            int wire = 0, db = 0;
            for (int k = 0; k < KeyFields.Count; k++)
            {
                wire += KeyFields[k].WireLength; db += KeyFields[k].DbLength;
                if (wire == partialLength || db == partialLength) return k + 1;
            }
            return KeyFields.Count;
        }
    }

    sealed class FileDef
    {
        public byte FileType, FileUsage;
        public int CodePage;
        public string Text = "";
        public readonly List<Format> Formats = new List<Format>();
        byte[] m_raw;
        readonly List<(int at, Field field)> m_widths = new List<(int, Field)>();
        readonly List<(int at, Format format)> m_ids = new List<(int, Format)>();

        // ---- CreatePhysicalFile: NetFileDefInfo as the client's Net* serializers write it
        public static FileDef Read(Wire w)
        {
            var d = new FileDef();
            w.Recording = new System.IO.MemoryStream();
            try { d.Parse(w); } finally { d.m_raw = w.Recording.ToArray(); w.Recording = null; }
            foreach (var (at, f) in d.m_ids) f.FormatId.CopyTo(d.m_raw, at);   // the ids the server made, not the client's
            return d;
        }

        void Parse(Wire w)
        {
            var d = this;
            w.Skip(16);
            var ver = w.Bytes(4);
            int nFormats = w.I16(), nBases = w.I16();
            d.FileType = w.U8();
            w.Persist();                       // reference fields file
            d.Text = w.Persist().Trim();
            w.Persist();                       // uuid
            d.CodePage = w.I32(); w.I16(); w.I16();   // code page, max record and key lengths
            d.FileUsage = w.U8();
            if (ver[0] > 1 || (ver[0] == 1 && (ver[1] > 0 || ver[2] >= 3))) w.Persist();   // SQL statement from 1.0.3
            for (int i = 0; i < nBases; i++) w.Skip(24);
            for (int n = w.I16(), i = 0; i < n; i++)   // selectors
            {
                w.U8();
                for (int nf = w.U8(), j = 0; j < nf; j++) { w.Persist(); w.Persist(); }
                for (int nd = w.U8(), j = 0; j < nd; j++) w.Persist();
            }
            for (int t = 0; t < 2; t++)                 // user data and run data tables
                for (int n = w.I16(), i = 0; i < n; i++) { w.Persist(); w.Skip((ushort)w.I16()); }
            var names = new List<string>();
            for (int i = 0; i < nFormats; i++) names.Add(w.Persist());
            for (int i = 0; i < nFormats; i++) { var f = ReadFormat(w); f.Name = names[i].ToUpperInvariant(); d.Formats.Add(f); }
            w.I32();                                    // object id
            for (int i = 0; i < nBases; i++) ReadFormat(w);
            if (d.Formats.Count == 0) throw new DgError(Err.BADSRC, "The definition has no format.");
        }

        /// <summary>
        /// OpenFileDef: the definition as it was created (with the format ids made here), with the
        /// Integer/Float width that the client's reader expects in front of their representation byte.
        /// </summary>
        public void WriteDef(Wire w)
        {
            int pos = 0;
            foreach (var (at, field) in m_widths)
            {
                w.PutBytes(m_raw, pos, at - pos);
                w.PutI16(field.DbLength);
                pos = at;
            }
            w.PutBytes(m_raw, pos, m_raw.Length - pos);
        }

        Format ReadFormat(Wire w)
        {
            var f = new Format();
            w.Skip(20);
            int nFields = w.I16(), nKeys = w.I16();
            f.DefFieldsLength = w.I16(); w.I16(); w.I16();
            m_ids.Add(((int)w.Recording.Length, f));
            w.Skip(20);                                 // the format id: made from the layout
            f.Text = w.Persist();
            if (w.U8() != 0) { w.I32(); w.U8(); w.U8(); }
            w.Skip(28);                                 // print properties
            for (int i = 0; i < nFields; i++)
            {
                w.Skip(20);
                var fld = ReadFieldAttr(w);
                fld.DefOffset = w.I16();
                fld.Usage = w.U8();
                ReadDerivation(w);
                f.Fields.Add(fld);
            }
            for (int i = 0; i < nKeys; i++)
            {
                byte usage = w.U8();
                if ((usage & 0x80) != 0) continue;
                string name = w.Persist();
                int ix = f.Fields.FindIndex(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (ix < 0) throw new DgError(Err.BADSRC, "Key field " + name + " is not in the format.");
                f.KeyIndex.Add(ix); f.KeyUsage.Add(usage);
            }
            for (int n = w.I16(), i = 0; i < n; i++)     // select/omit rules
            {
                w.I16();
                int len = w.I16();
                if (len < 1) continue;
                string first = w.Chars(1);
                if (first != "<") { w.Chars(len - 1); continue; }
                string digits = "";
                for (string c; (c = w.Chars(1)) != "|";) digits += c;
                w.Skip(int.Parse(digits));
            }
            f.Layout();
            return f;
        }

        /// <summary>NetFormatFieldAttr: name, type, text, default, headings, reference.</summary>
        Field ReadFieldAttr(Wire w)
        {
            var f = new Field { Name = w.Persist().ToUpperInvariant(), Type = w.U8() };
            switch (f.Type)
            {
                case 1: case 10: case 12: case 15: f.Length = w.I16(); f.DbLength = f.Length; break;
                case 16: f.Length = w.I16(); f.DbLength = 2 * f.Length; break;      // Unicode: chars sent, bytes kept
            }
            switch (f.Type)
            {
                case 12: f.DbcsFormat = w.U8(); break;
                case 7: f.DtFormat = w.U8(); f.DbLength = f.DtFormat == 9 ? 6 : f.DtFormat >= 6 && f.DtFormat <= 8 ? 8 : 10; break;
                case 8: f.DtFormat = w.U8(); f.DbLength = 8; break;
                case 9: w.U8(); f.DbLength = 26; break;
                case 5: case 6:
                    f.DbLength = f.Type == 6 ? 4 : 8;
                    m_widths.Add(((int)w.Recording.Length, f));
                    w.U8();
                    break;
                case 2: case 3: case 4:
                    int whole = w.U8(); f.Scale = w.U8(); f.Precision = whole + f.Scale;
                    if (f.Type == 4) { w.U8(); f.DbLength = f.Precision < 5 ? 2 : f.Precision < 10 ? 4 : 8; }
                    else { w.I32(); f.DbLength = f.Type == 2 ? f.Precision / 2 + 1 : f.Precision; }
                    break;
                case 17: f.DbLength = 1; break;
                case 11: throw new DgError(Err.NOTIMPL, "Print fields are not supported.");
            }
            w.Persist();                                      // text
            w.Chars(w.I16());                                 // default value
            for (int n = w.U8(), i = 0; i < n; i++) w.Persist();   // headings
            w.U8(); w.Persist();                              // reference
            return f;
        }

        void ReadDerivation(Wire w)
        {
            switch (w.U8())
            {
                case 1: w.I16(); ReadFieldAttr(w); w.I16(); break;
                case 2: for (int n = w.I16(), i = 0; i < n; i++) { w.I16(); ReadFieldAttr(w); w.I16(); } break;
                case 3: w.I16(); ReadFieldAttr(w); w.I16(); w.I16(); w.I16(); break;
            }
        }

        // ---- GetFileAttr: NetFileAttr as NetStrucs.cs reads it
        public void WriteAttr(Wire w)
        {
            w.PutU8(FileType);
            w.PutI16(Formats.Max(f => f.Fields.Sum(x => x.DbLength)));
            w.PutI16(Formats.Max(f => f.KeyFields.Sum(x => x.DbLength)));
            w.PutI16(Formats.Count);
            foreach (var f in Formats) w.PutFixed(f.Name, 32);
            foreach (var f in Formats)
            {
                w.PutI16(f.Fields.Sum(x => x.DbLength));
                w.PutI16(f.KeyFields.Sum(x => x.DbLength));
                w.PutI16(f.Fields.Count); w.PutI16(0); w.PutI16(f.KeyFields.Count);
                w.PutBytes(f.FormatId);
                foreach (var x in f.Fields)
                {
                    w.PutU8(x.Type);
                    switch (x.Type)
                    {
                        case 1: case 5: case 6: case 10: case 12: w.PutI16(x.DbLength); break;
                        case 2: case 3: case 4: w.PutU8(x.Precision); w.PutU8(x.Scale); break;
                    }
                    switch (x.Type)
                    {
                        case 7: case 8: w.PutU8(x.DtFormat); break;
                        case 12: w.PutU8(x.DbcsFormat); break;
                        case 4: case 5: case 6: w.PutU8(0); break;
                        case 2: case 3: w.PutI32(Session.ZPRep); break;
                    }
                    w.PutI16(x.DbLength); w.PutI16(x.Offset); w.PutU8(x.Usage);
                    w.PutFixed(x.Name, 32);
                }
                foreach (int ix in f.KeyIndex) w.PutI16(ix);
                foreach (byte u in f.KeyUsage) w.PutU8(u);
            }
            w.PutI16(Formats.Min(f => f.KeyDataLength));
        }
    }
}
