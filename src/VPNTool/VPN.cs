using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EldeTra.ViewModel;
using Newtonsoft.Json;

namespace EldeTra.VPNTool
{
    /// <summary>
    /// What every connection method shares: the status shown in the main window, the checked
    /// address list, asking the server for an address, the IP change (hotkey and timed), the
    /// traffic, use-time and lost-connection checkers and the side process.
    /// </summary>
    public abstract class VPN : ViewModelBase
    {
        private bool _IsVPNProcessing;
        public bool IsVPNProcessing
        {
            get { return _IsVPNProcessing; }
            // The name passed must match the property, or the binding is not told of the change.
            set { SetProperty(ref _IsVPNProcessing, value, "IsVPNProcessing"); }
        }

        private bool _IsVPNDisconnecting;
        public bool IsVPNDisconnecting
        {
            get { return _IsVPNDisconnecting; }
            set { SetProperty(ref _IsVPNDisconnecting, value, "IsVPNDisconnecting"); }
        }

        private string _VPNProcessingComment;
        public string VPNProcessingComment
        {
            get { return _VPNProcessingComment; }
            set { SetProperty(ref _VPNProcessingComment, value, "VPNProcessingComment"); }
        }

        private string _VPNUseTime;
        public string VPNUseTime
        {
            get { return _VPNUseTime; }
            set { SetProperty(ref _VPNUseTime, value, "VPNUseTime"); }
        }

        private string _VPNUploadTraffic;
        public string VPNUploadTraffic
        {
            get { return _VPNUploadTraffic; }
            set { SetProperty(ref _VPNUploadTraffic, value, "VPNUploadTraffic"); }
        }

        private string _VPNDownloadTraffic;
        public string VPNDownloadTraffic
        {
            get { return _VPNDownloadTraffic; }
            set { SetProperty(ref _VPNDownloadTraffic, value, "VPNDownloadTraffic"); }
        }

        public string TunnelIP { get; set; }
        public string Method { get; set; }
        public string ConnId { get; set; }
        public string ActualConnId { get; set; }
        public string ServerIp { get; set; }
        public string ProductName { get; set; }
        public string ProductType { get; set; }
        public string AttrName { get; set; }
        public string DynamicProductKey { get; set; }
        public int IsMulti { get; set; }
        public string ExpireDate { get; set; }
        public string Speed { get; set; }
        public ForeginServerInfo FSI { get; set; }

        /// <summary>
        /// The RAS phonebook entry, which is also the adapter name netsh sets the DNS of.
        /// </summary>
        public string EntryName = "EldeTra";
        public string phoneBookPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\EldeTra.pbk";

        /// <summary>
        /// Checked addresses, each the UInt32 that IpList builds from the address bytes.
        /// </summary>
        public List<uint> checked_ip_list = new List<uint>();

        protected VPN()
        {
            try
            {
                if (File.Exists(Global.CHECKED_IP_FILE))
                {
                    // No file leaves the list empty, as does a JSON null; an unreadable file is
                    // logged and the list stays empty.
                    checked_ip_list = JsonConvert.DeserializeObject<List<uint>>(File.ReadAllText(Global.CHECKED_IP_FILE)) ?? new List<uint>();
                }
            }
            catch (Exception e)
            {
                Global.log.Information(e.ToString());
            }
        }

        public abstract void init(string _method, string _conn_id, string _pass, string _server_ip, string _product_name,
                                  string _product_type, string _attr_name, string _dynamic_product_key, int _is_multi, string _end_date,
                                  string speed, ForeginServerInfo fsi);
        public abstract void ReConn();
        public abstract void Conn();
        public abstract Task DisConn();
        public abstract void ConnClear();
        public abstract bool GetVpnStatus();
        public abstract void SetVpnStatus(int vpn_status);
        public abstract string GetTunnelIp();

        public void CheckedIpSaveToFile()
        {
            // Overwrites the whole file with the current list.
            File.WriteAllText(Global.CHECKED_IP_FILE, JsonConvert.SerializeObject(checked_ip_list));
        }

        #region Server requests

        /// <summary>
        /// Asks the server for the address, then connects to what it answers.
        /// </summary>
        public async Task RequestUseIP(string ip)
        {
            // A live connection is dropped before asking, so a refused request leaves it
            // disconnected.
            if (Global.mainViewModel.IsVPNConnected)
            {
                await DisConn();
            }

            IsVPNProcessing = true;
            VPNProcessingComment = "아이피 사용을 요청중입니다.";
            var answer = await Global.restApi.requestUseIP(ip);
            // Any answer but result "ok" stops here, showing the server's msg when it gave one.
            if (answer == null || answer["result"]?.ToString() != "ok")
            {
                VPNProcessingComment = answer?["msg"]?.ToString() ?? "서버에 연결할 수 없습니다.";
                IsVPNProcessing = false;
                return;
            }

            // A missing or non-numeric is_multi gives 0.
            int.TryParse(answer["is_multi"]?.ToString(), out int isMulti);
            // Missing fields become "" rather than null.
            init(Global.mainViewModel.VpnMethod,
                 answer["conn_id"]?.ToString() ?? "",
                 answer["conn_pw"]?.ToString() ?? "",
                 answer["server_ip"]?.ToString() ?? "",
                 answer["product_name"]?.ToString() ?? "",
                 answer["product_type"]?.ToString() ?? "",
                 answer["attr_name"]?.ToString() ?? "",
                 answer["dynamic_product_key"]?.ToString() ?? "",
                 isMulti,
                 answer["end_date"]?.ToString() ?? "",
                 answer["speed"]?.ToString() ?? "",
                 null);
            // Conn returns before the tunnel is up; the auto-change timer starts counting from
            // here.
            Conn();

            if (Global.CONFIG["Option"]["VPNAutoChange"].ToBool(false))
            {
                AutoChangeThreadStart();
            }
        }

        /// <summary>
        /// The bool result is dropped; saveMemo logs its own failures.
        /// </summary>
        public async void SaveIPMemo(int index, string memo)
        {
            await Global.restApi.saveMemo(index, memo);
        }

        public async void SaveIDMemo(string connId, string memo)
        {
            await Global.restApi.saveMemo(connId, memo);
        }

        #endregion

        #region IP change

        /// <summary>
        /// Moves to the checked address after the one in use, wrapping; with none checked the
        /// connection is made again.
        /// </summary>
        public void ChangeIP()
        {
            // BitConverter uses the machine byte order, little-endian on Windows, so the low byte
            // is the first octet: 0x0100007F gives 127.0.0.1.
            var ips = checked_ip_list.Select(x => new IPAddress(BitConverter.GetBytes(x)).ToString()).ToList();
            if (ips.Count == 0)
            {
                ReConn();
                return;
            }
            // IndexOf gives -1 when ServerIp is not in the list, so (-1 + 1) % n picks the first;
            // with 3 entries and the current at index 2 it picks index 0.
            var _ = RequestUseIP(ips[(ips.IndexOf(ServerIp) + 1) % ips.Count]);
        }

        /// <summary>
        /// The id registered and the one HotKeyProc checks; both use this constant.
        /// </summary>
        private const int HOTKEY_ID = 0x4554;
        private const int WM_HOTKEY = 0x0312;
        private const uint MOD_ALT = 0x0001;
        private const uint MOD_CONTROL = 0x0002;

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private IntPtr hotKeyWindow = IntPtr.Zero;

        /// <summary>
        /// Ctrl+Alt+IpChangeHotKey changes IP while option UseIpChangeHotKey is on.
        /// </summary>
        public void RegisterVPNHotKey()
        {
            // Unregistering first keeps a repeated init from hooking the window twice.
            UnregisterVPNHotKey();
            if (Global.CONFIG["Option"]["UseIpChangeHotKey"].ToBool(false))
            {
                var key = Global.CONFIG["Option"]["IpChangeHotKey"].ToString();
                // Only the first character, upper-cased, is the virtual-key code; letters and
                // digits match their VK codes, and an empty option gives 'C'.
                HotKeyHook((uint)(key.Length > 0 ? char.ToUpper(key[0]) : 'C'));
            }
        }

        public void UnregisterVPNHotKey()
        {
            if (hotKeyWindow != IntPtr.Zero)
            {
                HotKeyUnhook();
            }
        }

        // WPF only: kept apart so that the methods above run where WPF does not.
        private void HotKeyHook(uint vk)
        {
            // The window handle and its hooks belong to the UI thread, and callers may be on
            // another thread.
            MainWindow._Dispatcher.Invoke(() =>
            {
                var window = new System.Windows.Interop.WindowInteropHelper(System.Windows.Application.Current.MainWindow).Handle;
                System.Windows.Interop.HwndSource.FromHwnd(window).AddHook(HotKeyProc);
                if (RegisterHotKey(window, HOTKEY_ID, MOD_CONTROL | MOD_ALT, vk))
                {
                    hotKeyWindow = window;
                }
                else
                {
                    // On failure the hook is removed and hotKeyWindow stays zero, so
                    // UnregisterVPNHotKey does nothing.
                    System.Windows.Interop.HwndSource.FromHwnd(window).RemoveHook(HotKeyProc);
                    Global.log.Information("단축키 등록 실패");
                }
            });
        }

        private void HotKeyUnhook()
        {
            MainWindow._Dispatcher.Invoke(() =>
            {
                UnregisterHotKey(hotKeyWindow, HOTKEY_ID);
                System.Windows.Interop.HwndSource.FromHwnd(hotKeyWindow)?.RemoveHook(HotKeyProc);
                hotKeyWindow = IntPtr.Zero;
            });
        }

        private IntPtr HotKeyProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // For WM_HOTKEY, wParam carries the id given to RegisterHotKey.
            if (msg == WM_HOTKEY && wParam.ToInt32() == HOTKEY_ID)
            {
                ChangeIP();
                handled = true;
            }
            return IntPtr.Zero;
        }

        private CancellationTokenSource autoChange = null;

        /// <summary>
        /// Changes IP every VPNAutoChangeMin minutes until stopped.
        /// </summary>
        private void AutoChangeThreadStart()
        {
            AutoChangeThreadStop();
            // Each loop keeps its own token source, so stopping cancels only that loop even after
            // a new one starts.
            var cts = autoChange = new CancellationTokenSource();
            // A missing, invalid or smaller value gives 1 minute.
            int minutes = Math.Max(1, Global.CONFIG["Option"]["VPNAutoChangeMin"].ToInt(1));
            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        // The wait comes first, so the first change is one full period after the
                        // start.
                        await Task.Delay(TimeSpan.FromMinutes(minutes), cts.Token);
                        ChangeIP();
                    }
                }
                catch (TaskCanceledException)
                {
                }
            });
        }

        public void AutoChangeThreadStop()
        {
            autoChange?.Cancel();
            autoChange = null;
        }

        #endregion

        #region Checkers

        /// <summary>
        /// Runs work every period until stopped; Stop waits for the loop to end.
        /// </summary>
        private class Checker
        {
            private readonly CancellationTokenSource cts = new CancellationTokenSource();
            private readonly Task loop;

            /// <summary>
            /// Waits one period before each run; a failing work is logged and the loop goes on.
            /// Stop returns the loop task, which ends after any work in progress.
            /// </summary>
            public Checker(TimeSpan period, Action work)
            {
                loop = Task.Run(async () =>
                {
                    while (!cts.IsCancellationRequested)
                    {
                        try
                        {
                            await Task.Delay(period, cts.Token);
                            work();
                        }
                        catch (TaskCanceledException)
                        {
                        }
                        catch (Exception e)
                        {
                            Global.log.Information(e.ToString());
                        }
                    }
                });
            }

            public Task Stop()
            {
                cts.Cancel();
                return loop;
            }
        }

        /// <summary>
        /// By ref so the field is cleared in the same step; a null checker gives a completed task.
        /// </summary>
        private static Task StopChecker(ref Checker checker)
        {
            var stopping = checker?.Stop() ?? Task.CompletedTask;
            checker = null;
            return stopping;
        }

        private Checker trafficChecker = null;
        private Checker useTimeChecker = null;
        private Checker disconnectChecker = null;

        private NetworkInterface TunnelInterface()
        {
            // null while TunnelIP is unset or the adapter is gone.
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.GetIPProperties().UnicastAddresses.Any(a => a.Address.ToString() == TunnelIP));
        }

        /// <summary>
        /// Each second, the bytes sent and received on the tunnel's interface since the start.
        /// </summary>
        public void TrafficChecker_Start()
        {
            StopChecker(ref trafficChecker);
            var stats = TunnelInterface()?.GetIPv4Statistics();
            // Counters run since the adapter came up, so they are taken as a baseline to start the
            // display at zero; with no adapter found the baseline is 0.
            long sent0 = stats?.BytesSent ?? 0, received0 = stats?.BytesReceived ?? 0;
            VPNUploadTraffic = Global.HumanReadableTraffic(0);
            VPNDownloadTraffic = Global.HumanReadableTraffic(0);
            trafficChecker = new Checker(TimeSpan.FromSeconds(1), () =>
            {
                var now = TunnelInterface()?.GetIPv4Statistics();
                if (now != null)
                {
                    // Max keeps the display at zero if a recreated adapter's counters fall below
                    // the baseline.
                    VPNUploadTraffic = Global.HumanReadableTraffic(Math.Max(0, now.BytesSent - sent0));
                    VPNDownloadTraffic = Global.HumanReadableTraffic(Math.Max(0, now.BytesReceived - received0));
                }
            });
        }

        public Task TrafficChecker_Stop()
        {
            return StopChecker(ref trafficChecker);
        }

        public void UseTimeChecker_Start()
        {
            StopChecker(ref useTimeChecker);
            var start = DateTime.Now;
            VPNUseTime = string.Format("{0:00}:{1:00}:{2:00}", 0, 0, 0);
            useTimeChecker = new Checker(TimeSpan.FromSeconds(1), () =>
            {
                var used = DateTime.Now - start;
                // Hours come from TotalHours so they pass 24: 26 h 5 min shows as "26:05:00".
                VPNUseTime = string.Format("{0:00}:{1:00}:{2:00}", (int)used.TotalHours, used.Minutes, used.Seconds);
            });
        }

        public Task UseTimeChecker_Stop()
        {
            return StopChecker(ref useTimeChecker);
        }

        /// <summary>
        /// Every 3 seconds, a connection lost while not disconnecting is made again.
        /// </summary>
        public void DisconnectChecker_Start()
        {
            StopChecker(ref disconnectChecker);
            // A caller sets IsVPNDisconnecting to hold reconnection off while it disconnects.
            IsVPNDisconnecting = false;
            disconnectChecker = new Checker(TimeSpan.FromSeconds(3), () =>
            {
                // Any state but CONNECTED counts as lost, including the steps of a connect still
                // in progress.
                if (!IsVPNDisconnecting && !GetVpnStatus())
                {
                    ReConn();
                }
            });
        }

        public Task DisconnectChecker_Stop()
        {
            return StopChecker(ref disconnectChecker);
        }

        #endregion

        #region Side process

        public void SvpnClientInit()
        {
            // Needs TunnelIP, so it runs after CONNECTED.
            Global.sproxy = new SproxyConnect(ServerIp, TunnelIP);
        }

        public void SvpnProcessStart()
        {
            Global.sproxy?.Start();
        }

        public void DisconnectSvpnProcess()
        {
            Global.sproxy?.Stop();
            // Cleared so SvpnProcessStart does nothing until the next SvpnClientInit.
            Global.sproxy = null;
        }

        #endregion

        /// <summary>
        /// Disconnects, then leaves the reason on the status line.
        /// </summary>
        public async Task DisconnectVPNProcess(string message)
        {
            await DisConn();
            // Set after DisConn, which ends by writing its own status text.
            VPNProcessingComment = message;
        }
    }
}
