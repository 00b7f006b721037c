using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using EldeTra.Util;

namespace EldeTra
{
    /// <summary>
    /// ChatWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ChatWindow : Window
    {
        public ChatWindow()
        {
            InitializeComponent();
            WebViewInit();
        }

        /// <summary>
        /// Runs once the WebView's core is ready and locks down the browser before the user
        /// interacts with it. Any failure is only logged, so the window stays open with default
        /// browser settings.
        /// </summary>
        private void webView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            try
            {
                // The "*" filter with context All makes every request of every kind raise
                // WebResourceRequested.
                webView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);

                // The page sees a mobile-style user agent that carries the app's marker, so the
                // site can tell the request comes from this client.
                webView.CoreWebView2.Settings.UserAgent = "Mozilla/5.0 (iPhone; HaionnetAPP)";
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;            // 컨텍스트 메뉴를 사용할 수 있는지 여부
                webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;         // 사용자가 F3 또는 ALT-Left Arrow와 같은 브라우저 가속기 키를 사용하여 WebView를 사용할 수 있는지 여부
            }
            catch (Exception ex)
            {
                Global.log.Information(ex.ToString());
            }
        }

        private void CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
        }

        /// <summary>
        /// Called from the constructor without being awaited, so all errors must be caught here; an
        /// exception that escaped an async void method would not reach the caller.
        /// </summary>
        private async void WebViewInit()
        {
            try
            {
                var url = Global.CHAT_ACTION_URL;
                string form = null;
                // When logged in, the chat page is opened with a POST that carries the account.
                // Otherwise it is a plain GET of the same URL.
                if (Global.mainViewModel.IsLoggedIn)
                {
                    var userid = Global.mainViewModel.userInfo["userid"]?.ToString();
                    string mypassword = "";
                    // The stored password is encrypted and is decrypted only when non-empty, so an
                    // empty config entry sends an empty password.
                    if (Global.CONFIG["Entry"]["Password"].ToString()?.Length > 0)
                    {
                        mypassword = AES256.DecryptString(Global.CONFIG["Entry"]["Password"].ToString());
                    }


                    // The ID and password go in a POST body, never in the address.
                    form = string.Format("myip_id={0}&myip_password={1}", Uri.EscapeDataString(userid ?? ""), Uri.EscapeDataString(mypassword ?? ""));
                }

                string userDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\EldeTra";
                // The environment must exist before EnsureCoreWebView2Async, because the user data
                // folder cannot change once the core is created.
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await webView.EnsureCoreWebView2Async(env);
                if (form == null)
                {
                    webView.CoreWebView2.Navigate(url);
                }
                else
                {
                    var body = new MemoryStream(Encoding.UTF8.GetBytes(form));
                    // The request has to come from the same environment the control was started
                    // with. The Content-Type header lets the server parse the body as form fields.
                    webView.CoreWebView2.NavigateWithWebResourceRequest(env.CreateWebResourceRequest(url, "POST", body, "Content-Type: application/x-www-form-urlencoded"));
                }
            }
            catch (Exception ex)
            {
                Global.log.Information(ex.ToString());
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Lets the borderless window be dragged by pressing anywhere on it.
            DragMove();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
