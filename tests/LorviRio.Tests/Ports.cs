using System.Net;
using System.Net.Sockets;

// The clients' windows share Mono's one X connection; tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LorviRio.Tests
{
    static class Ports
    {
        /// <summary>A loopback port that nothing listens on right now.</summary>
        public static int Free()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
