// Tests of saved database names (DatabaseName): each test keeps its names in DatabaseNames.config
// under a fresh temporary folder. Mono reads LocalApplicationData from XDG_DATA_HOME on every call
// and keeps its ProtectedData keys under XDG_CONFIG_HOME; HOME and CommonApplicationData
// (/usr/share, the *Public names) cannot be moved inside a running process, so no test writes
// *Public names.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;
using Microsoft.Win32;
using Xunit;

namespace CYRIVO.DataGate.Client.Tests
{
    /// <summary>Points the user's data and key folders at one temporary root while the class runs.</summary>
    public sealed class TempHomeFolder : IDisposable
    {
        /// <summary>
        /// The original values are captured when the fixture is built so that Dispose can put them
        /// back.
        /// </summary>
        readonly string m_oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly string m_oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        /// <summary>
        /// Counts the user folders made so far, giving the names data1, data2 and so on.
        /// </summary>
        int m_count;

        /// <summary>
        /// One root per fixture; all user folders and the key folder are created under it.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "dgnames-" + Guid.NewGuid().ToString("N"));

        public TempHomeFolder()
        {
            // The key folder is set once and NewUserFolder never changes it, so keys made while
            // one user folder is in use remain available after switching to another.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        }

        /// <summary>Starts an empty store: a new user data folder, with the cached configuration dropped.</summary>
        public string NewUserFolder()
        {
            // The pre-increment makes the first folder data1.
            var dir = Path.Combine(Root, "data" + (++m_count));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
            // The cached configuration is dropped so the next call reads the new, empty folder
            // instead of the previous store.
            DatabaseName.RefreshConfig();
            return dir;
        }

        public void Dispose()
        {
            // Setting a variable to a null old value removes it; the refresh that follows stops
            // later code from using the temporary store.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", m_oldData);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", m_oldConfig);
            DatabaseName.RefreshConfig();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with an empty user folder,
    /// while the shared fixture keeps numbering the folders.
    /// </summary>
    public class DatabaseNameTests : IClassFixture<TempHomeFolder>
    {
        readonly TempHomeFolder m_home;
        readonly string m_userFolder;

        public DatabaseNameTests(TempHomeFolder home) { m_home = home; m_userFolder = home.NewUserFolder(); }

        static SecureString Secure(string s)
        {
            var ss = new SecureString();
            // The password is built one character at a time because SecureString takes no string.
            foreach (var c in s) ss.AppendChar(c);
            return ss;
        }

        /// <summary>
        /// Every profile has the same Label and Text; only server, port, user and password vary
        /// between them.
        /// </summary>
        static SourceProfile Profile(string server, int port, string user, string password) =>
            new SourceProfile { Server = server, Port = port, Label = "SALES", Text = "sales data",
                                Credential = new UserPasswordCredential(user, Secure(password)) };

        /// <summary>
        /// NetworkCredential turns the SecureString back into plain text so the tests can compare
        /// it with an ordinary string.
        /// </summary>
        static string PasswordOf(SourceProfile sp) =>
            new NetworkCredential("", ((UserPasswordCredential)sp.Credential).Password).Password;

        [Fact]
        public void NamesAreRegisteredListedResolvedAndUnregistered()
        {
            DatabaseName.Register(Profile("host-b", 6001, "BOB", "pw-b"), "BETA");
            DatabaseName.Register(Profile("host-a", 6000, "ALICE", "pw-a"), "ALPHA");

            // The names come back in alphabetical order, even though BETA was registered first.
            Assert.Equal(new[] { "ALPHA", "BETA" }, DatabaseName.GetNames(false));
            Assert.StartsWith(m_userFolder, DatabaseName.GetConfigFilePath(false));
            Assert.True(File.Exists(DatabaseName.GetConfigFilePath(false)));

            // The resolved profile is disposable and carries the saved name as DatabaseName.
            using (var sp = DatabaseName.ToSourceProfile("ALPHA"))
            {
                Assert.Equal(new object[] { "ALPHA", "host-a", 6000, "SALES", "sales data", "ALICE", "pw-a" },
                             new object[] { sp.DatabaseName, sp.Server, sp.Port, sp.Label, sp.Text,
                                            ((UserPasswordCredential)sp.Credential).User, PasswordOf(sp) });
            }

            DatabaseName.Unregister("ALPHA");
            Assert.Equal(new[] { "BETA" }, DatabaseName.GetNames(false));
            // Once unregistered, the name no longer resolves.
            Assert.Throws<NoDbNameException>(() => DatabaseName.ToSourceProfile("ALPHA"));
        }

        [Fact]
        public void ConnectionOpenedBySavedNameReachesTheServerItNames()
        {
            // The server accepts only the user NAMES with the password SECRET, so a successful
            // Open shows the saved credential was used.
            using (var server = new StandIn("NAMES", "SECRET"))
            {
                DatabaseName.Register(Profile("127.0.0.1", server.Port, "NAMES", "SECRET"), "STANDIN");

                // The connection is given only the saved name and gets server, port and credential
                // from the store.
                using (var cn = new AdgConnection("STANDIN"))
                {
                    cn.Open();
                    Assert.Equal(System.Data.ConnectionState.Open, cn.State);
                    Assert.Equal(server.Port, cn.SourceProfile.Port);
                }
            }
        }

        [Fact]
        public void RegisteringAnExistingNameReplacesItAndANameAlsoInTheRegistryIsADuplicate()
        {
            DatabaseName.Register(Profile("old-host", 6000, "U", "p"), "TWICE");
            DatabaseName.Register(Profile("new-host", 6000, "U", "p"), "TWICE");
            // Registering the same name again replaces the entry instead of adding a second one.
            Assert.Equal(new[] { "TWICE" }, DatabaseName.GetNames(false));
            using (var sp = DatabaseName.ToSourceProfile("TWICE")) Assert.Equal("new-host", sp.Server);

            // The same name in the legacy registry store (Mono keeps it under ~/.mono/registry).
            var name = "DUP" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            // The name is made from a random suffix so it cannot match any entry already in the
            // registry.
            const string keyBase = @"Software\CYRIVO\Acceler8-DB\CurrentVersion\Databases\";
            DatabaseName.Register(Profile("cfg-host", 6000, "U", "p"), name);
            using (var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
            {
                try
                {
                    // The registry entry only has to exist; its ServerName deliberately differs
                    // from the one in the configuration file.
                    using (var key = hive.CreateSubKey(keyBase + name)) key.SetValue("ServerName", "reg-host");

                    // GetNames lists the name once even though both stores hold it.
                    Assert.Equal(1, DatabaseName.GetNames(false).Count(n => n == name));
                    var e = Assert.Throws<dgException>(() => DatabaseName.ToSourceProfile(name, true, true));
                    // Resolving with these arguments treats the name found in both stores as a
                    // duplicate, dgEdbDUPDB.
                    Assert.Equal(dgErrorNumber.dgEdbDUPDB, e.Error);

                    // Unregistering removes the name from both stores.
                    DatabaseName.Unregister(name);
                    // Unregister also removed the registry key; the finally block below deletes it
                    // anyway, without throwing if it is already missing.
                    Assert.Null(hive.OpenSubKey(keyBase + name));
                }
                finally { hive.DeleteSubKeyTree(keyBase + name, false); }
            }
        }

        [Fact]
        public void UnknownOrEmptyNamesAreRefused()
        {
            // The exception carries both the error code and the name that was not found.
            var e = Assert.Throws<NoDbNameException>(() => DatabaseName.ToSourceProfile("NOSUCH"));
            Assert.Equal(dgErrorNumber.dgEdbNODBNAME, e.Error);
            Assert.Equal("NOSUCH", e.DbName);
            // An empty name is refused when registering.
            Assert.Throws<NoDbNameException>(() => DatabaseName.Register(Profile("h", 1, "U", "p"), ""));
            Assert.Throws<NoDbNameException>(() => DatabaseName.Export(new[] { "NOSUCH" }, new MemoryStream(), false, false, false));
            // An empty list is an ArgumentException, while a list naming an unknown entry is a
            // NoDbNameException.
            Assert.Throws<ArgumentException>(() => DatabaseName.Export(new string[0], new MemoryStream(), false, false, false));
        }

        [Fact]
        public void ExportedNamesImportIntoAnotherStore()
        {
            DatabaseName.Register(Profile("host-a", 6000, "ALICE", "pw-a"), "ALPHA");
            DatabaseName.Register(Profile("host-b", 6001, "BOB", "pw-b"), "BETA");
            var names = DatabaseName.GetNames(false);
            // The same protector object is used both to export and to import the bundle.
            var protector = DatabaseName.GetNewUserProfileDataProtector();
            var bundle = new MemoryStream();
            DatabaseName.Export(names, protector, bundle, true);
            var plain = new MemoryStream();
            // This export of BETA alone uses no protector and sets omitPswd.
            DatabaseName.Export(new[] { "BETA" }, plain, true, false, /*omitPswd*/ true);

            // Another user's empty store.
            m_home.NewUserFolder();
            // The stream is rewound, since the export left its position at the end.
            bundle.Position = 0;
            // Each imported profile is registered under its own name; both the imported profile
            // and the one Register returns are disposed.
            foreach (var sp in DatabaseName.Import(protector, bundle, false))
                using (sp) DatabaseName.Register(sp, sp.DatabaseName).Dispose();

            Assert.Equal(new[] { "ALPHA", "BETA" }, DatabaseName.GetNames(false));
            using (var sp = DatabaseName.ToSourceProfile("BETA"))
                Assert.Equal(new object[] { "host-b", 6001, "BOB", "pw-b" },
                             new object[] { sp.Server, sp.Port, ((UserPasswordCredential)sp.Credential).User, PasswordOf(sp) });

            // Without a protector, omitPswd keeps the user and drops the password.
            plain.Position = 0;
            // Single succeeds because the plain stream holds only BETA.
            var beta = DatabaseName.Import(plain, false).Single();
            Assert.Equal(new object[] { "BETA", "host-b", "BOB", "" },
                         new object[] { beta.DatabaseName, beta.Server, ((UserPasswordCredential)beta.Credential).User, PasswordOf(beta) });
        }

        [Fact]
        public void UserSerializedSourceProfileSurvivesSerialization()
        {
            // Register returns the stored profile, and that profile is what gets serialized here.
            var sp = DatabaseName.Register(Profile("host-s", 6002, "SUE", "pw-s"), "SER");
            var stream = new MemoryStream();
            // The profile is round-tripped through BinaryFormatter inside a
            // UserSerializedSourceProfile, and GetNew rebuilds a profile whose password is checked
            // below.
            new BinaryFormatter().Serialize(stream, new UserSerializedSourceProfile(sp));
            stream.Position = 0;
            using (var copy = ((UserSerializedSourceProfile)new BinaryFormatter().Deserialize(stream)).GetNew())
            {
                Assert.Equal(new object[] { "SER", "host-s", 6002, "SUE", "pw-s" },
                             new object[] { copy.DatabaseName, copy.Server, copy.Port, ((UserPasswordCredential)copy.Credential).User, PasswordOf(copy) });
            }
        }
    }
}
