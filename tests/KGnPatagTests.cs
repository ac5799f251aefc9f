using System.Net;
using System.Net.Sockets;
using Xunit;

namespace KGnPatagBD.Tests
{
    public class KGnPatagTests
    {
        [Fact]
        public void ProgramLoginWithNothingListeningReturnsZeroAndTheConnectionError()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var patag = new KGnPatag();
            patag.Set_Appserver("127.0.0.1", port.ToString());

            Assert.Equal(0, patag.ProgramLogin(new object[] { "ana", "clave" }, out _, out string error));
            Assert.Contains(port.ToString(), error);
        }
    }
}
