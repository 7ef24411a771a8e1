using ELBELIA.Gnss.Plugin.Properties;
using System;
using System.Linq;

namespace ELBELIA.Gnss.Plugin
{
    /// <summary>
    /// Defines the known receiver types that are displayed to the user.
    /// This list may be shortened as receiver support is added to this API.
    /// For example, we may track <see cref="Generic"/>, <see cref="PerformanceNmea"/>,
    /// and <see cref="Auto"/> and then add support for specific receivers
    /// later and simply communicate to the grower
    /// they need to have been set up by the device manufacturer or another specialist.
    /// Generic is the default value (0), so an unassigned ReceiverType means Generic, not Auto.
    /// </summary>
    public enum ReceiverType
    {
        /// <summary>
        /// A generic receiver. The actual receiver type is resolved to what's specified in the setup-module from the module library.
        /// </summary>
        Generic,

        /// <summary>
        /// A generic NMEA performance receiver.
        /// </summary>
        PerformanceNmea,

        /// <summary>
        /// Automatically determine which receiver type is connected. This will be
        /// helpful if for instance the grower is shifting between receivers but
        /// wants to be able to use this API with his canned data sources.
        /// </summary>
        Auto,

        /// <summary>
        /// A Hemisphere receiver.
        /// </summary>
        Hemisphere,

        /// <summary>
        /// A u-blox receiver.
        /// </summary>
        Ublox,

        /// <summary>
        /// A NovAtel OEM6 receiver.
        /// </summary>
        NovatelOem6
        
    }

    /// <summary>
    /// Supplies display text and visibility for each receiver type; a value outside the enum throws
    /// instead of falling back.
    /// </summary>
    public class ReceiverTypePickList : EnumPickListValueFormatter<ReceiverType>
    {
        protected override string GetDisplayValue(ReceiverType enumValue)
        {
            // The vendor types use literal text instead of resources, so only the first three are
            // localized.
            return enumValue switch
            {
                ReceiverType.Generic => Resources.Generic,
                ReceiverType.PerformanceNmea => Resources.PerformanceNMEA,
                ReceiverType.Auto => Resources.Auto,
                ReceiverType.Hemisphere => "Hemisphere",
                ReceiverType.Ublox => "Ublox",
                ReceiverType.NovatelOem6 => "Novatel OEM6/AgLeader 6500",
                _ => throw new ArgumentOutOfRangeException(nameof(enumValue), enumValue, null)
            };
        }

        /// <summary>
        /// Only Generic and PerformanceNmea are shown; the other values stay defined but are hidden
        /// from the list.
        /// </summary>
        protected override bool OnShouldBeDisplayed(ReceiverType arg)
        {
            return arg switch
            {
                ReceiverType.Generic => true,
                ReceiverType.PerformanceNmea => true,
                ReceiverType.Auto => false,
                ReceiverType.Hemisphere => false,
                ReceiverType.Ublox => false,
                ReceiverType.NovatelOem6 => false,
                _ => throw new ArgumentOutOfRangeException(nameof(arg), arg, null)
            };
        }
    }
}
