/*
 * Builds the sprayer's spatial settings screen, whose single setting picks a repetitive ID for the
 * trait given at construction. Each OnAppeared clears earlier settings, reloads the trait's IDs in
 * descending order of value and creates the selectable setting, with callbacks that read and write
 * the stored choice. The stored choice lives under one key that does not include the trait name,
 * so when it is read back it is checked against the current trait's IDs.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;

using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;

using DorneBex.Mvvm;

using Microsoft.Extensions.Logging;

using Property = ELBELIA.Alta.Properties.Resource;

namespace ELBELIA.Sprayer;

using Resource = ELBELIA.Sprayer.Properties.Resources;

public sealed class SprayerSpatialSettings : SpatialSettingsViewModel<SprayerSpatialSettingsMessage>
{
    private const string SelectedRepetitiveIdSettingKey = nameof(SprayerSpatialSettings) + ".SelectedRepetitiveId";

    private readonly IMapStorageAccess _storageAccess;
    private readonly string _traitName;

    private SelectableMapSetting<RepetitiveId>? _repetitiveIds;
    private RepetitiveId _default = RepetitiveId.Today;

    public SprayerSpatialSettings(IMapStorageAccess storageAccess, string traitName, IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory)
        : base(dispatcher, loggerFactory)
    {
        // A null trait name throws ArgumentNullException and an empty one throws
        // ArgumentException, since the name drives both the storage lookup and the setting key.
        ArgumentException.ThrowIfNullOrEmpty(traitName);
        _storageAccess = storageAccess ?? throw new ArgumentNullException(nameof(storageAccess));
        _traitName = traitName;
    }

    public override async Task OnAppeared(SprayerSpatialSettingsMessage message)
    {
        await base.OnAppeared(message).ConfigureAwait(false);

        ClearSettings();

        var repIds = (await _storageAccess.CachedStorage.GetRepetitiveIds(_traitName, true).ConfigureAwait(false))
                     .OrderByDescending(r => r.Value).ToList();
        // First needs at least one ID from storage; an empty list throws InvalidOperationException
        // before any setting is added.
        _default = repIds.First();

        // The setting key is the trait name plus "-repId", e.g. trait "Rate" gives "Rate-repId".
        // GetDefaultRepetitiveId reads _repetitiveIds, so it relies on the setting calling it only
        // after this assignment completes.
        _repetitiveIds = new SelectableMapSetting<RepetitiveId>(Property.RepetitiveIdentifierDisplayName, _traitName + "-repId", repIds, GetDefaultRepetitiveId, SaveRepetitiveId);
        AddSetting(_repetitiveIds);
        await ResetSettings().ConfigureAwait(false);
    }
    
    /// <summary>
    /// Before the first OnAppeared there is no setting, so this reports Today.
    /// </summary>
    public RepetitiveId SelectedRepId => _repetitiveIds?.SavedValue ?? RepetitiveId.Today;
    
    public override string Header => Resource.Settings;

    public override bool CanSelectOk()
    {
        return true;
    }

    /// <summary>
    /// A stored value that is missing, null, unparsable or not one of this trait's repetitions gives Today.
    /// </summary>
    private async Task<RepetitiveId> GetDefaultRepetitiveId()
    {
        var hasSelectedRepetitiveIdSetting = await _storageAccess.CachedStorage.HasSetting(SelectedRepetitiveIdSettingKey).ConfigureAwait(false);
        return hasSelectedRepetitiveIdSetting
            ? await _storageAccess.CachedStorage.GetSetting<RepetitiveId?>(
                SelectedRepetitiveIdSettingKey,
                val => RepetitiveId.TryParse(val, out var repid) && _repetitiveIds!.Values.Contains(repid)
                    ? repid
                    : RepetitiveId.Today
            ).ConfigureAwait(false) ?? RepetitiveId.Today
            : RepetitiveId.Today;
    }

    private Task SaveRepetitiveId(SelectableMapSetting<RepetitiveId> setting)
    {
        DateTime? newRepId = setting.DisplayValue.Value;
        // A display value with no date counts as no selection, so the stored key is deleted and
        // the next default read falls back to Today.
        if (newRepId is not null)
        {
            // The "O" round-trip format does not vary by culture, so the stored text is the same
            // whatever the current culture is.
            return _storageAccess.CachedStorage.SaveSetting(SelectedRepetitiveIdSettingKey, newRepId.Value.ToString("O", CultureInfo.CurrentCulture));
        }

        return _storageAccess.CachedStorage.DeleteSetting(SelectedRepetitiveIdSettingKey);
    }

    public override IScreenChangeMessage CreateScreenMessage()
    {
        return new SprayerSpatialSettingsMessage(this);
    }
}
