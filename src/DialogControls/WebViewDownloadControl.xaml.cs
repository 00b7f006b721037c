using System;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace EldeTra.DialogControls
{
    /// <summary>
    /// Downloads the WebView2 Evergreen bootstrapper, runs it silently and closes the dialog with
    /// true when it installed the runtime, else false.
    /// </summary>
    public partial class WebViewDownloadControl : UserControl
    {
        private const string BOOTSTRAPPER_URL = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        private readonly string filePath;

        public WebViewDownloadControl(string title, string filePath)
        {
            this.filePath = filePath;
            InitializeComponent();
            TitleText.Text = title;
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            bool installed = false;
            try
            {
                using (var client = new WebClient())
                {
                    // WebClient raises its progress events through the synchronization context it
                    // captured, so the bar is updated on the UI thread.
                    client.DownloadProgressChanged += (s, args) => DownloadProgress.Value = args.ProgressPercentage;
                    await client.DownloadFileTaskAsync(new Uri(BOOTSTRAPPER_URL), filePath);
                }

                // The installer reports no progress, so the bar becomes indeterminate once the
                // download is done.
                DownloadProgress.IsIndeterminate = true;
                // Run off the UI thread so waiting for the installer keeps the dialog responsive;
                // only exit code 0 counts as installed.
                installed = await Task.Run(() =>
                {
                    using (var process = Process.Start(new ProcessStartInfo(filePath, "/silent /install") { UseShellExecute = false }))
                    {
                        process.WaitForExit();
                        return process.ExitCode == 0;
                    }
                });
            }
            catch (Exception ex)
            {
                // A failed download, start or install is only logged, and the dialog still closes,
                // with false.
                Global.log.Information(ex.ToString());
            }
            DialogHost.CloseDialogCommand.Execute(installed, this);
        }
    }
}
