using System;

using Newtonsoft.Json;

using ELBELIA.Alta.Gnss;
using DorneBex.Core.IO;
using ELBELIA.Alta;

namespace ELBELIA.Gnss.Plugin
{
    /// <remarks>
    /// While we <i>can</i> have an <see langword="interface" /> to work typesafe from <see cref="IApplicationSettingsProvider"/> and the
    /// <see cref="IApplicationSettingsManager"/> rather than this static class, we're going to be clean and mandate keeping these values reserved.
    /// </remarks>
    public static class ReservedGnssSettings
    {
        public const string ABLine = nameof(ABLine);
        public const string ABLines = nameof(ABLines);
        /// <summary>
        /// 0.4572 m is 1.5 ft, and 1.524 m below is 5 ft.
        /// </summary>
        public const double DefaultAlleyLengthMeters = 0.4572;
        public const double DefaultPlotWidthMeters = 1.524;
        public const int DefaultRowsPerPlot = 2;
        public const string DrivenTracksKey = "DrivenTracks";
        public const string FieldLayoutFolderName = "FieldLayout";
        public const string PlotDimensionsKey = "PlotDimensions";

        /// <summary>
        /// Lazy makes the folder get created with Touch just once, on first access, rather than
        /// when the class loads.
        /// </summary>
        private static readonly Lazy<DirectoryPath> LazyFieldLayoutFolder = new(
            () => MirusPaths.Current.ApplicationDataRoot.Combine(FieldLayoutFolderName).Touch());

        /// <summary>
        /// <see langword="readonly"/> accessor to the field layout folder. Creates the folder on first access.
        /// </summary>
        public static string FieldLayoutFolder => (string)LazyFieldLayoutFolder.Value;

        /// <summary>
        /// Get the configured plot dimensions. If not already configured, returns the default values until changed by the grower.
        /// Otherwise, returns the saved plot dimension values.
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static PlotDimension GetDefaultPlotDimensions(this IApplicationSettingsProvider settings)
        {
            // A null or empty stored setting falls back to the defaults; any other text is treated
            // as JSON.
            var settingString = settings.TryReadSetting(PlotDimensionsKey);
            if (!string.IsNullOrEmpty(settingString))
            {
                return JsonConvert.DeserializeObject<PlotDimension>(settingString);
            }

            // 6.096 m is 20 ft; unlike the other values, this plot length has no named constant.
            return new PlotDimension(
                DefaultRowsPerPlot,
                DefaultPlotWidthMeters,
                6.096,
                DefaultAlleyLengthMeters);
        }

        /// <summary>
        /// Sets the default plot dimension used when saving gathered/driven tracks to an AB file.
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="plotDimensions"></param>
        public static void SetDefaultPlotDimensions(this IApplicationSettingsManager settings, PlotDimension plotDimensions)
        {
            settings.Provider.WriteSetting(PlotDimensionsKey, JsonConvert.SerializeObject(plotDimensions));

            try
            {
                // The setting is written to the provider before Save, so a failed save still
                // leaves the new value in the provider.
                settings.Save();
            }
            catch (MemberAccessException)
            {
                // The retry through the ApplicationSettingsManager type happens only for that
                // concrete type; any other manager rethrows the original exception.
                if (settings is not ApplicationSettingsManager settingsManager)
                {
                    throw;
                }

                settingsManager.Save();
            }
        }
    }
}
