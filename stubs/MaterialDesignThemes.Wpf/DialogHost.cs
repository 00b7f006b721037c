// Stand-in for MaterialDesignThemes.Wpf, which no package registry serves here. It holds only
// the DialogHost that EldeTra uses: a host named by Identifier, Show() to put content over that
// host's window modally, and CloseDialogCommand whose parameter becomes the result of Show().
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public class DialogHost : ContentControl
    {
        private static readonly List<DialogHost> LoadedHosts = new List<DialogHost>();

        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand("CloseDialog", typeof(DialogHost));

        public static readonly DependencyProperty IdentifierProperty =
            DependencyProperty.Register("Identifier", typeof(object), typeof(DialogHost));

        public object Identifier
        {
            get { return GetValue(IdentifierProperty); }
            set { SetValue(IdentifierProperty, value); }
        }

        public DialogHost()
        {
            Loaded += (s, e) => LoadedHosts.Add(this);
            Unloaded += (s, e) => LoadedHosts.Remove(this);
        }

        public static Task<object> Show(object content, object dialogIdentifier)
        {
            var host = LoadedHosts.FirstOrDefault(x => Equals(x.Identifier, dialogIdentifier));
            if (host == null)
            {
                throw new System.InvalidOperationException("No loaded DialogHost has the identifier " + dialogIdentifier);
            }

            var completion = new TaskCompletionSource<object>();
            object result = null;
            // Shows the content in a separate owned window, unlike the library, which draws it as
            // an overlay inside the DialogHost itself.
            var dialog = new Window
            {
                Content = content,
                Owner = Window.GetWindow(host),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStyle = WindowStyle.ToolWindow,
                ShowInTaskbar = false
            };
            dialog.CommandBindings.Add(new CommandBinding(CloseDialogCommand, (s, e) =>
            {
                result = e.Parameter;
                dialog.Close();
            }));
            dialog.Closed += (s, e) => completion.TrySetResult(result);
            host.Dispatcher.BeginInvoke(new System.Action(() => dialog.ShowDialog()));
            return completion.Task;
        }
    }
}
