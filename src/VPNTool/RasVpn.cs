/*
 * Connects and disconnects a VPN through Windows RAS (DotRas), keeping the shared status
 * properties and Global.mainViewModel up to date. init stores the connection parameters that Conn
 * later reads, so init must come first. Conn hangs up any connection with the same EntryName, then
 * builds a fresh phone book and dials on a background thread. The StateChanged and DialCompleted
 * handlers report progress. On success they register the tunnel with Global.manageSocket and start
 * the checkers and the Svpn process. DisConn reverses those steps in order, and ReConn hangs up
 * and dials again. The isReconn flag stops repeated reconnects and keeps failures during a
 * reconnect from resetting the UI.
 */
using DotRas;
using EldeTra.ViewModel;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace EldeTra.VPNTool
{
    public class RasVpn : VPN
    {
        /// <summary>
        /// Kept from init until Conn, where it is paired with ConnId in the dialer's
        /// NetworkCredential.
        /// </summary>
        private String _password = "";

        /// <summary>
        /// Set to 1 while a connect or disconnect is under way and back to 0 when it ends;
        /// SetVpnStatus can also set it from outside.
        /// </summary>
        private int status = 0;

        /// <summary>
        /// Static, so it is shared by every instance; each call to Conn replaces it with a new
        /// thread.
        /// </summary>
        public static Thread conn_thread;

        /// <summary>
        /// True from the start of ReConn until DialCompleted finishes; init clears it.
        /// </summary>
        private bool isReconn = false;

        /// <summary>
        /// Disposed and rebuilt on every dial, and set to null by DisConn; the handlers attached in
        /// Conn live on this object.
        /// </summary>
        public RasDialer rasDialer;

        /// <summary>
        /// Puts the UI in a "waiting to connect" state with zeroed time and traffic.
        /// IsVPNProcessing starts out true.
        /// </summary>
        public RasVpn()
        {
            _password = "";
            status = 0;

            Global.mainViewModel.IsVPNConnected = false;
            IsVPNProcessing = true;
            IsVPNDisconnecting = false;

            VPNProcessingComment = "VPN 연결 대기중입니다.";
            VPNUseTime = string.Format("{0:00}:{1:00}:{2:00}", 0, 0, 0);
            VPNUploadTraffic = Global.HumanReadableTraffic(0);
            VPNDownloadTraffic = Global.HumanReadableTraffic(0);
        }

        public override void init(string _method, string _conn_id, string _pass, string _server_ip, string _product_name,
                                  string _product_type, string _attr_name, string _dynamic_product_key, int _is_multi, string _end_date,
                                  string speed, ForeginServerInfo fsi)
        {
            _password = _pass;
            Method = _method;
            ConnId = _conn_id;
            // Replace removes every "HostKey@" in the id, not only a leading one. With a HostKey
            // of "h", "h@user" becomes "user".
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

            isReconn = false;

            // The hotkey registered here is released again in DisConn.
            RegisterVPNHotKey();
        }

        /// <summary>
        /// Maps a RasConnectionState to a status message. Any other object, or a state with no
        /// case, gives an empty string, which the StateChanged handler treats as "leave the status
        /// line unchanged".
        /// </summary>
        private String getStateMessage(object state)
        {
            String retVal = "";

            if (state is RasConnectionState)
            {
                switch ((RasConnectionState)state)
                {
                    case RasConnectionState.OpenPort: retVal = "통신 포트가 열리려고 합니다."; break;
                    case RasConnectionState.PortOpened: retVal = "통신 포트가 성공적으로 열렸습니다."; break;
                    case RasConnectionState.ConnectDevice: retVal = "장치를 연결 합니다."; break;
                    case RasConnectionState.DeviceConnected: retVal = "장치가 성공적으로 연결되었습니다."; break;
                    case RasConnectionState.AllDevicesConnected: retVal = "장치 체인 내의 모든 장치가 연결되었으며 물리적 연결이 수립되었습니다."; break;
                    case RasConnectionState.Authenticate: retVal = "인증 프로세스가 시작되고 있습니다."; break;
                    case RasConnectionState.AuthNotify: retVal = "인증 이벤트가 발생했습니다."; break;
                    case RasConnectionState.AuthRetry: retVal = "클라이언트가 추가 인증 시도를 요청했습니다."; break;
                    case RasConnectionState.AuthCallback: retVal = "원격 액세스 서버가 콜백 번호를 요청했습니다."; break;
                    case RasConnectionState.AuthChangePassword: retVal = "클라이언트가 계정의 암호를 변경하도록 요청했습니다."; break;
                    case RasConnectionState.AuthProject: retVal = "프로젝션 단계가 시작되고 있습니다."; break;
                    case RasConnectionState.AuthLinkSpeed: retVal = "링크 속도 계산 단계가 시작되고 있습니다."; break;
                    case RasConnectionState.AuthAck: retVal = "인증 요청이 확인 중입니다."; break;
                    case RasConnectionState.ReAuthenticate: retVal = "콜백 이후 인증 단계가 시작되고 있습니다."; break;
                    case RasConnectionState.Authenticated: retVal = "클라이언트가 성공적으로 인증을 완료했습니다."; break;
                    case RasConnectionState.PrepareForCallback: retVal = "콜백을 준비하기 위해 라인이 분리될 예정입니다."; break;
                    case RasConnectionState.WaitForModemReset: retVal = "클라이언트가 모뎀이 재설정되기를 기다리고 있습니다."; break;
                    case RasConnectionState.WaitForCallback: retVal = "클라이언트가 원격 액세스 서버로부터의 전화를 기다리고 있습니다."; break;
                    case RasConnectionState.Projected: retVal = "프로젝션 결과 정보가 사용 가능해졌습니다."; break;
                    case RasConnectionState.StartAuthentication: retVal = "사용자 인증이 시작되거나 다시 시도되고 있습니다."; break;
                    case RasConnectionState.CallbackComplete: retVal = "클라이언트가 콜백을 받았으며 인증을 다시 시작하려고 합니다."; break;
                    case RasConnectionState.LogOnNetwork: retVal = "클라이언트가 네트워크에 로그온하고 있습니다."; break;
                    case RasConnectionState.SubEntryConnected: retVal = "다중 링크 연결 내의 하위 항목이 연결되었습니다."; break;
                    case RasConnectionState.SubEntryDisconnected: retVal = "다중 링크 연결 내의 하위 항목이 연결이 해제되었습니다."; break;
                    case RasConnectionState.ApplySettings: retVal = "클라이언트가 설정을 적용하고 있습니다."; break;
                    case RasConnectionState.Interactive: retVal = "클라이언트가 대화형 상태에 들어갔습니다."; break;
                    case RasConnectionState.RetryAuthentication: retVal = "클라이언트가 인증을 다시 시도하기 시작했습니다."; break;
                    case RasConnectionState.CallbackSetByCaller: retVal = "클라이언트가 콜백 상태로 들어갔습니다.."; break;
                    case RasConnectionState.PasswordExpired: retVal = "클라이언트 암호가 만료되었습니다."; break;
                    case RasConnectionState.Connected: retVal = "클라이언트가 사용자 정의 인증 사용자 인터페이스를 표시하려고 일시 중지되었습니다."; break;
                    case RasConnectionState.Disconnected: retVal = "클라이언트가 연결을 해제했거나 연결 시도에 실패했습니다."; break;
                    default: retVal = ""; break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Runs netsh for the interface named EntryName. The first run sets dns1 as the static
        /// primary server, and the second adds dns2 at index 2. Each run happens only if its
        /// address parses, so an invalid dns1 still lets dns2 be added. Each call blocks until
        /// netsh exits.
        /// </summary>
        private void setDNS(string dns1, string dns2)
        {
            IPAddress dnsAddress;

            if (IPAddress.TryParse(dns1, out dnsAddress))
            {
                using (Process proc = new Process())
                {
                    proc.StartInfo = new ProcessStartInfo
                    {
                        FileName = "netsh",
                        Arguments = "interface ip set dnsservers \"" + EntryName + "\" static " + dnsAddress.ToString() + " primary",
                        WindowStyle = ProcessWindowStyle.Hidden,
                        Verb = "runas"
                    };
                    proc.Start();
                    proc.WaitForExit();
                }
            }

            if (IPAddress.TryParse(dns2, out dnsAddress))
            {
                using (Process proc = new Process())
                {
                    proc.StartInfo = new ProcessStartInfo
                    {
                        FileName = "netsh",
                        Arguments = "interface ip add dnsservers \"" + EntryName + "\" " + dnsAddress.ToString() + " index=2",
                        WindowStyle = ProcessWindowStyle.Hidden,
                        Verb = "runas"
                    };
                    proc.Start();
                    proc.WaitForExit();
                }
            }
        }


        public override async void ReConn()
        {
            // A reconnect already in progress makes any further call a no-op.
            if (isReconn)
            {
                return;
            }

            // isReconn is set before the first await, so a second drop event returns above; it
            // also has to be true before Conn starts the dial, as the dial's completion handler
            // reads it to decide whether a failure tears down the UI.
            isReconn = true;

            IsVPNProcessing = true;            
            VPNProcessingComment = "연결이 끊어졌습니다. 다시 연결합니다.";

            // The Svpn process is stopped before the hang-up; Conn's success path starts it again.
            DisconnectSvpnProcess();
            
            // GetActiveConnections and HangUp block, so they run on a pool thread. Only the first
            // connection with a matching EntryName is hung up.
            if (rasDialer != null)
            {
                await Task.Run(() => { 
                    var activeVPNConnections = RasConnection.GetActiveConnections();
                    var hang = from c in activeVPNConnections
                               where c.EntryName == EntryName
                               select c;

                    hang.FirstOrDefault()?.HangUp();
                });
            }

            // The server-side record is removed before redialing; the success path in
            // DialCompleted registers it again with the new tunnel IP.
            await Global.manageSocket.DelVPNInfo();

            // Conn returns as soon as its thread starts, so ReConn ends here while isReconn stays
            // true until DialCompleted runs.
            Conn();
        }


        /// <summary>
        /// Starts the dial on a background thread and returns immediately. The outcome arrives only
        /// through the StateChanged and DialCompleted handlers; an exception on the thread is
        /// logged and ends the connection with its message on the status line.
        /// </summary>
        public override void Conn()
        {
            // Runs on the caller's thread, so an earlier connection with this EntryName is already
            // hung up before the new thread starts.
            ConnClear();

            conn_thread = new Thread(() =>
            {
                VPNProcessingComment = "VPN을 연결중입니다.";
                status = 1;

                // These locals are captured by both handlers. StateChanged overwrites them on
                // every state event, and DialCompleted reads the last values in its error
                // branches.
                int last_error_code = 0;
                String last_error_msg = "";

                try
                {
                    if (rasDialer != null)
                    {
                        rasDialer.Dispose();
                        rasDialer = null;
                    }
                    // The book is deleted and reopened so that it holds only the entry created
                    // below.
                    if (File.Exists(phoneBookPath))
                        File.Delete(phoneBookPath);
                    
                    rasDialer = new RasDialer();

                    RasEntry entry = null;
                    RasDevice device = null;
                    // For a Method other than the three below, the Default strategy and a null
                    // device are passed to CreateVpnEntry.
                    RasVpnStrategy rvs = RasVpnStrategy.Default;


                    RasPhoneBook phoneBook = new RasPhoneBook();
                    phoneBook.Open(phoneBookPath);

                    if (Method == "PPTP")
                    {
                        rvs = RasVpnStrategy.PptpOnly;
                        device = RasDevice.Create("(PPTP)", RasDeviceType.Vpn);
                    }
                    else if (Method == "L2TP/IPSec")
                    {
                        rvs = RasVpnStrategy.L2tpOnly;
                        device = RasDevice.Create("(L2TP)", RasDeviceType.Vpn);
                    }
                    else if (Method == "IKEv2") {
                        rvs = RasVpnStrategy.IkeV2Only;
                        device = RasDevice.Create("(IkeV2)", RasDeviceType.Vpn);
                    }

                    entry = RasEntry.CreateVpnEntry(EntryName, ServerIp, rvs, device, true);
                    // Optional encryption lets the dial go ahead even if the server doesn't
                    // encrypt.
                    entry.EncryptionType = RasEncryptionType.Optional;

                    // Routing all traffic through the remote gateway and requiring the CHAP
                    // variants apply only to PPTP and L2TP; IKEv2 keeps the entry's default
                    // options.
                    if (Method != "IKEv2") {
                        entry.Options.RemoteDefaultGateway = true;
                        entry.Options.RequireChap = true;
                        entry.Options.RequireMSChap = true;
                        entry.Options.RequireMSChap2 = true;
                        entry.Options.SecureLocalFiles = true;
                    }

                    if (Method == "L2TP/IPSec")
                    {
                        entry.Options.UsePreSharedKey = true;
                    }

                    entry.PhoneNumber = ServerIp;

                    phoneBook.Entries.Add(entry);

                    // L2TP 공유 키값 업데이트
                    if (Method == "L2TP/IPSec")
                    {
                        // The client pre-shared key is written to the entry after it has been
                        // added to the book.
                        entry.UpdateCredentials(RasPreSharedKey.Client, "YOUR_L2TP_PRESHARED_KEY");
                    }
                    // The book is closed before dialing; the dialer reopens it through
                    // PhoneBookPath and finds the entry by name.
                    phoneBook.Dispose();

                    rasDialer.EntryName = entry.Name;
                    rasDialer.PhoneBookPath = phoneBookPath;
                    // The full ConnId is sent, not ActualConnId.
                    rasDialer.Credentials = new NetworkCredential(ConnId, _password);

                    rasDialer.StateChanged += (sender, e) =>
                        {
                            last_error_code = e.ErrorCode;
                            last_error_msg = e.ErrorMessage;

                            // Only nonzero error codes are logged, but every event still
                            // overwrites the captured code, so a later error-free event resets it
                            // to 0.
                            if (e.ErrorCode > 0)
                            {
                                Global.log.Information("RAS Dialer : {0}, {1} : {2}", e.State, e.ErrorCode, e.ErrorMessage);
                            }

                            if (getStateMessage(e.State).Length > 0)
                            {
                                VPNProcessingComment = getStateMessage(e.State);
                            }
                        };

                    // Runs once for each dial. A cancelled dial, as started by DisConn, skips
                    // every branch and only clears isReconn. A connected dial with an empty tunnel
                    // IP changes nothing, so IsVPNProcessing stays true.
                    rasDialer.DialCompleted += async (sender, e) =>
                        {
                            if (!e.Cancelled)
                            {
                                if (e.TimedOut)
                                {
                                    string logErrStr = string.Format("RAS Dialer : Connection Time Out : {0}", ServerIp);
                                    Global.log.Information(logErrStr);
                                    Global.restApi.sendErrorLog(string.Format("{0}", last_error_code), logErrStr);

                                    // During a reconnect the UI is not reset and
                                    // DisconnectVPNProcess isn't called, so a failed redial leaves
                                    // the processing state on.
                                    if (!isReconn)
                                    {
                                        VPNProcessingComment = "Error : Connection Time Out";
                                        status = 0;
                                        Global.mainViewModel.IsVPNConnected = false;
                                        IsVPNProcessing = false;

                                        Global.vpn.DisconnectVPNProcess(logErrStr);
                                    }
                                }
                                else if (e.Error != null)
                                {
                                    string logErrStr = "";
                                    
                                    // With a captured code of 0, only the word "Error" is passed
                                    // on as the disconnect reason, while the server log still gets
                                    // e.Error.Message.
                                    if (last_error_code > 0)
                                    {
                                        logErrStr = string.Format("연결에러 [{0}] : {1}", last_error_code, e.Error.Message);
                                    }
                                    else {
                                        logErrStr = "Error";
                                    }
                                    
                                    Global.log.Information(logErrStr);
                                    Global.restApi.sendErrorLog(string.Format("{0}", last_error_code), e.Error.Message);


                                    if (!isReconn)
                                    {                                        
                                        Global.mainViewModel.IsVPNConnected = false;
                                        IsVPNProcessing = false;

                                        Global.vpn.DisconnectVPNProcess(logErrStr);
                                    }
                                }
                                else if (e.Connected)
                                {
                                    TunnelIP = GetTunnelIp();

                                    // An empty result means GetTunnelIp found no matching
                                    // connection or no IP projection.
                                    if (TunnelIP != null && TunnelIP.Length > 0)
                                    {
                                        VPNProcessingComment = "터널이 연결되었습니다.";
                                        Global.log.Information("터널이 연결되었습니다.");
                                        Global.mainViewModel.IsVPNConnected = true;
                                        IsVPNProcessing = false;
                                        // ToBool(false) makes a missing or unreadable CustomDNS
                                        // option count as off.
                                        if (Global.CONFIG["Option"]["CustomDNS"].ToBool(false))
                                        {
                                            setDNS(Global.CONFIG["Option"]["DNS1"].ToString(), Global.CONFIG["Option"]["DNS2"].ToString());
                                        }

                                        // Awaited before the checkers and Svpn start, so the
                                        // tunnel is registered before any of them run.
                                        await Global.manageSocket.SetVPNInfo(ProductType, Method, ConnId, TunnelIP, ServerIp);

                                        DisconnectChecker_Start();
                                        TrafficChecker_Start();
                                        UseTimeChecker_Start();
                                        SvpnClientInit();
                                        SvpnProcessStart();
                                    }
                                }
                            }

                            // Reached after every branch, including a cancel. Because of the await
                            // above, on success it runs only after SetVPNInfo completes.
                            isReconn = false;
                        };

                    // Returns at once, so the thread ends here. Failures during the dial arrive
                    // through DialCompleted, not the catch blocks below.
                    rasDialer.DialAsync();
                    
                }
                catch (RasDialException eDial)
                {
                    Global.log.Information(eDial.ToString());
                    DisconnectVPNProcess(eDial.Message);
                }
                catch (RasException eRas)
                {
                    Global.log.Information(eRas.ToString());
                    DisconnectVPNProcess(eRas.Message);
                }
                catch (Exception eEtc)
                {
                    Global.log.Information(eEtc.ToString());
                    DisconnectVPNProcess(eEtc.Message);
                }
            })
            {
                // A background thread doesn't keep the process running on exit.
                IsBackground = true
            };

            conn_thread.Start();
        }


        /// <summary>
        /// Tears down in a fixed order: UI flags, auto-change thread, Svpn, disconnect checker,
        /// hotkey, then the RAS connection, dialer and server record. Each awaited step finishes
        /// before the next begins.
        /// </summary>
        public async override Task DisConn()
        {
            IsVPNProcessing = true;
            IsVPNDisconnecting = true;

            VPNProcessingComment = "VPN 연결을 끊는 중입니다.";
            status = 1;

            AutoChangeThreadStop();
            DisconnectSvpnProcess();

            // Awaited to completion before the RAS connection is hung up below.
            await DisconnectChecker_Stop();

            UnregisterVPNHotKey();


            if (rasDialer != null)
            {
                // A dial still in progress is cancelled rather than hung up, and DialCompleted
                // then sees Cancelled. In that case the traffic and use-time checkers aren't
                // stopped here, since they start only after a successful dial.
                if (rasDialer.IsBusy)
                {
                    await Task.Run(() => { rasDialer.DialAsyncCancel(); });
                }
                else
                {
                    await Task.Run(() => {
                        var activeVPNConnections = RasConnection.GetActiveConnections();
                        var hang = from c in activeVPNConnections
                                   where c.EntryName == EntryName
                                   select c;

                        hang.FirstOrDefault()?.HangUp();
                    });

                    await TrafficChecker_Stop();
                    await UseTimeChecker_Stop();
                }
            }

            // Checked again because rasDialer may be null here even when the block above was
            // skipped.
            if (rasDialer != null)
            {
                rasDialer.Dispose();
                rasDialer = null;
            }

            // The server record is removed even when no dialer existed.
            await Global.manageSocket.DelVPNInfo();


            Global.log.Information("VPN 연결해제");

            VPNProcessingComment = "VPN 연결을 끊었습니다.";
            status = 0;

            Global.mainViewModel.IsVPNConnected = false;
            IsVPNProcessing = false;
        }


        /// <summary>
        /// Blocks the caller while it stops Svpn and hangs up the first connection with this
        /// EntryName; it does nothing if there is none.
        /// </summary>
        public override void ConnClear()
        {
            DisconnectSvpnProcess();

            var activeVPNConnections = RasConnection.GetActiveConnections();
            var hang = from c in activeVPNConnections
                       where c.EntryName == EntryName
                       select c;

            hang.FirstOrDefault()?.HangUp();
        }

        /// <summary>
        /// True only when a connection with this EntryName exists and RAS reports it as Connected;
        /// any other state counts as down.
        /// </summary>
        public override bool GetVpnStatus()
        {
            bool bStatus = false;

            var activeVPNConnections = RasConnection.GetActiveConnections();
            var connection = from c in activeVPNConnections
                             where c.EntryName == EntryName
                             select c;

            var connectionInfo = connection.FirstOrDefault();

            if (connectionInfo != null)
            {
                if (connectionInfo.GetConnectionStatus().ConnectionState == RasConnectionState.Connected)
                {
                    bStatus = true;
                }
            }

            return bStatus;
        }

        /// <summary>
        /// Only stores the value; no connection action is taken.
        /// </summary>
        public override void SetVpnStatus(int vpn_status)
        {
            status = vpn_status;
        }

        /// <summary>
        /// Gives the local IP address of the matching connection. It returns an empty string when
        /// there is no connection or no IP projection, and DialCompleted reads that empty string as
        /// "not connected".
        /// </summary>
        public override string GetTunnelIp()
        {
            var activeVPNConnections = RasConnection.GetActiveConnections();
            var connection = from c in activeVPNConnections
                             where c.EntryName == EntryName
                             select c;

            var connectionInfo = connection.FirstOrDefault();

            if (connectionInfo != null)
            {
                var ipInfo = (RasIPInfo)connectionInfo.GetProjectionInfo(RasProjectionType.IP);

                if (ipInfo != null)
                {
                    return ipInfo.IPAddress.ToString();
                }
            }

            return "";
        }
    }
}
