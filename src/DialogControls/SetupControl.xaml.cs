/*
 * Backs a settings panel whose controls bind to this object's own properties. The constructor
 * reads the Option section of Global.CONFIG into backing fields, and each persisted setter writes
 * its value back and saves the whole config at once. Setting BootStart also creates or deletes a
 * Windows scheduled task that starts the installed program with -bootstart at logon, and the
 * hotkey setters re-register the VPN hotkey when a VPN object exists. TapAdapterReinstall runs
 * tapinstall.exe on a background thread to remove and then reinstall the tap0901 adapter, with
 * TapReinstalling true for the duration.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using EldeTra.ViewModel;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;


namespace EldeTra.DialogControls
{
    /// <summary>
    /// SetupControl.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class SetupControl : UserControl, INotifyPropertyChanged
    {
        private bool _BootStart;
        public bool BootStart
        {
            get
            {
                return _BootStart;
            }
            set
            {
                _BootStart = value;
                OnPropertyChanged("BootStart");
                // The config is saved before Task Scheduler is touched, so an exception from the
                // task calls below still leaves the new value stored.
                Global.CONFIG["Option"]["BootStart"] = BootStart;
                Global.SaveConfig();

                // The path is built from the Program Files folder rather than from the running
                // executable, so the task always targets that installed location.
                string fileName = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\EldeTra\\EldeTra.exe";
                if (BootStart)
                {
                    // Registers a simple logon task under Global.TASK_NAME; the block below then
                    // registers a second definition under the same name with delay, run level and
                    // power settings.
                    TaskService.Instance.AddTask(Global.TASK_NAME,
                        QuickTriggerType.Logon,
                        fileName,
                        "-bootstart",
                        null,
                        null,
                        TaskLogonType.InteractiveTokenOrPassword,
                        null);

                    using (TaskService ts = new TaskService())
                    {
                        TaskDefinition td = ts.NewTask();
                        td.RegistrationInfo.Author = "EldeTra";
                        td.RegistrationInfo.Description = "EldeTra LOGON START";
                        // TaskRunLevel.Highest runs the program with the user's highest available
                        // privileges.
                        td.Principal.RunLevel = TaskRunLevel.Highest;

                        LogonTrigger trigger = new LogonTrigger();
                        trigger.Enabled = true;
                        // The start is delayed one minute after logon, and a StartBoundary of now
                        // makes the trigger active from the moment of registration.
                        trigger.Delay = TimeSpan.FromMinutes(1.0);
                        trigger.StartBoundary = DateTime.Now;
                        trigger.ExecutionTimeLimit = TimeSpan.FromMinutes(5.0);
                        td.Triggers.Add(trigger);

                        td.Actions.Add(new ExecAction(fileName, "-bootstart", null));

                        // Don't stop when switching to battery
                        td.Settings.DisallowStartIfOnBatteries = false;
                        td.Settings.StopIfGoingOnBatteries = false;

                        td.Settings.RunOnlyIfIdle = false;
                        // StartWhenAvailable lets Task Scheduler run a missed start as soon as it
                        // can afterwards.
                        td.Settings.StartWhenAvailable = true;

                        // Wake the computer up to run this task
                        td.Settings.WakeToRun = true;

                        td.Settings.AllowHardTerminate = false;

                        ts.RootFolder.RegisterTaskDefinition(Global.TASK_NAME, td);
                        Global.log.Information("윈도우 시작시 VPN 연결");
                    }
                }
                else
                {
                    using (TaskService ts = new TaskService())
                    {
                        // Deletion is attempted only when the task exists, so turning the option
                        // off with no task registered just saves the config.
                        if (ts.GetTask(Global.TASK_NAME) != null)
                        {
                            ts.RootFolder.DeleteTask(Global.TASK_NAME, true);
                            Global.log.Information("윈도우 시작시 VPN 연결 해제");
                        }
                    }
                }
            }
        }
        
        private bool _CustomDNS;
        public bool CustomDNS
        {
            get
            {
                return _CustomDNS;
            }
            set
            {
                _CustomDNS = value;
                OnPropertyChanged("CustomDNS");
                // The value is only stored here; this setter does nothing else with it.
                Global.CONFIG["Option"]["CustomDNS"] = CustomDNS;
                Global.SaveConfig();
            }
        }

        private string _DNS1;
        public string DNS1
        {
            get
            {
                return _DNS1;
            }
            set
            {
                _DNS1 = value;
                OnPropertyChanged("DNS1");
                // No validation is done: any string, including an empty one, is written to the
                // config as given.
                Global.CONFIG["Option"]["DNS1"] = DNS1;
                Global.SaveConfig();
            }
        }

        private string _DNS2;
        public string DNS2
        {
            get
            {
                return _DNS2;
            }
            set
            {
                _DNS2 = value;
                OnPropertyChanged("DNS2");
                Global.CONFIG["Option"]["DNS2"] = DNS2;
                Global.SaveConfig();
            }
        }

        /// <summary>
        /// Filled in the constructor with the letters A to Z, 26 entries; with no setter, this list
        /// instance never changes after construction.
        /// </summary>
        private ObservableCollection<string> _IpChangeHotKeyList;
        public ObservableCollection<string> IpChangeHotKeyList
        {
            get { return _IpChangeHotKeyList; }
        }


        private bool _UseIpChangeHotKey;
        public bool UseIpChangeHotKey
        {
            get
            {
                return _UseIpChangeHotKey;
            }
            set
            {
                _UseIpChangeHotKey = value;
                OnPropertyChanged("UseIpChangeHotKey");
                Global.CONFIG["Option"]["UseIpChangeHotKey"] = UseIpChangeHotKey;
                Global.SaveConfig();

                // The hotkey is re-registered after the config is saved; when Global.vpn is null
                // only the stored value changes.
                if (Global.vpn != null)
                {
                    Global.vpn.RegisterVPNHotKey();
                }
            }
        }

        private string _IpChangeHotKey;
        public string IpChangeHotKey
        {
            get
            {
                return _IpChangeHotKey;
            }
            set
            {
                _IpChangeHotKey = value;
                OnPropertyChanged("IpChangeHotKey");
                Global.CONFIG["Option"]["IpChangeHotKey"] = IpChangeHotKey;
                Global.SaveConfig();

                // Same order as UseIpChangeHotKey: save first, then re-register if a VPN object
                // exists.
                if (Global.vpn != null)
                {
                    Global.vpn.RegisterVPNHotKey();
                }
            }
        }

        /// <summary>
        /// True only while TapAdapterReinstallProcess runs its tool calls; raised through
        /// PropertyChanged so bound controls can follow it.
        /// </summary>
        private bool _TapReinstalling;
        /// <summary>
        /// 어댑터 다시 설치
        /// </summary>
        public bool TapReinstalling
        {
            get
            {
                return _TapReinstalling;
            }
            set
            {
                _TapReinstalling = value;
                OnPropertyChanged("TapReinstalling");
            }
        }

        private ICommand _TapAdapterReinstall;
        /// <summary>
        /// 어댑터 고장 다시 설치
        /// </summary>
        public ICommand TapAdapterReinstall
        {
            get
            {
                // Created lazily on first get and cached; its can-execute always returns true, so
                // the connection check happens inside the handler instead.
                if (_TapAdapterReinstall == null)
                {
                    _TapAdapterReinstall = new RelayCommand<object>(
                        param => this.TapAdapterReinstallProcess(param),
                        param => true);

                }
                return _TapAdapterReinstall;
            }
        }

        /// <summary>
        /// 어댑터 고장 다시 설치
        /// </summary>
        /// <param name="obj"></param>
        public async void TapAdapterReinstallProcess(object obj)
        {
             // Refused only when connected through OpenVPN; a connection by another method, or
             // none, lets the reinstall proceed.
             if (Global.mainViewModel.IsVPNConnected && Global.mainViewModel.VpnMethod == "OpenVPN")
            {
                MessageBox.Show("VPN접속을 해제한 후 설치하세요.");
                return;
            }
            
            TapReinstalling = true;
            // The tool runs happen on a thread-pool thread so waiting on them does not block the
            // UI thread; the await then resumes to clear TapReinstalling.
            await System.Threading.Tasks.Task.Run(() =>
            {
                string install_path = "";
                // The folder follows the operating system's bitness, so 64-bit Windows uses
                // openvpn64 even when this process is 32-bit.
                if (Environment.Is64BitOperatingSystem)
                {
                    install_path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\EldeTra\\openvpn64";
                }
                else
                {
                    install_path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\EldeTra\\openvpn32";
                }

                string exe = string.Format("\"{0}\\tapinstall.exe\"", install_path);
                string arg = "remove tap0901";

                // Removal failures are only logged, so the install step below still runs, for
                // example when no adapter exists yet.
                try
                {
                    using (Process p = new Process())
                    {
                        // The runas verb asks Windows for elevation; a declined prompt raises an
                        // exception that the catch below logs.
                        p.StartInfo = new ProcessStartInfo()
                        {
                            FileName = exe.Replace(@"\", @"\\"),
                            Arguments = arg.Replace(@"\", @"\\"),
                            WindowStyle = ProcessWindowStyle.Hidden,
                            Verb = "runas"
                        };
                        p.Start();
                        // Waiting for exit keeps the removal strictly before the install.
                        p.WaitForExit();
                    }
                }
                catch (Exception ex)
                {
                    Global.log.Information(ex.ToString());
                }

                // Installs tap0901 from OemVista.inf in the same folder, with the path quoted
                // because Program Files contains a space.
                arg = string.Format("install \"{0}\\OemVista.inf\" tap0901", install_path);
                try
                {
                    using (Process p = new Process())
                    {
                        p.StartInfo = new ProcessStartInfo()
                        {
                            FileName = exe.Replace(@"\", @"\\"),
                            Arguments = arg.Replace(@"\", @"\\"),
                            WindowStyle = ProcessWindowStyle.Hidden,
                            Verb = "runas"
                        };
                        p.Start();
                        p.WaitForExit();
                    }
                }
                catch (Exception ex)
                {
                    Global.log.Information(ex.ToString());
                }
            });
            // Reached after both steps whether they succeeded or not, since each one catches and
            // logs its own exceptions.
            TapReinstalling = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling member's name when none is passed; the setters
        /// here pass their names explicitly.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Stored options are loaded straight into backing fields, not through the setters, so
        /// building the control neither saves the config, changes the scheduled task nor
        /// re-registers the hotkey.
        /// </summary>
        public SetupControl()
        {
            // IniFile 파일 읽기
            _BootStart = Global.CONFIG["Option"]["BootStart"].ToBool(false);
            _CustomDNS = Global.CONFIG["Option"]["CustomDNS"].ToBool(false);
            _DNS1 = Global.CONFIG["Option"]["DNS1"].ToString();
            _DNS2 = Global.CONFIG["Option"]["DNS2"].ToString();

            _UseIpChangeHotKey = Global.CONFIG["Option"]["UseIpChangeHotKey"].ToBool(false);
            _IpChangeHotKeyList = new ObservableCollection<string>();
            for (char c = 'A'; c <= 'Z'; c++)
            {
                _IpChangeHotKeyList.Add(string.Format("{0}", c));
            }
            _IpChangeHotKey = Global.CONFIG["Option"]["IpChangeHotKey"].ToString();
            // A missing or empty stored hotkey falls back to C, which is one of the list entries.
            if (_IpChangeHotKey == null || _IpChangeHotKey.Length == 0)
            {
                _IpChangeHotKey = "C";
            }
            _TapReinstalling = false;
            
            // Setting DataContext before InitializeComponent makes the XAML bindings resolve
            // against this control's own properties.
            this.DataContext = this;

            InitializeComponent();
        }
    }
}
