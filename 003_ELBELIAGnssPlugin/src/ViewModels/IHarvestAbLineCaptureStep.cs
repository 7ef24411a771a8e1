namespace ELBELIA.Gnss.Plugin.ViewModels
{
    /// <summary>
    /// One step of capturing an AB line, giving the view that is shown for it.
    /// </summary>
    public interface IHarvestAbLineCaptureStep
    {
        /// <summary>
        /// The view to show for this step.
        /// </summary>
        object View { get; }

        /// <summary>
        /// Called when this step should be activated.
        /// </summary>
        void OnShow();
    }
}
