/*
 * Map-backed storage for sprayer run data. It manages the active treatment id and its mapping, the
 * spray mode and the target drive speed, each with get and save calls. Map data can be saved
 * either to the map or to a backup log. Events report setting changes and asynchronous storage
 * changes, and Reset and DeleteTrait modify the stored map.
 */
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Map;
using ELBELIA.Devices;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Device.Sensors;
using ELBELIA.Alta.Storage.Map;
using DorneBex.Core;
using System.Collections.Immutable;

namespace ELBELIA.Sprayer.Maps;

public interface ISprayerMapProvider
{
    event EventHandler<SettingChangedEventArgs> SettingChanged;
    event EventHandler<AsyncEventArgs> StorageChanged;

    string ActiveTreatmentId { get; }
    /// <summary>
    /// Immutable, so readers get a snapshot they cannot change.
    /// </summary>
    ImmutableDictionary<string, int> ActiveTreatmentIdMapping { get; }
    bool IsStorageLoaded { get; }
    MapProjectContext MapContext { get; }
    /// <summary>
    /// Kilometres per hour, matching the driveSpeedKmPh parameter of SaveTargetDriveSpeed.
    /// </summary>
    double TargetDriveSpeedKmPh { get; }
    MapInfo MapInfo { get; }


    Task DeleteTrait(string traitName);


    Task<string> GetActiveTreatmentId();
    Task<IReadOnlyList<string>> GetPlotTreatments(PlotPosition plotPosition);
    /// <summary>
    /// Overload that names the treatment id explicitly instead of leaving it unspecified.
    /// </summary>
    Task<IReadOnlyList<string>> GetPlotTreatments(string treatmentId, PlotPosition plotPosition);
    Task<IReadOnlyList<string>> GetPossibleTreatmentIds();
    Task<IReadOnlyList<string>> GetSelectableTreatmentIds();
    Task<SprayMode> GetSprayMode();
    Task<double> GetTargetDriveSpeed();
    Task<IReadOnlyDictionary<string, int>> GetTreatmentMapping(string treatmentId);
    Task SaveDataToBackupLog(PlotMapData mapData);
    Task Reset();
    Task SaveActiveTreatmentId(string treatmentId);
    Task SaveDataToMap(PlotMapData mapData);
    Task SaveSprayMode(SprayMode sprayMode);
    Task SaveTargetDriveSpeed(double driveSpeedKmPh);
    Task SaveTreatmentIdMap(string treatmentId, IDictionary<string, int> treatmentMap);
}
