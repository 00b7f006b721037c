using System;
using System.Windows;
using System.Windows.Threading;
using EldeTra.ViewModel;

namespace EldeTra
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
        public static Dispatcher _Dispatcher;

        public MainWindow()
        {
            // Kept so code off the UI thread, such as the VPN hotkey hook, can reach this
            // dispatcher.
            _Dispatcher = Dispatcher;
            // The view model is set before InitializeComponent so the XAML bindings find it at
            // once.
            Global.mainViewModel = new MainViewModel();
            DataContext = Global.mainViewModel;
            InitializeComponent();

            // Element 0 of the command line is the program path.
            Loaded += async (s, e) => await Global.mainViewModel.StartUp(Environment.GetCommandLineArgs());
        }
    }
}
