/*
 * Holds the sprayer device's saved configuration as a JSON object: device timings, pressure
 * calibration, per-boom flow-rate coefficients and application-rate thresholds, and per-module
 * settings. Deserialize reads it from a file and returns null if the file is missing. Save writes
 * indented JSON and leaves out null properties. Equality compares values, and lists element by
 * element, so two loaded copies can be compared for changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorneBex.Core.IO;
using ELBELIA.Sprayer.Device.Actuators;
using Newtonsoft.Json;

namespace ELBELIA.Sprayer.Settings;

public class SprayerDeviceSettings : IEquatable<SprayerDeviceSettings>
{
    public List<double> ApplicationRateMaximumThresholds { get; set; }

    public List<double> ApplicationRateMinimumThresholds { get; set; }

    public int ConnectedModules { get; set; }

    /// <summary>
    /// Builds a new object on each access, with two modules and 15 entries in each per-boom list,
    /// so callers can change the result without affecting later defaults.
    /// </summary>
    public static SprayerDeviceSettings Defaults =>
        new()
        {
            ConnectedModules = 2,
            FlushDuration = 7000,
            Modules = SprayModuleSettings.Defaults,
            PrimeDuration = 500,
            SettingsVersion = 3,
            StartLeadTime = 150,
            StopLeadTime = 400,
            SystemPressureCoefficient = SprayerActuatorModule.DefaultPressureCoefficient,
            SystemPressureOffset = SprayerActuatorModule.DefaultPressureOffset,
            SystemPressureMinimumThreshold = SprayerActuatorModule.DefaultPressureMinimumThreshold,
            SystemPressureMaximumThreshold = SprayerActuatorModule.DefaultPressureMaximumThreshold,
            FlowRateCoefficients = Enumerable.Repeat(SprayerActuatorModule.DefaultFlowRateCoefficient, 15).ToList(),
            ApplicationRateMinimumThresholds = Enumerable.Repeat(SprayerActuatorModule.DefaultApplicationRateMinimumThreshold, 15).ToList(),
            ApplicationRateMaximumThresholds = Enumerable.Repeat(SprayerActuatorModule.DefaultApplicationRateMaximumThreshold, 15).ToList()
        };

    public List<double> FlowRateCoefficients { get; set; }

    public int FlushDuration { get; set; }

    public List<SprayModuleSettings> Modules { get; set; }

    public int PrimeDuration { get; set; }

    /// <summary>
    /// These write-only aliases let a JSON field named SprayStartDelay or SprayStopDelay fill
    /// StartLeadTime or StopLeadTime when the file is read. They have no getter, so Save does not
    /// write them.
    /// </summary>
    public int SprayStartDelay
    {
        set => StartLeadTime = value;
    }

    public int SprayStopDelay
    {
        set => StopLeadTime = value;
    }

    public int SettingsVersion { get; set; }

    public int StartLeadTime { get; set; }

    public int StopLeadTime { get; set; }

    public bool StopOnTime { get; set; }

    public double SystemPressureCoefficient { get; set; }

    public double SystemPressureMaximumThreshold { get; set; }

    public double SystemPressureMinimumThreshold { get; set; }

    public double SystemPressureOffset { get; set; }

    public bool Equals(SprayerDeviceSettings other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // SettingsVersion and ShowSpotSprayButton are not compared, so settings that differ only
        // in those are equal. Modules and SpotSprayHiddenActuators match when both are null or
        // both hold equal elements in the same order.
        return ConnectedModules == other.ConnectedModules &&
               FlushDuration == other.FlushDuration &&
               PrimeDuration == other.PrimeDuration &&
               StartLeadTime == other.StartLeadTime &&
               StopLeadTime == other.StopLeadTime &&
               StopOnTime == other.StopOnTime &&
               SystemPressureCoefficient.Equals(other.SystemPressureCoefficient) &&
               SystemPressureOffset.Equals(other.SystemPressureOffset) &&
               FlowRateCoefficients.SequenceEqual(other.FlowRateCoefficients) &&
               ApplicationRateMinimumThresholds.SequenceEqual(other.ApplicationRateMinimumThresholds) &&
               ApplicationRateMaximumThresholds.SequenceEqual(other.ApplicationRateMaximumThresholds) &&
               SystemPressureMinimumThreshold.Equals(other.SystemPressureMinimumThreshold) &&
               SystemPressureMaximumThreshold.Equals(other.SystemPressureMaximumThreshold) &&
               (Equals(Modules, other.Modules) || Modules != null && other.Modules != null && Modules.SequenceEqual(other.Modules)) &&
               (Equals(SpotSprayHiddenActuators, other.SpotSprayHiddenActuators) || SpotSprayHiddenActuators != null && other.SpotSprayHiddenActuators != null && SpotSprayHiddenActuators.SequenceEqual(other.SpotSprayHiddenActuators));
    }

    public static SprayerDeviceSettings Deserialize(FilePath settingsPath)
    {
        if (!settingsPath.Exists)
        {
            return null;
        }

        // JSON fields that are missing keep the C# type defaults (0, false, null), not the values
        // from Defaults.
        var settingsText = File.ReadAllText((string)settingsPath);
        return JsonConvert.DeserializeObject<SprayerDeviceSettings>(settingsText);
    }

    public override bool Equals(object obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // The exact-type check keeps a derived-type instance from comparing equal to a base
        // instance.
        return obj.GetType() == GetType() && Equals((SprayerDeviceSettings)obj);
    }

    /// <summary>
    /// Searches the modules in order and returns the first non-null spacing found for the boom
    /// number, or null if there is none. Within a module, only the first actuator with that number
    /// is checked. For example, if boom 3 in module 1 has a null spacing and boom 3 in module 2 has
    /// 0.5, the result is 0.5.
    /// </summary>
    public double? FindBoomSpacing(int boomNumber)
    {
        foreach (var module in Modules)
        {
            var actuator = module.Actuators.FirstOrDefault(actuatorSettings => actuatorSettings.BoomNumber == boomNumber);
            var boomSpacing = actuator?.BoomSpacing;
            if (boomSpacing != null)
            {
                return boomSpacing;
            }
        }

        return null;
    }

    public List<int> SpotSprayHiddenActuators { get; set; }

    /// <summary>
    /// A constant hash keeps equal objects hashing alike even as their mutable properties change,
    /// but every instance lands in the same hash bucket.
    /// </summary>
    public override int GetHashCode() => 0;

    /// <summary>
    /// Equals(left, right) here is object.Equals, which handles nulls and then calls the
    /// Equals(object) override.
    /// </summary>
    public static bool operator ==(SprayerDeviceSettings left, SprayerDeviceSettings right) => Equals(left, right);

    public static bool operator !=(SprayerDeviceSettings left, SprayerDeviceSettings right) => !Equals(left, right);

    public bool ShowSpotSprayButton { get; set; }

    public void Save(string filepath)
    {
        if (string.IsNullOrWhiteSpace(filepath))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(filepath));
        }

        // Null lists are left out of the file and read back as null.
        var data = JsonConvert.SerializeObject(this, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        File.WriteAllText(filepath, data);
    }
}
