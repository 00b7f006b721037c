using System;
using System.Diagnostics;

namespace EldeTra.VPNTool
{
    /// <summary>
    /// The connection's side process, svpn.exe, given the server and tunnel addresses.
    /// </summary>
    public class SproxyConnect
    {
        /// <summary>
        /// Fixed per instance; SvpnClientInit makes a new one for each connection.
        /// </summary>
        private readonly string serverIp;
        private readonly string tunnelIp;
        private Process process = null;

        public SproxyConnect(string serverIp, string tunnelIp)
        {
            this.serverIp = serverIp;
            this.tunnelIp = tunnelIp;
        }

        public void Start()
        {
            try
            {
                // On a failed start process stays null, so Stop does nothing.
                process = Process.Start(new ProcessStartInfo
                {
                    FileName = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EldeTra\svpn.exe",
                    Arguments = "\"" + serverIp + " " + tunnelIp + "\"",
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

        public void Stop()
        {
            try
            {
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                }
            }
            catch (Exception e)
            {
                Global.log.Information(e.ToString());
            }
            // Cleared even when Kill fails, so Stop can be called again.
            process = null;
        }
    }
}
