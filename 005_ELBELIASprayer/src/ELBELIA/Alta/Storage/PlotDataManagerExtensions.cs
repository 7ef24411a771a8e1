/*
 * Converts one device property value into the storage type a trait declares, then writes it either
 * as per-cycle data or as plot-level trait data. Both methods branch on trait.DataType. DBTIME
 * casts the value to DateTime. DBFLOAT and DBINT convert with invariant culture, and DBINT uses a
 * pick-list formatter when the property has one. DBSTRING formats through the property's
 * formatter. A null trait or any other data type writes nothing. Failures are caught and logged
 * field by field, and the plot-level path also raises an error toast.
 */
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices.DeviceProperties;
using SELVEREN.Common.Logging;
using Mvvm.Overlay.Notification;
using System;
using System.ComponentModel;
using System.Globalization;

namespace ELBELIA.Alta.Storage
{
    public static class PlotDataManagerExtensions
    {
        /// <summary>
        /// Writes to cycle storage. The cycle number and subSample (default 0) are folded into one
        /// id by ReservedSettings.GetSubSampleCycleId before every write.
        /// </summary>
        [Localizable(false)]
        public static void SaveCyclePropertyData(this IStorageManager storageManager, ILogger logger, IDeviceProperty property, object? propertyValue, PlotKey plotKey, int cycle, Trait trait, int subSample = 0)
        {
            // This check sits outside the try, so a null trait returns silently with nothing
            // logged.
            if (trait is null)
                return;

            // Repetitive traits are keyed by today's date with a zero time, so values from
            // different days get distinct keys. Non-repetitive traits use null, so every write
            // shares one key per trait and plot.
            DateTime? repId = trait.Repetitive ? DateTime.Today : null;

            try
            {
                if (trait.DataType == DataType.DBTIME)
                {
                    // The value must be a boxed DateTime. A null or any other type throws here,
                    // and the outer catch logs it.
                    storageManager.MapAccess.Storage.SaveCycleData((DateTime)propertyValue!, new TraitDataKey(trait.Name, repId, plotKey), ReservedSettings.GetSubSampleCycleId(cycle, subSample));
                }
                else if (trait.DataType == DataType.DBFLOAT)
                {
                    // Invariant culture means a string such as "1.5" parses as 1.5 whatever the UI
                    // culture is. A null value converts to 0.
                    storageManager.MapAccess.Storage.SaveCycleData(Convert.ToDouble(propertyValue, CultureInfo.InvariantCulture), new TraitDataKey(trait.Name, repId, plotKey), ReservedSettings.GetSubSampleCycleId(cycle, subSample));
                }
                else if (trait.DataType == DataType.DBINT)
                {
                    int? intValue;

                    // A pick-list formatter maps the value to its integer and may return null.
                    // Otherwise Convert.ToInt32 rounds doubles half to even, so 2.5 becomes 2, and
                    // null becomes 0.
                    if (property.Formatter is PickListValueFormatter formatter)
                        intValue = formatter.GetValueAsInt(propertyValue);
                    else
                        intValue = Convert.ToInt32(propertyValue, CultureInfo.InvariantCulture);

                    // A null from the pick-list formatter means nothing is written for this trait.
                    if (intValue is not null)
                        storageManager.MapAccess.Storage.SaveCycleData(intValue.Value, new TraitDataKey(trait.Name, repId, plotKey), ReservedSettings.GetSubSampleCycleId(cycle, subSample));
                }
                else if (trait.DataType == DataType.DBSTRING)
                {
                    string stringValue;

                    try
                    {
                        // Strings pass through unchanged. Other values are formatted in display
                        // units when a formatter exists, and Convert.ToString is used otherwise,
                        // which yields an empty string for null.
                        if (property.Formatter is not null && propertyValue is not string)
                            stringValue = property.Formatter.GetValueAsString(propertyValue, DevicePropertyFormatter.DisplayUnits);
                        else
                            stringValue = Convert.ToString(propertyValue);
                    }
                    catch (Exception e)
                    {
                        // A formatter failure is downgraded to a warning, and the raw ToString
                        // text is still saved.
                        logger.WarnFormatted("Failed to convert property {0} value {1} to string. {2}", property.Name, propertyValue, e.Message);
                        stringValue = Convert.ToString(propertyValue);
                    }

                    storageManager.MapAccess.Storage.SaveCycleData(stringValue, new TraitDataKey(trait.Name, repId, plotKey), ReservedSettings.GetSubSampleCycleId(cycle, subSample));
                }
            }
            catch (Exception e)
            {
                // Each piece of context goes on its own error line, and null plotKey, trait or
                // repId are printed as empty text.
                logger.ErrorFormatted("Failed to save cycle data for {0} property", property.DisplayName);
                logger.ErrorFormatted("Value: {0}", propertyValue is not null ? propertyValue.ToString() : string.Empty);
                logger.ErrorFormatted("Plot Key: {0}", plotKey is not null ? plotKey.ToString() : string.Empty);
                logger.ErrorFormatted("Cycle: {0}", cycle);
                logger.ErrorFormatted("SubSample: {0}", subSample);
                logger.ErrorFormatted("Trait: {0}", trait is not null ? trait.ToString() : string.Empty);
                logger.ErrorFormatted("RepId: {0}", repId is not null ? repId.Value.ToShortDateString() : string.Empty);
                logger.Error("Exception to follow");
                logger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Same conversions as SaveCyclePropertyData, but writes plot-level trait data with no
        /// cycle id and shows a toast on failure.
        /// </summary>
        [Localizable(false)]
        public static void SavePlotPropertyData(this IStorageManager storageManager, ILogger logger, IDeviceProperty property, object? propertyValue, PlotKey plotKey, Trait trait)
        {
            try
            {
                // Inside the try here, but the result is the same as the cycle path: a null trait
                // returns without logging.
                if (trait is null)
                    return;

                DateTime? repId = trait.Repetitive ? DateTime.Today : null;

                if (trait.DataType == DataType.DBTIME)
                {
                    storageManager.MapAccess.Storage.SaveTraitData((DateTime)propertyValue!, new TraitDataKey(trait.Name, repId, plotKey));
                }
                else if (trait.DataType == DataType.DBFLOAT)
                {
                    storageManager.MapAccess.Storage.SaveTraitData(Convert.ToDouble(propertyValue, CultureInfo.InvariantCulture), new TraitDataKey(trait.Name, repId, plotKey));
                }
                else if (trait.DataType == DataType.DBINT)
                {
                    int? intValue;

                    if (property.Formatter is PickListValueFormatter formatter)
                        intValue = formatter.GetValueAsInt(propertyValue);
                    else
                        intValue = Convert.ToInt32(propertyValue, CultureInfo.InvariantCulture);

                    if (intValue is not null)
                        storageManager.MapAccess.Storage.SaveTraitData(intValue.Value, new TraitDataKey(trait.Name, repId, plotKey));
                }
                else if (trait.DataType == DataType.DBSTRING)
                {
                    string stringValue;

                    // Only strings bypass the formatter. Null and every other value go through
                    // property.Formatter, and any exception from that call, including one from a
                    // missing formatter, lands in the catch below.
                    if (propertyValue is string str)
                    {
                        stringValue = str;
                    }
                    else
                    {
                        try
                        {
                            stringValue = property.Formatter.GetValueAsString(propertyValue, DevicePropertyFormatter.DisplayUnits);
                        }
                        catch (Exception e)
                        {
                            logger.WarnFormatted("Failed to convert property {0} value {1} to string. {2}", property.Name, propertyValue, e.Message);
                            stringValue = Convert.ToString(propertyValue);
                        }
                    }

                    storageManager.MapAccess.Storage.SaveTraitData(stringValue, new TraitDataKey(trait.Name, repId, plotKey));
                }
            }
            catch (Exception e)
            {
                logger.ErrorFormatted("Failed to save plot data for {0} property", property.DisplayName);
                logger.ErrorFormatted("Value: {0}", propertyValue is not null ? propertyValue.ToString() : string.Empty);
                logger.ErrorFormatted("Plot Key: {0}", plotKey is not null ? plotKey.ToString() : string.Empty);
                logger.ErrorFormatted("Trait: {0}", trait is not null ? trait.ToString() : string.Empty);
                logger.Error("Exception to follow");
                logger.Error(e.Message, e);

                // Raised after logging. The resource text receives the property's display name and
                // raw value.
                ToastNotification.SendError(string.Format(Resource.FailedLogTrait_BackupLog, property.DisplayName, propertyValue), Resource.TraitIsInvalidAndCannotBeSaved);
            }
        }
    }
}
