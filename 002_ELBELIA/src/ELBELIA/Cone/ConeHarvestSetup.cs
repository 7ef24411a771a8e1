/*
 * Decides whether a cone planting session may start or resume, and logs a snapshot of the device's
 * state once it starts. Both resuming and configuring require the cone device to have a GNSS
 * attachment, and configuring also requires the map to contain AB lines. After both checks pass,
 * WriteSettingsToLog fills one StringBuilder three times, clearing it after each log entry: first
 * diagnostics, then the cone's own settings, then the settings of each attached device. The
 * formatting of property containers into text is shared by AppendDiagnostics and AppendSettings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Plugins;
using ELBELIA.Cone.Device;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Cone;

public class ConeHarvestSetup : IHarvestSetup
{
    private readonly IConeDevice _cone;
    private readonly ILogger _logger;

    public ConeHarvestSetup(IConeDevice cone, ILogger<ConeHarvestSetup> logger)
    {
        _cone = cone ?? throw new ArgumentNullException(nameof(cone));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Returns an already completed empty list, so no setup screens come from here, and none of the
    /// parameters are read.
    /// </summary>
    public Task<IReadOnlyList<IHarvestSetupViewProvider>> GetHarvestSetupScreens(
        IGeoMapStorage mapStorage, HarvestSetupPayload payload, IViewFactory viewFactory,
        IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory)
    {
        return Task.FromResult<IReadOnlyList<IHarvestSetupViewProvider>>(Array.Empty<IHarvestSetupViewProvider>());
    }

    public Task<HarvestResumeState> GetResumeState(IGeoMapStorage mapStorage, HarvestSetupPayload payload)
    {
        // Without a GNSS attachment, resuming is refused with a localized reason; otherwise it is
        // allowed with an empty reason string.
        if (_cone.GnssAttachment == null)
        {
            return Task.FromResult(
                new HarvestResumeState(false,
                    Properties.Resources.Cannot_resume_Cone_Planter_when_a_GNSS_Attachment_is_not_enabled));
        }

        return Task.FromResult(new HarvestResumeState(true, string.Empty));
    }

    public async Task ConfigureHarvest(
        IGeoMapStorage mapStorage, HarvestSetupPayload payload, Action<string>? messageNotifier)
    {
        // The GNSS check runs before map storage is queried, so a missing attachment fails without
        // awaiting HasABLines.
        if (_cone.GnssAttachment == null)
        {
            throw new InvalidOperationException(Properties.Resources
                .Cannot_enter_Cone_Planter_mode_when_a_GNSS_Attachment_is_not_enable);
        }

        var hasAbLines = await mapStorage.HasABLines();
        if (hasAbLines == false)
        {
            throw new InvalidOperationException(
                "Cannot plant without an AB Line configured. Create an AB line for this map before planting.");
        }

        // Reached only after both checks pass; if either check throws, nothing is logged.
        WriteSettingsToLog();
    }

    /// <summary>
    /// Writes one line per non-empty group as the upper-cased group name, "-", a tab, then
    /// "[name:value unit] " for each property. For example, if the formatter gives "12" and "rpm"
    /// for a property Speed in group Motor, the line is "MOTOR-\t[Speed:12 rpm] ". A null or empty
    /// list appends nothing, not even the leading blank line.
    /// </summary>
    private static void AppendDiagnostics(
        IReadOnlyList<CategorizedPropertyContainer<IDeviceDiagnostic>>? diagnostics, StringBuilder sb)
    {
        if (diagnostics is null || diagnostics.Count == 0) return;

        sb.AppendLine();
        foreach (var container in diagnostics)
        {
            // A category header is written only when the container holds two or more groups, so a
            // single-group container shows only its group line.
            if (container.PropertyGroups.Count > 1)
            {
                sb.AppendLine(container.CategoryName.ToUpper());
            }

            foreach (var group in container.PropertyGroups)
            {
                if (group.Properties.Count == 0) continue;

                sb.Append(group.GroupName.ToUpper() + "-\t");
                foreach (var prop in group.Properties)
                {
                    var diagValue =
                        $"{prop.Name}:{DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(prop)} {DevicePropertyFormatter.ConvertToDisplayUnitsShort(prop.DevicePropertyUnits)}";
                    // Trim removes the trailing space left behind when the unit text is empty,
                    // which gives "[Speed:12]" rather than "[Speed:12 ]".
                    sb.AppendFormat("[{0}] ", diagValue.Trim());
                }

                sb.AppendLine();
            }
        }
    }

    /// <summary>
    /// Uses the same layout and empty-input rules as AppendDiagnostics, applied to settings instead
    /// of diagnostics.
    /// </summary>
    private static void AppendSettings(
        IReadOnlyList<CategorizedPropertyContainer<IDeviceSetting>>? settings, StringBuilder sb)
    {
        if (settings is null || settings.Count == 0) return;

        sb.AppendLine();
        foreach (var container in settings)
        {
            if (container.PropertyGroups.Count > 1)
            {
                sb.AppendLine(container.CategoryName.ToUpper());
            }

            foreach (var group in container.PropertyGroups)
            {
                if (group.Properties.Count == 0) continue;

                sb.Append(group.GroupName.ToUpper() + "-\t");
                foreach (var prop in group.Properties)
                {
                    var settingValue =
                        $"{prop.Name}:{DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(prop)} {DevicePropertyFormatter.ConvertToDisplayUnitsShort(prop.DevicePropertyUnits)}";
                    sb.AppendFormat("[{0}] ", settingValue.Trim());
                }

                sb.AppendLine();
            }
        }
    }

    private void WriteSettingsToLog()
    {
        var sb = new StringBuilder();
        AppendDiagnostics(_cone.Diagnostics, sb);
        var attachedDevices = _cone.AttachedDevices;
        // The lifted comparison is false when the list is null, so a null list and an empty list
        // are both skipped.
        if (attachedDevices?.Count > 0)
        {
            foreach (var grainGageAttachment in attachedDevices)
            {
                // The try is per device, so this exception on one device is logged as a warning
                // and the remaining devices are still processed; other exception types propagate
                // out of ConfigureHarvest.
                try
                {
                    AppendDiagnostics(grainGageAttachment.Diagnostics, sb);
                }
                catch (Alta.Exceptions.PlotPositionRangeException)
                {
                    _logger.LogWarning("Unable to write {0} to settings.", grainGageAttachment.Name);
                }
            }
        }

        // TrimEnd drops the trailing newlines left by the append helpers, and Clear lets the same
        // builder hold the next message.
        _logger.LogInformation("Entering spray. Diagnostics: {0}", sb.ToString().TrimEnd());
        sb.Clear();

        AppendSettings(_cone.Settings, sb);

        _logger.LogInformation("Planter Settings: {0}", sb.ToString().TrimEnd());
        sb.Clear();

        if (attachedDevices?.Count > 0)
        {
            foreach (var grainGageAttachment in attachedDevices)
            {
                // Each device's upper-cased name gets its own line, even when that device has no
                // settings to follow it.
                sb.AppendFormat("{0}{1}", grainGageAttachment.Name.ToUpper(), Environment.NewLine);
                AppendSettings(grainGageAttachment.Settings, sb);
            }
        }

        _logger.LogInformation("Additional settings: {0}", sb.ToString().TrimEnd());
        sb.Clear();
    }
}
