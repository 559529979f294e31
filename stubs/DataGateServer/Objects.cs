// Stands in for the DataGate server: the object messages that src/DataLink sends beyond browsing
// and creating. They rename, move, duplicate and copy objects, build logical files over physical
// files (bases and dependents), initialise members, keep authorities and object locks, inspect
// and repair files and the catalog, and serve the monitor (clients, locks, open members, ending a
// client). All of it works on the in-memory catalog.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DataGateServer
{
    /// <summary>The owner of an object and the users' authorities to it.</summary>
    sealed class Auth
    {
        public string Owner, Group = "*NONE";
        public readonly List<AuthEntry> Entries = new List<AuthEntry>();
    }

    sealed class AuthEntry
    {
        public string User;
        public int Type;
        public bool Group;
    }

    /// <summary>An object lock that one connection holds, Count times over.</summary>
    sealed class ObjLock
    {
        public object Key;
        public Obj Obj;
        public Session Owner;
        public int Share, Count;
    }

    /// <summary>Logical members read through the members they are built over.</summary>
    sealed partial class Member
    {
        public readonly List<Member> Bases = new List<Member>();

        /// <summary>Checks every record and the access path against the records; returns the faults found.</summary>
        public List<string> Check()
        {
            var faults = new List<string>();
            int active = Recs.Count(r => r != null);
            if (active != m_order.Count) faults.Add("The access path holds " + m_order.Count + " records, the member " + active + ".");
            for (int i = 0; i < Recs.Count; i++)
            {
                var rec = Recs[i];
                if (rec == null) continue;
                if (rec.Length != Fmt.FullLength) faults.Add("Record " + (i + 1) + " is " + rec.Length + " bytes long, its format " + Fmt.FullLength + ".");
                else if (Keys.Compare(Fmt, m_keys[i], Fmt.KeyOf(rec), Fmt.KeyFields.Count) != 0) faults.Add("The key of record " + (i + 1) + " does not match its data.");
            }
            foreach (int rrn in m_order.Where(r => Rec(r) == null)) faults.Add("The access path lists deleted record " + rrn + ".");
            for (int i = 1; i < m_order.Count; i++)
            {
                int c = Keys.Compare(Fmt, m_keys[m_order[i - 1] - 1], m_keys[m_order[i] - 1], Fmt.KeyFields.Count);
                if (c > 0) faults.Add("The access path is out of order at record " + m_order[i] + ".");
                else if (c == 0 && File.Unique && Fmt.KeyFields.Count > 0) faults.Add("Record " + m_order[i] + " repeats a unique key.");
            }
            return faults;
        }

        /// <summary>Builds the keys and the access path again from the records.</summary>
        public void Rebuild()
        {
            m_keys.Clear(); m_order.Clear();
            foreach (var rec in Recs) m_keys.Add(rec == null ? new byte[Fmt.FullKeyLength] : Fmt.KeyOf(rec));
            for (int rrn = 1; rrn <= Recs.Count; rrn++)
                if (Recs[rrn - 1] != null) m_order.Insert(Bound(On(rrn), true), rrn);
        }

        /// <summary>A record of default values: blanks, zeros, and the lowest ISO dates and times.</summary>
        public static byte[] DefaultRecord(Format f)
        {
            var rec = new byte[f.FullLength];
            foreach (var x in f.Fields)
            {
                string text = null;
                switch (x.Type)
                {
                    case 1: case 12: case 16: text = ""; break;
                    case 7: text = x.DbLength == 10 ? "0001-01-01" : ""; break;
                    case 8: text = x.DbLength == 8 ? "00.00.00" : ""; break;
                    case 9: text = x.DbLength == 26 ? "0001-01-01-00.00.00.000000" : ""; break;
                    case 2: rec[x.Offset + x.WireLength - 1] = (byte)((Session.ZPRep >> 12) & 0x0F); break;
                    case 3:
                        for (int i = 0; i < x.Precision - 1; i++) rec[x.Offset + 2 * i] = (byte)'0';
                        rec[x.Offset + x.WireLength - 1] = (byte)(Session.ZPRep & 0xF0);
                        break;
                }
                if (text != null) Encoding.Unicode.GetBytes(text.PadRight(x.WireLength / 2)).CopyTo(rec, x.Offset);
            }
            return rec;
        }
    }

    sealed partial class Session
    {
        static int s_clientNumbers;
        static readonly Dictionary<DbFile, List<DbFile>> s_fileBases = new Dictionary<DbFile, List<DbFile>>();
        static readonly Dictionary<Obj, Auth> s_auth = new Dictionary<Obj, Auth>();
        static readonly List<ObjLock> s_objLocks = new List<ObjLock>();
        static readonly List<(Session who, object key)> s_lockWaits = new List<(Session, object)>();

        readonly int m_number = Interlocked.Increment(ref s_clientNumbers);
        readonly DateTime m_started = DateTime.Now;
        string m_pcUser = "", m_clientInfo = "";
        readonly Dictionary<int, List<(byte type, byte dep, string path)>> m_depLists = new Dictionary<int, List<(byte, byte, string)>>();
        int m_nextList;

        string Job => "DG" + m_number.ToString("D6");
        /// <summary>The client's "machine:process id", the first word of its client information.</summary>
        string Process => m_clientInfo.Split(' ')[0];
        string Application
        {
            get
            {
                int a = m_clientInfo.IndexOf('['), b = m_clientInfo.LastIndexOf(']');
                return a >= 0 && b > a ? m_clientInfo.Substring(a + 1, b - a - 1) : m_clientInfo;
            }
        }

        static string JoinPath(params string[] parts) =>
            string.Join("/", parts.SelectMany(p => (p ?? "").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)));

        /// <summary>An object still in the catalog (not removed with a directory above it).</summary>
        static bool Alive(Obj o)
        {
            for (; o != null; o = o.Parent) if (o == o.Db.Root) return true;
            return false;
        }

        static string PathOf(Member m) => m.File.Path + "/" + m.Name;

        static void CheckName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(new[] { '/', '\\', '*' }) >= 0 || name.Length > 31)
                throw new DgError(643, "Object name " + name + " is not valid.");
        }

        bool Objects(int id, int fmt)
        {
            switch (id)
            {
                case 190:                                                             // NameOnServer
                {
                    var (type, path) = TypeAndPath();
                    w.Begin(); w.PutStr(Find(type, path).Name, 255); Reply(id);
                    return true;
                }
                case 97:                                                              // RenameObject
                {
                    var (type, path) = TypeAndPath();
                    string name = w.Str();
                    var o = Find(type, path);
                    CheckName(name);
                    if (o is MemberObj mo)
                    {
                        if (mo.M.File.Members.Any(x => x != mo.M && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                            throw new DgError(Err.DUPOBJ, "Member " + name + " already exists.");
                        InUse(o);
                        mo.M.Name = name.ToUpperInvariant();
                    }
                    else
                    {
                        if (o.Parent == null) throw new DgError(635, "The root directory cannot be renamed.");
                        var other = o.Parent.Find(name);
                        if (other != null && other != o) throw new DgError(Err.DUPOBJ, "Object " + name + " already exists.");
                        InUse(o);
                        o.Name = name.ToUpperInvariant(); o.Changed = DateTime.Now;
                    }
                    w.Begin(); Reply(id);
                    return true;
                }
                case 94:                                                              // MoveObject
                {
                    var (type, path) = TypeAndPath();
                    string to = w.Str();
                    var o = Find(type, path);
                    if (o is MemberObj) throw new DgError(608, "A member cannot be moved.");
                    if (o.Parent == null) throw new DgError(635, "The root directory cannot be moved.");
                    var dir = m_db.FindObj(to, m_libl, false) as Dir ?? throw new DgError(Err.DNOTFND, "Directory " + to + " not found.");
                    for (Obj d = dir; d != null; d = d.Parent)
                        if (d == o) throw new DgError(Err.INVARG, "A directory cannot be moved into itself.");
                    if (dir != o.Parent)
                    {
                        if (dir.Find(o.Name) != null) throw new DgError(Err.DUPOBJ, "Object " + o.Name + " already exists in " + to + ".");
                        InUse(o);
                        o.Parent.Items.Remove(o);
                        o.Parent = dir;
                        dir.Items.Add(o);
                        o.Changed = DateTime.Now;
                    }
                    w.Begin(); Reply(id);
                    return true;
                }
                case 87:                                                              // DuplicateObject
                {
                    byte type = w.U8();
                    string scope = w.Str(), sub = w.Str(), baseName = w.Str(), target = w.Str(), newName = w.Str();
                    int options = w.U8();
                    var src = Find(type, JoinPath(scope, sub, baseName));
                    if (src is MemberObj) throw new DgError(608, "A member cannot be duplicated on its own.");
                    string dirPath = JoinPath(target, sub);
                    var dir = m_db.FindObj(dirPath, m_libl, false) as Dir ?? throw new DgError(Err.DNOTFND, "Directory " + dirPath + " not found.");
                    if (string.IsNullOrEmpty(newName)) newName = src.Name;
                    CheckName(newName);
                    if (dir.Find(newName) != null) throw new DgError(Err.DUPOBJ, "Object " + newName + " already exists.");
                    Clone(src, dir, newName, options);
                    w.Begin(); Reply(id);
                    return true;
                }
                case 75:                                                              // CopyFile: definition, members and data
                {
                    string dirPath = w.Str(), name = w.Str(), from = w.Str();
                    var f = m_db.FindFile(from, m_libl);
                    var dir = m_db.FindObj(dirPath, m_libl, false) as Dir ?? throw new DgError(Err.DNOTFND, "Directory " + dirPath + " not found.");
                    CheckName(name);
                    if (dir.Find(name) != null) throw new DgError(Err.DUPOBJ, "Object " + name + " already exists.");
                    Clone(f, dir, name, 3);
                    w.Begin(); Reply(id);
                    return true;
                }
                case 115: CopyData(); w.Begin(); Reply(id); return true;
                case 76:                                                              // CreateLogicalFile
                {
                    var dir = (Dir)Find((byte)'D', w.Str());
                    string name = w.Str();
                    var attr = w.Bytes(18);
                    var bases = new List<string>();
                    for (int n = w.U8(), i = 0; i < n; i++) bases.Add(w.Str());
                    var def = FileDef.Read(w);
                    if (dir.Find(name) != null) throw new DgError(Err.DUPOBJ, "Object " + name + " already exists.");
                    if (bases.Count == 0) throw new DgError(Err.BADSRC, "A logical file needs a base file.");
                    var files = bases.Select(b => m_db.FindObj(b, m_libl, false) as DbFile
                        ?? throw new DgError(524, "Base file " + b + " not found.")).ToList();
                    var notPhysical = files.FirstOrDefault(x => x.SubType != 'P');
                    if (notPhysical != null) throw new DgError(638, "Base file " + notPhysical.Name + " is not a physical file.");
                    var lf = new DbFile(m_db, name, dir, attr, def);
                    s_fileBases[lf] = files;
                    var m = lf.AddMember(lf.Name);
                    m.Bases.AddRange(files.Select(x => x.Members.FirstOrDefault()).Where(x => x != null));
                    w.Begin(); Reply(id);
                    return true;
                }
                case 99:                                                              // AddLogicalMember
                {
                    var f = m_db.FindFile(w.Str(), m_libl);
                    string name = w.Str();
                    var bases = new List<string>();
                    for (int n = w.U8(), i = 0; i < n; i++) bases.Add(w.Str());
                    if (!s_fileBases.ContainsKey(f)) throw new DgError(639, "File " + f.Name + " is not a logical file.");
                    var members = bases.Select(BaseMember).ToList();
                    f.AddMember(name).Bases.AddRange(members);
                    w.Begin(); Reply(id);
                    return true;
                }
                case 20:                                                              // OpenDependentList
                {
                    var (type, path) = TypeAndPath();
                    var list = Dependents(Find(type, path));
                    int h = ++m_nextList;
                    m_depLists[h] = list;
                    w.Begin(); w.PutI32(h); w.PutBytes(new byte[12]); Reply(id);
                    return true;
                }
                case 19:                                                              // GetNextDependent: dgEaEOF ends the list
                {
                    var list = DepList();
                    if (list.Count == 0) throw new DgError(Err.EOF, "No more dependents.");
                    var (type, dep, path) = list[0];
                    list.RemoveAt(0);
                    w.Begin(); w.PutU8(type); w.PutU8(dep); w.PutStr(path, 255); Reply(id);
                    return true;
                }
                case 18:                                                              // CloseDependentList
                {
                    var h = BitConverter.ToInt32(w.Bytes(16), 0);
                    m_depLists.Remove(h);
                    w.Begin(); Reply(id);
                    return true;
                }
                case 119:                                                             // InitMember
                {
                    var m = m_db.FindMember(w.Str(), m_libl);
                    int options = w.I32(), count = w.I32();
                    if (count < 0 || (options & ~1) != 0) throw new DgError(Err.INVARG, "Invalid member initialisation.");
                    Busy(m);
                    var rec = Member.DefaultRecord(m.Fmt);
                    for (int i = 0; i < count; i++)
                    {
                        int rrn = m.Add((byte[])rec.Clone());
                        if (options == 1) m.Delete(rrn);
                    }
                    w.Begin(); Reply(id);
                    return true;
                }
                case 105:                                                             // SetMemberExtension
                {
                    var m = m_db.FindMember(w.Str(), m_libl);
                    m.Ext = w.Str();
                    w.Begin(); Reply(id);
                    return true;
                }
                case 127:                                                             // GetObjectAuthority
                {
                    var (type, path) = TypeAndPath();
                    var a = AuthOf(Find(type, path));
                    w.Begin();
                    w.PutU8(0); w.PutStr(a.Owner, 255); w.PutStr(a.Group, 255);
                    w.PutI32(a.Entries.Count);
                    foreach (var e in a.Entries) { w.PutU8(e.Group ? 1 : 0); w.PutI32(e.Type); w.PutStr(e.User, 255); }
                    Reply(id);
                    return true;
                }
                case 128: case 129:                                                   // GrantObjectAuthority, RevokeObjectAuthority
                {
                    var (type, path) = TypeAndPath();
                    string user = w.Str().Trim().ToUpperInvariant();
                    int kind = w.I32();
                    var a = AuthOf(Find(type, path));
                    if (user.Length == 0) throw new DgError(660, "No user named.");
                    var e = a.Entries.FirstOrDefault(x => x.User == user);
                    if (id == 128)
                    {
                        if (e == null) a.Entries.Add(e = new AuthEntry { User = user });
                        e.Type = kind == 0 ? 0 : e.Type | kind;
                    }
                    else
                    {
                        if (e == null) throw new DgError(659, "User " + user + " holds no authority to the object.");
                        e.Type &= ~kind;
                        if (kind == 0 || e.Type == 0) a.Entries.Remove(e);
                    }
                    w.Begin(); Reply(id);
                    return true;
                }
                case 130:                                                             // SetObjectAuthorities
                {
                    var (type, path) = TypeAndPath();
                    var entries = new List<AuthEntry>();
                    for (int n = w.I32(), i = 0; i < n; i++)
                    {
                        bool grp = w.U8() != 0;
                        int kind = w.I32();
                        entries.Add(new AuthEntry { Group = grp, Type = kind, User = w.Str().Trim().ToUpperInvariant() });
                    }
                    var a = AuthOf(Find(type, path));
                    a.Entries.Clear(); a.Entries.AddRange(entries);
                    w.Begin(); Reply(id);
                    return true;
                }
                case 93: LockObject(); w.Begin(); Reply(id); return true;
                case 95:                                                              // ReleaseObject
                {
                    var (type, path) = TypeAndPath();
                    int share = w.U8();
                    var key = LockKey(Find(type, path));
                    var mine = s_objLocks.FirstOrDefault(l => l.Key == key && l.Owner == this && l.Share == share)
                        ?? throw new DgError(678, "No such lock is held on " + path + ".");
                    if (--mine.Count == 0) s_objLocks.Remove(mine);
                    Monitor.PulseAll(s_gate);
                    w.Begin(); Reply(id);
                    return true;
                }
                case 189:                                                             // HasObjectLock
                {
                    var (type, path) = TypeAndPath();
                    int share = w.U8();
                    var key = LockKey(Find(type, path));
                    w.Begin(); w.PutU8(s_objLocks.Any(l => l.Key == key && l.Owner == this && l.Share == share) ? 1 : 0); Reply(id);
                    return true;
                }
                case 74:                                                              // CheckFile (InspectFile)
                {
                    var f = m_db.FindFile(w.Str(), m_libl);
                    w.I32(); w.I32();
                    bool observe = w.U8() != 0;
                    var messages = new List<string>();
                    int errors = 0;
                    foreach (var m in f.Members)
                    {
                        var faults = m.Check();
                        errors += faults.Count;
                        messages.Add("Member " + m.Name + ": " + m.Active + " active and " + m.Deleted + " deleted records, " + faults.Count + " errors.");
                        messages.AddRange(faults);
                    }
                    if (observe) { w.Begin(); foreach (var s in messages) w.PutStr(s); w.SendStreamed(id); }
                    w.Begin(); w.PutI32(errors); Reply(id);
                    return true;
                }
                case 82:                                                              // FixFile (RepairFile)
                {
                    var f = m_db.FindFile(w.Str(), m_libl);
                    bool keep = w.U8() != 0, force = w.U8() != 0, verbose = w.U8() != 0;
                    w.U8();
                    var messages = Repair(f, force, verbose, keep);
                    w.Begin(); foreach (var s in messages) w.PutStr(s); Reply(id);
                    return true;
                }
                case 138:                                                             // RepairDatabaseFiles (RepairObjects)
                {
                    string path = w.Str();
                    int options = w.I32();
                    bool observe = w.I32() != 0;
                    var dir = m_db.FindObj(path, m_libl, false) as Dir ?? throw new DgError(Err.DNOTFND, "Directory " + path + " not found.");
                    var messages = new List<string>();
                    void Walk(Dir d)
                    {
                        foreach (var o in d.Items.ToList())
                        {
                            if (o is DbFile f) messages.AddRange(Repair(f, (options & 4) != 0, (options & 1) != 0, (options & 2) != 0));
                            else if (o is Dir sub) Walk(sub);
                        }
                    }
                    Walk(dir);
                    w.Begin();
                    if (observe) foreach (var s in messages) w.PutStr(s);
                    w.SendStreamed(id);
                    return true;
                }
                case 137: RepairCatalog(); return true;
                case 153: case 157: case 159: case 154: case 155:                     // the monitor lists
                    MonitorList(id);
                    return true;
                case 161:                                                             // GetClientLibl
                {
                    var s = Client();
                    w.Begin(); w.PutI32(0); w.PutI32(s.m_libl.Count);
                    foreach (var l in s.m_libl) w.PutStr(l, 255);
                    Reply(id);
                    return true;
                }
                case 152:                                                             // EndClient
                {
                    var s = Client();
                    int delay = w.I32();
                    var client = s.m_client;
                    new Thread(() =>
                    {
                        Thread.Sleep(Math.Max(0, delay) * 1000);
                        lock (s_gate) { try { client.Client.Shutdown(SocketShutdown.Both); } catch (Exception) { } }
                    }) { IsBackground = true }.Start();
                    w.Begin(); Reply(id);
                    return true;
                }
            }
            return false;
        }

        // ---- duplicate and copy

        Obj Clone(Obj src, Dir dir, string name, int options)
        {
            switch (src)
            {
                case DbFile f:
                {
                    var c = new DbFile(m_db, name, dir, f.CreateAttr, f.Def) { Text = f.Text };
                    if (s_fileBases.TryGetValue(f, out var bases)) s_fileBases[c] = bases.ToList();
                    if ((options & 1) != 0)
                        foreach (var m in f.Members)
                        {
                            var n = c.AddMember(m.Name);
                            n.Text = m.Text; n.Ext = m.Ext; n.Bases.AddRange(m.Bases);
                            if ((options & 2) != 0) foreach (var rec in m.Recs.Where(r => r != null)) n.Add((byte[])rec.Clone());
                        }
                    return c;
                }
                case DataAreaObj a:
                    return new DataAreaObj(m_db, name, dir, a.SubType)
                        { Text = a.Text, Length = a.Length, Decimals = a.Decimals, Image = a.Image, Value = a.Value };
                case Dir d:
                {
                    var c = new Dir(m_db, name, dir) { Text = d.Text };
                    foreach (var o in d.Items.ToList()) Clone(o, c, o.Name, options);
                    return c;
                }
                default:
                    throw new DgError(Err.NOTIMPL, "Objects of this type cannot be duplicated.");
            }
        }

        /// <summary>CopyData: records of one member into a member of a file with the same record layout.</summary>
        void CopyData()
        {
            string toPath = w.Str(), toMember = w.Str(), fromPath = w.Str(), fromMember = w.Str(), format = w.Str();
            int options = w.I32(), fromRrn = w.I32(), toRrn = w.I32(), count = w.I32();
            w.I32(); w.I16(); w.I16(); w.I16();
            var sf = m_db.FindFile(fromPath, m_libl);
            var sm = sf.Member(string.IsNullOrEmpty(fromMember) ? "*FIRST" : fromMember);
            if (format.Length > 0 && !sf.Def.Formats.Any(x => x.Name.Equals(format, StringComparison.OrdinalIgnoreCase)))
                throw new DgError(Err.BADFRMT, "Format " + format + " is not in " + sf.Name + ".");
            var tf = m_db.FindObj(toPath, m_libl, false) as DbFile;
            if (tf == null)
            {
                if ((options & 1) == 0) throw new DgError(Err.FNOTFND, "File " + toPath + " not found.");
                int cut = toPath.TrimEnd('/', '\\').LastIndexOfAny(new[] { '/', '\\' });
                string dirPath = cut < 0 ? "/" : toPath.Substring(0, cut), name = toPath.Substring(cut + 1).Trim('/', '\\');
                var dir = m_db.FindObj(dirPath, m_libl, false) as Dir ?? throw new DgError(Err.DNOTFND, "Directory " + dirPath + " not found.");
                CheckName(name);
                tf = (DbFile)Clone(sf, dir, name, 0);
            }
            if (!SameLayout(sf.Def.Formats[0], tf.Def.Formats[0]))
                throw new DgError(Err.BADFRMT, "The record formats of " + sf.Name + " and " + tf.Name + " differ.");
            Member tm;
            if (string.IsNullOrEmpty(toMember) || toMember.Equals("*FIRST", StringComparison.OrdinalIgnoreCase))
                tm = tf.Members.FirstOrDefault() ?? tf.AddMember(sm.Name);
            else
                tm = tf.Members.FirstOrDefault(x => x.Name.Equals(toMember, StringComparison.OrdinalIgnoreCase)) ?? tf.AddMember(toMember);
            Busy(tm);
            // The bounds are relative record numbers with ByRRN, else positions among the active records.
            bool byRrn = (options & 2) != 0;
            int copied = 0, position = 0;
            for (int rrn = 1; rrn <= sm.Recs.Count && (count <= 0 || copied < count); rrn++)
            {
                var rec = sm.Rec(rrn);
                if (rec == null) continue;
                int at = byRrn ? rrn : ++position;
                if (at < fromRrn) continue;
                if (toRrn > 0 && at > toRrn) break;
                tm.Add((byte[])rec.Clone());
                copied++;
            }
        }

        static bool SameLayout(Format a, Format b) =>
            a.FullLength == b.FullLength && a.Fields.Count == b.Fields.Count
            && a.Fields.Zip(b.Fields, (x, y) => x.Type == y.Type && x.WireLength == y.WireLength && x.Offset == y.Offset).All(s => s);

        // ---- logical files: bases and dependents

        Member BaseMember(string path)
        {
            if (m_db.FindObj(path, m_libl, false) is DbFile f)
                return f.Members.FirstOrDefault() ?? throw new DgError(522, "Base file " + path + " has no member.");
            try { return m_db.FindMember(path, m_libl); }
            catch (DgError) { throw new DgError(522, "Base member " + path + " not found."); }
        }

        /// <summary>The paths a logical file or member is built over (none for physical objects).</summary>
        static List<string> BasesOf(Obj o)
        {
            if (o is MemberObj mo) return mo.M.Bases.Select(PathOf).ToList();
            if (o is DbFile f && s_fileBases.TryGetValue(f, out var files)) return files.Select(x => x.Path).ToList();
            return new List<string>();
        }

        /// <summary>
        /// What an open of a member works on. The open takes a share lock on the member and its
        /// file (update when it writes, read otherwise), so a conflicting lock of another
        /// connection refuses it. A physical member opens as it is; a logical member opens as a
        /// view built from the records of its base members, in the logical file's key order. The
        /// view is read-only, and its format must lay records out as the base formats do.
        /// </summary>
        Member Opening(Member m, int mode)
        {
            int share = (mode & (64 | 4 | 8)) != 0 ? 2 : 4;
            if (s_objLocks.Any(l => (l.Key == m || l.Key == m.File) && l.Owner != this && !Compatible(l.Share, share)))
                throw new DgError(Err.BUSYOBJ, "Member " + m.Name + " is locked by another job.");
            if (m.Bases.Count == 0) return m;
            if ((mode & (64 | 4 | 8)) != 0) throw new DgError(Err.NOTIMPL, "Logical member " + m.Name + " can only be read on this server.");
            var view = new Member(m.File, m.Name);
            foreach (var b in m.Bases)
            {
                int format = Math.Min(m.Bases.IndexOf(b), view.File.Def.Formats.Count - 1);   // a multi-format file's base i has its format i
                if (!SameLayout(b.Fmt, view.File.Def.Formats[format])) throw new DgError(Err.NOTIMPL, "Logical member " + m.Name + " maps fields of its base; this server reads only same-layout logical files.");
                foreach (var rec in b.Recs.Where(r => r != null)) view.Add((byte[])rec.Clone(), format);
            }
            return view;
        }

        static List<(byte, byte, string)> Dependents(Obj o)
        {
            var list = new List<(byte, byte, string)>();
            foreach (var kv in s_fileBases.Where(kv => Alive(kv.Key)))
            {
                if (o is DbFile f && kv.Value.Contains(f)) list.Add(((byte)'F', 0, kv.Key.Path));
                if (o is MemberObj mo)
                    foreach (var m in kv.Key.Members.Where(x => x.Bases.Contains(mo.M))) list.Add(((byte)'M', 0, PathOf(m)));
            }
            return list;
        }

        List<(byte type, byte dep, string path)> DepList()
        {
            int h = BitConverter.ToInt32(w.Bytes(16), 0);
            return m_depLists.TryGetValue(h, out var list) ? list : throw new DgError(Err.INVARG, "Invalid list handle.");
        }

        /// <summary>
        /// Called before an object goes: it must not be locked or in use by another connection,
        /// and nothing outside it may still be built over it.
        /// </summary>
        void BeforeRemove(Obj o)
        {
            InUse(o);
            var inside = new HashSet<object>();
            void Collect(Obj x)
            {
                inside.Add(x);
                if (x is DbFile f) foreach (var m in f.Members) inside.Add(m);
                if (x is Dir d) d.Items.ForEach(Collect);
            }
            if (o is MemberObj mo) inside.Add(mo.M); else Collect(o);
            foreach (var kv in s_fileBases.Where(kv => Alive(kv.Key) && !inside.Contains(kv.Key)))
            {
                if (kv.Value.Any(inside.Contains) || kv.Key.Members.Any(m => m.Bases.Any(inside.Contains)))
                    throw new DgError(614, o.Name + " has dependent logical file " + kv.Key.Path + ".");
            }
        }

        // ---- authorities

        Auth AuthOf(Obj o)
        {
            Obj key = o is MemberObj mo ? mo.M.File : o;
            if (!s_auth.TryGetValue(key, out var a))
            {
                s_auth[key] = a = new Auth { Owner = m_user.ToUpperInvariant() };
                a.Entries.Add(new AuthEntry { User = a.Owner, Type = 511 });
                a.Entries.Add(new AuthEntry { User = "*PUBLIC", Type = 49 });
            }
            return a;
        }

        // ---- object locks

        static object LockKey(Obj o) => o is MemberObj mo ? (object)mo.M : o;

        /// <summary>
        /// Share types 0 Exclusive, 1 ExclusiveRead, 2 ShareUpdate, 3 ShareNoUpdate, 4 ShareRead:
        /// whether two locks of different connections may be held on one object together.
        /// </summary>
        static bool Compatible(int a, int b)
        {
            if (a == 0 || b == 0) return false;
            if (a == 4 || b == 4) return true;
            if (a == 1 || b == 1) return false;
            return a == b;
        }

        /// <summary>The locks other connections hold on an object; an open member counts as a share lock on it and its file.</summary>
        IEnumerable<int> OthersLocks(object key)
        {
            foreach (var l in s_objLocks.Where(l => l.Key == key && l.Owner != this)) yield return l.Share;
            foreach (var f in OpenFiles().Where(f => f.Owner != this && (f.M == key || f.M.File == key)))
                yield return (f.Mode & (64 | 4 | 8)) != 0 ? 2 : 4;
        }

        void LockObject()
        {
            var (type, path) = TypeAndPath();
            int share = w.U8(), wait = w.U8(), seconds = w.I16();
            var o = Find(type, path);
            if (share > 4 || wait > 3) throw new DgError(Err.INVARG, "Invalid share type or wait option.");
            var key = LockKey(o);
            var until = wait == 3 ? DateTime.MaxValue : DateTime.Now.AddSeconds(wait == 1 ? 0 : Math.Max(0, seconds));
            s_lockWaits.Add((this, key));
            try
            {
                while (OthersLocks(key).Any(s => !Compatible(s, share)))
                {
                    var left = until - DateTime.Now;
                    if (left <= TimeSpan.Zero) throw new DgError(Err.BUSYOBJ, "Object " + path + " is locked by another job.");
                    Monitor.Wait(s_gate, left < TimeSpan.FromMilliseconds(250) ? left : TimeSpan.FromMilliseconds(250));
                }
            }
            finally { s_lockWaits.Remove((this, key)); }
            var mine = s_objLocks.FirstOrDefault(l => l.Key == key && l.Owner == this && l.Share == share);
            if (mine == null) s_objLocks.Add(new ObjLock { Key = key, Obj = o, Owner = this, Share = share, Count = 1 });
            else mine.Count++;
        }

        /// <summary>Refuses to change an object that another connection has locked or open.</summary>
        void InUse(Obj o)
        {
            var keys = new HashSet<object> { LockKey(o) };
            void Collect(Obj x)
            {
                keys.Add(x);
                if (x is DbFile f) foreach (var m in f.Members) keys.Add(m);
                if (x is Dir d) d.Items.ForEach(Collect);
            }
            if (!(o is MemberObj)) Collect(o);
            if (keys.Any(k => OthersLocks(k).Any()))
                throw new DgError(Err.BUSYOBJ, "Object " + o.Name + " is in use by another job.");
        }

        void ReleaseObjectLocks()
        {
            s_objLocks.RemoveAll(l => l.Owner == this);
            Monitor.PulseAll(s_gate);
        }

        // ---- inspect and repair

        /// <summary>Checks every member of a file and rebuilds the access paths that are faulty, or all when forced.</summary>
        static List<string> Repair(DbFile f, bool force, bool verbose, bool keep)
        {
            var messages = new List<string>();
            foreach (var m in f.Members)
            {
                var faults = m.Check();
                if (verbose) messages.AddRange(faults);
                if (force || faults.Count > 0)
                {
                    m.Rebuild();
                    var left = m.Check();
                    messages.Add("Member " + PathOf(m) + ": access path rebuilt, " + faults.Count + " errors found, " + left.Count + " left.");
                    if (left.Count > 0 && !keep) messages.AddRange(left);
                }
                else if (verbose) messages.Add("Member " + PathOf(m) + ": no errors.");
            }
            return messages;
        }

        /// <summary>RepairCatalog: sent on a link of its own, signing on with its own user and password.</summary>
        void RepairCatalog()
        {
            string label = w.Str(), user = w.Str();
            w.U8();
            string password = Unscramble(w.Chars(w.I32()));
            int options = w.I32();
            bool feedback = w.I32() != 0;
            if (!user.Equals(m_user, StringComparison.OrdinalIgnoreCase) || (m_password != null && password != m_password))
                throw new DgError(Err.INVALIDCREDS, "The user name or password is not valid.");
            var db = Database.Open(label.Length == 0 ? "*DEFAULT" : label);
            int objects = 0, mended = 0;
            var messages = new List<string>();
            void Walk(Dir d)
            {
                foreach (var o in d.Items.ToList())
                {
                    objects++;
                    if (o.Parent != d) { o.Parent = d; mended++; messages.Add("Parent of " + o.Path + " mended."); }
                    if (o is Dir sub) Walk(sub);
                }
            }
            Walk(db.Root);
            foreach (var kv in s_fileBases.Where(kv => kv.Key.Db == db && Alive(kv.Key)))
                foreach (var b in kv.Value.Where(b => !Alive(b)))
                    messages.Add("Logical file " + kv.Key.Path + " is built over " + b.Name + ", which is gone.");
            if ((options & 1) != 0 || messages.Count == 0)
                messages.Add("Catalog of " + db.Name + ": " + objects + " objects checked, " + mended + " mended.");
            w.Begin();
            if (feedback) foreach (var s in messages) { w.PutI32(s.Length); w.PutChars(s); }
            Reply(137);
        }

        // ---- the monitor

        /// <summary>The client that a monitor request names: i32 0, i32 fields, i32 number, then four names.</summary>
        Session Client()
        {
            w.I32(); w.I32();
            int number = w.I32();
            w.Str(); w.Str(); w.Str(); w.Str();
            return s_sessions.FirstOrDefault(s => s.m_number == number && s.m_db == m_db)
                ?? throw new DgError(679, "Client " + number + " not found.");
        }

        void MonitorList(int id)
        {
            IEnumerable<Session> clients = s_sessions.Where(s => s.m_db == m_db);
            if (id == 154 || id == 155) clients = new[] { Client() };
            else w.I32();
            w.Begin();
            w.PutI32(Environment.TickCount);
            switch (id)
            {
                case 153:
                    foreach (var s in clients)
                    {
                        w.PutI32(0x1F); w.PutI32(s.m_number);
                        w.PutStr(s.Job, 31); w.PutStr(s.m_user.ToUpperInvariant(), 31); w.PutStr(s.m_pcUser, 31);
                        w.PutStr(s.Process, 31); w.PutStr(s.Application, 255);
                        w.PutI16(s.m_started.Year); w.PutU8(s.m_started.Month); w.PutU8(s.m_started.Day);
                        w.PutU8(s.m_started.Hour); w.PutU8(s.m_started.Minute); w.PutU8(s.m_started.Second);
                        w.PutStr(s_lockWaits.Any(x => x.who == s) ? "LCKW" : "ACTIVE", 31);
                        w.PutStr(s.m_open.Count > 0 ? "FILE I/O" : "", 31);
                    }
                    break;
                case 157: case 155:
                    var owners = new HashSet<Session>(clients);
                    foreach (var g in s_objLocks.Where(l => owners.Contains(l.Owner) && l.Obj.Db == m_db).GroupBy(l => l.Key))
                    {
                        var first = g.First();
                        w.PutI32(0x7F);
                        if (first.Key is Member m) { w.PutI32(m.File.Id); w.PutStr(PathOf(m), 255); w.PutI32('M'); w.PutI32(m.File.SubType); }
                        else { var o = (Obj)first.Key; w.PutI32(o.Id); w.PutStr(o.Path, 255); w.PutI32(o.Type); w.PutI32(o.SubType); }
                        w.PutI32(0);
                        w.PutI32(s_lockWaits.Any(x => x.key == g.Key) ? 1 : 0);
                        for (int share = 0; share < 5; share++) w.PutI16(g.Where(l => l.Share == share).Sum(l => l.Count));
                    }
                    break;
                case 159:
                    foreach (var g in OpenFiles().Where(f => f.M.File.Db == m_db).GroupBy(f => f.M))
                    {
                        var m = g.Key;
                        w.PutI32(0x3FFF); w.PutI32(m.File.Id); w.PutStr(PathOf(m), 255); w.PutI32('M');
                        w.PutStr(m.Locks.Count > 0 ? "LOCKED" : "OPEN", 31);
                        w.PutI32(g.Select(f => f.Owner).Distinct().Count());
                        w.PutI32(g.Count(f => (f.Mode & (64 | 4 | 8)) == 0));
                        w.PutI32(m.Locks.Count);
                        w.PutI32(0); w.PutI32(0); w.PutI32(0); w.PutI32(0);
                        w.PutI32(g.Max(f => f.CurRrn));
                        w.PutI32(m.Deleted);
                        w.PutI16(m.Fmt.DataLength);
                    }
                    break;
                case 154:
                    foreach (var f in clients.SelectMany(s => s.m_open.Values))
                    {
                        w.PutI32(0xFF); w.PutI32(f.M.File.Id); w.PutStr(PathOf(f.M), 255); w.PutI32(0);
                        w.PutI32(f.Mode); w.PutI32(f.M.File.CreateAttr[10]); w.PutI32(f.CurRrn);
                        w.PutStr(f.LockRrn != 0 ? "LOCKED" : "OPEN", 31);
                    }
                    break;
            }
            w.SendStreamed(id);
        }
    }
}
