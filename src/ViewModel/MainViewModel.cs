using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;
using EldeTra.Util;
using EldeTra.VPNTool;
using Newtonsoft.Json.Linq;

namespace EldeTra.ViewModel
{
    /// <summary>
    /// The main window's state: log in, the chosen connection method, the address list and the
    /// commands of the window. The constructor touches nothing; StartUp runs the start-up steps.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        private bool _IsLoggedIn;
        public bool IsLoggedIn
        {
            get { return _IsLoggedIn; }
            set { SetProperty(ref _IsLoggedIn, value, "IsLoggedIn"); }
        }

        public JObject userInfo = new JObject();

        private bool _IsVPNConnected;
        public bool IsVPNConnected
        {
            get { return _IsVPNConnected; }
            set { SetProperty(ref _IsVPNConnected, value, "IsVPNConnected"); }
        }

        /// <summary>
        /// The connection in use (Global.vpn), for the window's status bindings.
        /// </summary>
        public VPN Vpn
        {
            get { return Global.vpn; }
            private set
            {
                Global.vpn = value;
                OnPropertyChanged("Vpn");
            }
        }

        public List<string> VpnMethodList { get; } = new List<string> { "OpenVPN", "PPTP", "L2TP/IPSec", "IKEv2", "WireGuard" };

        private string _VpnMethod = "OpenVPN";
        public string VpnMethod
        {
            get { return _VpnMethod; }
            set
            {
                // Only a real change saves the option and rebuilds the connection; while
                // connected, the option is saved but the connection in use is kept.
                if (SetProperty(ref _VpnMethod, value, "VpnMethod"))
                {
                    Global.CONFIG["Option"]["VPN"] = value;
                    Global.SaveConfig();
                    if (IsLoggedIn && !IsVPNConnected)
                    {
                        // The old connection's hot key is released first, so it is not left
                        // registered by a connection no longer in use.
                        Global.vpn?.UnregisterVPNHotKey();
                        Vpn = NewVpn();
                    }
                }
            }
        }

        private string _Userid = "";
        public string Userid
        {
            get { return _Userid; }
            set { SetProperty(ref _Userid, value, "Userid"); }
        }

        private bool _IdPwSave;
        public bool IdPwSave
        {
            get { return _IdPwSave; }
            set { SetProperty(ref _IdPwSave, value, "IdPwSave"); }
        }

        private bool _VPNAutoChange;
        public bool VPNAutoChange
        {
            get { return _VPNAutoChange; }
            set
            {
                // The option is saved on every set, even when the value is unchanged.
                SetProperty(ref _VPNAutoChange, value, "VPNAutoChange");
                Global.CONFIG["Option"]["VPNAutoChange"] = value;
                Global.SaveConfig();
            }
        }

        private int _VPNAutoChangeMin = 1;
        public int VPNAutoChangeMin
        {
            get { return _VPNAutoChangeMin; }
            set
            {
                SetProperty(ref _VPNAutoChangeMin, value, "VPNAutoChangeMin");
                Global.CONFIG["Option"]["VPNAutoChangeMin"] = value;
                Global.SaveConfig();
            }
        }

        private string _LoginMessage = "";
        /// <summary>
        /// Why the last log in failed.
        /// </summary>
        public string LoginMessage
        {
            get { return _LoginMessage; }
            set { SetProperty(ref _LoginMessage, value, "LoginMessage"); }
        }

        private ObservableCollection<IpList> _IpLists = new ObservableCollection<IpList>();
        /// <summary>
        /// The address list; replaced whole so that an update from another thread reaches the view.
        /// </summary>
        public ObservableCollection<IpList> IpLists
        {
            get { return _IpLists; }
            set { SetProperty(ref _IpLists, value, "IpLists"); }
        }

        private ICommand _LoginCommand;
        public ICommand LoginCommand
        {
            get
            {
                // The parameter is the window's PasswordBox.
                return _LoginCommand ?? (_LoginCommand = new RelayCommand<object>(async param => await Login(Userid, PasswordOf(param)), param => true));
            }
        }

        private ICommand _DisconnectCommand;
        public ICommand DisconnectCommand
        {
            get
            {
                return _DisconnectCommand ?? (_DisconnectCommand = new RelayCommand<object>(async param =>
                {
                    // Does nothing when no connection has been made yet.
                    if (Global.vpn != null) await Global.vpn.DisConn();
                }, param => true));
            }
        }

        private ICommand _SetupCommand;
        public ICommand SetupCommand
        {
            get
            {
                return _SetupCommand ?? (_SetupCommand = new RelayCommand<object>(param => ShowSetup(), param => true));
            }
        }

        private ICommand _ChatCommand;
        public ICommand ChatCommand
        {
            get
            {
                return _ChatCommand ?? (_ChatCommand = new RelayCommand<object>(param => ShowChat(), param => true));
            }
        }

        // WPF only: kept apart so that the rest of the view model runs where WPF does not.
        private static string PasswordOf(object passwordBox)
        {
            // A parameter that is not a PasswordBox throws here.
            return ((System.Windows.Controls.PasswordBox)passwordBox).Password;
        }

        private static async void ShowSetup()
        {
            // Needs a loaded DialogHost whose Identifier is "MainWindow"; otherwise Show throws.
            await MaterialDesignThemes.Wpf.DialogHost.Show(new DialogControls.SetupControl(), "MainWindow");
        }

        private static void ShowChat()
        {
            new ChatWindow().Show();
        }

        /// <summary>
        /// The start-up steps, in order, then with -bootstart and a saved ID and password: log in
        /// and use the first checked address (else the first row).
        /// </summary>
        public async Task StartUp(string[] args)
        {
            Global.LogInit();
            // Defaults are written only when no file exists; an existing file is never overwritten
            // here.
            if (!File.Exists(Global.INIFILE))
            {
                Global.WriteDefaultConfig();
            }
            Global.ReadConfig();
            // Backing fields are set directly so the setters neither save the config nor rebuild
            // the connection during start-up.
            _VpnMethod = Global.CONFIG["Option"]["VPN"].ToString();
            _Userid = Global.CONFIG["Entry"]["Userid"].ToString();
            _IdPwSave = Global.CONFIG["Option"]["IdPwSave"].ToBool(false);
            _VPNAutoChange = Global.CONFIG["Option"]["VPNAutoChange"].ToBool(false);
            _VPNAutoChangeMin = Global.CONFIG["Option"]["VPNAutoChangeMin"].ToInt(1);
            // One notice for all the properties set above.
            OnPropertyChanged("");

            Global.appGuid = Global.getGuid();
            Global.CertInstall();
            await Task.Run(() => Global.TapInstall());
            await Global.ChkWebViewRuntimeDownload(Global.WEBVIEW_INSTALL_FILE);
            await Global.ChkProgramUpdate();

            var password = Global.CONFIG["Entry"]["Password"].ToString();
            // Only with -bootstart and both an ID and a stored password; the stored password is
            // encrypted and is decrypted before log in.
            if (args.Contains("-bootstart") && Userid.Length > 0 && password.Length > 0)
            {
                if (await Login(Userid, AES256.DecryptString(password)) && IpLists.Count > 0)
                {
                    // Login filled IpLists through SetUserInfo; with no checked row the first row
                    // is used.
                    var row = IpLists.FirstOrDefault(x => x.Selected) ?? IpLists[0];
                    await Global.vpn.RequestUseIP(row.Ip);
                }
            }
        }

        public async Task<bool> Login(string userid, string password)
        {
            // Cleared first so a failure message from an earlier try does not stay after a
            // success.
            LoginMessage = "";
            var info = await Global.restApi.login(userid, password);
            if (info == null || info["result"]?.ToString() != "ok")
            {
                // No reply at all gives a fixed message; otherwise the server's msg, if any.
                LoginMessage = info?["msg"]?.ToString() ?? "서버에 연결할 수 없습니다.";
                return false;
            }

            userInfo = info;
            IsLoggedIn = true;
            Global.CONFIG["Entry"]["Userid"] = userid;
            Global.CONFIG["Entry"]["AccessToken"] = info["access_token"]?.ToString() ?? "";
            Global.CONFIG["Entry"]["RefreshToken"] = info["refresh_token"]?.ToString() ?? "";
            // With saving off, an earlier saved password is overwritten with empty, not kept.
            Global.CONFIG["Entry"]["Password"] = IdPwSave ? AES256.EncryptString(password) : "";
            // IdPwSave reaches the config only here, on a successful log in; its setter saves
            // nothing.
            Global.CONFIG["Option"]["IdPwSave"] = IdPwSave;
            Global.SaveConfig();

            Global.vpn?.UnregisterVPNHotKey();
            // Made after userInfo is set, as NewVpn reads the WireGuard keys from it.
            Vpn = NewVpn();
            // After the new connection, since each row's Selected reads the checked list of
            // Global.vpn.
            SetUserInfo(info);
            // The session is not waited for: it keeps trying while the server cannot be reached.
            var _ = Global.manageSocket.Connect();
            return true;
        }

        private VPN NewVpn()
        {
            // Missing wg fields become empty strings rather than null.
            if (VpnMethod == "WireGuard")
            {
                var wg = userInfo["wg"] ?? new JObject();
                return new WG(wg["client_real_ip"]?.ToString() ?? "", wg["client_private_key"]?.ToString() ?? "",
                              wg["client_public_key"]?.ToString() ?? "", wg["tunnel_ip"]?.ToString() ?? "",
                              wg["server_public_key"]?.ToString() ?? "");
            }
            if (VpnMethod == "OpenVPN")
            {
                return new OpenVpn();
            }
            // PPTP, L2TP/IPSec, IKEv2 and any other name use RasVpn.
            return new RasVpn();
        }

        /// <summary>
        /// Takes the user info (from log in or the server's update) and rebuilds the address list.
        /// </summary>
        public void SetUserInfo(JObject info)
        {
            userInfo = info;
            var rows = new ObservableCollection<IpList>();
            // No ip_list gives an empty list.
            foreach (var item in info["ip_list"] ?? new JArray())
            {
                var ip = item["ip"]?.ToString() ?? "";
                rows.Add(new IpList
                {
                    ProductType = item["product_type"]?.ToString(),
                    Ip = ip,
                    ConnId = item["conn_id"]?.ToString(),
                    Remain = item["remain"]?.ToString(),
                    UsedTime = item["used_time"]?.ToString(),
                    Status = item["status"]?.ToString(),
                    Computer = item["computer"]?.ToString(),
                    Memo = item["memo"]?.ToString(),
                    Selected = IPAddress.TryParse(ip, out var address) && address.GetAddressBytes().Length == 4
                               && (Global.vpn?.checked_ip_list.Contains(BitConverter.ToUInt32(address.GetAddressBytes(), 0)) ?? false)
                });
            }
            IpLists = rows;
        }
    }
}
