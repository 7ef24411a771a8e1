/*
 * Holds the caster connection settings (address, port, username, password and a send-GGA checkbox)
 * as editable configuration parameters, validates them, and copies them to and from a setting
 * store. The accessor properties read the parameters back by position, so their indices depend on
 * the order of the Add calls in the constructor. OnRefresh and the receiver Refresh and Save
 * overrides raise IsValidChanged, so dependent configurations can re-read IsValid. HostAddress and
 * Port turn the stored text into the byte address and port number used for connecting.
 */
using System;
using System.Linq;
using SELVEREN.Common.Core.IO;
using SELVEREN.Common.Core.Units;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;

namespace GARRINIX.Ntrip
{
    public class NtripConfiguration : ReceiverConfiguration, IPersistableConfiguration
    {
        /// <summary>
        /// Keys under which OnPersistData saves each parameter and OnRefresh reads it back; values
        /// saved under an old key are not read after a key changes.
        /// </summary>
        public const string CasterIpSetting = "ntrip_caster";
        /// <summary>
        /// Passed to the base constructor as this configuration's key; NtripMountPointsConfig uses
        /// int.MinValue + 1, so the two keys stay distinct.
        /// </summary>
        public const int NtripConfigurationKey = int.MinValue;
        public const string PasswordSetting = "ntrip_password";
        public const string PortSetting = "ntrip_port";
        public const string SendGgaSetting = "ntrip_gga";
        public const string UsernameSetting = "ntrip_username";
        private readonly ISocketProvider _socketProvider;

        /// <inheritdoc />
        public NtripConfiguration(ISocketProvider socketProvider)
            : base(NtripConfigurationKey)
        {
            _socketProvider = socketProvider;

            DisplayName = Properties.Resources.NTRIPConfiguration;
            // Index order matters: 0 caster, 1 port, 2 username, 3 password, 4 GGA checkbox,
            // matching the casts in the accessor properties below.
            Parameters.Add(new StringConfigurationParameter(this, Properties.Resources.CasterAddress, ValidateCasterAddress));
            Parameters.Add(new StringConfigurationParameter(this, Properties.Resources.Port, ValidateIntValue));
            Parameters.Add(new StringConfigurationParameter(this, Properties.Resources.UsernameCap, ValidateNotEmpty));
            Parameters.Add(new StringConfigurationParameter(this, Properties.Resources.PasswordCap, ValidateNotEmpty));
            Parameters.Add(new CheckboxConfigurationParameter(this, Properties.Resources.SendGGAToCaster, false, "ON", "OFF"));
        }

        public StringConfigurationParameter CasterParameter => (StringConfigurationParameter)Parameters[0];

        /// <summary>
        /// Recomputed on every read, so a host name is parsed or looked up again each time rather
        /// than cached.
        /// </summary>
        public byte[] HostAddress
        {
            get
            {
                var casterAddress = CasterParameter.Value;
                return GetHostAddress(casterAddress);
            }
        }

        /// <summary>
        /// Only string parameters are validated, because OfType skips the checkbox, so the GGA
        /// setting never affects the result.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return Parameters.OfType<StringConfigurationParameter>()
                                 .All(x => x.Validate(x.Value, UnitSystem.Internal));
            }
        }

        public StringConfigurationParameter PasswordParameter => (StringConfigurationParameter)Parameters[3];

        /// <summary>
        /// int.Parse throws if the port text is not an integer; ValidateIntValue is the check that
        /// the port parameter applies to that text.
        /// </summary>
        public int Port => int.Parse(PortParameter.Value);

        public StringConfigurationParameter PortParameter => (StringConfigurationParameter)Parameters[1];

        /// <summary>
        /// When checked the GGA string will be sent to the caster
        /// </summary>
        public CheckboxConfigurationParameter SendGgaParamater => (CheckboxConfigurationParameter)Parameters[4];

        public StringConfigurationParameter UsernameParameter => (StringConfigurationParameter)Parameters[2];

        /// <inheritdoc />
        public void OnPersistData(ISettingStore settingStorage)
        {
            settingStorage.Save(CasterIpSetting, CasterParameter.Value);
            settingStorage.Save(PortSetting, PortParameter.Value);
            settingStorage.Save(UsernameSetting, UsernameParameter.Value);
            settingStorage.Save(PasswordSetting, PasswordParameter.Value);
            // Saved as a bool to match the typed Get<bool> in OnRefresh; the other four settings
            // are stored as text.
            settingStorage.Save(SendGgaSetting, SendGgaParamater.IsChecked);
        }

        /// <inheritdoc />
        public void OnRefresh(ISettingStore settingStore)
        {
            CasterParameter.Value = settingStore.Get(CasterIpSetting);
            PortParameter.Value = settingStore.Get(PortSetting);
            UsernameParameter.Value = settingStore.Get(UsernameSetting);
            PasswordParameter.Value = settingStore.Get(PasswordSetting);
            SendGgaParamater.IsChecked = settingStore.Get<bool>(SendGgaSetting);
            // Raised after all loaded values are in place, so NtripMountPointsConfig re-evaluates
            // IsValid and enables or disables itself from the new values.
            RaiseIsValidChanged();
        }

        /// <summary>
        /// Accepts any text that int.TryParse takes, so negative numbers and zero pass as port
        /// values; null or empty text fails.
        /// </summary>
        public static bool ValidateIntValue(string arg)
        {
            if (!int.TryParse(arg, out _))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Requires exactly four dot-separated parts, each parsing as a byte after the whole string
        /// is trimmed: three parts fail on count, and a part of 256 fails because it is outside
        /// byte range.
        /// </summary>
        public static bool ValidateIPAddress(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg))
            {
                return false;
            }

            if (!arg.Contains("."))
            {
                return false;
            }

            var parts = arg.Trim().Split('.');
            if (parts.Length != 4)
            {
                return false;
            }

            if (parts.Any(x => !byte.TryParse(x, out _)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Whitespace-only text counts as non-empty here, unlike the caster and IP checks, which
        /// use IsNullOrWhiteSpace.
        /// </summary>
        public static bool ValidateNotEmpty(string arg)
        {
            if (string.IsNullOrEmpty(arg))
            {
                return false;
            }

            return true;
        }

        public event EventHandler IsValidChanged;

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

        /// <summary>
        /// Any character that is not a number or a dot marks the text as a host name and sends it
        /// to SocketHelper for resolution. Otherwise each dot-separated part goes through
        /// byte.Parse, which throws on an empty part or a value above 255. The result has one byte
        /// per part, not necessarily four.
        /// </summary>
        private byte[] GetHostAddress(string casterAddress)
        {
            foreach (var c in casterAddress)
            {
                if (!(char.IsNumber(c) || c == '.'))
                {
                    return SocketHelper.GetHostAddress(casterAddress);
                }
            }

            return casterAddress.Split('.').Select(byte.Parse).ToArray();
        }

        private bool ValidateCasterAddress(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg))
            {
                return false;
            }

            if (!arg.Contains("."))
            {
                return false;
            }

            var index = arg.IndexOf('.');
            // Rejects a first dot at the start, at the end, or one character before the end; for
            // example "1.2" fails because its dot is at index 1 of three characters.
            if (index == 0 || index == arg.Length - 1 || index == arg.Length - 2)
            {
                return false;
            }

            // Resolution and parse failures are caught and reported as invalid, and an all-numeric
            // "1.2.3" parses to three bytes and fails the length check.
            try
            {
                var address = GetHostAddress(arg);
                if (address == null || address.Length != 4)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
