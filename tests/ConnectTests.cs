using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Obdalia.Int.Platform.BSPSAPB1SL.Tests
{
    public class ConnectTests
    {
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void ConnectWithoutServiceLayerFailsAndTriesTheSecondaryLoginFirst()
        {
            string server = "localhost:" + FreePort();
            var primaryOnly = Host.Request("Configuration", "SLServer", server, "SAPDatabase", "SBODEMO",
                "SAPUserName", "manager", "SAPPassword", "1234");
            var ex = Assert.ThrowsAny<Exception>(() => new BSPSAPB1SL().Connect(primaryOnly));
            Assert.IsType<WebException>(ex);

            var withSecondary = Host.Request("Configuration", "SLServer", server, "SAPDatabase", "SBODEMO",
                "SAPUserName", "manager", "SAPPassword", "1234", "SAPUserNameSec", "backup", "SAPPasswordSec", "5678");
            ex = Assert.ThrowsAny<Exception>(() => new BSPSAPB1SL().Connect(withSecondary));
            Assert.StartsWith("After attempting to connect to SAP with both provided logins", ex.Message);
        }
    }
}
