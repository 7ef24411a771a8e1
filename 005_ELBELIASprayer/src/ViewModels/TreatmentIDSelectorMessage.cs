/*
 * Message that opens the treatment ID selector lightbox and ties it to
 * SprayTreatmentIDSelectorViewModel. TreatmentId names the id to preselect. SelectedTreatmentId
 * receives the item confirmed with OK.
 */
using ELBELIA.Alta.Map;
using ELBELIA.Sprayer.Views;
using Mvvm.Overlay.Lightboxes;

namespace ELBELIA.Sprayer.ViewModels
{
    /// <summary>
    ///     Lightbox message for selecting a spray treatment ID
    /// </summary>
    public class TreatmentIDSelectorMessage: LightboxMessage<TreatmentIDSelectorLightbox>
    {
        public TreatmentIDSelectorMessage()
        {
            ViewModelType = typeof(SprayTreatmentIDSelectorViewModel);
        }


        public IdentifierViewModel SelectedTreatmentId { get; set; }
        public string TreatmentId { get; set; }
    }
}
