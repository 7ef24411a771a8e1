/*
 * Turns a GNSS device's current fix, accuracy estimate and speed into captions, display text and
 * WPF brushes on a view model that implements IAccuracySpeedDetail. UpdateSpeedAccuracyDetail is
 * the entry point: it refreshes the accuracy panel first and then the speed panel, and leaves the
 * view model unchanged for a null device. The accuracy path prefers a numeric estimated horizontal
 * error from the device's position, graded into colour bands. It falls back to a fix-type and
 * fix-quality table when there is no position, the fix is invalid or two-dimensional, or no error
 * estimate is present. Speed is shown in miles or kilometres per hour according to the shared
 * DevicePropertyFormatter.DisplayUnits setting, and the methods only write view model properties.
 */
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin.Properties;
using ELBELIA.Gnss.Plugin.Views;
using SELVEREN.Common.Units;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using GARRINIX.Units;
using System;
using System.Windows;
using System.Windows.Media;

namespace ELBELIA.Gnss.Plugin.ViewModels;

/// <summary>
/// Static helpers for the accuracy and speed panels; only UpdateSpeedAccuracyDetail is declared as
/// an extension method, while UpdateBasedOnFix is a public plain static method that callers can use
/// directly.
/// </summary>
public static class AccuracySpeedDetailExtensions
{
    /// <summary>
    /// Chooses caption, text, fill brush and border brush from fix type and fix quality alone, with
    /// no numeric accuracy. Each handled combination assigns all four properties, so no value from
    /// an earlier update is left behind. Any FixType or FixQuality value not listed in a switch
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    public static void UpdateBasedOnFix(IAccuracySpeedDetail vm, FixType fixType, FixQuality fixQuality)
    {
        // An unknown fix type or any Invalid quality is shown as an inaccurate fix in red, with the
        // caption replaced and the formatted fix type and quality joined by a space, for example
        // "Unknown Invalid".
        if (fixType == FixType.Unknown || fixQuality == FixQuality.Invalid)
        {
            // Both enums go through the device property formatters with the current display units,
            // so this text follows the same formatting as the rest of the device properties.
            vm.AccuracyDetailCaption = Resources.Inaccurate_Fix_Detected;
            var fixTypeStringValueProvider = new FixTypePropertyFormatter();
            var fixTypeValue = fixTypeStringValueProvider.GetValueAsString(fixType, DevicePropertyFormatter.DisplayUnits);
            var fixQualityStringValueProvider = new FixQualityPropertyFormatter();
            var fixQualityStringValue = fixQualityStringValueProvider.GetValueAsString(fixQuality, DevicePropertyFormatter.DisplayUnits);
            vm.AccuracyDetail = $"{fixTypeValue} {fixQualityStringValue}";
            vm.AccuracyDetailBrush = Brushes.Red;
            vm.AccuracyDetailBorderBrush = Brushes.Black;
        }
        else
        {
            // For a usable fix the caption is the localised Fix resource, and the text below
            // describes the quality.
            vm.AccuracyDetailCaption = Resources.Fix;
            switch (fixType)
            {
                case FixType.TwoDimensional:
                    // Each fix type maps qualities to the same look, for example GPS gives "GPS -
                    // weak" on orange, DGPS and WAAS both give "DGPS" on forest green with a white
                    // border, RTKFloat is deep sky blue and RTK is dodger blue.
                    switch (fixQuality)
                    {
                        case FixQuality.Invalid:
                            vm.AccuracyDetail = Resources.Invalid;
                            vm.AccuracyDetailBrush = Brushes.Red;
                            vm.AccuracyDetailBorderBrush = Brushes.Black;
                            break;
                        case FixQuality.GPS:
                            vm.AccuracyDetail = "GPS - weak";
                            vm.AccuracyDetailBrush = Brushes.Orange;
                            vm.AccuracyDetailBorderBrush = Brushes.Black;
                            break;
                        case FixQuality.DGPS:
                        case FixQuality.WAAS:
                            vm.AccuracyDetail = "DGPS";
                            vm.AccuracyDetailBrush = Brushes.ForestGreen;
                            vm.AccuracyDetailBorderBrush = Brushes.White;
                            break;
                        // These four qualities show the enum name from ToString, which is not
                        // localised, on black with a white border.
                        case FixQuality.PPS:
                        case FixQuality.DeadReckoning:
                        case FixQuality.Manual:
                        case FixQuality.Simulation:
                            vm.AccuracyDetailBrush = Brushes.Black;
                            vm.AccuracyDetailBorderBrush = Brushes.White;
                            vm.AccuracyDetail = fixQuality.ToString();
                            break;
                        case FixQuality.RTKFloat:
                            vm.AccuracyDetailBrush = Brushes.DeepSkyBlue;
                            vm.AccuracyDetailBorderBrush = Brushes.Black;
                            vm.AccuracyDetail = fixQuality.ToString();
                            break;
                        case FixQuality.RTK:
                            vm.AccuracyDetailBrush = Brushes.DodgerBlue;
                            vm.AccuracyDetailBorderBrush = Brushes.White;
                            vm.AccuracyDetail = fixQuality.ToString();
                            break;

                        // A FixQuality member added later must be added to each of the three inner
                        // switches, or a device reporting it makes the view update throw.
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                    break;
                case FixType.Unknown:
                    vm.AccuracyDetailBrush = Brushes.DarkOrange;
                    vm.AccuracyDetail = fixQuality.ToString();
                    vm.AccuracyDetailBorderBrush = Brushes.Black;
                    break;
                case FixType.ThreeDimensional:
                    switch (fixQuality)
                    {
                        case FixQuality.Invalid:
                            vm.AccuracyDetail = Resources.Invalid;
                            vm.AccuracyDetailBrush = Brushes.Red;
                            vm.AccuracyDetailBorderBrush = Brushes.White;
                            break;
                        case FixQuality.GPS:
                            vm.AccuracyDetail = "GPS - weak";
                            vm.AccuracyDetailBrush = Brushes.Orange;
                            vm.AccuracyDetailBorderBrush = Brushes.Black;
                            break;
                        case FixQuality.DGPS:
                        case FixQuality.WAAS:
                            vm.AccuracyDetail = "DGPS";
                            vm.AccuracyDetailBrush = Brushes.ForestGreen;
                            vm.AccuracyDetailBorderBrush = Brushes.White;
                            break;
                        case FixQuality.PPS:
                        case FixQuality.DeadReckoning:
                        case FixQuality.Manual:
                        case FixQuality.Simulation:
                            vm.AccuracyDetailBrush = Brushes.Black;
                            vm.AccuracyDetail = fixQuality.ToString();
                            vm.AccuracyDetailBorderBrush = Brushes.White;
                            break;
                        case FixQuality.RTKFloat:
                            vm.AccuracyDetailBrush = Brushes.DeepSkyBlue;
                            vm.AccuracyDetailBorderBrush = Brushes.Black;
                            vm.AccuracyDetail = fixQuality.ToString();
                            break;
                        case FixQuality.RTK:
                            vm.AccuracyDetailBrush = Brushes.DodgerBlue;
                            vm.AccuracyDetailBorderBrush = Brushes.White;
                            vm.AccuracyDetail = fixQuality.ToString();
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                    break;
                case FixType.NotAvailable:
                    switch (fixQuality)
                    {
                        case FixQuality.Invalid:
                            vm.AccuracyDetail = Resources.Unknown;
                            vm.AccuracyDetailBrush = Brushes.Red;
                            vm.AccuracyDetailBorderBrush = Brushes.White;
                            break;
                        case FixQuality.GPS:
                            vm.AccuracyDetail = "GPS - weak";
                            vm.AccuracyDetailBrush = Brushes.Orange;
                            vm.AccuracyDetailBorderBrush = Brushes.Black;
                            break;
                        case FixQuality.DGPS:
                        case FixQuality.WAAS:
                            vm.AccuracyDetail = "DGPS";
                            vm.AccuracyDetailBrush = Brushes.ForestGreen;
                            vm.AccuracyDetailBorderBrush = Brushes.White;
                            break;
                        case FixQuality.PPS:
                        case FixQuality.DeadReckoning:
                        case FixQuality.Manual:
                        case FixQuality.Simulation:
                            vm.AccuracyDetailBrush = Brushes.Black;
                            vm.AccuracyDetail = fixQuality.ToString();
                            vm.AccuracyDetailBorderBrush = Brushes.White;
                            break;
                        case FixQuality.RTKFloat:
                            vm.AccuracyDetailBrush = Brushes.DeepSkyBlue;
                            vm.AccuracyDetailBorderBrush = Brushes.Black;
                            vm.AccuracyDetail = fixQuality.ToString();
                            break;
                        case FixQuality.RTK:
                            vm.AccuracyDetailBrush = Brushes.DodgerBlue;
                            vm.AccuracyDetailBorderBrush = Brushes.White;
                            vm.AccuracyDetail = fixQuality.ToString();
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                    break;

                // A FixType member added later must get its own case here for the same reason.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }

    /// <summary>
    /// Runs the accuracy update before the speed update; with a null module both helpers return at
    /// once and nothing on the view model changes.
    /// </summary>
    public static void UpdateSpeedAccuracyDetail(this IAccuracySpeedDetail vm, IGnssDevice? module)
    {
        UpdateAccuracyDetail(vm, module);
        UpdateSpeedDetail(vm, module);
    }

    /// <summary>
    /// Picks mph only for Imperial units; every other setting gives km/h. The number has two
    /// decimals in the current culture, so 12.345 km/h shows as "12.35" followed by the unit's
    /// short string.
    /// </summary>
    private static string GetFormattedSpeedString(Speed speed)
    {
        return DevicePropertyFormatter.DisplayUnits == Units.Imperial
            ? $"{speed.MilesPerHour:0.00} {Unit.MilesPerHour.ToShortString()}"
            : $"{speed.KilometersPerHour:0.00} {Unit.KilometersPerHour.ToShortString()}";
    }

    /// <summary>
    /// Decides whether accuracy is shown as a measured error or as a fix description, and delegates
    /// the writing to UpdateFromAccuracy or UpdateBasedOnFix.
    /// </summary>
    private static void UpdateAccuracyDetail(IAccuracySpeedDetail vm, IGnssDevice? module)
    {
        if (module == null) return;
        var position = module.Position;

        // These checks use the device-level fix type and quality, and a missing position, an
        // invalid quality or a two-dimensional fix always gives the fix table built from those
        // device-level values.
        if (position == null ||
            module.FixQuality == FixQuality.Invalid ||
            module.FixType == FixType.TwoDimensional)
        {
            UpdateBasedOnFix(vm, module.FixType, module.FixQuality);
            return;
        }

        // From here the position's own fix type and quality are used, and they can differ from the
        // device-level values checked above.
        var fixType = position.FixType;
        var fixQuality = position.FixQuality;
        var accuracy = position.Accuracy;

        // Only an accuracy object carrying an estimated horizontal error takes the numeric path;
        // without one the fix table is shown using the position's values.
        if (accuracy != null
            && accuracy.EstimatedHorizontalError.HasValue
            && (accuracy.EstimatedHorizontalError.HasValue || accuracy.LatitudeErrorEstimation.HasValue))
        {
            UpdateFromAccuracy(vm, accuracy);
            return;
        }
        UpdateBasedOnFix(vm, fixType, fixQuality);
    }

    /// <summary>
    /// Throws InvalidOperationException for a null accuracy, or when it has neither an estimated
    /// horizontal error nor a horizontal dilution. The estimated horizontal error wins whenever
    /// both are present.
    /// </summary>
    private static void UpdateFromAccuracy(IAccuracySpeedDetail vm, GnssPositionAccuracy? accuracy)
    {
        if (accuracy == null) throw new InvalidOperationException();
        if (!accuracy.EstimatedHorizontalError.HasValue)
        {
            // we are talking hdop or...
            if (!accuracy.HorizontalDilution.HasValue) throw new InvalidOperationException();
            // HDOP bands: below 1.1 is green, above 1.8 is red, and 1.1 to 1.8 inclusive is black
            // fill with a black border. For example 1.5 displays as "1.50" in the black band.
            vm.AccuracyDetailCaption = "HDOP";
            vm.AccuracyDetail = accuracy.HorizontalDilution.Value.ToString("N2");
            if (accuracy.HorizontalDilution.Value < 1.1)
            {
                vm.AccuracyDetailBrush = MaterialBrush.Green;
                vm.AccuracyDetailBorderBrush = Brushes.White;
            }
            else if (accuracy.HorizontalDilution.Value > 1.8)
            {
                vm.AccuracyDetailBrush = MaterialBrush.Red;
                vm.AccuracyDetailBorderBrush = Brushes.White;
            }
            else
            {
                vm.AccuracyDetailBrush = Brushes.Black;
                vm.AccuracyDetailBorderBrush = Brushes.Black;
            }
        }
        else
        {
            // we are talking eHE...
            vm.AccuracyDetailCaption = "EHE";
            var value = accuracy.EstimatedHorizontalError.Value;
            // The unit conversion metadata comes from the view model's own GnssDevice.GnssModule
            // and not from the module argument, so that object must be set before this path runs.
            var deviceProperty = vm.GnssDevice.GnssModule.GetProperty(() => vm.GnssDevice.GnssModule.EstimatedHorizontalError);
            
            // The text is converted to display units and given the property's short unit suffix,
            // but the colour bands below test the unconverted value.
            vm.AccuracyDetail = deviceProperty.GetConvertedValueAsStringInDisplayUnits(value)
                                + " "
                                + deviceProperty.DevicePropertyUnits.ConvertToDisplayUnitsShort();

            // The bands have exclusive upper limits on the raw value, so the colour does not
            // change with display units. For example 0.2 fails the tests against 0.07 and 0.15 and
            // passes the test against 0.25, which gives green with a black border. Exactly 0.15
            // also falls into that green band.
            if (value < .07)
            {
                vm.AccuracyDetailBrush = Brushes.DeepSkyBlue;
                vm.AccuracyDetailBorderBrush = Brushes.Black;
            }
            else if (value < .15)
            {
                vm.AccuracyDetailBrush = MaterialBrush.BrightGreen;
                vm.AccuracyDetailBorderBrush = Brushes.Black;
            }
            else if (value < .25)
            {
                vm.AccuracyDetailBrush = MaterialBrush.Green;
                vm.AccuracyDetailBorderBrush = Brushes.Black;
            }
            else if (value < .3)
            {
                vm.AccuracyDetailBrush = MaterialBrush.LightGreen;
                vm.AccuracyDetailBorderBrush = Brushes.Black;
            }
            else if (value < .4)
            {
                vm.AccuracyDetailBrush = MaterialBrush.Amber;
                vm.AccuracyDetailBorderBrush = Brushes.Black;
            }
            else if (value < .5)
            {
                vm.AccuracyDetailBrush = Brushes.Orange;
                vm.AccuracyDetailBorderBrush = Brushes.Black;
            }
            else if (value < .8)
            {
                vm.AccuracyDetailBrush = Brushes.DarkOrange;
                vm.AccuracyDetailBorderBrush = Brushes.Black;
            }
            else if (value < 1.0)
            {
                // Only the two worst bands, 0.8 up to 1.0 and 1.0 or more, switch to a white
                // border on the darker fill.
                vm.AccuracyDetailBrush = Brushes.OrangeRed;
                vm.AccuracyDetailBorderBrush = Brushes.White;
            }
            else
            {
                vm.AccuracyDetailBrush = Brushes.Red;
                vm.AccuracyDetailBorderBrush = Brushes.White;
            }
        }
    }

    /// <summary>
    /// Writes the speed caption, text and brush; a null module leaves them untouched.
    /// </summary>
    private static void UpdateSpeedDetail(IAccuracySpeedDetail vm, IGnssDevice? module)
    {
        if (module == null) return;

        // The caption is assigned only when it differs, so repeated updates do not reassign an
        // unchanged value.
        if (vm.SpeedDetailCaption != Resources.Speed)
        {
            vm.SpeedDetailCaption = Resources.Speed;
        }

        var position = module.Position;

        // A missing position or a position without speed shows the Unknown resource in red.
        // Otherwise the brush is set back to black, so a red state from an earlier update does not
        // persist.
        if (position == null || !position.Speed.HasValue)
        {
            vm.SpeedDetail = Resources.Unknown;
            vm.SpeedDetailBrush = MaterialBrush.Red;
        }
        else
        {
            vm.SpeedDetail = GetFormattedSpeedString(position.Speed.Value);
            vm.SpeedDetailBrush = Brushes.Black;
        }
    }
}
