using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace EldeTra.DialogControls
{
    /// <summary>
    /// Downloads the new installer to the temp folder, starts it with the program's command line
    /// and shuts the program down so it can be replaced. A failure closes the dialog with false.
    /// </summary>
    public partial class UpdateDownloadControl : UserControl
    {
        private readonly string url;
        private readonly string commandLine;

        public UpdateDownloadControl(string title, string url, string commandLine)
        {
            this.url = url;
            this.commandLine = commandLine;
            InitializeComponent();
            TitleText.Text = title;
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var uri = new Uri(url);
                string filePath = Path.Combine(Path.GetTempPath(), Path.GetFileName(uri.LocalPath));
                using (var client = new WebClient())
                {
                    client.DownloadProgressChanged += (s, args) => DownloadProgress.Value = args.ProgressPercentage;
                    await client.DownloadFileTaskAsync(uri, filePath);
                }

                Process.Start(new ProcessStartInfo(filePath, commandLine) { UseShellExecute = true });
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Global.log.Information(ex.ToString());
                DialogHost.CloseDialogCommand.Execute(false, this);
            }
        }
    }
}
