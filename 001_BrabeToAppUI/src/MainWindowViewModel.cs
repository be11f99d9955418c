using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
namespace BrabeTo.App.UI
{
    public class MainWindowViewModel
    {
        public BootstrapperModel Model { get; }

        /// <summary>
        /// The window's handle: the parent window of the install.
        /// </summary>
        public IntPtr Hwnd { get; set; }

        public MainWindowViewModel(BootstrapperModel model)
        {
            Model = model;
        }

        /// <summary>
        /// Without the full UI (silent, passive or embedded run), installs unattended: detect, plan
        /// the command's action, apply it, then shut the dispatcher down so that the engine quits.
        /// </summary>
        public void CheckSilent()
        {
            var bootstrapper = Model.Bootstrapper;
            if (bootstrapper.Command.Display == Display.Full)
                return;
            // The engine plans from the package states a detect found, so detect comes first.
            bootstrapper.DetectComplete += (sender, e) => bootstrapper.Engine.Plan(bootstrapper.Command.Action);
            bootstrapper.PlanComplete += (sender, e) => bootstrapper.Engine.Apply(Hwnd);
            bootstrapper.ApplyComplete += (sender, e) =>
            {
                Model.FinalResult = e.Status;
                bootstrapper.Dispatcher.InvokeShutdown();
            };
            bootstrapper.Engine.Detect();
        }
    }
}
