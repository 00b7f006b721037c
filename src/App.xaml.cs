using System;
using System.Windows;

namespace EldeTra
{
    /// <summary>
    /// App.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class App : Application
    {
        private System.Threading.Mutex _mutex = null;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The mutex name is the process name, so only copies started under the same executable
            // name count as already running.
            string procName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;

            bool mutexOwnership;

            _mutex = new System.Threading.Mutex(true, procName, out mutexOwnership);

            try
            {
                _mutex = new System.Threading.Mutex(false, procName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);

                Current.Shutdown();
            }

            // Zero timeout returns at once. Succeeds when this thread created and owns the mutex;
            // fails while another running copy owns it.
            if (!_mutex.WaitOne(0, false))
            {
                MessageBox.Show("이미 실행중 입니다.\n화면 오른쪽 하단에 숨겨진 아이콘 표시를 확인해 주세요.", "EldeTra");
                Current.Shutdown();
                return;
            }

            MainWindow window = new MainWindow();

            window.Show();
        }
    }
}
