using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EldeTra.Util.Ini;
using EldeTra.ViewModel;
using Serilog;
using Xunit;

namespace EldeTra.Tests
{
    /// <summary>
    /// Points the program's files at a temp folder and its server at a listener on 127.0.0.1,
    /// answering each API name with the JSON the test gives.
    /// </summary>
    public sealed class TestEnv : IDisposable
    {
        /// <summary>
        /// Each environment gets its own folder, so tests never share files.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "eldetra-test-" + Guid.NewGuid().ToString("N"));
        public readonly Dictionary<string, string> Answers = new Dictionary<string, string>();
        /// <summary>
        /// Serve enqueues on its own thread while the test reads, hence a concurrent queue.
        /// </summary>
        public readonly ConcurrentQueue<(string path, Dictionary<string, string> form)> Requests = new ConcurrentQueue<(string, Dictionary<string, string>)>();
        private readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// Every global a test reads is reset here, so state from an earlier test does not carry
        /// over.
        /// </summary>
        public TestEnv()
        {
            Directory.CreateDirectory(Dir);
            Global.log = new LoggerConfiguration().CreateLogger();
            Global.INIFILE = Path.Combine(Dir, "EldeTra.ini");
            Global.CHECKED_IP_FILE = Path.Combine(Dir, "CheckedIpList.json");
            Global.CONFIG = new IniFile();
            Global.WriteDefaultConfig();
            Global.vpn = null;
            Global.mainViewModel = new MainViewModel();

            // The prefix needs a concrete port, and FreePort asks the OS for one.
            int port = FreePort();
            Global.WEBSITE = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Global.WEBSITE + "/");
            listener.Start();
            // Background, so a listener left running does not keep the process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, which ends the loop.
                try { context = listener.GetContext(); } catch { return; }
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                // The body is read as a URL-encoded form. Pairs without '=' are dropped, and
                // splitting in two keeps any '=' inside a value. A repeated key throws.
                var form = body.Split('&').Where(x => x.Contains('=')).Select(x => x.Split(new[] { '=' }, 2))
                    .ToDictionary(x => WebUtility.UrlDecode(x[0]), x => WebUtility.UrlDecode(x[1]));
                string path = context.Request.Url.AbsolutePath;
                Requests.Enqueue((path, form));
                // The API name is the file name without extension: "/x/login.php" gives "login".
                string name = Path.GetFileNameWithoutExtension(path);
                // An unknown name gets 404 with an empty body.
                context.Response.StatusCode = Answers.ContainsKey(name) ? 200 : 404;
                var data = Encoding.UTF8.GetBytes(Answers.ContainsKey(name) ? Answers[name] : "");
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// The form of the first request to that API name, waiting for it to arrive.
        /// </summary>
        public Dictionary<string, string> RequestTo(string name)
        {
            Dictionary<string, string> form = null;
            // Only the first matching request is returned, so a later one needs the queue cleared
            // first.
            WaitFor(() => (form = Requests.FirstOrDefault(x => x.path.EndsWith("/" + name + ".php")).form) != null);
            return form;
        }

        /// <summary>
        /// Polls every 20 ms until the deadline, then asserts, so a timeout fails the test.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(20);
            }
            Assert.True(condition());
        }

        public void Dispose()
        {
            listener.Close();
            // IOException is ignored because files in the folder may still be open.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
