using System.Net;
using System.Net.Sockets;

namespace QuaraTia.Tests
{
    /// <summary>The test sites listen on 127.0.0.1, each on a port nobody else holds.</summary>
    internal static class Loopback
    {
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
