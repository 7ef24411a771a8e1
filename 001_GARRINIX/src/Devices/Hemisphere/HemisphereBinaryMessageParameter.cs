/*
 * Represents one Hemisphere binary message as an ON/OFF checkbox. Its Value identifies the message
 * when BinaryMessagesConfiguration matches JSHOW replies and builds JBIN commands. The label is
 * the enum member's name, and the description comes from localized resources.
 */
using System;
using GARRINIX.Devices.Configurations;

namespace GARRINIX.Devices.Hemisphere
{
    internal class HemisphereBinaryMessageParameter : CheckboxConfigurationParameter
    {
        public HemisphereBinaryMessageParameter(BinaryMessagesConfiguration parent, HemisphereBinaryMessages value)
            : base(parent, null, false, "ON", "OFF")
        {
            Value = value;
            DisplayName = Value.ToString();
            // Handler gets no description. Any member without a case throws
            // ArgumentOutOfRangeException at construction.
            switch (value)
            {
                case HemisphereBinaryMessages.Bin1:
                    Description = Properties.Resources.Bin1Description;
                    break;
                case HemisphereBinaryMessages.Bin65:
                    Description = Properties.Resources.Bin65Description;
                    break;
                case HemisphereBinaryMessages.Bin66:
                    Description = Properties.Resources.Bin66Description;
                    break;
                case HemisphereBinaryMessages.Bin76:
                    Description = Properties.Resources.Bin76Description;
                    break;
                case HemisphereBinaryMessages.Bin95:
                    Description = Properties.Resources.Bin95Desciption;
                    break;
                case HemisphereBinaryMessages.Bin96:
                    Description = Properties.Resources.Bin96Description;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("value", value, null);
                case HemisphereBinaryMessages.Handler:
                    break;
            }
        }

        /// <summary>
        /// Set once in the constructor and never changed afterwards.
        /// </summary>
        public HemisphereBinaryMessages Value { get; }
    }
}
