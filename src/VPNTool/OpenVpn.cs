using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EldeTra.ViewModel;

namespace EldeTra.VPNTool
{
    /// <summary>
    /// OpenVPN implementation of VPN, driven by openvpn.exe with EldeTra.ovpn and by the state
    /// lines of its management port.
    /// </summary>
    public class OpenVpn : VPN
    {
        private string _password = "";
        /// <summary>
        /// Set here to 0 when disconnected or failed, 1 while disconnecting and 2 when connected.
        /// </summary>
        private int status = 0;
        /// <summary>
        /// Static, so it holds the last thread any instance started, and DisConn joins that one.
        /// </summary>
        public static Thread conn_thread;

        private string openvpnexe = "";
        private string config_file = "";
        private string auth_file = "";

        /// <summary>
        /// The management port openvpn.exe listens on, on 127.0.0.1.
        /// </summary>
        public int ManagementPort = 7505;

        private Process openvpn_process = null;
        private TcpClient management = null;
        /// <summary>
        /// The latest state notice; GetVpnStatus reads only this.
        /// </summary>
        private OvpnState last_state = null;

        public OpenVpn()
        {
            _password = "";
            status = 0;
            // Needs Global.mainViewModel to exist before any OpenVpn is made.
            Global.mainViewModel.IsVPNConnected = false;
            IsVPNProcessing = true;

            VPNProcessingComment = "VPN 연결 대기중입니다.";
            VPNUseTime = string.Format("{0:00}:{1:00}:{2:00}", 0, 0, 0);
            VPNUploadTraffic = Global.HumanReadableTraffic(0);
            VPNDownloadTraffic = Global.HumanReadableTraffic(0);

            // The binaries are chosen by OS bitness, as the TAP adapter install does.
            if (Environment.Is64BitOperatingSystem)
            {
                openvpnexe = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\openvpn64\openvpn.exe";
            }
            else
            {
                openvpnexe = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\openvpn32\openvpn.exe";
            }
            config_file = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\EldeTra.ovpn";
            auth_file = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\EldeTra.auth";
        }

        public override void init(string _method, string _conn_id, string _pass, string _server_ip, string _product_name, string _product_type, string _attr_name, string _dynamic_product_key, int _is_multi, string _end_date, string speed, ForeginServerInfo fsi)
        {
            _password = _pass;

            Method = _method;
            ConnId = _conn_id;
            // Strips every "HostKey@" in the id; an id without it is kept as is.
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

            File.WriteAllText(auth_file, ConnId + "\n" + _password + "\n", Encoding.ASCII);
            // Written at each init, so a new server address or ManagementPort takes effect at the
            // next start.
            File.WriteAllText(config_file, GetConfig(), Encoding.ASCII);
            RegisterVPNHotKey();
        }

        private string GetConfig()
        {
            string config = "";
            config += "client\n";
            config += "dev tap\n";
            config += "remote " + ServerIp + "\n";
            // OpenVPN treats backslash as an escape in its config, so each one in the Windows path
            // is doubled.
            config += "auth-user-pass \"" + auth_file.Replace("\\", "\\\\") + "\"\n";
            // ovpn_state_checker connects to this same ManagementPort, so both follow the field.
            config += "management 127.0.0.1 " + ManagementPort + "\n";
            // CA_CERT is appended as is, so it needs a trailing newline for </ca> to start its own
            // line.
            config += "<ca>\n" + Global.CA_CERT + "</ca>\n";
            return config;
        }

        /// <summary>
        /// Sends one management command; false when there is no management connection.
        /// </summary>
        private bool SendManagement(string command)
        {
            try
            {
                var stream = management?.GetStream();
                if (stream == null)
                {
                    return false;
                }
                // The management interface reads one command per line.
                var data = Encoding.ASCII.GetBytes(command + "\n");
                stream.Write(data, 0, data.Length);
                return true;
            }
            catch (Exception e)
            {
                Global.log.Information(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// A failed start is only logged; ovpn_state_checker then gives up after its connect
        /// retries and reports failure.
        /// </summary>
        private void start_openvpn()
        {
            try
            {
                openvpn_process = Process.Start(new ProcessStartInfo()
                {
                    FileName = openvpnexe,
                    Arguments = "--config \"" + config_file + "\"",
                    WorkingDirectory = Path.GetDirectoryName(config_file),
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
            }
            catch (Exception e)
            {
                Global.log.Information(e.ToString());
            }
        }

        /// <summary>
        /// Connects to the management port, turns state notices on and turns each >STATE: line
        /// into connection state until EXITING or the port closes.
        /// </summary>
        private async Task ovpn_state_checker()
        {
            TcpClient client = null;
            // Up to 50 tries 300 ms apart, about 15 seconds, for openvpn.exe to open its port;
            // Sleep blocks only conn_thread.
            for (int i = 0; i < 50 && client == null; i++)
            {
                try
                {
                    client = new TcpClient();
                    client.Connect("127.0.0.1", ManagementPort);
                }
                catch (SocketException)
                {
                    // A TcpClient whose Connect failed is closed and a new one made for the next
                    // try.
                    client.Close();
                    client = null;
                    Thread.Sleep(300);
                }
            }
            if (client == null)
            {
                VPNProcessingComment = "VPN 연결에 실패했습니다.";
                status = 0;
                IsVPNProcessing = false;
                return;
            }
            management = client;
            // Makes openvpn.exe push a >STATE: line at each state change.
            SendManagement("state on");

            try
            {
                using (var reader = new StreamReader(client.GetStream(), Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Command replies and other notices are ignored.
                        if (!line.StartsWith(">STATE:"))
                        {
                            continue;
                        }
                        // The rest of the line after ">STATE:" goes to OvpnState.Parse.
                        var state = OvpnState.Parse(line.Substring(">STATE:".Length));
                        last_state = state;
                        if (state.Name == "CONNECTED")
                        {
                            // Set before TrafficChecker_Start, which finds the tunnel adapter by
                            // this address.
                            TunnelIP = state.LocalIp;
                            VPNProcessingComment = "연결되었습니다.";
                            status = 2;
                            Global.mainViewModel.IsVPNConnected = true;
                            Global.log.Information(VPNProcessingComment);
                            IsVPNProcessing = false;

                            // CONNECTED comes again after a SIGUSR1 restart; each Start stops its
                            // running checker first, so none is doubled.
                            TrafficChecker_Start();
                            UseTimeChecker_Start();
                            await Global.manageSocket.SetVPNInfo(ProductType, Method, ConnId, TunnelIP, ServerIp);

                            // The side process gets the tunnel address, so it starts only after
                            // CONNECTED.
                            SvpnClientInit();
                            SvpnProcessStart();
                        }
                        else if (state.Name == "EXITING")
                        {
                            VPNProcessingComment = "VPN 연결을 끊었습니다.";
                            status = 0;
                            IsVPNProcessing = false;
                            Global.mainViewModel.IsVPNConnected = false;

                            await TrafficChecker_Stop();
                            await UseTimeChecker_Stop();
                            await Global.manageSocket.userInfoUpdate();
                            // EXITING ends the read loop; the port is closed below.
                            break;
                        }
                        else
                        {
                            VPNProcessingComment = string.Format("VPN을 연결중입니다. ({0})", state.Name);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // DisConn closes the port to end a read that does not return.
                Global.log.Information(e.Message);
            }
            client.Close();
        }

        public override void Conn()
        {
            try
            {
                // A leftover openvpn.exe of this program would hold the management port.
                ConnClear();

                // The thread runs openvpn.exe and the blocking state reader, so Conn returns at
                // once and the state arrives later.
                conn_thread = new Thread(() => {
                    VPNProcessingComment = "VPN을 연결중입니다.";
                    start_openvpn();
                    ovpn_state_checker().Wait();
                });

                // A background thread does not keep the program alive at exit.
                conn_thread.IsBackground = true;
                conn_thread.Start();
            }
            catch (Exception e)
            {
                Global.log.Information(e.ToString());
            }
        }

        /// <summary>
        /// Asks openvpn.exe to restart the connection, or connects anew when it is not running.
        /// </summary>
        public override void ReConn()
        {
            IsVPNProcessing = true;
            VPNProcessingComment = "연결이 끊어졌습니다. 다시 연결합니다.";
            DisconnectSvpnProcess();

            // SIGUSR1 makes openvpn.exe restart its connection without exiting; with no management
            // connection a new openvpn.exe is started.
            if (!SendManagement("signal SIGUSR1"))
            {
                Conn();
            }
        }

        public override async Task DisConn()
        {
            VPNProcessingComment = "VPN 연결을 끊는 중입니다.";
            // 1 while disconnecting.
            status = 1;
            IsVPNProcessing = true;

            DisconnectSvpnProcess();

            // SIGTERM asks openvpn.exe to exit; its EXITING notice ends the state reader.
            SendManagement("signal SIGTERM");
            AutoChangeThreadStop();
            UnregisterVPNHotKey();

            await TrafficChecker_Stop();
            await UseTimeChecker_Stop();

            await Task.Run(() => {
                // Gives openvpn.exe 3 seconds to report EXITING before the port is closed.
                if (conn_thread != null && !conn_thread.Join(3000))
                {
                    management?.Close();
                }
            });
            // Kills openvpn.exe if it is still running after the wait and drops the management
            // connection.
            ConnClear();

            await Global.manageSocket.DelVPNInfo();

            Global.log.Information("VPN 연결해제");

            VPNProcessingComment = "VPN 연결을 끊었습니다.";
            status = 0;
            Global.mainViewModel.IsVPNConnected = false;
            IsVPNProcessing = false;
        }

        public override void ConnClear()
        {
            management?.Close();
            management = null;
            last_state = null;
            try
            {
                // Kill may throw if the process ends between the check and the call; that is
                // logged.
                if (openvpn_process != null && !openvpn_process.HasExited)
                {
                    openvpn_process.Kill();
                }
            }
            catch (Exception e)
            {
                Global.log.Information(e.ToString());
            }
            openvpn_process = null;
        }

        public override bool GetVpnStatus()
        {
            // true only while the latest notice is CONNECTED; before any notice or after ConnClear
            // it is false.
            return last_state?.Name == "CONNECTED";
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
