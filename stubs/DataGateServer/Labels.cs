// Stands in for the DataGate server: the database label messages that
// src/Client/DatabaseLabel/DatabaseLabel.cs sends on a link with no database open
// (CreateDatabase, ChangeDatabase, LabelDatabase, UnlabelDatabase, RemoveDatabase, EnumDatabases).
// A label names one in-memory database, with its root path, text and flags; OpenDatabase opens
// the database by that name. An unlabeled database keeps its objects under its root path until
// LabelDatabase names that path again.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataGateServer
{
    sealed partial class Database
    {
        public string RootPath = "", LabelText = "";
        public int LabelFlags;

        /// <summary>Databases whose label was taken away, by root path.</summary>
        static readonly Dictionary<string, Database> s_unlabeled = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);

        public static Database Find(string name) { lock (s_all) return s_all.TryGetValue(name, out var db) ? db : null; }

        public static List<Database> All { get { lock (s_all) return s_all.Values.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList(); } }

        /// <summary>Names a new database, or with keep the one left unlabeled at the root path.</summary>
        public static Database Add(string name, string path, bool keep)
        {
            lock (s_all)
            {
                if (keep && s_unlabeled.TryGetValue(path, out var db)) { s_unlabeled.Remove(path); db.Name = name; }
                else db = new Database(name);
                s_all.Add(name, db);
                return db;
            }
        }

        /// <summary>Takes the label away; with keep the database stays under its root path.</summary>
        public static void Drop(Database db, bool keep)
        {
            lock (s_all)
            {
                s_all.Remove(db.Name);
                if (keep) s_unlabeled[db.RootPath] = db;
            }
        }

        public void SetLabel(int flags, string path, string text)
        {
            LabelFlags = flags & ~IsOpenFlag; RootPath = path; LabelText = text;
        }

        /// <summary>The flag that the server sets itself while a connection has the database open.</summary>
        public const int IsOpenFlag = 0x04;
    }

    sealed partial class Session
    {
        const int DupDb = 1013, NoLabel = 1016;

        static bool IsLabelMessage(int id) => id == 1 || id == 3 || id == 4 || id == 5 || id == 8 || id == 9;

        /// <summary>Answers a label message; false for any other message.</summary>
        bool Labels(int id)
        {
            switch (id)
            {
                case 3:                                                               // CreateDatabase
                {
                    var (name, flags, path, text) = LabelFields();
                    w.U8();                                                           // secured: not used
                    if (Database.Find(name) != null) throw new DgError(DupDb, "A database with the name " + name + " already exists.");
                    Database.Add(name, path, false).SetLabel(flags == -1 ? 0 : flags, path, text);   // -1: the default flags
                    w.Begin(); Reply(id);
                    return true;
                }
                case 1:                                                               // ChangeDatabase
                {
                    var (name, flags, path, text) = LabelFields();
                    Labeled(name).SetLabel(flags, path, text);
                    w.Begin(); Reply(id);
                    return true;
                }
                case 5:                                                               // LabelDatabase: replies whether the label was there
                {
                    var (name, flags, path, text) = LabelFields();
                    bool exists = Database.Find(name) != null;
                    if (!exists) Database.Add(name, path, true).SetLabel(flags, path, text);
                    w.Begin(); w.PutU8(exists ? 1 : 0); Reply(id);
                    return true;
                }
                case 9:                                                               // UnlabelDatabase: the objects stay
                case 8:                                                               // RemoveDatabase: the objects go
                    Database.Drop(Labeled(Administered()), id == 9);
                    w.Begin(); Reply(id);
                    return true;
                case 4:                                                               // EnumDatabases, streamed, an empty entry last
                    w.Begin();
                    foreach (var db in Database.All)
                    {
                        w.PutStr(db.Name, 31);
                        w.PutI32(db.LabelFlags | (s_sessions.Any(s => s.m_db == db) ? Database.IsOpenFlag : 0));
                        w.PutI32(0); w.PutStr(db.RootPath, 255); w.PutStr(db.LabelText, 49);
                    }
                    w.PutStr("", 31); w.PutI32(0); w.PutI32(0); w.PutStr("", 255); w.PutStr("", 49);
                    w.SendStreamed(id);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The label name, checked after the administrator and password, as a sign-on is.</summary>
        string Administered()
        {
            string name = w.Str(), user = w.Str();
            w.U8();                                                                   // password type
            string password = Unscramble(w.Chars(w.I32()));
            if (!user.Equals(m_user, StringComparison.OrdinalIgnoreCase) || (m_password != null && password != m_password))
                throw new DgError(Err.INVALIDCREDS, "The user name or password is not valid.");
            return name;
        }

        /// <summary>Name, administrator, password, flags, reserved, root path, text.</summary>
        (string name, int flags, string path, string text) LabelFields()
        {
            string name = Administered();
            int flags = w.I32();
            w.I32();                                                                  // reserved
            return (name, flags, w.Str(), w.Str());
        }

        static Database Labeled(string name) =>
            Database.Find(name) ?? throw new DgError(NoLabel, "The database label " + name + " was not found.");
    }
}
