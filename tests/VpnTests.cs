using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using EldeTra.VPNTool;
using Newtonsoft.Json;
using Xunit;

namespace EldeTra.Tests
{
    public class VpnTests
    {
        private const string UseIpAnswer = "{\"result\":\"ok\",\"conn_id\":\"ELDETRA@user@930\",\"conn_pw\":\"pw\",\"server_ip\":\"203.0.113.7\"," +
            "\"product_name\":\"static\",\"product_type\":\"static\",\"attr_name\":\"\",\"dynamic_product_key\":\"\",\"is_multi\":0,\"end_date\":\"\",\"speed\":\"\"}";

        [Fact]
        public async Task RasVpn_ConnectsAndDisconnects()
        {
            using (var env = new TestEnv())
            {
                var vpn = new RasVpn();
                Global.vpn = vpn;
                vpn.init("IKEv2", "ELDETRA@user", "pw", "203.0.113.7", "p", "static", "", "", 0, "", "", null);
                // init drops the "ELDETRA@" prefix: "ELDETRA@user" gives "user".
                Assert.Equal("user", vpn.ActualConnId);

                // Conn returns before the connection is up, so the test waits.
                vpn.Conn();
                TestEnv.WaitFor(() => Global.mainViewModel.IsVPNConnected);
                Assert.Equal("터널이 연결되었습니다.", vpn.VPNProcessingComment);
                Assert.Equal("127.0.0.1", vpn.TunnelIP);
                Assert.True(vpn.GetVpnStatus());

                await vpn.DisConn();
                Assert.Equal("VPN 연결을 끊었습니다.", vpn.VPNProcessingComment);
                Assert.False(Global.mainViewModel.IsVPNConnected);
                Assert.False(vpn.GetVpnStatus());
            }
        }

        [Fact]
        public void RasVpn_DialWithEmptyIdReportsTheError()
        {
            using (var env = new TestEnv())
            {
                var vpn = new RasVpn();
                Global.vpn = vpn;
                // An empty id makes the dial fail with code 691, which is posted to error_log.
                vpn.init("PPTP", "", "", "203.0.113.7", "p", "static", "", "", 0, "", "", null);
                vpn.Conn();

                Assert.Equal("691", env.RequestTo("error_log")["code"]);
                // The comment leads with the error code in brackets.
                TestEnv.WaitFor(() => vpn.VPNProcessingComment.StartsWith("연결에러 [691]"));
                Assert.False(Global.mainViewModel.IsVPNConnected);
                // The processing flag is cleared after a failed dial.
                Assert.False(vpn.IsVPNProcessing);
            }
        }

        [Fact]
        public async Task IpListUse_AsksTheServerAndConnects()
        {
            using (var env = new TestEnv())
            {
                env.Answers["use_ip"] = UseIpAnswer;
                // The method comes from the view model at connect time.
                Global.mainViewModel.VpnMethod = "L2TP/IPSec";
                Global.vpn = new RasVpn();
                var row = new IpList { Ip = "203.0.113.7", ProductType = "static", ConnId = "user@930" };

                // The row's address goes to use_ip, and the connection uses the conn_id from the
                // answer, not the row's.
                row.SetIpUse.Execute(null);

                Assert.Equal("203.0.113.7", env.RequestTo("use_ip")["ip"]);
                TestEnv.WaitFor(() => Global.mainViewModel.IsVPNConnected);
                Assert.Equal("ELDETRA@user@930", Global.vpn.ConnId);
                Assert.Equal("L2TP/IPSec", Global.vpn.Method);
                await Global.vpn.DisConn();
            }
        }

        [Fact]
        public async Task RequestUseIP_ShowsWhyTheServerRefused()
        {
            using (var env = new TestEnv())
            {
                // The server's message becomes the processing comment and no connection is made.
                env.Answers["use_ip"] = "{\"result\":\"fail\",\"msg\":\"만료된 아이피입니다.\"}";
                Global.vpn = new RasVpn();
                await Global.vpn.RequestUseIP("203.0.113.7");
                Assert.Equal("만료된 아이피입니다.", Global.vpn.VPNProcessingComment);
                Assert.False(Global.mainViewModel.IsVPNConnected);
            }
        }

        [Fact]
        public void ChangeIP_UsesTheCheckedAddressAfterTheCurrentOne()
        {
            using (var env = new TestEnv())
            {
                // A failing answer stops the change after the request; only the address asked for
                // is checked.
                env.Answers["use_ip"] = "{\"result\":\"fail\",\"msg\":\"\"}";
                var vpn = new RasVpn();
                Global.vpn = vpn;
                foreach (var ip in new[] { "203.0.113.7", "203.0.113.8" })
                {
                    // Keys use the same uint form as the checked file.
                    vpn.checked_ip_list.Add(BitConverter.ToUInt32(IPAddress.Parse(ip).GetAddressBytes(), 0));
                }
                // The current address is last in the list, so the next one wraps to the first.
                vpn.ServerIp = "203.0.113.8";

                // Not awaited; RequestTo waits for the request to arrive.
                vpn.ChangeIP();

                Assert.Equal("203.0.113.7", env.RequestTo("use_ip")["ip"]);
            }
        }

        [Fact]
        public void IpListChecked_IsSavedAndLoaded()
        {
            using (var env = new TestEnv())
            {
                Global.vpn = new RasVpn();
                var row = new IpList { Ip = "203.0.113.7", Selected = true };
                uint key = BitConverter.ToUInt32(IPAddress.Parse("203.0.113.7").GetAddressBytes(), 0);

                // SetChecked adds or removes the address by Selected and rewrites the file, which
                // a new RasVpn loads.
                row.SetChecked.Execute(null);
                Assert.Equal(new[] { key }, JsonConvert.DeserializeObject<uint[]>(File.ReadAllText(Global.CHECKED_IP_FILE)));
                Assert.Equal(new[] { key }, new RasVpn().checked_ip_list);

                row.Selected = false;
                row.SetChecked.Execute(null);
                Assert.Empty(JsonConvert.DeserializeObject<uint[]>(File.ReadAllText(Global.CHECKED_IP_FILE)));
            }
        }

        [Fact]
        public void IpListMemo_IsSentByIndexOrById()
        {
            using (var env = new TestEnv())
            {
                env.Answers["memo"] = "{\"result\":\"ok\"}";
                Global.vpn = new RasVpn();

                // Static rows send the part after '@' as ip_index: "user@930" gives "930". Other
                // types send conn_id instead.
                new IpList { ProductType = "static", ConnId = "user@930" }.SaveMemo.Execute("사무실");
                var form = env.RequestTo("memo");
                Assert.Equal("930", form["ip_index"]);
                Assert.Equal("사무실", form["memo"]);

                // Drained because RequestTo returns the first match.
                while (env.Requests.TryDequeue(out _)) { }
                new IpList { ProductType = "premium", ConnId = "prem-1" }.SaveMemo.Execute("집");
                form = env.RequestTo("memo");
                Assert.Equal("prem-1", form["conn_id"]);
                Assert.False(form.ContainsKey("ip_index"));
            }
        }

        [Fact]
        public void WGInit_WritesTheDnsOfTheSettings()
        {
            using (var env = new TestEnv())
            {
                string conf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\wg0.conf";
                var wg = new WG("198.51.100.1", "cHJpdmF0ZQ==", "cHVibGlj", "10.7.0.2", "c2VydmVy");
                // init writes wg0.conf under Program Files with the default DNS servers.
                wg.init("WireGuard", "user@1", "", "203.0.113.7", "p", "premium", "", "", 0, "", "", null);
                string text = File.ReadAllText(conf);
                Assert.Contains("DNS = 168.126.63.1, 202.86.8.100\n", text);
                Assert.Contains("Address = 10.7.0.2/32\n", text);
                Assert.Contains("Endpoint = 203.0.113.7:9988\n", text);

                // With CustomDNS on, a blank DNS1 is left out and only DNS2 is written.
                Global.CONFIG["Option"]["CustomDNS"] = true;
                Global.CONFIG["Option"]["DNS1"] = "";
                Global.CONFIG["Option"]["DNS2"] = "9.9.9.9";
                wg.init("WireGuard", "user@1", "", "203.0.113.7", "p", "premium", "", "", 0, "", "", null);
                Assert.Contains("DNS = 9.9.9.9\n", File.ReadAllText(conf));
                File.Delete(conf);
            }
        }

        [Fact]
        public async Task WGDisConn_BeforeAnyConnectionEndsIdle()
        {
            using (var env = new TestEnv())
            {
                // A wireguard.exe that exits 0, where the program runs it (Mono reads the backslashes as slashes).
                string exe = (Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\" +
                              (Environment.Is64BitOperatingSystem ? "wireguard64" : "wireguard32") + @"\wireguard.exe").Replace('\\', Path.DirectorySeparatorChar);
                string top = Path.GetDirectoryName(Path.GetDirectoryName(exe));
                // The folder is created and removed only when absent, so an existing copy is left
                // as it was.
                bool made = !Directory.Exists(top);
                if (made)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(exe));
                    File.WriteAllText(exe, "#!/bin/sh\nexit 0\n");
                    System.Diagnostics.Process.Start("chmod", "+x " + exe).WaitForExit();
                }
                try
                {
                    // Static, so it is reset to start with no log thread.
                    WG.wg_log_check_thread = null;
                    var wg = new WG("198.51.100.1", "cHJpdmF0ZQ==", "cHVibGlj", "10.7.0.2", "c2VydmVy");
                    await wg.DisConn();
                    Assert.Equal("VPN 연결을 끊었습니다.", wg.VPNProcessingComment);
                    Assert.False(wg.IsVPNProcessing);
                }
                finally
                {
                    if (made)
                    {
                        Directory.Delete(top, true);
                    }
                }
            }
        }
    }
}
