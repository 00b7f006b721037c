using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using EldeTra.VPNTool;
using Xunit;

namespace EldeTra.Tests
{
    public class OpenVpnTests
    {
        [Fact]
        public void OvpnStateParse_ReadsFiveFields()
        {
            // The first field is read as seconds since the Unix epoch.
            var state = OvpnState.Parse("1700000000,CONNECTED,SUCCESS,10.8.0.6,203.0.113.7");
            Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20), state.Time);
            Assert.Equal("CONNECTED", state.Name);
            Assert.Equal("SUCCESS", state.Description);
            Assert.Equal("10.8.0.6", state.LocalIp);
            Assert.Equal("203.0.113.7", state.RemoteIp);

            // A line with fewer than five fields throws instead of leaving fields empty.
            Assert.Throws<IndexOutOfRangeException>(() => OvpnState.Parse("1700000000,WAIT,"));
        }

        [Fact]
        public async Task OpenVpn_WritesTheConfigAndFollowsTheManagementState()
        {
            using (var env = new TestEnv())
            {
                // Port 0 lets the OS pick a free port. This listener stands in for the OpenVPN
                // management interface the client dials.
                var management = new TcpListener(IPAddress.Loopback, 0);
                management.Start();
                var vpn = new OpenVpn { ManagementPort = ((IPEndPoint)management.LocalEndpoint).Port };
                Global.vpn = vpn;
                vpn.init("OpenVPN", "user@930", "pw", "203.0.113.7", "p", "static", "", "", 0, "", "", null);

                string dir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\";
                string config = File.ReadAllText(dir + "EldeTra.ovpn");
                // Config lines end in a bare "\n".
                Assert.Contains("remote 203.0.113.7\n", config);
                Assert.Contains("management 127.0.0.1 " + vpn.ManagementPort + "\n", config);
                Assert.Contains("auth-user-pass", config);
                Assert.Contains(Global.CA_CERT, config);
                // The auth file holds the id, then the password, each on its own line.
                Assert.Equal("user@930\npw\n", File.ReadAllText(dir + "EldeTra.auth"));

                vpn.Conn();
                using (var client = await management.AcceptTcpClientAsync())
                using (var reader = new StreamReader(client.GetStream()))
                using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
                {
                    // The first command Conn sends asks for state notifications.
                    Assert.Equal("state on", await reader.ReadLineAsync());
                    // Notifications carry the ">STATE:" prefix and CRLF line ends.
                    writer.WriteLine(">STATE:1700000000,ASSIGN_IP,,10.8.0.6,");
                    writer.WriteLine(">STATE:1700000001,CONNECTED,SUCCESS,10.8.0.6,203.0.113.7");
                    // State lines are handled off the test thread, so the test polls.
                    TestEnv.WaitFor(() => Global.mainViewModel.IsVPNConnected);
                    Assert.Equal("10.8.0.6", vpn.TunnelIP);
                    Assert.True(vpn.GetVpnStatus());

                    // EXITING marks the connection as closed.
                    writer.WriteLine(">STATE:1700000002,EXITING,SIGTERM,,");
                    TestEnv.WaitFor(() => !Global.mainViewModel.IsVPNConnected);
                    Assert.Equal("VPN 연결을 끊었습니다.", vpn.VPNProcessingComment);
                }
                management.Stop();
                File.Delete(dir + "EldeTra.ovpn");
                File.Delete(dir + "EldeTra.auth");
            }
        }
    }
}
