/*
 * Reads and writes sprayer settings as strings in a map setting store, each under one of the key
 * constants. Lists and maps are stored as JSON, the drive speed in invariant-culture text and the
 * spray mode by its enum name. Saving a treatment map also adds its id name to the selectable-id
 * list, which the treatment selector reads back. Plot treatment values are split into distinct
 * names by ParseTreatments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using ELBELIA.Sprayer.Device;
using Newtonsoft.Json;

namespace ELBELIA.Sprayer.Settings
{
    public static class ReservedSprayerSettings
    {
        /// <summary>
        /// ParseTreatments splits on this separator and also on a comma.
        /// </summary>
        public const char DefaultTreatmentNameSeparator = '+';
        public const string SelectableTreatmentIds = "SelectableTreatmentIds";
        public const string SprayMode = "SprayMode";
        public const string SprayTreatmentId = "SprayTreatmentId";
        public const string TargetDriveSpeed = "TargetDriveSpeed";
        /// <summary>
        /// Prefixed to an id name to form that id's treatment map key, so an id named "Rate" is
        /// stored under "TreatmentMap__Rate".
        /// </summary>
        public const string TreatmentMapPrefix = "TreatmentMap__";

        public static void AddSelectableTreatmentId(this IMapSettingStore settingsStore, Identifier id)
        {
            AddSelectableTreatmentId(settingsStore, id.Name);
        }


        /// <summary>
        /// Returns null when the key is absent rather than calling GetSetting. A stored value is
        /// returned unchanged.
        /// </summary>
        public static string GetActiveSprayTreatmentId(this IMapSettingStore settingsStore)
        {
            if (!settingsStore.HasSetting(SprayTreatmentId))
            {
                return null;
            }

            return settingsStore.GetSetting(SprayTreatmentId, s => s);
        }

        public static IList<string> GetPlotTreatments(this IMapStorage settingStore, string treatmentIdName, PlotKey plotKey)
        {
            // Get the treatment ID.
            var treatment = settingStore.GetIdentifierData(new IdentifierDataKey(treatmentIdName, plotKey));
            // A missing data entry and a null value both give null, which is different from an
            // empty list.
            if (treatment?.Value == null)
            {
                return null;
            }

            return ParseTreatments(Convert.ToString(treatment.Value));
        }

        public static IList<string> GetSelectableTreatmentIds(this IMapSettingStore settingsStore)
        {
            if (!settingsStore.HasSetting(SelectableTreatmentIds))
            {
                return null;
            }

            try
            {
                // A blank stored value gives null. Malformed JSON is caught below and also gives
                // null, so callers handle both cases the same way as an unset key.
                return settingsStore.GetSetting(SelectableTreatmentIds, s => !string.IsNullOrWhiteSpace(s)
                                                                                 ? JsonConvert
                                                                                    .DeserializeObject<List<string>>(s)
                                                                                 : null);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public static SprayMode GetSprayMode(this IMapSettingStore settingsStore)
        {
            // Unlike the other getters, this one does not check HasSetting first. Enum.Parse
            // expects the name written by SaveSprayMode and throws ArgumentException on an unknown
            // name.
            var mode = settingsStore.GetSetting(SprayMode, s => (SprayMode) Enum.Parse(typeof(SprayMode), s));

            return mode;
        }

        public static double GetTargetDriveSpeed(this IMapSettingStore settingsStore)
        {
            // The invariant culture matches SaveTargetDriveSpeed, so 12.5 round-trips as "12.5"
            // even under a locale that uses a decimal comma.
            return settingsStore.GetSetting(TargetDriveSpeed, s => double.Parse(s, CultureInfo.InvariantCulture));
        }

        public static IDictionary<string, int> GetTreatmentIDMap(this IMapSettingStore settingsStore, string idName)
        {
            var key = TreatmentMapPrefix + idName;
            if (!settingsStore.HasSetting(key))
            {
                return null;
            }

            return settingsStore.GetSetting(key,
                                            s => string.IsNullOrWhiteSpace(s)
                                                     ? null : JsonConvert.DeserializeObject<IDictionary<string, int>>(s));
        }

        /// <summary>
        /// Trims each part, skips empty parts and keeps only the first copy of each name. For
        /// example, " A+B, A ,,b" gives [A, B, b]. Blank input gives null, but a string made only
        /// of separators, such as "+,", gives an empty list.
        /// </summary>
        public static IList<string> ParseTreatments(string treatmentsString)
        {
            if (string.IsNullOrWhiteSpace(treatmentsString))
            {
                return null;
            }

            // This might be a comma or plus-delimited list of treatment names.
            var chars = new[] { ',', DefaultTreatmentNameSeparator };
            var splits = treatmentsString.Split(chars);
            var list = new List<string>();
            foreach (var split in splits)
            {
                if (string.IsNullOrWhiteSpace(split))
                {
                    continue;
                }

                var s = split.Trim();
                // List.Contains compares case-sensitively, so "b" and "B" are both kept.
                if (string.IsNullOrWhiteSpace(s) || list.Contains(s))
                {
                    continue;
                }

                list.Add(s);
            }

            return list;
        }

        public static void SaveActiveSprayTreatmentId(this IMapSettingStore settingsStore, Identifier id)
        {
            settingsStore.SaveSetting(SprayTreatmentId, id.Name);
        }

        public static void SaveSprayMode(this IMapSettingStore settingsStore, SprayMode sprayMode)
        {
            settingsStore.SaveSetting(SprayMode, sprayMode.ToString());
        }

        public static void SaveTargetDriveSpeed(this IMapSettingStore settingsStore, double driveSpeedKmPh)
        {
            settingsStore.SaveSetting(TargetDriveSpeed, driveSpeedKmPh.ToString(CultureInfo.InvariantCulture));
        }

        public static void SaveTreatmentIDMap(this IMapSettingStore settingsStore, string idName, IDictionary<string, int> treatmentMap)
        {
            var key = TreatmentMapPrefix + idName;
            settingsStore.SaveSetting(key, JsonConvert.SerializeObject(treatmentMap));

            // Every saved map registers its id, so the selectable list grows to cover every id
            // that has a map.
            AddSelectableTreatmentId(settingsStore, idName);
        }


        private static void AddSelectableTreatmentId(IMapSettingStore settingsStore, string idName)
        {
            // This is a read-modify-write of the whole list. A stored value that fails to parse is
            // replaced by a list holding only this id. The list is saved again even when the id is
            // already in it.
            var ids = GetSelectableTreatmentIds(settingsStore) ?? new List<string>();
            if (!ids.Contains(idName))
            {
                ids.Add(idName);
            }

            var serialized = JsonConvert.SerializeObject(ids);
            settingsStore.SaveSetting(SelectableTreatmentIds, serialized);
        }
    }
}
