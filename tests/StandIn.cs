using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Providers;
using Xunit;

namespace CYRIVO.DataGate.Client.Tests
{
    /// <summary>Starts the stand-in DataGate server (stubs/DataGateServer) on a free port for a test class.</summary>
    public sealed class StandIn : IDisposable
    {
        public const string User = "TESTER";
        readonly Process m_server;
        public int Port { get; }

        public StandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string exe = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(StandIn).Assembly.Location),
                "../../../../stubs/DataGateServer/bin/Debug/net48/DataGateServer.exe"));
            m_server = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {Port} {User}")
            {
                UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true
            });
            m_server.StandardOutput.ReadLine(); // "listening on ..."
        }

        public SourceProfile Profile(string label = "")
        {
#pragma warning disable CS0618
            return new SourceProfile { Server = "127.0.0.1", Port = Port, User = User, Password = "secret", Label = label };
#pragma warning restore CS0618
        }

        public AdgConnection Open()
        {
            var cn = new AdgConnection(Profile());
            cn.Open();
            return cn;
        }

        public void Dispose()
        {
            try { m_server.Kill(); } catch (InvalidOperationException) { }
            m_server.Dispose();
        }
    }
}
