using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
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

        public StandIn() : this(User, "") { }

        /// <summary>A server that accepts the sign-on of user only, and with password only, when one is given.</summary>
        internal StandIn(string user, string password)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string exe = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(StandIn).Assembly.Location),
                "../../../../stubs/DataGateServer/bin/Debug/net48/DataGateServer.exe"));
            m_server = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {Port} {user} {password}")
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

    /// <summary>The XML file definitions and creation attributes that the tests make their files from.</summary>
    static class FileDefs
    {
        public static string Field(string name, string type) =>
            "<field xmlns='http://schema.cyrivo.com/DataGate/Field'><fieldAttr xmlns='http://schema.cyrivo.com/DataGate/FieldTypeAttr' name='"
            + name + "'><fieldType>" + type + "</fieldType></fieldAttr></field>";

        /// <summary>CUSTNO (zoned 5,0) and NAME (char 20).</summary>
        public static readonly string Customer = Field("CUSTNO", "<zonedField precision='5' scale='0'/>") + Field("NAME", "<charField byteLength='20'/>");

        public static string Format(string name, string fields, string keys = null) =>
            "<format xmlns='http://schema.cyrivo.com/DataGate/Format' name='" + name + "'><fields>" + fields + "</fields>"
            + (keys == null ? "" : "<keys>" + keys + "</keys>") + "</format>";

        /// <summary>A physical file of the one format CUSTREC.</summary>
        public static string Physical(string dupKeys, string fields, string keys = "<keyInfo name='CUSTNO'/>") =>
            "<fileDef xmlns='http://schema.cyrivo.com/DataGate/FileDef' fileType='physical' dupKeys='" + dupKeys + "'>" + Format("CUSTREC", fields, keys) + "</fileDef>";

        /// <summary>A logical file keyed by NAME over the physical file /LGL/CUST of the same fields.</summary>
        public static string Logical(string fields) =>
            "<fileDef xmlns='http://schema.cyrivo.com/DataGate/FileDef' fileType='simple' dupKeys='allowed'><baseFiles><baseFile name='/LGL/CUST'>"
            + Format("CUSTREC", fields) + "</baseFile></baseFiles>" + Format("CUSTREC", fields, "<keyInfo name='NAME'/>") + "</fileDef>";

        public static XmlDocument Xml(string text) { var d = new XmlDocument(); d.LoadXml(text); return d; }

        /// <summary>Creates a file (over the given base files) with room for maxMembers members.</summary>
        public static IFileObject Create(AdgConnection cn, string path, string definition, int maxMembers, params string[] bases)
        {
            var f = AdgFactory.NewFile(cn, path);
            f.Definition = Xml(definition);
            f.CreationAttributes = Xml("<fileCreateAttr xmlns='http://schema.cyrivo.com/DataGate/FileCreateAttr' maxMembers='" + maxMembers + "'/>");
            if (bases.Length > 0) f.BaseObjects = bases;
            try { f.Create(); } catch { f.Dispose(); throw; }
            return f;
        }
    }
}
