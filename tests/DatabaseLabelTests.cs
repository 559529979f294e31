// Tests of the database label messages (DatabaseLabel: create, change, label, unlabel, remove,
// list) against the stand-in server, and of a connection to a database created that way. Each
// test works on labels of its own.
using System;
using System.Linq;
using CYRIVO.DataGate.Client.DatabaseLabel;
using CYRIVO.DataGate.Common;
using Xunit;
using Labels = CYRIVO.DataGate.Client.DatabaseLabel.DatabaseLabel;

namespace CYRIVO.DataGate.Client.Tests
{
    /// <summary>
    /// All tests share one StandIn server, so each one uses label names of its own (SALESDB, CHGDB,
    /// DEVDB, TESTDB) to keep clear of the others.
    /// </summary>
    public sealed class DatabaseLabelTests : IClassFixture<StandIn>
    {
        readonly StandIn m_server;
        public DatabaseLabelTests(StandIn server) { m_server = server; }

        static ILabel Label(string name, string path, string text = "")
        {
            // Text defaults to an empty string when the caller gives none.
            var l = Labels.CreateLabelObject();
            l.Name = name; l.RootPath = path; l.Text = text;
            return l;
        }

        ILabel Listed(string name) => Labels.GetLabel(m_server.Profile(), name);

        static dgErrorNumber Error(Action a) => Assert.Throws<dgException>(a).Error;

        /// <summary>
        /// The children of the root directory are the database's libraries.
        /// </summary>
        static string[] Libraries(AdgConnection cn)
        {
            using (var d = AdgFactory.NewDirectory(cn, "/"))
                return d.ChildObjects.Select(o => o.Basename).ToArray();
        }

        [Fact]
        public void Created_database_is_listed_opened_and_not_created_twice()
        {
            Labels.CreateDatabase(m_server.Profile(), false, Label("SALESDB", "/dg/sales", "sales data"));

            var listed = Labels.GetLabels(m_server.Profile()).Single(l => l.Name == "SALESDB");
            // A database that has just been created is not yet open.
            Assert.Equal(("/dg/sales", "sales data", false), (listed.RootPath, listed.Text, listed.IsOpen));

            using (var cn = new AdgConnection(m_server.Profile("SALESDB")))
            {
                cn.Open();
                using (var d = AdgFactory.NewDirectory(cn, "SALESLIB")) d.Create();
                // The label reports IsOpen only while this connection is open.
                Assert.True(Listed("salesdb").IsOpen);
            }
            // Creating the same name again fails with dgEdbDUPDB even when the path is different.
            Assert.Equal(dgErrorNumber.dgEdbDUPDB, Error(() => Labels.CreateDatabase(m_server.Profile(), false, Label("SALESDB", "/dg/other"))));
        }

        [Fact]
        public void Change_replaces_path_text_and_flags()
        {
            Labels.CreateDatabase(m_server.Profile(), false, Label("CHGDB", "/dg/chg", "before"));
            var label = Label("CHGDB", "/dg/chg2", "after");
            label.Level20 = true; label.AutoRecover = true;
            Labels.ChangeDatabase(m_server.Profile(), label);

            var listed = Listed("CHGDB");
            // UniqueQtemp was never set on the changed label, so it stays false.
            Assert.Equal(("/dg/chg2", "after", true, true, false), (listed.RootPath, listed.Text, listed.Level20, listed.AutoRecover, listed.UniqueQtemp));
            Assert.Equal(dgErrorNumber.dgEdbNOLABEL, Error(() => Labels.ChangeDatabase(m_server.Profile(), Label("NOSUCHDB", "/dg/none"))));
        }

        [Fact]
        public void Unlabel_keeps_the_objects_for_a_new_label_and_remove_drops_them()
        {
            bool exists = true;
            // Labeling reports through exists whether the name was already known: the first call
            // gives false, and a second call with another path gives true and leaves the root path
            // at /dg/dev.
            Labels.LabelDatabase(m_server.Profile(), Label("DEVDB", "/dg/dev", "dev"), ref exists);
            Assert.False(exists);
            Labels.LabelDatabase(m_server.Profile(), Label("DEVDB", "/dg/elsewhere"), ref exists);
            Assert.True(exists);
            Assert.Equal("/dg/dev", Listed("DEVDB").RootPath);

            using (var cn = new AdgConnection(m_server.Profile("DEVDB")))
            {
                cn.Open();
                using (var d = AdgFactory.NewDirectory(cn, "DEVLIB")) d.Create();
            }
            // Unlabel removes only the label; the DEVLIB library stays under /dg/dev, where TESTDB
            // finds it below.
            Labels.UnlabelDatabase(m_server.Profile("DEVDB"));
            Assert.Null(Listed("DEVDB"));

            Labels.LabelDatabase(m_server.Profile(), Label("TESTDB", "/dg/dev", "test"), ref exists);
            Assert.False(exists);
            using (var cn = new AdgConnection(m_server.Profile("TESTDB")))
            {
                cn.Open();
                Assert.Contains("DEVLIB", Libraries(cn));
            }

            // Remove deletes the label and its objects, so relabeling the same path shows no
            // DEVLIB.
            Labels.RemoveDatabase(m_server.Profile("TESTDB"));
            Assert.Null(Listed("TESTDB"));
            Labels.LabelDatabase(m_server.Profile(), Label("TESTDB", "/dg/dev"), ref exists);
            using (var cn = new AdgConnection(m_server.Profile("TESTDB")))
            {
                cn.Open();
                Assert.DoesNotContain("DEVLIB", Libraries(cn));
            }

            // Once the label is gone, both unlabel and remove report dgEdbNOLABEL.
            Assert.Equal(dgErrorNumber.dgEdbNOLABEL, Error(() => Labels.UnlabelDatabase(m_server.Profile("DEVDB"))));
            Assert.Equal(dgErrorNumber.dgEdbNOLABEL, Error(() => Labels.RemoveDatabase(m_server.Profile("NOSUCHDB"))));
        }
    }
}
