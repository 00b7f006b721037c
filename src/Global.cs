using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using RestSharp;
using Serilog;
using EldeTra.Util;
using EldeTra.Util.Ini;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json.Linq;
using EldeTra.DialogControls;
using System.Security.Cryptography;
using System.Reflection;
using System.Diagnostics;
using EldeTra.ViewModel;
using EldeTra.VPNTool;

namespace EldeTra
{
    public class Global
    {
        /// <summary>
        /// The install folder paths below sit under Program Files, so writing to them normally
        /// needs administrator rights.
        /// </summary>
        public static string TASK_NAME = "EldeTra_Logon_START";
        public static string INIFILE = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\EldeTra.ini";
        public static string CHECKED_IP_FILE = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\CheckedIpList.json";
        public static string USED_IP_FILE = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\UsedIpList.json";
        public static string WEBVIEW_INSTALL_FILE = Path.GetTempPath() + "MicrosoftEdgeWebview2Setup.exe";

        public static string WEBSITE = "https://www.vpnservice.example";
        public static string PAY_ACTION_URL = WEBSITE + "/service/myip/pay_gate.php";
        public static string CHAT_ACTION_URL = WEBSITE + "/cs_webview/hotline.php";
        public static string JOIN_ACTION_URL = WEBSITE + "/service/myip/myip_register.php";
        public static string FINDPASS_ACTION_URL = WEBSITE + "/service/myip/myip_password_lost.php";
        public static string REMOTE_365_ACTION_URL = "https://367.co.kr/vendor";

        public static string BOTTOM_BANNER_IMAGE_URL = "pack://application:,,,/EldeTra;component/Resources/cs_banner.png";
        public static string BOTTOM_BANNER_ACTION_URL = "https://www.vpnservice.example";

        //정적VPN 서버 리스트
        public static JObject PRODUCT_INFO = new JObject();
        public static JArray STATIC_SERVER_LIST = new JArray();
        public static JArray PREMIUM_SERVER_LIST = new JArray();
        public static JArray FOREIGN_SERVER_LIST = new JArray();

        public static IniFile CONFIG = new IniFile();
        public static string HostKey = "ELDETRA";
        /// <summary>
        /// vpn, sproxy, log and mainViewModel stay null until set elsewhere. LogInit must run
        /// before any method here that logs.
        /// </summary>
        public static VPN vpn = null;

        public static SproxyConnect sproxy = null;

        public static string appGuid = "";

        public static Serilog.Core.Logger log = null;

        public static RestApiClient restApi = new RestApiClient();
        public static ManageSocketIO manageSocket = new ManageSocketIO();

        public static MainViewModel mainViewModel = null;

        public static void WriteDefaultConfig()
        {
            CONFIG["Entry"]["AccessToken"] = "";
            CONFIG["Entry"]["RefreshToken"] = "";
            CONFIG["Entry"]["Userid"] = "";
            CONFIG["Entry"]["Password"] = "";
            CONFIG["Option"]["IdPwSave"] = false;
            CONFIG["Option"]["VPN"] = "OpenVPN";
            CONFIG["Option"]["IsMulti"] = false;
            CONFIG["Option"]["ProxySortMethod"] = "랜덤";
            CONFIG["Option"]["VPNSortMethod"] = "랜덤";
            CONFIG["Option"]["VPNAutoChange"] = false;
            CONFIG["Option"]["VPNAutoChangeMin"] = 1;
            CONFIG["Option"]["BootStart"] = false;
            CONFIG["Option"]["UseIpChangeHotKey"] = false;
            CONFIG["Option"]["IpChangeHotKey"] = "C";
            // FileMode.Create replaces any existing file, so every stored setting, including
            // tokens, is reset to these defaults.
            CONFIG.Save(INIFILE, FileMode.Create);
        }

        public static void ReadConfig()
        {
            CONFIG.Load(INIFILE, false);
        }

        public static void SaveConfig()
        {
            CONFIG.Save(INIFILE, FileMode.Create);
        }

        public static async Task<bool> ChkWebViewRuntimeDownload(string file_path)
        {
            bool ret = false;
            // Returns false both when the runtime is already installed and when the dialog is
            // cancelled or returns null. It returns true only when the dialog reports true.
            if (!CheckInstallWebview2Runtime())
            {
                log.Information("웹뷰 런타임 다운로드 및 설치 시작");
                // Invoke with an async lambda returns the lambda's Task, and awaiting it waits
                // until the dialog closes.
                await MainWindow._Dispatcher.Invoke(async () =>
                {
                    var result = await MaterialDesignThemes.Wpf.DialogHost.Show(new WebViewDownloadControl("웹뷰 런타임 다운로드", file_path), "MainWindow");
                    if (result != null)
                    {
                        ret = (bool)result;
                    }
                });
            }
            return ret;

        }

        public static bool CheckInstallWebview2Runtime()
        {
            var bret = false;
            // Any other OS is treated as not having the runtime.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return bret;
            }

            // On 64-bit Windows the runtime's client key sits under WOW6432Node. A non-null "pv"
            // version value means it is installed.
            if (Environment.Is64BitOperatingSystem)
            {
                var path = @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(path))
                {
                    if (key != null && key.GetValue("pv") != null)
                    {
                        bret = true;
                    }
                }
            }
            else
            {
                var path = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(path))
                {
                    if (key != null && key.GetValue("pv") != null)
                    {
                        bret = true;
                    }
                }
            }

            return bret;
        }

        // The CA that CertInstall puts in the machine root store and OpenVpn puts in its config.
        public static string CA_CERT = @"-----BEGIN CERTIFICATE-----
MIIDKjCCAhKgAwIBAgIIeVixNeiE+WEwDQYJKoZIhvcNAQELBQAwMzELMAkGA1UE
BhMCS1IxDjAMBgNVBAoTBWhhaWlwMRQwEgYDVQQDEwtoYWlvbm5ldCBDQTAeFw0x
ODEwMTIwMTQxNDlaFw0zODEwMDcwMTQxNDlaMDMxCzAJBgNVBAYTAktSMQ4wDAYD
VQQKEwVoYWlpcDEUMBIGA1UEAxMLaGFpb25uZXQgQ0EwggEiMA0GCSqGSIb3DQEB
AQUAA4IBDwAwggEKAoIBAQCrlivsmmGWli+Tnsl7GpFrxEpi2QhIZAvA1ANhuPi2
jzBjed3qHP5PSo9/Jwfhz4FERI6i/I9Pvc+gM4iJVdUNKWrQqyO2YxpIpo5QMCSQ
pZebgEEMk8GvMDLFI1l1Fd/H7I9vp/mKVLWVmN47SZOQ8KmdWuXVx9BLE9AzBZOn
1ndZ2uJpUF6TSrzA9pLPx7voC9i1prI0QBNbXZ1q/hLi2gP9IcFboHMR2ynkmo5I
YXMzkuGffkJJP0gQZ8jz/FNJYr5Y0LGriI7uy2BFEs1E+7QbZHYlXftm4NA/pRZz
falvMZ4umo9eKiXqqIxbXr6pTLHj2TKBRmv2ovoPn/WFAgMBAAGjQjBAMA8GA1Ud
EwEB/wQFMAMBAf8wDgYDVR0PAQH/BAQDAgEGMB0GA1UdDgQWBBT4TILACXPlh9Qb
10D2M3gQnTyjqDANBgkqhkiG9w0BAQsFAAOCAQEAIXHO0/hbjcSvlyMioZ0MLfhZ
GB6tPc9YIMxvpR5KwLU61HSAgrF7S3/fw1bCxHcuKILOjrhyFLv1vWVlv+Ok+CgO
RD18ZbgDb4+sOwQfu7mz5XSNHMMbLbzmxpwgCrqOAcVoH/JRt/rDXWwj7VQJxw/Q
ButdeimmXhKD4gdXI3MDBmE7tmpZjkbNLuGXGqSCs8S5vhkCIt7nSRz1xeVVFOBX
QpKr1BlelcbYMX4a6xZ8f36HHcOxzoFwwKH6PMruHNsacpYGI48ZgB8xQKUPk6My
0YJeOGKw+jhfluVcGTV4vHSmubQJYeI8dLnuCNPEx2he0rIeJMDXg0IImCQ/iQ==
-----END CERTIFICATE-----
";

        public static bool CertInstall()
        {
            try
            {
                // Writing to the LocalMachine root store needs administrator rights. Without them
                // Open or Add throws, and the method returns false.
                X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);

                X509Certificate2 cert = new X509Certificate2(Encoding.UTF8.GetBytes(CA_CERT));
                store.Add(cert);
            }
            catch (Exception e)
            {
                log.Information(e.ToString());
                return false;
            }


            return true;

        }

        //레지스트리에서 문자열 얻기
        public static string HKLM_GetString(string path, string key)
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (rk == null) return "";
                    // A missing value casts from null, so callers can get null as well as "".
                    return (string)rk.GetValue(key);
                }
            }
            catch { return ""; }
        }

        //윈도우 버전을 가져온다
        public static string FriendlyName()
        {
            // A missing ProductName value comes back as null, and null is returned as is.
            string ProductName = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
            if (ProductName != "")
            {
                return ProductName;
            }
            return "";
        }
        public static bool TapInstall()
        {
            // The adapter is matched by description prefix. If none exists, the bundled driver is
            // installed; otherwise the installed driver's version is checked.
            if (!NetworkInterface.GetAllNetworkInterfaces().Any(x => x.Description.StartsWith("TAP-Windows Adapter V9")))
            {
                //네트워크 인터페이스에 TAP가 존재하지 않는다면
                // 설치 프로그램을 실행 시킨다.
                string exe_path = "";
                string arguments = "";
                // The folder is chosen by OS bitness, not by process bitness, so the driver build
                // matches the system.
                if (Environment.Is64BitOperatingSystem)
                {
                    exe_path = "\"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\openvpn64\tapinstall.exe""";
                    arguments = "install";
                    arguments += " \"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\openvpn64\OemVista.inf""";
                    arguments += " tap0901";
                    Console.WriteLine(exe_path + @" " + arguments);
                }
                else
                {
                    exe_path = "\"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\openvpn32\tapinstall.exe""";
                    arguments = "install";
                    arguments += " \"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\openvpn32\OemVista.inf""";
                    arguments += " tap0901";
                }

                //tapinstall install "C:\Program Files\EldeTra\openvpn64\OemVista.inf" tap0901
                try
                {
                    using (Process process = new Process())
                    {
                        process.StartInfo = new ProcessStartInfo
                        {
                            FileName = exe_path.Replace(@"\", @"\\"),
                            Arguments = arguments.Replace(@"\", @"\\"),
                            WindowStyle = ProcessWindowStyle.Hidden,
                            Verb = "runas"
                        };
                        // The "runas" verb asks for elevation. If the user declines, Start throws,
                        // the error is logged, and the adapter check below returns false.
                        process.Start();
                        process.WaitForExit();
                        
                    }
                }
                catch (Exception ex)
                {
                    log.Information(ex.ToString());
                }

                // Success is judged only by whether the adapter now exists, not by the installer's
                // exit code.
                if (!NetworkInterface.GetAllNetworkInterfaces().Any(x => x.Description.StartsWith("TAP-Windows Adapter V9")))
                {
                    return false;
                }
            }
            else
            {
                //TAP 버전 확인
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_SystemDriver where Name='tap0901'");
                foreach (ManagementObject obj in searcher.Get())
                {
                    // Sysnative lets a 32-bit process on 64-bit Windows reach the real system32
                    // instead of the redirected folder. Any file version not containing "9.24.2"
                    // triggers an update.
                    if ((obj["Description"]?.ToString().StartsWith("TAP-Windows Adapter V9") ?? false) && !FileVersionInfo.GetVersionInfo(obj["PathName"].ToString().Replace(@"\system32\", @"\Sysnative\")).FileVersion.Contains("9.24.2"))
                    {
                        // TAP 버전이 9.24.2가 아니라면 업데이트 설치
                        string exe_path = "";
                        string arguments = "";
                        if (Environment.Is64BitOperatingSystem)
                        {
                            exe_path = "\"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\openvpn64\tapinstall.exe""";
                            arguments = "update";
                            arguments += " \"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\openvpn64\OemVista.inf""";
                            arguments += " tap0901";
                        }
                        else
                        {
                            exe_path = "\"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\openvpn32\tapinstall.exe""";
                            arguments = "update";
                            arguments += " \"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\openvpn32\OemVista.inf""";
                            arguments += " tap0901";
                        }

                        try
                        {
                            using (Process process = new Process())
                            {
                                process.StartInfo = new ProcessStartInfo
                                {
                                    FileName = exe_path.Replace(@"\", @"\\"),
                                    Arguments = arguments.Replace(@"\", @"\\"),
                                    WindowStyle = ProcessWindowStyle.Hidden,
                                    Verb = "runas"
                                };
                                process.Start();
                                process.WaitForExit();
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Information(ex.ToString());
                        }


                        // Re-queries the drivers after the update. It fails if any matching driver
                        // still reports another version.
                        foreach (ManagementObject obj2 in searcher.Get())
                        {
                            if ((obj2["Description"]?.ToString().StartsWith("TAP-Windows Adapter V9") ?? false) && !FileVersionInfo.GetVersionInfo(obj2["PathName"].ToString().Replace(@"\system32\", @"\Sysnative\")).FileVersion.Contains("9.24.2"))
                            {
                                return false;
                            }
                        }
                    }
                }
            }

            return true;
        }

        public static string SHA256Hash(string data)
        {
            SHA256Managed hashstring = new SHA256Managed();
            byte[] hash = hashstring.ComputeHash(Encoding.UTF8.GetBytes(data));
            StringBuilder hashString = new StringBuilder();
            foreach (byte x in hash)
            {
                // Each of the 32 hash bytes becomes two lowercase hex digits, giving 64
                // characters.
                hashString.AppendFormat("{0:x2}", x);
            }

            return hashString.ToString();
        }

        public static string HumanReadableTraffic(long traffic)
        {
            int factor = 1024;
            // The exponent is clamped to 0..3, so the largest unit is GB. For example, 1536 gives
            // log1024 ≈ 1.06, so unit 1 and "1.5 KB". 1 TB gives exponent 4, clamped to 3, so
            // "1,024.0 GB".
            int devide = Math.Max(0, Math.Min((int)(Math.Log(traffic) / Math.Log(factor)), 3));

            double value = (float)(traffic / Math.Pow(factor, devide));

            switch (devide)
            {
                case 0: //B
                    return $@"{value:N0} B";
                case 1: //KB
                    return $@"{value:N1} KB";
                case 2: //MB
                    return $@"{value:N1} MB";
                case 3: //GB
                default:
                    return $@"{value:N1} GB";
            }
        }

        public static void LogInit()
        {
            Global.log = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\logs\log.txt", outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true)
            .CreateLogger();
        }


        public static string getRegistryString(string path, string key)
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (rk == null) return "";
                    // Returns "" when the key is missing but null when only the value is missing,
                    // which is why getGuid checks both.
                    return (string)rk.GetValue(key);
                }
            }
            catch { return ""; }
        }

        public static void setRegistryString(string path, string key, string val)
        {
            try
            {
                // CreateSubKey opens the key, or creates it if it does not exist. Failures such as
                // missing rights are logged and not thrown.
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    rk.SetValue(key, val, RegistryValueKind.String);
                }
            }
            catch (Exception e)
            {
                log.Information(e.ToString());
            }
        }

        public static string getGuid()
        {
            string guid = getRegistryString(@"SOFTWARE\EldeTra", "GUID");
            // A GUID is generated only when none is stored. setRegistryString swallows write
            // errors, so a GUID that was never saved is still returned and a new one is made on
            // the next run.
            if (guid == null || guid.Length == 0)
            {

                try
                {
                    guid = Guid.NewGuid().ToString();
                    setRegistryString(@"SOFTWARE\EldeTra", "GUID", guid);

                }
                catch (Exception e)
                {
                    log.Information(e.ToString());
                }
            }
            return guid;
        }

        //프로그램 업데이트 체크
        public static async System.Threading.Tasks.Task ChkProgramUpdate()
        {
            try
            {
                //버전정보를 받아옴
                var version_info = await restApi.getLastVersion();

                if (version_info != null)
                {
                    string new_version = version_info.TryGetValue("version", out var new_version_val) ? new_version_val.ToString() : "";
                    // When the server omits a field, the version becomes "" and the URL falls back
                    // to the fixed installer link.
                    string download_url = version_info.TryGetValue("download_url", out var download_url_val) ? download_url_val.ToString() : "https://www.vpnservice.example/service/myip/CoolIPInstall.exe";

                    Version program_version = Assembly.GetExecutingAssembly().GetName().Version;

                    // Updates only on a strictly newer version that parses. An empty or malformed
                    // version string never triggers the dialog.
                    if (Version.TryParse(new_version, out var newer) && newer > program_version)
                    {
                        log.Information("프로그램 업데이트");
                        await MainWindow._Dispatcher.Invoke(async () =>
                        {
                            var args= Environment.GetCommandLineArgs();
                            string command_line = "";
                            // Starts at 1 to skip the executable path. The remaining arguments are
                            // joined with single spaces and passed to the installer dialog.
                            for(int i = 1; i<args.Length; i++)
                            {
                                if(i>1)
                                {
                                    command_line += " ";
                                }
                                command_line += args[i];
                            }
                            var result = await MaterialDesignThemes.Wpf.DialogHost.Show(new UpdateDownloadControl("설치파일 다운로드", download_url, command_line), "MainWindow");
                        });
                    }
                }
            }
            catch (Exception e)
            {
                log.Information(e.ToString());
            }
        }

        public static string getForeignStatus(int latency)
        {
            // 0–50 ms is GOOD, up to 150 ms is WARN, and anything higher is BAD.
            if (0 <= latency && latency <= 50)
            {
                return "GOOD";
            }
            else if (latency <= 150)
            {
                return "WARN";
            }
            else
            {
                return "BAD";
            }
        }
    }
}
