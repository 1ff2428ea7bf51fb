/*
 * Checks Connect and Disconnect of BSPSAPB1SL against a StandIn server built from a JSON company
 * and user list, and against a port where nothing listens. ConnectRequest builds the Configuration
 * request used by every test here and by the purchase order tests, which append their own pairs to
 * it. Each StandIn is disposed at the end of its test, so no server state carries between tests.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace Obdalia.Int.Platform.BSPSAPB1SL.Tests
{
    public class ConnectTests
    {
        public const string Data = @"{ ""CompanyDB"": ""SBODEMO"", ""Users"": { ""manager"": ""1234"", ""backup"": ""5678"" } }";

        /// <summary>The Connect request of the example's settings, pointed at the given server.</summary>
        public static System.Xml.XmlNode ConnectRequest(string server, string password = "1234", params string[] more)
        {
            // Pairs in more are appended after the fixed ones. Host.Request reads the array two
            // entries at a time, so an odd trailing entry is dropped.
            return Host.Request("Configuration", new[] { "SLServer", server, "SAPDatabase", "SBODEMO", "SAPUserName", "manager",
                "SAPPassword", password, "UseServiceLayerForSQL", "true" }.Concat(more).ToArray());
        }

        /// <summary>
        /// Port 0 lets the operating system pick an unused loopback port. Stopping the listener at
        /// once leaves nothing listening there, so the connection attempt finds no server.
        /// </summary>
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
            // With only the primary login, the failure comes out as the WebException itself.
            var ex = Assert.ThrowsAny<Exception>(() => new BSPSAPB1SL().Connect(ConnectRequest(server)));
            Assert.IsType<WebException>(ex);

            // Adding the secondary pair changes the failure into a message saying both logins were
            // attempted.
            ex = Assert.ThrowsAny<Exception>(() => new BSPSAPB1SL().Connect(ConnectRequest(server, "1234", "SAPUserNameSec", "backup", "SAPPasswordSec", "5678")));
            Assert.StartsWith("After attempting to connect to SAP with both provided logins", ex.Message);
        }

        [Fact]
        public void ConnectSetsUpTheCompanyOnceAndDisconnectEndsTheSession()
        {
            using (var standIn = new StandIn(Data))
            {
                var plugin = new BSPSAPB1SL();
                plugin.Connect(ConnectRequest("localhost:" + standIn.Port));
                var sl = new ServiceLayerClient(standIn.Port);
                Assert.Equal(76, sl.Values("SQLQueries").Count);
                Assert.Contains("[GroupNum]", (string)sl.Send("SQLQueries('TRCGetSOLFreight')")["SqlText"]);
                Assert.Equal("8.12.2.61", (string)sl.Values("U_TRC_CONFIGVALUES?$filter=U_PrmName eq 'CreateSQLQueryVersion'").Single()["U_PrmValue"]);
                Assert.Equal("8.12.0.19", (string)sl.Values("U_TRC_CONFIGVALUES?$filter=U_PrmName eq 'DBVersion'").Single()["U_PrmValue"]);
                int fields = sl.Values("UserFieldsMD").Count;
                Assert.True(fields > 0);

                // A second plug-in on the same company must find the setup already in place. Equal
                // query and user-field counts show that Connect added nothing twice.
                var again = new BSPSAPB1SL();
                again.Connect(ConnectRequest("localhost:" + standIn.Port));
                Assert.Equal(76, sl.Values("SQLQueries").Count);
                Assert.Equal(fields, sl.Values("UserFieldsMD").Count);

                // The session id is private, so it is read by reflection to send requests as that
                // plug-in's session.
                string session = (string)typeof(BSPSAPB1SL).GetField("_sCurrentSessionGUID", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(again);
                sl.Send("Items", session: session);
                again.Disconnect();
                // The 401 shows the logout reached the server. The first plug-in's session stays
                // open until its own Disconnect.
                var refused = Assert.Throws<WebException>(() => sl.Send("Items", session: session));
                Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)refused.Response).StatusCode);
                plugin.Disconnect();
            }
        }

        [Fact]
        public void ConnectWithAQuoteInThePasswordLogsIn()
        {
            // The JSON escape stores the password 12"34, the same text the request passes, so
            // login succeeds only if the quote reaches the server unchanged.
            using (var standIn = new StandIn(@"{ ""CompanyDB"": ""SBODEMO"", ""Users"": { ""manager"": ""12\""34"" } }"))
            {
                var plugin = new BSPSAPB1SL();
                plugin.Connect(ConnectRequest("localhost:" + standIn.Port, "12\"34"));
                plugin.Disconnect();
            }
        }

        [Fact]
        public void ConnectWithAWrongPasswordFailsWithTheServiceLayerMessage()
        {
            using (var standIn = new StandIn(Data))
            {
                // The exception message equals the server's login error text, with nothing added.
                var ex = Assert.ThrowsAny<Exception>(() => new BSPSAPB1SL().Connect(ConnectRequest("localhost:" + standIn.Port, "wrong")));
                Assert.Equal("Login failed", ex.Message);
            }
        }
    }
}
