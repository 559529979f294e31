// Stands in for the DataGate server: a console program that listens on 127.0.0.1 at the port
// given on its command line and serves each connection on its own thread, with every database
// kept in memory. Usage: DataGateServer.exe PORT USER [PASSWORD]
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DataGateServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: DataGateServer PORT USER [PASSWORD]");
                return 2;
            }
            string user = args[1], password = args.Length > 2 ? args[2] : null;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("DataGate stand-in server listening on 127.0.0.1:" + port + " for user " + user);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                client.NoDelay = true;
                var session = new Session(client, user, password);
                Session.Register(session);
                new Thread(() => { try { session.Run(); } finally { Session.Unregister(session); } }) { IsBackground = true }.Start();
            }
        }
    }
}
