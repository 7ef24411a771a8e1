/*
 * Checkbox parameter bound to one SbasUsage flag, which SbasUsageConfiguration reads back through
 * Usage to build the combined usage value; the constructor only picks the display text for that
 * flag.
 */
using System;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Ublox
{
    public class SbasUsageParameter : CheckboxConfigurationParameter
    {
        public SbasUsage Usage { get; }

        public SbasUsageParameter(ReceiverConfiguration parent, SbasUsage usage): base(parent, null, false, "ON", "OFF")
        {
            Usage = usage;
            // None gets no display text, and any value other than the four handled throws
            // ArgumentOutOfRangeException at construction.
            switch (Usage)
            {
                case SbasUsage.Range:
                    DisplayName = Resources.Ranging;
                    Description = Resources.RangingDescription;
                    break;
                case SbasUsage.DiffCorr:
                    DisplayName = Resources.DifferentialCorrections;
                    Description = Resources.DifferentialCorrectionsDescription;
                    break;
                case SbasUsage.Integrity:
                    DisplayName = "Integrity";
                    Description = "Use SBAS Integrity Information";
                    break;
                case SbasUsage.None:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
