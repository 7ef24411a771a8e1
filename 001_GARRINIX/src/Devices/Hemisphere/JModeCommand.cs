/*
 * Builds JMODE commands that switch one named receiver mode on or off, and describes each mode as
 * a checkbox setting. JModeCommand puts the upper-case mode name into both its id and its text. It
 * rewrites the YES/NO argument whenever IsDisabled changes, including when a reply field reports
 * YES or NO. JModeParameter maps each JMode to display text from the resources and keeps the mode
 * as its value.
 */
namespace GARRINIX.Devices.Hemisphere
{
    using System;
    using SELVEREN.Common.Logging;
    using GARRINIX.Devices.Configurations;
    using GARRINIX.Properties;

    internal class JModeCommand : HemisphereAsciiCommand
    {
        public const string JModePrefix = "JMODE";
        private readonly JMode _mode;
        private bool _isDisabled;

        /// <summary>
        /// For example, JMode.Tunnel gives id "JMODE,TUNNEL" and text "$JMODE,TUNNEL,YES\r\n", so
        /// each mode is a distinct command that starts out enabled.
        /// </summary>
        public JModeCommand(JMode mode)
            : base("JMODE," + mode.ToString().ToUpperInvariant(),
                "$JMODE," + mode.ToString().ToUpperInvariant() + ",YES\r\n")
        {
            _mode = mode;
            FixedResponse = "$>\r\n";
        }

        public bool IsDisabled
        {
            get { return _isDisabled; }
            // True writes NO and false writes YES into the command text, keeping the mode name
            // from construction.
            set
            {
                _isDisabled = value;
                string str;
                if (_isDisabled)
                {
                    str = "NO";
                }
                else
                {
                    str = "YES";
                }

                UpdateCommand("$JMODE," + _mode.ToString().ToUpperInvariant() + "," + str + "\r\n");
            }
        }

        /// <summary>
        /// Fluent form for chaining after construction.
        /// </summary>
        public JModeCommand AsDisabled()
        {
            IsDisabled = true;
            return this;
        }

        /// <summary>
        /// Matching is case-sensitive; any other field leaves IsDisabled as it was but is still
        /// accepted.
        /// </summary>
        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            if (fieldData == "YES")
            {
                IsDisabled = false;
            }
            else if (fieldData == "NO")
            {
                IsDisabled = true;
            }

            return true;
        }
    }

    internal class JModeParameter : CheckboxConfigurationParameter
    {
        public JModeParameter(ModeConfiguration parent, JMode value)
            : base(parent, null, false, "ON", "OFF")
        {
            // Value is assigned before the switch so that the display text follows the given mode.
            Value = value;

            switch (Value)
            {
                case JMode.Base:
                    DisplayName = Resources.Base;
                    Description = Resources.BaseDescription;
                    break;
                case JMode.FixLoc:
                    DisplayName = Resources.FixLocMode;
                    Description = Resources.FixLocModeDescription;
                    break;
                case JMode.Forest:
                    DisplayName = Resources.Forest;
                    Description = Resources.ForestModeDescription;
                    break;
                case JMode.GloFix:
                    DisplayName = Resources.GlofixMode;
                    Description = Resources.GloFixModeDescription;
                    break;
                // GloOff and GpsOnly share the GPS-only text.
                case JMode.GloOff:
                case JMode.GpsOnly:
                    DisplayName = Resources.GpsOnlyMode;
                    Description = Resources.GpsOnlyModeDescription;
                    break;
                case JMode.L1Only:
                    DisplayName = Resources.L1OnlyMode;
                    Description = Resources.L1OnlyModeDescription;
                    break;
                case JMode.Mixed:
                    DisplayName = Resources.MixedMode;
                    Description = Resources.MixedModeDescription;
                    break;
                case JMode.NullNmea:
                    DisplayName = Resources.NullNmeaMode;
                    Description = Resources.NULLNmeaModeDescription;
                    break;
                case JMode.SbasNoRtk:
                    DisplayName = Resources.SBASNoRtkMode;
                    Description = Resources.SBASNoRtkDescription;
                    break;
                case JMode.SbasR:
                    DisplayName = Resources.SbasRanging;
                    Description = Resources.SBASRangingDescription;
                    break;
                case JMode.SureTrack:
                    DisplayName = Resources.SureTrack;
                    Description = Resources.SureTrackDescription;
                    break;
                case JMode.TimeKeep:
                    DisplayName = Resources.NMEATimeKeep;
                    Description = Resources.NmeaTimeKeepDescription;
                    break;
                case JMode.Tunnel:
                    DisplayName = Resources.TunnelMode;
                    Description = Resources.TunnelModeDescription;
                    break;
                // A JMode member with no case here throws, so a new mode needs an entry before it
                // can be shown.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Set only in the constructor.
        /// </summary>
        public JMode Value { get; }
    }
}
