/*
 * Registers the concrete spatial field view model, bound to SpatialFieldMessage, as a transient
 * injectable whose constructor only hands its services to the base class. Through the
 * default-provider interface it can produce a new parameterless SpatialFieldMessage when a default
 * screen message is requested.
 */
namespace ELBELIA.Gnss.Plugin.ViewModels
{
    using DorneBex.Core;
    using DorneBex.Mvvm;
    using DorneBex.Mvvm.ViewModel;

    [Injectable(InjectAs.Transient)]
    public sealed class SpatialFieldViewModel : SpatialFieldViewModelBase<SpatialFieldMessage>, IScreenChangeMessageDefaultProvider
    {
        public SpatialFieldViewModel(IGnssPlugin plugin,
            DrivenTrack drivenTrack,
            ELBELIA.Alta.Storage.IMapProjectManager mapProjectManager,
            ELBELIA.Alta.Map.IIdentifierContext identifierContext,
            IAsyncDispatcher dispatcher,
            global::Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
            : base(plugin, drivenTrack, mapProjectManager, identifierContext, dispatcher, loggerFactory)
        {

        }

        IScreenChangeMessage IScreenChangeMessageDefaultProvider.CreateScreenMessage()
        {
            // The public constructor gives the message ViewContext.None and no query to apply.
            return new SpatialFieldMessage();
        }
    }
}
