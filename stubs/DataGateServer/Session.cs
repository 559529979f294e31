// Stands in for the DataGate server: one client connection. It answers the negotiation, the
// sign-on (OpenDatabase and its follow-up) and the catalog and record messages that
// src/DataLink sends, working on the in-memory catalog; other messages get an error reply.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace DataGateServer
{
    sealed partial class Session
    {
        public const int Version = 0x08030200, Ccsid = 1200, ZPRep = 0x2880CD37;
        static readonly object s_gate = new object();

        readonly TcpClient m_client;
        readonly Wire w;
        readonly string m_user, m_password;
        Database m_db;
        bool m_followUp;                                     // the open's reply is out: its follow-up comes next
        readonly List<string> m_libl = new List<string>();
        readonly Dictionary<int, OpenFile> m_open = new Dictionary<int, OpenFile>();

        public Session(TcpClient client, string user, string password)
        {
            m_client = client; m_user = user; m_password = password;
            w = new Wire(client.GetStream()) { Gate = s_gate };
        }

        public void Run()
        {
            try
            {
                if (!w.Next()) return;
                w.BigI32(); w.BigI32(); w.BigI32();          // checksummed version, code page, pal type
                w.Begin();
                w.PutBigI32(Version); w.PutBigI32(Ccsid);
                w.PutU8(1); w.PutU8(0);                      // little-endian
                w.PutI32(ZPRep);
                w.PutU8(0);                                  // no SSL on offer
                w.Send(0, 0);
                if (!w.Next()) return;                       // the client's SSL level byte, no reply
                while (w.Next())
                {
                    int id = w.MsgId, fmt = w.Format;
                    // The open's follow-up comes in a reused header: the open reply's (6) or a pooled packet's
                    // (0); any other message means that the client gave up the open.
                    bool followUp = m_followUp && w.Left > 0 && (id == 6 || id == 0);
                    m_followUp = false;
                    if (w.Left == 0 && id == 22 && (w.Status & 0x02) == 0) continue;   // a late end-of-stream
                    if (id == 0 && w.Left == 0) break;                                  // Shutdown
                    if (id == 0 && !followUp) continue;                                 // rest of a request left unread
                    try
                    {
                        lock (s_gate)
                        {
                            if (id != 6 && id != 137 && !IsLabelMessage(id) && m_db == null) throw new DgError(Err.UNKNOWN, "No database is open.");
                            Member.Journal = null;
                            if (followUp) FollowUp(id); else Handle(id, fmt);
                        }
                    }
                    catch (DgError e) { w.SendError(id, fmt, e); }
                    catch (Exception e) when (!(e is IOException) && !(e is SocketException))
                    {
                        w.SendError(id, fmt, new DgError(Err.UNKNOWN, e.GetType().Name + ": " + e.Message));
                    }
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            finally
            {
                lock (s_gate) CloseAll();
                m_client.Close();
            }
        }

        void CloseAll()
        {
            foreach (var f in m_open.Values) f.Release();
            m_open.Clear();
            if (m_tx != null) EndTx();
            ReleaseObjectLocks();
        }

        static string Unscramble(string s) =>
            new string(s.Select((c, i) => c < 0x20 || c > 0x7E ? c : (char)(((((i * 37 + 11) % 95) - (c - 0x20)) % 95 + 95) % 95 + 0x20)).ToArray());

        void Reply(int id, int fmt = 0) => w.Send(id, fmt);

        /// <summary>ObjectTypeAndPath: the object type byte, then its path.</summary>
        (byte type, string path) TypeAndPath() => (w.U8(), w.Str());

        Obj Find(byte type, string path)
        {
            if (type == 'M')
            {
                var m = m_db.FindMember(path, m_libl);
                return new MemberObj(m);
            }
            var o = m_db.FindObj(path, m_libl, false);
            if (o == null || o.Type != type)
                throw new DgError(type == 'D' ? Err.DNOTFND : type == 'F' ? Err.FNOTFND : Err.OBJNOTFND, "Object " + path + " not found.");
            return o;
        }

        /// <summary>A member seen through the object messages (attributes, text, removal).</summary>
        sealed class MemberObj : Obj
        {
            public readonly Member M;
            public MemberObj(Member m) : base(m.File.Db, m.Name, null, (byte)'M', (byte)'P') { M = m; Text = m.Text; }
        }

        void PutDate(DateTime d)
        {
            w.PutI16(d.Year); w.PutU8(d.Month); w.PutU8(d.Day); w.PutU8(d.Hour); w.PutU8(d.Minute);
            w.PutI16(d.Second * 1000 + d.Millisecond);
        }

        void PutEntry(Obj o)
        {
            w.PutStr(o.Name, 31); w.PutU8(o.Type); w.PutU8(o.SubType); w.PutStr(o.Text, 49);
            w.PutI32(o.Id); w.PutI32(o.Parent?.Id ?? 0);
            w.PutU8(0);
            PutDate(o.Created); PutDate(o.Changed); PutDate(o.Changed);
        }

        void Handle(int id, int fmt)
        {
            switch (id)
            {
                case 6: OpenDatabase(); break;
                case 2: CloseAll(); w.Begin(); Reply(id); break;                       // CloseDatabase
                case 188: CloseAll(); InitLibl(); w.Begin(); Reply(id); break;         // ResetConnection: a pooled session starts afresh
                case 22:                                                              // EnumDirectoryObjects
                {
                    string path = w.Str();
                    var dir = m_db.FindObj(path, m_libl, false) as Dir ?? throw new DgError(Err.DNOTFND, "Directory " + path + " not found.");
                    w.Begin();
                    foreach (var o in dir.Items) PutEntry(o);
                    w.SendStreamed(id);
                    break;
                }
                case 88:                                                              // GetObjectAttrEx
                {
                    var (type, path) = TypeAndPath();
                    var o = Find(type, path);
                    w.Begin(); w.PutU8(o.Type); w.PutU8(o.SubType);
                    if (o is MemberObj mo) { w.PutI32(mo.M.File.Id); w.PutI32(mo.M.File.Id); }
                    else { w.PutI32(o.Id); w.PutI32(o.Parent?.Id ?? 0); }
                    Reply(id);
                    break;
                }
                case 91:                                                              // GetObjectText
                {
                    var (type, path) = TypeAndPath();
                    var o = Find(type, path);
                    w.Begin(); w.PutStr(o.Text, 49); Reply(id);
                    break;
                }
                case 98:                                                              // SetObjectText
                {
                    var (type, path) = TypeAndPath();
                    var o = Find(type, path);
                    string text = w.Str();
                    if (o is MemberObj mo) mo.M.Text = text; else { o.Text = text; o.Changed = DateTime.Now; }
                    w.Begin(); Reply(id);
                    break;
                }
                case 89:                                                              // GetObjectBases: physical objects have none
                {
                    var (type, path) = TypeAndPath();
                    w.I16();
                    var bases = BasesOf(Find(type, path));
                    w.Begin(); w.PutI16(bases.Count); foreach (var b in bases) w.PutStr(b, 255); Reply(id);
                    break;
                }
                case 191:                                                             // ResolvePathName
                {
                    var (type, path) = TypeAndPath();
                    var o = Find(type, path);
                    w.Begin(); w.PutStr(o is MemberObj mo ? mo.M.File.Path + "/" + mo.M.Name : o.Path, 255); Reply(id);
                    break;
                }
                case 73:                                                              // GetDirectoryAttr
                {
                    var d = Find((byte)'D', w.Str());
                    w.Begin(); w.PutU8(d.SubType); w.PutStr("", 255); Reply(id);
                    break;
                }
                case 71:                                                              // CreateDirectory
                {
                    var parent = (Dir)Find((byte)'D', w.Str());
                    new Dir(m_db, w.Str(), parent);
                    w.Begin(); Reply(id);
                    break;
                }
                case 72:                                                              // CreateDirectoryTreeBranch
                {
                    Dir d = m_db.Root;
                    var parts = w.Str().Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0) throw new DgError(Err.INVARG, "No directory name.");
                    for (int i = 0; i < parts.Length; i++)
                    {
                        var o = d.Find(parts[i]);
                        if (o == null) o = new Dir(m_db, parts[i], d);
                        else if (i == parts.Length - 1) throw new DgError(Err.DUPOBJ, "Directory " + parts[i] + " already exists.");
                        d = o as Dir ?? throw new DgError(Err.DUPOBJ, parts[i] + " is not a directory.");
                    }
                    w.Begin(); Reply(id);
                    break;
                }
                case 78:                                                              // CreatePhysicalFile
                {
                    var dir = (Dir)Find((byte)'D', w.Str());
                    string name = w.Str();
                    var attr = w.Bytes(18);
                    var def = FileDef.Read(w);
                    if (dir.Find(name) != null) throw new DgError(Err.DUPOBJ, "Object " + name + " already exists.");
                    var file = new DbFile(m_db, name, dir, attr, def);
                    file.AddMember(file.Name);
                    w.Begin(); Reply(id);
                    break;
                }
                case 96:                                                              // RemoveObject
                {
                    var (type, path) = TypeAndPath();
                    Remove(Find(type, path));
                    w.Begin(); Reply(id);
                    break;
                }
                case 101:                                                             // GetFileMemberCount
                {
                    var f = m_db.FindFile(w.Str(), m_libl);
                    w.Begin(); w.PutI16(f.Members.Count); Reply(id);
                    break;
                }
                case 102:                                                             // GetFileMemberNames
                {
                    var f = m_db.FindFile(w.Str(), m_libl);
                    w.I16();
                    w.Begin(); w.PutI16(f.Members.Count);
                    foreach (var m in f.Members) w.PutStr(m.Name, 31);
                    Reply(id);
                    break;
                }
                case 103:                                                             // GetMemberAttr
                {
                    var m = m_db.FindMember(w.Str(), m_libl);
                    w.Begin(); w.PutStr(m.Ext); w.PutI32(m.Active); w.PutI32(m.Deleted); w.PutI32(0); w.PutI32(0);
                    Reply(id);
                    break;
                }
                case 100:                                                             // AddPhysicalMember
                {
                    var f = m_db.FindFile(w.Str(), m_libl);
                    f.AddMember(w.Str());
                    w.Begin(); Reply(id);
                    break;
                }
                case 114:                                                             // ClearMember
                {
                    var m = m_db.FindMember(w.Str(), m_libl);
                    Busy(m);
                    m.Clear();
                    w.Begin(); Reply(id);
                    break;
                }
                case 135:                                                             // GetUMI: this server holds no licence
                    w.Begin();
                    w.PutStr("DataGate", 31); w.PutStr("8.3.2", 31);
                    w.PutStr("", 255); w.PutStr("", 255); w.PutStr("", 255);
                    w.PutStr("", 31); w.PutStr("", 31);
                    w.PutI32(0); w.PutI32(0); w.PutI32(0);
                    w.PutU8(0); w.PutU8(0);
                    Reply(id);
                    break;
                case 143:                                                             // ChangeLibl
                {
                    int n = w.I32();
                    var libs = new List<string>();
                    for (int i = 0; i < n; i++) libs.Add(w.Str().Trim('/', '\\'));
                    SetUserLibl(libs);
                    w.Begin(); Reply(id);
                    break;
                }
                case 83:                                                              // GetFileCreateAttr
                {
                    var f = m_db.FindFile(w.Str(), m_libl);
                    w.Begin(); w.PutBytes(f.CreateAttr); Reply(id);
                    break;
                }
                case 112:                                                             // OpenFileDef
                {
                    var f = m_db.FindFile(w.Str(), m_libl);
                    w.U8();
                    w.Begin(); w.PutBytes(new byte[16]); if (!WritePrintDef(f)) f.Def.WriteDef(w); Reply(id);
                    break;
                }
                case 109:                                                             // CloseFileDef
                    w.Skip(16); w.Begin(); Reply(id);
                    break;
                case 123:                                                             // QueryDatabase
                    w.Begin();
                    w.PutU8(m_password != null ? 1 : 0);
                    w.PutStr(m_db.Name, 31); w.PutStr("DataGate stand-in", 31); w.PutStr("8.3.2", 31);
                    w.PutStr(Environment.OSVersion.Platform.ToString(), 31); w.PutStr(Environment.Is64BitOperatingSystem ? "x64" : "x86", 31);
                    w.PutStr(m_db.Name, 31); w.PutI32(0); w.PutI32(s_sessions.Count(x => x.m_db == m_db));
                    Reply(id);
                    break;
                case 173:                                                             // GetFileAttr
                {
                    var f = m_db.FindFile(w.Str(), m_libl);
                    w.U8();
                    w.Begin(); if (!WritePrintAttr(f)) f.Def.WriteAttr(w); Reply(id);
                    break;
                }
                default:
                    if (!Record(id, fmt) && !Host(id) && !Objects(id, fmt) && !Print(id) && !Labels(id)) throw new DgError(Err.NOTIMPL, "Message " + id + " is not supported by this server.");
                    break;
            }
        }

        void OpenDatabase()
        {
            string label = w.Str(), user = w.Str();
            w.U8();
            string password = Unscramble(w.Chars(w.I32()));
            w.Str(); m_pcUser = w.Str(); m_clientInfo = w.Str(); m_openOptions = w.I32();   // PC name, PC user, client info, open options
            m_deviceName = w.Str(); w.Str(); w.Str(); w.Str();   // open info (terminal device name), 5250 device serial, client, server
            if (!user.Equals(m_user, StringComparison.OrdinalIgnoreCase) || (m_password != null && password != m_password))
                throw new DgError(Err.INVALIDCREDS, "The user name or password is not valid.");
            m_db = Database.Open(label.Length == 0 ? "*DEFAULT" : label);
            InitLibl();
            w.Begin();
            w.PutU8(0);                                      // no SSL renegotiation
            w.PutU8(1);                                      // supports multiple members
            w.PutI32(1252); w.PutI32(37);                    // alternate (PC) and device (5250) code pages
            Reply(6);
            m_followUp = true;
        }

        /// <summary>The open's follow-up: the client's file separators, and whether it now uses the alternate code page.</summary>
        void FollowUp(int id)
        {
            w.Str();
            bool alt = w.I32() != 0;
            w.Begin(); Reply(id);
            if (alt) w.Text = System.Text.Encoding.GetEncoding(1252);   // the alternate code page the open's reply offers
        }

        void Busy(Member m)
        {
            if (m.Locks.Count > 0 || OpenFiles().Any(f => f.M == m && f.Owner != this))
                throw new DgError(Err.BUSYOBJ, "Member " + m.Name + " is in use.");
        }

        static readonly List<Session> s_sessions = new List<Session>();
        public static void Register(Session s) { lock (s_gate) s_sessions.Add(s); }
        public static void Unregister(Session s) { lock (s_gate) s_sessions.Remove(s); }
        static IEnumerable<OpenFile> OpenFiles() => s_sessions.SelectMany(s => s.m_open.Values);

        void Remove(Obj o)
        {
            BeforeRemove(o);
            if (o is MemberObj mo)
            {
                Busy(mo.M);
                mo.M.File.Members.Remove(mo.M);
                return;
            }
            if (o.Parent == null) throw new DgError(Err.INVARG, "The root cannot be removed.");
            var files = new List<DbFile>();
            void Collect(Obj x)
            {
                if (x is DbFile f) files.Add(f);
                if (x is Dir d) d.Items.ForEach(Collect);
            }
            Collect(o);
            foreach (var m in files.SelectMany(f => f.Members)) Busy(m);
            o.Parent.Items.Remove(o);
            o.Parent = null;
        }
    }
}
