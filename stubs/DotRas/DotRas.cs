// Stand-in for the DotRas library (Windows Remote Access Service), which no package registry
// serves. It holds only the types and members RasVpn uses. Dialling dials nothing: the phonebook
// entries live in memory, the dial runs through its states on another thread and registers an
// active connection whose IP projection is the loopback address, in place of the one a server
// would assign. An empty user name fails as a server refusing the login would (error 691).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading;

namespace DotRas
{
    public enum RasConnectionState
    {
        OpenPort, PortOpened, ConnectDevice, DeviceConnected, AllDevicesConnected, Authenticate,
        AuthNotify, AuthRetry, AuthCallback, AuthChangePassword, AuthProject, AuthLinkSpeed, AuthAck,
        ReAuthenticate, Authenticated, PrepareForCallback, WaitForModemReset, WaitForCallback,
        Projected, StartAuthentication, CallbackComplete, LogOnNetwork, SubEntryConnected,
        SubEntryDisconnected, ApplySettings, Interactive, RetryAuthentication, CallbackSetByCaller,
        PasswordExpired, Connected, Disconnected
    }

    public enum RasVpnStrategy { Default, PptpOnly, L2tpOnly, IkeV2Only }

    public enum RasDeviceType { Vpn }

    public enum RasEncryptionType { Optional }

    public enum RasPreSharedKey { Client }

    public enum RasProjectionType { IP }

    public class RasException : Exception
    {
        public RasException(string message) : base(message) { }
    }

    public class RasDialException : RasException
    {
        public RasDialException(string message) : base(message) { }
    }

    public class RasDevice
    {
        /// <summary>
        /// Ignores the name and type and keeps nothing, unlike DotRas, which makes a device of that
        /// name and type.
        /// </summary>
        public static RasDevice Create(string name, RasDeviceType deviceType)
        {
            return new RasDevice();
        }
    }

    public class RasEntryOptions
    {
        public bool RemoteDefaultGateway { get; set; }
        public bool RequireChap { get; set; }
        public bool RequireMSChap { get; set; }
        public bool RequireMSChap2 { get; set; }
        public bool SecureLocalFiles { get; set; }
        public bool UsePreSharedKey { get; set; }
    }

    public class RasEntry
    {
        public string Name { get; private set; }
        public string PhoneNumber { get; set; }
        public RasEncryptionType EncryptionType { get; set; }
        public RasEntryOptions Options { get; private set; }

        /// <summary>
        /// The strategy and device are ignored here, unlike DotRas, where the strategy sets the
        /// tunnel type of the entry.
        /// </summary>
        public static RasEntry CreateVpnEntry(string name, string serverAddress, RasVpnStrategy strategy, RasDevice device, bool useRemoteDefaultGateway)
        {
            return new RasEntry
            {
                Name = name,
                PhoneNumber = serverAddress,
                Options = new RasEntryOptions { RemoteDefaultGateway = useRemoteDefaultGateway }
            };
        }

        /// <summary>
        /// Stores nothing and always succeeds, unlike DotRas, which writes the pre-shared key to
        /// the entry in the phonebook.
        /// </summary>
        public bool UpdateCredentials(RasPreSharedKey key, string value)
        {
            return true;
        }
    }

    public class RasPhoneBook : IDisposable
    {
        // Open phonebooks by path; opening a path again starts it empty, as the caller deletes
        // the file before each dial.
        internal static readonly Dictionary<string, Collection<RasEntry>> Books = new Dictionary<string, Collection<RasEntry>>();

        public Collection<RasEntry> Entries { get; private set; }

        public void Open(string phoneBookPath)
        {
            Entries = new Collection<RasEntry>();
            lock (Books)
            {
                Books[phoneBookPath] = Entries;
            }
        }

        // The entries stay with the path, as they stay in a phonebook file; nothing else is held.
        public void Dispose()
        {
        }
    }

    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(RasConnectionState state, int errorCode, string errorMessage)
        {
            State = state;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public RasConnectionState State { get; private set; }
        public int ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }
    }

    public class DialCompletedEventArgs : EventArgs
    {
        public DialCompletedEventArgs(Exception error, bool cancelled, bool timedOut, bool connected)
        {
            Error = error;
            Cancelled = cancelled;
            TimedOut = timedOut;
            Connected = connected;
        }

        public Exception Error { get; private set; }
        public bool Cancelled { get; private set; }
        public bool TimedOut { get; private set; }
        public bool Connected { get; private set; }
    }

    public class RasDialer : IDisposable
    {
        private static readonly RasConnectionState[] DialStates =
        {
            RasConnectionState.OpenPort, RasConnectionState.ConnectDevice, RasConnectionState.Authenticate,
            RasConnectionState.Authenticated, RasConnectionState.Connected
        };

        private volatile bool cancelled;

        public string EntryName { get; set; }
        public string PhoneBookPath { get; set; }
        public NetworkCredential Credentials { get; set; }
        public bool IsBusy { get; private set; }

        public event EventHandler<StateChangedEventArgs> StateChanged;
        public event EventHandler<DialCompletedEventArgs> DialCompleted;

        public void DialAsync()
        {
            RasEntry entry;
            lock (RasPhoneBook.Books)
            {
                Collection<RasEntry> entries;
                RasPhoneBook.Books.TryGetValue(PhoneBookPath ?? "", out entries);
                entry = entries?.FirstOrDefault(x => x.Name == EntryName);
            }
            if (entry == null)
            {
                throw new RasDialException("The phone book entry for this connection could not be found.");
            }

            IsBusy = true;
            cancelled = false;
            new Thread(() => Dial(entry)) { IsBackground = true }.Start();
        }

        private void Dial(RasEntry entry)
        {
            foreach (var state in DialStates)
            {
                if (cancelled)
                {
                    Complete(new DialCompletedEventArgs(null, true, false, false));
                    return;
                }
                if (state == RasConnectionState.Authenticated && string.IsNullOrEmpty(Credentials?.UserName))
                {
                    const string message = "The user name or password is not valid in the domain.";
                    StateChanged?.Invoke(this, new StateChangedEventArgs(RasConnectionState.Authenticate, 691, message));
                    Complete(new DialCompletedEventArgs(new RasDialException(message), false, false, false));
                    return;
                }
                if (state == RasConnectionState.Connected)
                {
                    RasConnection.Register(new RasConnection(entry.Name));
                }
                StateChanged?.Invoke(this, new StateChangedEventArgs(state, 0, ""));
                Thread.Sleep(20);
            }
            Complete(new DialCompletedEventArgs(null, false, false, true));
        }

        private void Complete(DialCompletedEventArgs e)
        {
            IsBusy = false;
            DialCompleted?.Invoke(this, e);
        }

        public void DialAsyncCancel()
        {
            cancelled = true;
        }

        public void Dispose()
        {
            StateChanged = null;
            DialCompleted = null;
        }
    }

    public class RasConnectionStatus
    {
        public RasConnectionState ConnectionState { get; internal set; }
    }

    public class RasIPInfo
    {
        public IPAddress IPAddress { get; internal set; }
    }

    public class RasConnection
    {
        private static readonly List<RasConnection> Active = new List<RasConnection>();

        internal RasConnection(string entryName)
        {
            EntryName = entryName;
        }

        public string EntryName { get; private set; }

        internal static void Register(RasConnection connection)
        {
            lock (Active)
            {
                Active.RemoveAll(x => x.EntryName == connection.EntryName);
                Active.Add(connection);
            }
        }

        public static ReadOnlyCollection<RasConnection> GetActiveConnections()
        {
            lock (Active)
            {
                return new ReadOnlyCollection<RasConnection>(Active.ToList());
            }
        }

        public void HangUp()
        {
            lock (Active)
            {
                Active.Remove(this);
            }
        }

        public RasConnectionStatus GetConnectionStatus()
        {
            lock (Active)
            {
                return new RasConnectionStatus { ConnectionState = Active.Contains(this) ? RasConnectionState.Connected : RasConnectionState.Disconnected };
            }
        }

        public object GetProjectionInfo(RasProjectionType projectionType)
        {
            return new RasIPInfo { IPAddress = IPAddress.Loopback };
        }
    }
}
