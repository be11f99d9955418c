using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(BrabeTo.App.UI.Bootstrapper))]
namespace BrabeTo.App.UI
{
    /// <summary>
    /// The bootstrapper application the Burn engine loads: it shows the installer's window and
    /// quits the engine when the window's dispatcher shuts down.
    /// </summary>
    public class Bootstrapper : BootstrapperApplication
    {
        /// <summary>
        /// The dispatcher of the window's thread; shutting it down ends Run.
        /// </summary>
        public Dispatcher Dispatcher { get; private set; }

        protected override void Run()
        {
            this.Dispatcher = Dispatcher.CurrentDispatcher;
            var model = new BootstrapperModel(this);
            var window = new MainWindow(new MainWindowViewModel(model));
            window.Show();
            Dispatcher.Run();
            this.Engine.Quit(model.FinalResult);
        }
    }
}
