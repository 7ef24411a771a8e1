/*
 * Supplies sprayer map providers to the spatial screen and tidies its attribute list.
 * GetRankedSpatialProvider answers only trait attributes whose name contains "ActiveTreatment_",
 * returning a cached or newly created SprayerSpatialProvider at rank 0. Other attributes get no
 * provider, at rank int.MaxValue. Initialize hooks the view model's PropertyChanged so that each
 * new attribute list drops identifier entries that duplicate a trait's display name. Dispose
 * disposes every cached provider and unhooks that handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Spatial;
using DorneBex.Core;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using DotNext.Threading;
namespace ELBELIA.Sprayer;

[Injectable(InjectAs.Transient)]
public sealed class SprayerSpatialServices(
	Device.ISprayerDevice sprayer,
	Maps.ISprayerMapProvider sprayerMapProvider,
	Alta.Storage.Map.IMapStorageAccess mapStorage,
	IAsyncDispatcher dispatcher,
	ILoggerFactory loggerFactory)
	: ISpatialScreenServiceProvider, IDisposable
{
	private readonly Device.ISprayerDevice _sprayer = sprayer ?? throw new ArgumentNullException(nameof(sprayer));
	private readonly Maps.ISprayerMapProvider _sprayerMapProvider = sprayerMapProvider ?? throw new ArgumentNullException(nameof(sprayerMapProvider));
	private Alta.Storage.Map.IMapStorageAccess _mapStorage = mapStorage ?? throw new ArgumentNullException(nameof(mapStorage));
	private readonly IAsyncDispatcher _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
	private readonly ILoggerFactory _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
	/// <summary>
	/// Holds the providers created here; this instance owns them and disposes them in Dispose.
	/// </summary>
	private readonly List<ISpatialProvider> _providers = [];
	private ISpatialScreenViewModel? _viewModel;

    public void Dispose()
	{
	    foreach (var provider in _providers)
	    {
	        provider.Dispose();
	    }
	    _providers.Clear();

	    if (_viewModel is not null)
	    {
	        _viewModel.PropertyChanged -= WhenSpatialSettingsViewModelSettingsChanged;
        }
	}

	/// <summary>
	/// Adds no attributes of its own; providers are offered only for attributes the screen already
	/// lists.
	/// </summary>
	public Task<IEnumerable<SpatialAttribute>> GetSpatialAttributes()
	{
		return Task.FromResult(Enumerable.Empty<SpatialAttribute>());
	}
	
	public void Initialize(ISpatialScreenViewModel viewModel)
	{
	    _viewModel = viewModel;
	    _viewModel.PropertyChanged += WhenSpatialSettingsViewModelSettingsChanged;

        // Cleans a list that is already present; later lists arrive through the PropertyChanged
        // handler.
        if (_viewModel.Attributes is not null)
	    {
          RemoveDuplicateTreatmentIdentifiers();
	    }
	}
	
    public async Task<SpatialProviderResult> GetRankedSpatialProvider(SpatialAttribute spatialAttribute)
	{
		int rank = int.MaxValue;

		if (spatialAttribute.SpatialAttributeType == SpatialAttributeType.Trait)
		{
			var trait = (Trait)spatialAttribute.Attribute;
			if (trait.Name.Contains("ActiveTreatment_"))
			{
				rank = 0;
				
			    // Reuses a provider with an equal attribute, so one attribute never gets two
			    // providers with duplicate event subscriptions.
			    foreach (var provider in _providers.OfType<SprayerSpatialProvider>())
			    {
			        if (provider.SpatialAttribute.Equals(spatialAttribute))
			            return new SpatialProviderResult(provider, rank);
			    }
			    
				var newProvider = await SprayerSpatialProvider.Create(_sprayer, spatialAttribute, _mapStorage, _sprayerMapProvider, _dispatcher, _loggerFactory);
				_providers.Add(newProvider);
				return new SpatialProviderResult(newProvider, rank);
			}
		}

		return new SpatialProviderResult(null, rank);
	}
	
	/// <summary>
	/// Handlers added here are discarded, so this event never fires.
	/// </summary>
	public event EventHandler<AsyncEventArgs> InvalidateSpatialAttributes { add { } remove { } }

	private void RemoveDuplicateTreatmentIdentifiers()
	{
	    var attributesList = new List<SpatialAttributeViewModel>(_viewModel.Attributes!);

        var traitDisplayNames = attributesList
            .Where(a => a.SpatialAttribute.SpatialAttributeType == SpatialAttributeType.Trait)
            .Select(t => t.DisplayName);

        // Example: if a trait and an identifier share the display name "X", only the trait
        // remains.
        var numRemovedElements = attributesList.RemoveAll(a => 
            a.SpatialAttributeType == SpatialAttributeType.Identifier && 
            traitDisplayNames.Contains(a.DisplayName));

        // Assigns only when something was removed. If the setter raises PropertyChanged, the
        // re-entry removes nothing and stops there.
        if (numRemovedElements > 0)
        {
            _viewModel.Attributes = attributesList;
        }
	}

	private void WhenSpatialSettingsViewModelSettingsChanged(object? sender, PropertyChangedEventArgs e)
	{
	    // Reacts only to changes of Attributes, and only when the new list is not null.
	    if (nameof(_viewModel.Attributes).Equals(e.PropertyName) && _viewModel.Attributes is not null)
	    {
	        RemoveDuplicateTreatmentIdentifiers();
	    }
	}
}
