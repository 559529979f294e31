// Tests of diagnostic tracing as app.config configures it (the tracesink section and the trace
// switches). It runs in an application domain whose configuration file is this test assembly's
// .config (tests/app.config), whichever configuration the test runner itself uses.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CYRIVO.DataGate.Providers;
using Xunit;

namespace CYRIVO.DataGate.Client.Tests
{
    /// <summary>
    /// One StandIn server serves the whole class, and its port is handed to the other application
    /// domain.
    /// </summary>
    public class LocalTraceTests : IClassFixture<StandIn>
    {
        readonly StandIn m_server;
        public LocalTraceTests(StandIn server) { m_server = server; }

        [Fact]
        public void TraceWritesLinesToTheConfiguredSinks()
        {
            // A fresh directory per run means each Single() finds exactly the one file this run's
            // sink wrote.
            string dir = Path.Combine(Path.GetTempPath(), "dgtrace-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string saved = Environment.CurrentDirectory;
            string dll = typeof(LocalTraceTests).Assembly.Location;
            AppDomain domain = AppDomain.CreateDomain("configured", null,
                new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(dll), ConfigurationFile = dll + ".config" });
            try
            {
                // the file sinks name relative paths
                Environment.CurrentDirectory = dir;
                // The callback is static and runs in the other domain, so the port goes over with
                // SetData, and the captured trace text comes back through GetData("system").
                domain.SetData("port", m_server.Port);
                domain.DoCallBack(OpenAConnection);
                string system = (string)domain.GetData("system");
                string[] text = File.ReadAllLines(Directory.GetFiles(dir, "dgtrace-*.txt").Single());
                string[] csv = File.ReadAllLines(Directory.GetFiles(dir, "dgtrace-*.csv").Single());

                // Lines in the text sink begin with the process id and '(', and lines in the CSV
                // sink begin with "LineTrace,".
                Assert.StartsWith(Process.GetCurrentProcess().Id + "(", text[0]);
                Assert.Contains(text, l => l.Contains("AdgConnection.Open"));
                Assert.Contains(csv, l => l.StartsWith("LineTrace,", StringComparison.Ordinal) && l.Contains("AdgConnection"));
                Assert.Contains("DG8TRC> ", system);
            }
            finally
            {
                // The working directory is restored before the domain is unloaded and the
                // directory deleted, so the directory is no longer the current one when it is
                // removed.
                Environment.CurrentDirectory = saved;
                AppDomain.Unload(domain);
                Directory.Delete(dir, true);
            }
        }

        static void OpenAConnection()
        {
            var system = new StringWriter();
            // This listener goes on the new domain's Trace, so it captures only what tracing
            // writes there.
            Trace.Listeners.Add(new TextWriterTraceListener(system));
#pragma warning disable CS0618
            // CS0618 is the obsolete-member warning, silenced only around building this profile.
            var sp = new SourceProfile { Server = "127.0.0.1", Port = (int)AppDomain.CurrentDomain.GetData("port"), User = StandIn.User, Password = "secret" };
#pragma warning restore CS0618
            using (var cn = new AdgConnection(sp))
            {
                cn.Open();
                cn.Close();
            }
            // Flushing before reading the StringWriter makes sure buffered trace output is in the
            // text sent back.
            Trace.Flush();
            AppDomain.CurrentDomain.SetData("system", system.ToString());
        }
    }
}
