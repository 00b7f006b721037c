/*
 * Runs a WireGuard VPN session on Windows: it writes a tunnel config file, installs it as a
 * service with the bundled wireguard executable, and reads the WireGuard ring log to learn when
 * the tunnel is up or down. The constructor sets tool and file paths and resets the traffic and
 * time shown in the UI. init stores the session fields, writes the config and registers the
 * hotkey, so it must run before Conn. Conn removes any leftover wg0 tunnel, then installs the
 * service and starts the log watcher on a background thread. The watcher starts the traffic,
 * use-time and Svpn helpers once startup is logged. DisConn tears all of this down in a fixed
 * order.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Threading;
using System.Net.NetworkInformation;

using System.Text;
using System.Diagnostics;
using EldeTra.ViewModel;
using EldeTra.Util;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Web;
using System.IO;

namespace EldeTra.VPNTool
{
    public class WG : VPN
    {
        private string _password = "";
        /// <summary>
        /// Values set in this class: 0 means disconnected, 1 disconnecting, 2 connected.
        /// </summary>
        private int status = 0;
        /// <summary>
        /// These thread fields are static, so every WG instance shares them.
        /// </summary>
        public static Thread conn_thread;
        public static Thread disconn_thread;
        public static Thread wg_log_check_thread;

        private string wgexe = "";
        private string wireguardexe = "";
        private string config_file = "";
        private string log_file = "";


        private string ClientPrivateKey = "";
        private string ClientPublicKey = "";
        private string ServerPublicKey = "";

        private string client_real_ip = "";

        /// <summary>
        /// Leaves the instance marked as processing and not connected until the log watcher or
        /// DisConn changes that.
        /// </summary>
        public WG(string _client_real_ip, string _client_private_key, string _client_public_key, string _tunnel_ip, string _server_public_key)
        {
            _password = "";
            status = 0;
            Global.mainViewModel.IsVPNConnected = false;
            IsVPNProcessing = true;

            VPNProcessingComment = "VPN 연결 대기중입니다.";
            VPNUseTime = string.Format("{0:00}:{1:00}:{2:00}", 0, 0, 0);
            VPNUploadTraffic = Global.HumanReadableTraffic(0);
            VPNDownloadTraffic = Global.HumanReadableTraffic(0);

            // Picks the 64-bit or 32-bit tool folder under Program Files to match the OS bitness.
            if (System.Environment.Is64BitOperatingSystem == true)
            {
                wgexe = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\wireguard64\wg.exe";
                wireguardexe = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\wireguard64\wireguard.exe";
            }
            else
            {
                wgexe = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\wireguard32\wg.exe";
                wireguardexe = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\wireguard32\wireguard.exe";
            }

            config_file = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\wg0.conf";
            log_file = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\WireGuardLog.bin";


            client_real_ip = _client_real_ip;
            ClientPrivateKey = _client_private_key;
            ClientPublicKey = _client_public_key;
            TunnelIP = _tunnel_ip;
            ServerPublicKey = _server_public_key;
        }

        public override void init(string _method, string _conn_id, string _pass, string _server_ip, string _product_name, string _product_type, string _attr_name, string _dynamic_product_key, int _is_multi, string _end_date, string speed, ForeginServerInfo fsi)
        {
            _password = _pass;

            Method = _method;
            ConnId = _conn_id;
            // Every "HostKey@" occurrence is removed. For example, with HostKey "h", "h@abc"
            // becomes "abc".
            ActualConnId = _conn_id.Replace(Global.HostKey + "@", "");
            ServerIp = _server_ip;
            ProductName = _product_name;
            ProductType = _product_type;
            AttrName = _attr_name;
            DynamicProductKey = _dynamic_product_key;
            IsMulti = _is_multi;
            ExpireDate = _end_date;
            Speed = speed;
            FSI = fsi;

            var config = GetConfig();
            // Overwrites the config on every init. ASCII encoding turns any non-ASCII character in
            // keys or DNS values into '?'.
            File.WriteAllText(config_file, config, System.Text.Encoding.ASCII);
            RegisterVPNHotKey();
        }

        // 이름으로 인터페이스의 Interface Id를 얻는 함수.
        private static int GetInterfaceId(string name)
        {
            // Matches the exact interface name and returns its IPv4 index, or -1 when no interface
            // has that name.
            var ni = Array.Find(
                NetworkInterface.GetAllNetworkInterfaces(),
                n => n.Name == name);

            if (ni != null)
            {
                return ni.GetIPProperties().GetIPv4Properties().Index;
            }
            else
            {
                return -1;
            }
        }

        public static string GetDefaultGateway()
        {
            return NetworkInterface
                .GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n =>
                    n.GetIPProperties()?.GatewayAddresses)
                .Select(g => g?.Address)
                .Where(a => a != null)
                .FirstOrDefault().ToString();
        }

        // 네트워크 인터페이스를 얻는 함수.
        // gateway 주소만 반환.
        private static string GetGateway()
        {
            // Each gateway found overwrites the one before, so the result is the last gateway of
            // the last adapter that has one. It is "" when there are none.
            var adapters = NetworkInterface.GetAllNetworkInterfaces();
            string gateway = "";
            foreach (NetworkInterface adapter in adapters)
            {
                var props = adapter.GetIPProperties();
                var gateways = props.GatewayAddresses;
                if (gateways.Count > 0)
                {

                    foreach (GatewayIPAddressInformation address in gateways)
                    {
                        gateway = address.Address.ToString();
                    }

                }
            }
            return gateway;
        }

        /// <summary>
        /// Two netsh calls in this order: "set" replaces the adapter's DNS list with dns1 as
        /// primary, then "add" appends dns2 at index 2. Reversing them would let "set" discard
        /// dns2.
        /// </summary>
        private void setDNS(string dns1, string dns2)
        {
            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo()
                {
                    FileName = @"netsh",
                    Arguments = "interface ip set dnsservers \"" + EntryName + "\" static " + dns1 + " primary",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Verb = "runas"
                };
                process.Start();
                process.WaitForExit();
            }

            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo()
                {
                    FileName = @"netsh",
                    Arguments = "interface ip add dnsservers \"" + EntryName + "\" " + dns2 + " index=2",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Verb = "runas"
                };
                process.Start();
                process.WaitForExit();
            }
        }

        public override void ReConn()
        {

        }




        /// <summary>
        /// Builds the wg0.conf text in WireGuard's INI format from the keys, tunnel IP, server IP
        /// and the DNS options.
        /// </summary>
        private string GetConfig()
        {
            string config = "";
            config += "[Interface]\n";
            config += "PrivateKey = " + ClientPrivateKey + "\n";
            config += "Address = " + TunnelIP + "/32\n";
            // A missing or false CustomDNS option (ToBool defaults to false) selects the fixed DNS
            // pair.
            if (Global.CONFIG["Option"]["CustomDNS"].ToBool(false) == false)
            {
                config += "DNS = 168.126.63.1, 202.86.8.100\n";
            }
            else
            {
                string dns1 = Global.CONFIG["Option"]["DNS1"].ToString();
                string dns2 = Global.CONFIG["Option"]["DNS2"].ToString();

                List<string> _dns = new List<string>();
                if(dns1.Length > 0)
                    _dns.Add(dns1);
                if (dns2.Length > 0)
                    _dns.Add(dns2);
                
                config += "DNS = " + String.Join(", ", _dns) + "\n";
            }

            config += "\n\n";
            config += "[Peer]\n";
            config += "PublicKey = " + ServerPublicKey + "\n";
            config += "AllowedIPs = 0.0.0.0/1, 128.0.0.0/1\n";
            // The server port is fixed at 9988. Keepalive packets go every 5 seconds.
            config += "Endpoint = " + ServerIp + ":9988\n";
            config += "PersistentKeepalive = 5\n";
            return config;
        }

        private void install_tunnel()
        {
            using (Process proc = new Process())
            {
                // The quoted config path has each backslash doubled, so C:\a\wg0.conf is passed as
                // C:\\a\\wg0.conf.
                string arg = "/installtunnelservice \"" + config_file.Replace("\\", "\\\\") + "\"";
                proc.StartInfo = new ProcessStartInfo()
                {
                    FileName = wireguardexe,
                    Arguments = arg,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Verb = "runas"
                };
                proc.Start();
                proc.WaitForExit();
            }
        }

        /// <summary>
        /// WireGuard names a tunnel after its config file, so "wg0" refers to the service installed
        /// from wg0.conf.
        /// </summary>
        private void uninstall_tunnel()
        {
            using (Process proc = new Process())
            {
                proc.StartInfo = new ProcessStartInfo()
                {
                    FileName = wireguardexe,
                    Arguments = @"/uninstalltunnelservice wg0",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Verb = "runas"
                };
                proc.Start();
                proc.WaitForExit();
            }
        }

        private void wg_log_checker()
        {
            // The loop waits for each task on this thread, so DisConn's Join and Interrupt reach it.
            wg_log_check_thread = new Thread(() =>
            {
                Ringlogger WgRingLogger = new Ringlogger(log_file, "GUI");
                // The cursor starts at the whole log, and FollowOverTimeFromCursor advances it by
                // ref so each poll reads only new entries.
                var cursor = Ringlogger.CursorAll;
                var threadsRunning = true;
                // The current time in nanoseconds, computed as Unix seconds × 1,000,000,000.
                Ringlogger.UnixTimestamp ctime = new Ringlogger.UnixTimestamp(DateTimeOffset.Now.ToUnixTimeSeconds() * 1000 * 1000 * 1000);
                while (threadsRunning)
                {
                    var logdata = WgRingLogger.FollowOverTimeFromCursor(ref cursor, ctime);
                    foreach (string message in logdata)
                    {
                        // On startup it sets status 2 and marks the session connected. It waits
                        // for SetVPNInfo on this thread before starting the Svpn client.
                        if (message.Contains("Startup complete"))
                        {
                            VPNProcessingComment = "연결되었습니다.";
                            status = 2;
                            Global.mainViewModel.IsVPNConnected = true;
                            Global.log.Information(VPNProcessingComment);
                            IsVPNProcessing = false;


                            TrafficChecker_Start();
                            UseTimeChecker_Start();
                            Global.manageSocket.SetVPNInfo(ProductType, Method, ConnId, TunnelIP, ServerIp).Wait();

                            SvpnClientInit();
                            SvpnProcessStart();

                        }
                        else if (message.Contains("Shutting down"))
                        {
                            // It stops the helpers and refreshes user info, then clears
                            // threadsRunning. The loop ends after the current batch of messages.
                            VPNProcessingComment = "VPN 연결을 끊었습니다.";
                            status = 0;
                            IsVPNProcessing = false;
                            Global.mainViewModel.IsVPNConnected = false;

                            TrafficChecker_Stop().Wait();
                            UseTimeChecker_Stop().Wait();
                            Global.manageSocket.userInfoUpdate().Wait();

                            threadsRunning = false;
                        }
                    }
                    // Polls every 300 ms. An Interrupt from DisConn throws in Sleep, and the catch
                    // then leaves the loop.
                    try
                    {
                        Thread.Sleep(300);
                    }
                    catch
                    {
                        break;
                    }

                }
                return;
            });
            wg_log_check_thread.IsBackground = true;
            wg_log_check_thread.Start();
            
        }

        /// <summary>
        /// ConnClear runs on the caller's thread, so only its errors and thread start failures
        /// reach this catch. Failures inside the thread body do not.
        /// </summary>
        public override void Conn()
        {
            try
            {
                ConnClear();

                conn_thread = new Thread(() => {
                    VPNProcessingComment = "VPN을 연결중입니다.";
                    install_tunnel();
                    // The watcher starts only after the install process has exited.
                    wg_log_checker();
                    return;
                });

                conn_thread.IsBackground = true;
                conn_thread.Start();
            }
            catch (Exception ex)
            {
                Global.log.Information(ex.ToString());
                VPNProcessingComment = ex.Message;
                IsVPNProcessing = false;
            }
        }

        /// <summary>
        /// Stops Svpn, the tunnel service, auto-change and the hotkey before the checkers, then the
        /// log watcher, and clears the server-side VPN info last.
        /// </summary>
        public override async Task DisConn()
        {
            VPNProcessingComment = "VPN 연결을 끊는 중입니다.";
            status = 1;
            IsVPNProcessing = true;

            DisconnectSvpnProcess();

            uninstall_tunnel();
            AutoChangeThreadStop();
            UnregisterVPNHotKey();

            await TrafficChecker_Stop();
            await UseTimeChecker_Stop();



            await Task.Run(() => {
                // Runs on the thread pool so the Join does not block the caller. The watcher gets
                // 100 ms to finish before it is interrupted and aborted.
                if (wg_log_check_thread != null && !wg_log_check_thread.Join(100))
                {
                    wg_log_check_thread.Interrupt();
                    wg_log_check_thread.Abort();
                }
            });
            
            await Global.manageSocket.DelVPNInfo();

            Global.log.Information("VPN 연결해제");

            VPNProcessingComment = "VPN 연결을 끊었습니다.";
            status = 0;
            Global.mainViewModel.IsVPNConnected = false;
            IsVPNProcessing = false;
        }

        public override void ConnClear()
        {
            // GetInterfaceId returns -1 when wg0 is absent. An index of 0 also skips the
            // uninstall.
            if (GetInterfaceId("wg0") > 0)
            {
               uninstall_tunnel();
            }
        }

        public override bool GetVpnStatus()
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            // Only an interface whose name contains "wg0" and whose description contains
            // "WireGuard Tunnel" counts. The first match must be Up.
            if (interfaces.Any(x => x.Name.Contains("wg0") && x.Description.Contains("WireGuard Tunnel")))
            {
                return interfaces.Where(x => x.Name.Contains("wg0") && x.Description.Contains("WireGuard Tunnel")).First().OperationalStatus == OperationalStatus.Up;
            }
            else return false;
        }

        public override void SetVpnStatus(int vpn_status)
        {
            status = vpn_status;
        }


        public override string GetTunnelIp()
        {
            return TunnelIP;
        }

    }
}
