using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Devices;
using ELBELIA.Gnss.Plugin.ViewModels;
using ELBELIA.Gnss.Plugin.Properties;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Alta.Map;
using DorneBex.Mvvm;

namespace ELBELIA.Gnss.Plugin;

/// <summary>
/// Provides the Field Layout button for the GNSS plug-in.
/// </summary>
public sealed class FieldLayoutMainMenuButtonProvider : IMainMenuButtonProvider
    {
        private readonly IMapProjectManager _mapProjectManager;
        private readonly IDevicePluginProviderFacade<IDevice> _devicePluginProviderFacade;
        private readonly ILoggerFactory _loggerFactory;
        private readonly bool _showFieldLayoutButton;

        private IEnumerable<MainMenuButton> _buttons;

        /// <summary>
        /// Initializes a new instance of the <see cref="FieldLayoutMainMenuButtonProvider"/> class.
        /// </summary>
        /// <param name="mapProjectManager">
        /// Provides management functionality for PflowXL map projects.
        /// </param>
        /// <param name="devicePluginProviderFacade">
        /// A facade for device devicePluginProviderFacade used to determine whether the Field Layout button is enabled.
        /// </param>
        /// <param name="loggerFactory">
        /// A factory used to create loggers for the buttons.
        /// </param>
        /// <param name="showFieldLayoutButton">
        /// True to add the Field Layout button.
        /// </param>
        public FieldLayoutMainMenuButtonProvider(IMapProjectManager mapProjectManager, IDevicePluginProviderFacade<IDevice> devicePluginProviderFacade, ILoggerFactory loggerFactory, bool showFieldLayoutButton = true)
        {
            _mapProjectManager = mapProjectManager ?? throw new ArgumentNullException(nameof(mapProjectManager));
            _devicePluginProviderFacade = devicePluginProviderFacade ?? throw new ArgumentNullException(nameof(devicePluginProviderFacade));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            _showFieldLayoutButton = showFieldLayoutButton;
        }

        /// <inheritdoc/>
        /// <param name="parent">The view model for the main menu.</param>
        public async Task OnLoad(IMainMenuViewModel parent)
        {
            // Buttons is built once per load. _buttons keeps the same list so Dispose can release
            // what was handed out.
            Buttons = CreateButtons();
            _buttons = Buttons;
            // Listeners are notified only after Buttons is assigned, so a handler reading Buttons
            // sees the new list.
            await ButtonsChanged.InvokeAsync(this, null);
        }

        /// <inheritdoc/>
        public IReadOnlyList<MainMenuButton> Buttons { get; private set; } = null!;

        /// <inheritdoc/>
        public event EventHandler<AsyncEventArgs>? ButtonsChanged;

        /// <inheritdoc/>
        public void Dispose()
        {
            // The null check lets Dispose run before OnLoad or run twice without failing. Nulling
            // the field afterwards keeps the buttons from being disposed a second time.
            if (_buttons is not null)
            {
                foreach (MainMenuButton button in _buttons)
                {
                    button.Dispose();
                }

                _buttons = null!;
            }
        }

        private IReadOnlyList<MainMenuButton> CreateButtons()
        {
            List<MainMenuButton> buttons = new();

            // When showFieldLayoutButton is false the list is empty rather than null, and the
            // provider still raises ButtonsChanged.
            if (_showFieldLayoutButton)
            {
                buttons.Add(new FieldLayoutButton(_mapProjectManager, _devicePluginProviderFacade, _loggerFactory));
            }

            return buttons;
        }
    }

internal class FieldLayoutButton : MainMenuButton
{
    /// <summary>
    /// Fixed name and id, so every click and every session resolves to the same map project. The
    /// name also serves as the button's key passed to the base class.
    /// </summary>
    private static readonly MapProjectIdentifier FieldLayoutMapIdentifier = new(
        "FieldLayout",
        "1A46D4F5-A285-4BD3-9718-9D094F4B24EB");

    private readonly IMapProjectManager _mapProjectManager;
    private readonly IDevicePluginProviderFacade<IDevice> _devicePluginProviderFacade;


    /// <summary>
    /// Initializes a new instance of the <see cref="FieldLayoutButton"/> class.
    /// </summary>
    /// <param name="mapProjectManager">
    /// Provides management functionality for PflowXL map projects.
    /// </param>
    /// <param name="devicePluginProviderFacade">
    /// A facade for device devicePluginProviderFacade used to determine whether the Field Layout button is enabled.
    /// </param>
    /// <param name="loggerFactory">
    /// A factory used to create loggers for the view model.
    /// </param>
    public FieldLayoutButton(IMapProjectManager mapProjectManager, IDevicePluginProviderFacade<IDevice> devicePluginProviderFacade, ILoggerFactory loggerFactory) 
        : base(FieldLayoutMapIdentifier.Name, loggerFactory)
    {
        _mapProjectManager = mapProjectManager ?? throw new ArgumentNullException(nameof(mapProjectManager));
        _devicePluginProviderFacade = devicePluginProviderFacade ?? throw new ArgumentNullException(nameof(devicePluginProviderFacade));

        Icon = ButtonIcons.MoreActions;
        DisplayName = ELBELIA.Gnss.Plugin.Properties.Resources.FieldLayout;
    }

    /// <inheritdoc/>
    protected override Task OnClick()
    {
        return ShowFieldLayout();
    }

    /// <inheritdoc/>
    protected override bool CanClick()
    {
        return CanShowFieldLayout();
    }

    private bool CanShowFieldLayout()
    {
        // The button stays disabled until at least one device interface is enabled. An empty
        // sequence means no positioning source is available for the wizard.
        if (!_devicePluginProviderFacade.EnabledInterfaces.Any())
        {
            return false;
        }

        return true;
    }

    private async Task ShowFieldLayout()
    {
        FieldABLineWizardMessage msg = new FieldABLineWizardMessage();
        
        var gnssMap = await _mapProjectManager.GetMap(FieldLayoutMapIdentifier);
        if (gnssMap is null)
        {
            // Creates the map only when GetMap returns null, so a second click reuses the existing
            // map. The 1x1 size with a plot at position 1,1 and zero alley length gives the
            // smallest map, since it only hosts the wizard.
            await _mapProjectManager.CreateNewMap(new CreateMapRequest(new MapInfo(FieldLayoutMapIdentifier.Name, new MapSize(1, 1),
                new PlotPosition(1, 1))
            { AlleyLength = 0 })
            { ProjectId = FieldLayoutMapIdentifier.Id });
        }

        // The map must exist before activation, so this runs after the optional creation in both
        // paths.
        await _mapProjectManager.ActivateMap(FieldLayoutMapIdentifier, SubMapIdentifier.None);
        
        // Registers the deactivation before Show is awaited, so the map is released whenever the
        // wizard is hidden. A later click activates it again.
        msg.AfterHidden(async _ =>
        {
            await _mapProjectManager.DeactivateMap();
        });
        
        // Set before Show so the wizard opens in field layout mode.
        msg.IsFieldLayout = true;
        await msg.Show();
    }
}
