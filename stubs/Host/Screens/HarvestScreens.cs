// Stand-in for the host program's harvest-screen services a plugin uses: the combine observation manager and its
// observation button (ELBELIA.Alta.Plugins), which show the traits observed by hand before or after a plot is
// harvested (ELBELIA.Alta.Map.TraitCollectionTime), and the message the harvest screen sends before it closes
// (ELBELIA.Alta.Messaging.HarvestExitPendingMessage). Dialogs go through the host's screen navigation (headless
// in tests and the start). Called members only.
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.Map;

namespace ELBELIA.Alta.Map
{
    /// <summary>When a hand-observed trait is taken: before the plot is harvested or after.</summary>
    public enum TraitCollectionTime
    {
        PreHarvest,
        PostHarvest
    }
}

namespace ELBELIA.Alta.Plugins
{
    /// <summary>The harvest screen's observation popups.</summary>
    public interface ICombineObservationManager
    {
        /// <summary>Whether the host shows the observation popup itself for each plot.</summary>
        bool IsAutomaticObservationPopupEnabled { get; set; }

        /// <summary>The button that opens the observation dialog; null outside harvest.</summary>
        CombineObservationButton? CombineObservationButton { get; }
    }

    public class CombineObservationManager : ICombineObservationManager
    {
        public bool IsAutomaticObservationPopupEnabled { get; set; } = true;

        public CombineObservationButton? CombineObservationButton { get; set; } = new();
    }

    /// <summary>Opens the dialog in which the operator enters the hand-observed traits of plots.</summary>
    public class CombineObservationButton
    {
        /// <summary>The map's traits observed before harvest.</summary>
        public IList<Trait> PreHarvestTraits { get; } = new List<Trait>();

        /// <summary>The map's traits observed after harvest.</summary>
        public IList<Trait> PostHarvestTraits { get; } = new List<Trait>();

        public bool HasPreHarvestTraits => PreHarvestTraits.Count > 0;

        public bool HasPostHarvestTraits => PostHarvestTraits.Count > 0;

        /// <summary>Shows the observation dialog for the plots; the message tells when it is hidden.</summary>
        public async Task<IScreenChangeMessage> ShowDialog(IReadOnlyList<PlotPosition> plots, TraitCollectionTime collectionTime)
        {
            var traits = collectionTime == TraitCollectionTime.PreHarvest ? PreHarvestTraits : PostHarvestTraits;
            var message = new CombineObservationMessage(new CombineObservationViewModel(plots, collectionTime, traits.ToList()));
            await message.Show().ConfigureAwait(false);
            return message;
        }
    }

    /// <summary>The observation dialog: the plots and the traits to enter for them.</summary>
    public class CombineObservationViewModel : ViewModelBase
    {
        public CombineObservationViewModel(IReadOnlyList<PlotPosition> plots, TraitCollectionTime collectionTime, IReadOnlyList<Trait> traits)
        {
            Plots = plots;
            CollectionTime = collectionTime;
            Traits = traits;
        }

        public IReadOnlyList<PlotPosition> Plots { get; }

        public TraitCollectionTime CollectionTime { get; }

        public IReadOnlyList<Trait> Traits { get; }
    }

    public class CombineObservationMessage : ScreenChangeMessage<CombineObservationViewModel>
    {
        public CombineObservationMessage(CombineObservationViewModel viewModel)
            : base(viewModel, ELBELIA.Alta.ViewModels.MirusViewContext.Harvest)
        {
            Type = ScreenRequestType.ShowModalScreen;
        }
    }
}

namespace ELBELIA.Alta.Messaging
{
    /// <summary>
    /// Sent (through the weak-reference messenger) when the harvest screen is about to close; the screen waits for
    /// the work the recipients hand to <see cref="AsyncEventArgs.HandleAsync(Func{Task})" />.
    /// </summary>
    public class HarvestExitPendingMessage : AsyncEventArgs
    {
    }
}
