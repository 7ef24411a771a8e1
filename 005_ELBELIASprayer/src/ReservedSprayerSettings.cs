/*
 * Extension methods that keep sprayer choices in a map setting store as strings under fixed keys.
 * The spray mode is kept as its enum name, the active treatment as the Identifier name and the
 * selectable treatment ids as a JSON list. Each treatment map is kept as a JSON dictionary under
 * the prefix plus its id. Saving a treatment map also registers its id as selectable.
 * GetBoomNumber turns a module and relative position into a boom number.
 */
using System.Collections.Generic;
using ELBELIA.Alta.Map;
using ELBELIA.Devices;
using ELBELIA.Devices.HM800.Modules.Actuators;
using ELBELIA.Sprayer.Device;
using Newtonsoft.Json;

namespace ELBELIA.Sprayer
{
  public static class ReservedSprayerSettings
  {
    public const string SprayMode = "SprayMode";
    public const string SprayTreatmentId = "SprayTreatmentId";
    public const string SelectableTreatmentIds = "SelectableTreatmentIds";
    public const string TreatmentMapPrefix = "TreatmentMap__";
    public static Device.SprayMode GetSprayMode(this IMapSettingStore settingsStore)
    {
      // Enum.Parse throws when the stored text is not a SprayMode name.
      return settingsStore.GetSetting(SprayMode, s => (Device.SprayMode)System.Enum.Parse(typeof(Device.SprayMode), s));
    }
    public static void SaveSprayMode(this IMapSettingStore settingsStore, Device.SprayMode sprayMode)
    {
      settingsStore.SaveSetting(SprayMode, sprayMode.ToString());
    }
    public static string GetActiveSprayTreatmentId(this IMapSettingStore settingsStore)
    {
      // Returns null when the key has never been saved.
      if (!settingsStore.HasSetting(SprayTreatmentId))
        return null;
      return settingsStore.GetSetting(SprayTreatmentId, s => s);
    }
    
    public static void SaveActiveSprayTreatmentId(this IMapSettingStore settingsStore, Identifier id)
    {
      settingsStore.SaveSetting(SprayTreatmentId, id.Name);
    }
    public static void AddSelectableTreatmentId(this IMapSettingStore settingsStore, Identifier id)
    {
      AddSelectableTreatmentId(settingsStore, id.Name);
    }
    /// <summary>
    /// Reads, changes and writes the list back, skipping duplicates. If the stored list is
    /// malformed, the getter returns null, so a new list holding only this id overwrites it.
    /// </summary>
    private static void AddSelectableTreatmentId(IMapSettingStore settingsStore, string idName)
    {
      var existingIds = settingsStore.GetSelectableTreatmentIds() ?? new List<string>();
      if (!existingIds.Contains(idName))
      {
        existingIds.Add(idName);
      }
      var idsStr = JsonConvert.SerializeObject(existingIds);
      settingsStore.SaveSetting(SelectableTreatmentIds, idsStr);
    }
    public static IList<string> GetSelectableTreatmentIds(this IMapSettingStore settingsStore)
    {
      // Returns null for a missing key, a blank value or malformed JSON.
      if (!settingsStore.HasSetting(SelectableTreatmentIds))
        return null;
      try
      {
        return settingsStore.GetSetting(SelectableTreatmentIds,
          s =>
          {
            if (!string.IsNullOrWhiteSpace(s))
              return JsonConvert.DeserializeObject<List<string>>(s);
            return null;
          });
      }
      catch (JsonException)
      {
        return null;
      }
    }
    public static Dictionary<string, int> GetTreatmentIDMap(this IMapSettingStore settingsStore, string idName)
    {
      // The key is the prefix plus the id name; id "A" gives "TreatmentMap__A".
      var key = string.Format("{0}{1}", TreatmentMapPrefix, idName);
      if (!settingsStore.HasSetting(key))
        return null;
      return settingsStore.GetSetting(key,
        s =>
        {
          if (string.IsNullOrWhiteSpace(s))
            return null;
          return JsonConvert.DeserializeObject<Dictionary<string, int>>(s);
        });
    }
    public static void SaveTreatmentIDMap(this IMapSettingStore settingsStore, string idName,
      Dictionary<string, int> treatmentMap)
    {
      var key = string.Format("{0}{1}", TreatmentMapPrefix, idName);
      settingsStore.SaveSetting(key, JsonConvert.SerializeObject(treatmentMap));
      // Also records the id as selectable, so every saved map can be listed.
      AddSelectableTreatmentId(settingsStore, idName);
    }
    public static int GetBoomNumber(this GateActuator actuator)
    {
      // Assumes eight booms per module and a 1-based ModuleNumber. Module 2 with relative number 3
      // gives (2-1)*8+3 = 11.
      return (actuator.ModuleNumber - 1) * 8 + actuator.RelativeModuleActuatorNumber;
    }
    
  }
}
