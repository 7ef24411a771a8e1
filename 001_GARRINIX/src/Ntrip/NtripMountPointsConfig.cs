/*
 * Lets the user download the caster's mount point list, pick a mount point, and save the pick
 * under its own setting key. It reads host and port from the NtripConfiguration it is given and
 * follows that configuration's IsValidChanged event, so it is enabled only while those connection
 * settings validate. The download button fills the choice list from the source table. Each
 * refresh, save or download raises this class's own IsValidChanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SELVEREN.Common.Core.IO;
using SELVEREN.Common.Core.Units;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;

namespace GARRINIX.Ntrip
{
    public class NtripMountPointsConfig : ReceiverConfiguration, IPersistableConfiguration
    {
        public const string MountPointSetting = "ntrip_mountpoint";
        public const int NtripMountPointsKey = int.MinValue + 1;
        private readonly NtripConfiguration _ntripConfig;
        private readonly ISocketProvider _socketProvider;

        /// <inheritdoc />
        public NtripMountPointsConfig(NtripConfiguration ntripConfig, ISocketProvider socketProvider)
            : base(NtripMountPointsKey)
        {
            _ntripConfig = ntripConfig;
            _socketProvider = socketProvider;
            DisplayName = Properties.Resources.MountPoints;
            // Index order matters: 0 is the download button and 1 is the mount point, which
            // MountPointParameter reads by position.
            Parameters.Add(new ButtonConfigurationParameter(this, Properties.Resources.DownloadMountPoints,
                                                            ButtonConfigurationParameter.New(OnDownloadClicked, Properties.Resources.Download)));
            // Starts with no selectable items; the list is filled only by a download that returns
            // mount points.
            Parameters.Add(new StringConfigurationParameter(this, Properties.Resources.MountPoint, new List<string>(), null));

            // Set once here, then kept in step by OnNtripValidChanged whenever the NTRIP
            // configuration raises IsValidChanged.
            IsEnabled = _ntripConfig.IsValid;
            _ntripConfig.IsValidChanged += OnNtripValidChanged;
        }

        public bool IsValid
        {
            get
            {
                // The mount point is the only string parameter, so validity is just its own check;
                // OfType skips the button.
                return Parameters.OfType<StringConfigurationParameter>()
                                 .All(x => x.Validate(x.Value, UnitSystem.Internal));
            }
        }

        public string SelectedMountPoint => MountPointParameter.Value;

        private StringConfigurationParameter MountPointParameter => (StringConfigurationParameter)Parameters[1];

        /// <inheritdoc />
        public void OnPersistData(ISettingStore settingStorage)
        {
            settingStorage.Save(MountPointSetting, SelectedMountPoint);
        }

        /// <inheritdoc />
        public void OnRefresh(ISettingStore settingStore)
        {
            MountPointParameter.Value = settingStore.Get(MountPointSetting);
            RaiseIsValidChanged();
        }

        public event EventHandler IsValidChanged;

        public void OnNtripValidChanged(object sender, EventArgs e)
        {
            IsEnabled = _ntripConfig.IsValid;
        }

        /// <inheritdoc />
        public override void Refresh(IGnssReceiver receiver)
        {
            RaiseIsValidChanged();
        }

        /// <inheritdoc />
        public override void Save(IGnssReceiver receiver)
        {
            RaiseIsValidChanged();
        }

        /// <summary>
        /// This method will notify subscribers of the event.
        /// </summary>
        protected virtual void RaiseIsValidChanged()
        {
            var handler = IsValidChanged;
            handler?.Invoke(this, EventArgs.Empty);
        }

        private void OnDownloadClicked(IGnssReceiver obj)
        {
            // Each HostAddress read parses or resolves the caster text again, and the four indexes
            // read the address as four bytes.
            obj.Logger.InfoFormatted("Downloading mount points from {0}.{1}.{2}.{3}:{4}", _ntripConfig.HostAddress[0],
                                     _ntripConfig.HostAddress[1], _ntripConfig.HostAddress[2],
                                     _ntripConfig.HostAddress[3], _ntripConfig.Port);
            var sw = Stopwatch.StartNew(); 
            // The stopwatch times this fetch, and it is only stopped and reported when a table
            // comes back.
            var sourceTable = NtripSourceTable.Fetch(_ntripConfig.HostAddress, _ntripConfig.Port, _socketProvider,
                                                     obj.Logger);
            if (sourceTable != null)
            {
                sw.Stop();
                var mountPoints = new List<string>();
                foreach (var stream in sourceTable.Streams)
                {
                    mountPoints.Add(stream.MountPoint);
                }

                if (mountPoints.Count > 0)
                {
                    obj.Logger.InfoFormatted("Downloaded {0} mount points from {1}.{2}.{3}.{4} in {5} ms",
                                             mountPoints.Count,
                                             _ntripConfig.HostAddress[0], _ntripConfig.HostAddress[1],
                                             _ntripConfig.HostAddress[2], _ntripConfig.HostAddress[3],
                                             sw.ElapsedMilliseconds);
                    MountPointParameter.UpdateSelectableItems(mountPoints);
                    // An existing selection is kept; the first downloaded mount point is chosen
                    // only when none is set.
                    if (string.IsNullOrEmpty(SelectedMountPoint))
                    {
                        MountPointParameter.Value = mountPoints.FirstOrDefault();
                    }
                }
            }

            // Raised even when nothing was downloaded, so listeners re-check validity after every
            // click.
            RaiseIsValidChanged();
        }
    }
}
