/*
 * Supplies the GNSS plugin's settings page: it shows the plugin's name, image, settings and info,
 * builds its panel items, and saves and restores its configuration as text. A configuration is
 * turned into text by serializing the device settings to a temporary file and reading it back.
 * Restoring does the reverse: it writes the text to a file, loads that file into the plugin and
 * saves. The plugin's SettingsChanged is passed on as this provider's own event until Dispose
 * unhooks it. The port detector item writes a detected port and baud rate into the GNSS module and
 * saves.
 */
using ELBELIA.Alta;
using ELBELIA.Alta.Setup;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using DorneBex.Core.IO;
using DorneBex.Mvvm;
using System.Threading.Tasks;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Alta.Views.Controls;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices;
using System.IO;
using System.Collections;
using ELBELIA.Gnss.Plugin.ViewModels;
using AsyncAwaitBestPractices;
using Microsoft.Extensions.DependencyInjection;
using ISettingsProvider = ELBELIA.Devices.DeviceProperties.ISettingsProvider;
using IInfoProvider = ELBELIA.Devices.DeviceProperties.IInfoProvider;

namespace ELBELIA.Gnss.Plugin
{
    public class GnssAttachmentSettingsProvider : IPersistableSettingPanelProvider
    {
        private readonly IGnssPlugin _attachment;
        private readonly ISettingsBuilder _builder;
        private readonly ILoggerFactory _loggerFactory;
        /// <summary>
        /// Built on the first PanelItems read and kept after that; Dispose disposes the items it
        /// holds and sets it back to null.
        /// </summary>
        private IList<ISettingPanelItem> _panelItems;

        // ReSharper disable once MemberCanBePrivate.Global
        public GnssAttachmentSettingsProvider(
            IGnssPlugin attachment,
            IApplicationSettingsProvider applicationSettingsProvider,
            IViewFactory viewFactory,
            IViewModelLocator viewModelLocator,
            ILoggerFactory loggerFactory)
        {
            if (applicationSettingsProvider == null) throw new ArgumentNullException("applicationSettingsProvider");
            if (viewFactory == null) throw new ArgumentNullException("viewFactory");

            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            // The builder keeps the view factory and locator, and GetPanelItems reads them back
            // from it when it creates each item.
            _builder = new SettingsBuilder(this, viewFactory, viewModelLocator, applicationSettingsProvider, loggerFactory);
            _attachment = attachment ?? throw new ArgumentNullException("attachment");
            // This subscription lasts until Dispose(true) removes it; while it is hooked, the
            // plugin holds a reference to this provider.
            _attachment.SettingsChanged += WhenSettingsChange;
        }

        public string DisplayName => _attachment.DisplayName;

        public string ImagePath => _attachment.ImagePath;

        public ISettingsProvider SettingsProvider => _attachment;

        public IInfoProvider InfoProvider => _attachment;

        /// <summary>
        /// The list is fixed at the first read, so a later change to IsEnabled does not add or
        /// remove the NMEA and NTRIP items until Dispose clears the cache.
        /// </summary>
        public IList<ISettingPanelItem> PanelItems => _panelItems ??= GetPanelItems();

        /// <summary>
        /// Raised with a new AsyncEventArgs each time the plugin raises its own SettingsChanged.
        /// </summary>
        public event EventHandler<AsyncEventArgs> SettingsChanged;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // With false nothing is released, because the items and the event subscription are
            // both managed objects.
            if (!disposing)
                return;

            // Dispose the panel items.
            if (_panelItems != null)
            {
                foreach (var item in _panelItems)
                    item.Dispose();
            }

            // Clearing the field means a PanelItems read after disposal builds a new list.
            _panelItems = null;

            // Unhook the settings change event.
            _attachment.SettingsChanged -= WhenSettingsChange;
        }

        /// <summary>
        /// DeviceSettings.Serialize writes to a path, so the text goes through a temporary file;
        /// the using declaration removes the directory only after ReadAllText has run.
        /// </summary>
        public string GetPersistableState()
        {
            using var tempDirectory = TempDirectory.Create();
            var outputFile = tempDirectory.GetFile();

            // Serialize our config file into the output file.
            DeviceSettings.Serialize(outputFile, _attachment, _loggerFactory.CreateLogger<DeviceSettings>());

            // And read the file back in.
            return File.ReadAllText(outputFile);
        }

        /// <summary>
        /// The file must be fully written before LoadSettings reads it, which is why the write is
        /// awaited first.
        /// </summary>
        public async Task RestoreState(string state)
        {
            using var tempDirectory = TempDirectory.Create();
            var outputFile = tempDirectory.GetFile();

            // Write the incoming xml to our configuration file.
            await File.WriteAllTextAsync(outputFile, state);

            // And load it into our attachment.
            _attachment.Manager.LoadSettings(_attachment, outputFile);

            // Saves the loaded values; without this the restored state would exist only in memory.
            await _attachment.SaveSettings();
        }

        private IList<ISettingPanelItem> GetPanelItems()
        {
            // The port detector item is always added, whether or not the plugin is enabled.
            var toReturn = new List<ISettingPanelItem>
            {
                // GNSS port detector setup button.
                new HelpSetupItem(_attachment, _builder.ViewFactory, _builder.ViewModelLocator, _loggerFactory),
            };

            // NMEA console and NTRIP setup require the attachment to be enabled.
            if (_attachment.IsEnabled)
            {
                // This locator comes from the plugin's own service container, and
                // GetRequiredService throws if it is not registered. Each item gets both this
                // locator and the builder's.
                var viewModelLocator = _attachment.Services.GetRequiredService<IViewModelLocator>();
                // NMEA console.
                toReturn.Add(new NmeaConsoleSetupItem(viewModelLocator, _builder.ViewFactory, _builder.ViewModelLocator, _loggerFactory));

                // NTRIP config
                toReturn.Add(new NtripSetupItem(viewModelLocator, _builder.ViewFactory, _builder.ViewModelLocator, _loggerFactory));
            }

            return toReturn;
        }

        /// <summary>
        /// This is an async void event handler, so the work is wrapped in e.HandleAsync and the
        /// plugin's AsyncEventArgs can track the forwarded invocation.
        /// </summary>
        private async void WhenSettingsChange(object sender, AsyncEventArgs e)
        {
            await e.HandleAsync(async () =>
            {
                await SettingsChanged.InvokeAsync(sender, new AsyncEventArgs());
            });
        }
    }

    /// <summary>
    /// A leaf panel item whose view is a launch button that opens the GNSS port detection lightbox.
    /// </summary>
    internal class HelpSetupItem : SettingPanelItem
    {
        private readonly IGnssPlugin _attachment;
        private readonly ILoggerFactory _loggerFactory;

        public HelpSetupItem(IGnssPlugin attachment, IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory)
            : base(viewFactory, viewModelLocator, loggerFactory)
        {
            _attachment = attachment;
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        }

        public override string DisplayName => Properties.Resources.GNSS_Port_Detector;

        public override string Name => Properties.Resources.GNSS_Port_Detector;

        public override bool HasChildren => false;

        /// <summary>
        /// Returns null, which matches HasChildren being false.
        /// </summary>
        protected override List<ISettingPanelItem> GetChildren() => null;

        protected override object OnCreateView()
        {
            var toReturn = ViewFactory.CreateView<ToolboxLaunchButton>();

            // GNSS port detection.
            var portDetection = new GNSSPortDetectionMessage();
            // The callback runs when the detection message is hidden, and that is when its result
            // is read.
            portDetection.AfterHidden(WhenPortDetectionCompletes);

            var vm = new LightboxLaunchViewModel(DisplayName,
                Properties.Resources.Launch_COM_port_detection_tool_to_determine_NMEA_COM_port_,
                Properties.Resources.COM_Port_Detection, portDetection, _loggerFactory.CreateLogger<LightboxLaunchViewModel>(),
                ButtonIcons.ConnectionSettings | ButtonIcons.Empty);
            toReturn.BindViewModel(vm);

            return toReturn;
        }

        /// <summary>
        /// It registers itself again on entry, so each later hide of the same message runs it
        /// again. It sets the port name, then the baud rate, then saves.
        /// </summary>
        private async ValueTask WhenPortDetectionCompletes(GNSSPortDetectionMessage message)
        {
            message.AfterHidden(WhenPortDetectionCompletes);

            var portName = message?.PortName;
            int? baudRate = message?.BaudRate;

            // If no port was detected, nothing is written to the module and nothing is saved.
            if (portName == null)
                return;

            // Because of ConfigureAwait(false), the rest of this method can run off the calling
            // thread.
            await _attachment.GnssModule.GetProperty("PortName").SetValueAsync(portName).ConfigureAwait(false);
            await _attachment.GnssModule.GetProperty("BaudRate").SetValueAsync(baudRate.Value).ConfigureAwait(false);

            await _attachment.SaveSettings();
        }
    }
}
