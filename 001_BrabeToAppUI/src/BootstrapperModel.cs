namespace BrabeTo.App.UI
{
    /// <summary>
    /// What the view model works on: the bootstrapper and the result the engine quits with.
    /// </summary>
    public class BootstrapperModel
    {
        public Bootstrapper Bootstrapper { get; }

        /// <summary>
        /// The status of the last step of the install (0 until one fails or completes).
        /// </summary>
        public int FinalResult { get; set; }

        public BootstrapperModel(Bootstrapper bootstrapper)
        {
            Bootstrapper = bootstrapper;
        }
    }
}
