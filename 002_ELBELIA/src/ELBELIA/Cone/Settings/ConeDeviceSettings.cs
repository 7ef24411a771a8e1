/*
 * Holds the cone device's lead times, alley marker switch, plots per pass and per-module actuator
 * settings, and moves them between JSON files and the device. GetSettingsFromDevice snapshots the
 * device, reading module 1 live and copying any further modules from its stored settings.
 * LoadToDevice writes the scalar values first and then the actuators.
 */
using ELBELIA.Alta;
using ELBELIA.Cone.Device;
using DorneBex.Core.IO;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.IO;

namespace ELBELIA.Cone.Settings;

public class ConeDeviceSettings
{
	/// <summary>
	/// The only module number read live from the device and used when loading actuator settings.
	/// </summary>
	const int currentModuleNumber = 1;
	public int AlleyMarkerStartLeadTime { get; set; }
	/// <summary>
	/// Write-only alias that fills the lead time from an alternate JSON key; having no getter, it
	/// is never written out by Save.
	/// </summary>
	public int AlleyMarkerStartOffset { set => AlleyMarkerStartLeadTime = value; }
	public int AlleyMarkerStopLeadTime { get; set; }
	public int AlleyMarkerStopOffset { set => AlleyMarkerStopLeadTime = value; }
	public int ConeStartLeadTime { get; set; }
	/// <summary>
	/// Builds a new instance on every read; its SettingsVersion of 2 is also the version stamped by
	/// GetSettingsFromDevice.
	/// </summary>
	public static ConeDeviceSettings Defaults => new()
	{
		AlleyMarkerStartLeadTime = 100,
		AlleyMarkerStopLeadTime = 100,
		ConeStartLeadTime = 150,
		EnableAlleyMarker = false,
		Modules = ConeModuleSettings.Defaults,
		PlotsPerPass = 1,
		SettingsVersion = 2,
	};
	public bool EnableAlleyMarker { get; set; }
	public List<ConeModuleSettings> Modules { get; set; }
	public int PlotsPerPass { get; set; }
	public int SeedStartOffset { set => ConeStartLeadTime = value; }
	public int SettingsVersion { get; set; }
	/// <summary>
	/// Returns null for a missing file, while read and parse errors reach the caller.
	/// </summary>
	public static ConeDeviceSettings? Deserialize(FilePath settingsPath)
	{
		if (!settingsPath.Exists)
			return null;

		var text = File.ReadAllText(settingsPath);
		return JsonConvert.DeserializeObject<ConeDeviceSettings>(text);
	}
	public static ConeDeviceSettings? GetSettingsFromDevice(IConeDevice coneDevice, ILogger<ConeDeviceSettings> logger)
	{
		var settings = new ConeDeviceSettings
		{
			AlleyMarkerStartLeadTime = coneDevice.AlleyMarkerStartLeadTime,
			AlleyMarkerStopLeadTime = coneDevice.AlleyMarkerStopLeadTime,
			ConeStartLeadTime = coneDevice.ConeStartLeadTime,
			EnableAlleyMarker = coneDevice.EnableAlleyMarker,
			Modules = [],
			PlotsPerPass = coneDevice.PlotsPerPass,
			SettingsVersion = Defaults.SettingsVersion
		};
		var currentModuleSettings = ConeModuleSettings.GetSettingsFromModule(coneDevice.Actuators, currentModuleNumber);
		settings.Modules.Add(currentModuleSettings);

		// Now add all other stored modules settings we have that are not currently available
		int start = settings.Modules.Count;
		// start is 1 at this point. For example, three stored modules add indices 1 and 2, logged
		// as modules 2 and 3; with one stored module or none, only the live module is kept.
		if (coneDevice.StoredSettings?.Modules is null || coneDevice.StoredSettings.Modules.Count <= settings.Modules.Count)
			return settings;

		for (int i = start; i < coneDevice.StoredSettings.Modules.Count; i++)
		{
			logger.LogInformation("Found stored module settings for module number {n} which is not currently in use", i + 1);
			settings.Modules.Add(coneDevice.StoredSettings.Modules[i]);
		}
		return settings;
	}
	static async Task LoadSettingsToActuators(IConeDevice coneDevice, ConeDeviceSettings storedConeDeviceSettings, ILoggerFactory loggerFactory)
	{
		foreach (var actuator in coneDevice.Actuators)
		{
			// Every actuator gets the first stored module's settings, addressed by its relative
			// number within module currentModuleNumber.
			await PlanterActuatorSettings.LoadSettingsToActuator(storedConeDeviceSettings.Modules.FirstOrDefault(), actuator.RelativeModuleActuatorNumber, currentModuleNumber, actuator, loggerFactory.CreateLogger<PlanterActuatorSettings>()).ConfigureAwait(false);
		}
	}
	/// <summary>
	/// Values come from this instance, and actuator settings come from this object's Modules.
	/// </summary>
	public async Task LoadToDevice(IConeDevice coneDevice, ILoggerFactory loggerFactory)
	{
		// Each value is awaited in turn, and an exception stops the sequence, leaving later
		// properties and the actuators unchanged.
		await coneDevice.ConeStartLeadTimeProperty.SetValueAsync(ConeStartLeadTime).ConfigureAwait(false);
		await coneDevice.AlleyMarkerStartLeadTimeProperty.SetValueAsync(AlleyMarkerStartLeadTime).ConfigureAwait(false);
		await coneDevice.AlleyMarkerStopLeadTimeProperty.SetValueAsync(AlleyMarkerStopLeadTime).ConfigureAwait(false);
		await coneDevice.EnableAlleyMarkerProperty.SetValueAsync(EnableAlleyMarker).ConfigureAwait(false);
		await coneDevice.PlotsPerPassProperty.SetValueAsync(PlotsPerPass).ConfigureAwait(false);
		await LoadSettingsToActuators(coneDevice, this, loggerFactory).ConfigureAwait(false);
	}
	public void Save(string filepath)
	{
		// Null members are left out, and any existing file at filepath is overwritten.
		var json = JsonConvert.SerializeObject(this, Formatting.Indented, new JsonSerializerSettings
		{
			NullValueHandling = NullValueHandling.Ignore,
		});
		File.WriteAllText(filepath, json);
	}
}
