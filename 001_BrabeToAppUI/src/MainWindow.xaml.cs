/*
 * Hosts the setup window: it hands the view model a native window handle, shuts down the
 * bootstrapper's dispatcher on close, and drags the window on a left-button press.
 */
using System.Windows.Input;
using System.Windows.Interop;
namespace BrabeTo.App.UI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        public MainWindowViewModel ViewModel { get; }

        public MainWindow(MainWindowViewModel viewModel)
        {
            ViewModel = viewModel;
            // EnsureHandle creates the native handle before the window is shown, so the view model
            // already has it during construction.
            viewModel.Hwnd = new WindowInteropHelper(this).EnsureHandle();
            this.InitializeComponent();
            this.Closing += (sender, e) => 
            {
                // Kill the bootstrap without installing anything
                viewModel.Model.Bootstrapper.Dispatcher.InvokeShutdown();
            };
            this.MouseDown += MainWindow_MouseDown;
            // auto install
            viewModel.CheckSilent();
        }

        private void MainWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove works only while the left button is down, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }
    }
}
