/*
 * Drives the sprayer treatment-mapping screen. On appearing it resets the map provider, loads
 * drive speed and spray mode, and lists treatment ids. It then scans every plot of the selected id
 * to collect treatment names, laying them out as boom rows grouped under module headers plus a
 * sorted unassigned list. Assigning, auto-assigning or unassigning edits both lists and queues a
 * conflict check through a nested sequential validator, which runs
 * CheckIfTreatmentMappingHasConflict for the latest settings and cancels older runs. Ok waits for
 * a fresh check, then saves the map, active id, spray mode and drive speed, or asks the user first
 * when conflicts are found.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ELBELIA.Alta;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Maps;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core;
using SELVEREN.Common;
using DorneBex.Mvvm.ViewModel;
using AsyncAwaitBestPractices;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Resources=ELBELIA.Sprayer.Properties.Resources;

namespace ELBELIA.Sprayer.ViewModels;

[Injectable(InjectAs.Transient)]
public partial class SprayerSetupViewModel : ScreenViewModel<SprayerSetupMessage>
{
    #region Dependency-injected fields
    private readonly ILoggerFactory _loggerFactory;
    private readonly ISprayerMapProvider _sprayerMapProvider;
    private readonly ISprayerDevice _sprayer;
    private readonly ITreatmentMapValidator _treatmentMapValidator;
    #endregion

    /// <summary>
    /// Treatment ids offered for selection, filled from the map provider by InitializeTreatmentIds.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<string> _availableTreatmentIds;

    /// <summary>
    /// Boom rows in display order: one row per active boom number, with a module header row (boom
    /// number 0) inserted before each run of booms belonging to a new module. Replacing the list
    /// moves the unassign-event subscriptions to the new rows.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<TreatmentViewModel> _boomAssignments;

    [ObservableProperty] private string _caption;
    private DeviceSettingViewModel _driveSpeedSettingViewModel;
    [ObservableProperty] private bool _hasTreatmentConflict;
    /// <summary>
    /// Set while OnAppeared runs, so that setting SelectedTreatmentId during start-up does not
    /// start a second treatment load; OnAppeared reloads once itself.
    /// </summary>
    private bool _initializing;
    /// <summary>
    /// Backing field shared by IsAutoMode and IsManualMode; their setters only ever store Auto or
    /// Manual.
    /// </summary>
    private SprayMode _sprayMode;
    [ObservableProperty] private TreatmentViewModel _selectedBoom;
    [ObservableProperty] private TreatmentViewModel _selectedTreatment;

    [ObservableProperty]
    private string _selectedTreatmentId;

    /// <summary>
    /// Treatments not on any boom, held with boom number 0 in natural sort order. Every edit builds
    /// a new list and assigns it, so the property change fires.
    /// </summary>
    private List<TreatmentViewModel> _unassignedTreatments;

    /// <summary>
    /// Created in OnAppeared; until then RestartValidation does nothing.
    /// </summary>
    private SequentialValidator _validationSequencer;

    public SprayerSetupViewModel(
        ISprayerMapProvider sprayerMapProvider,
        ISprayerDevice sprayerDevice,
        ITreatmentMapValidator treatmentMapValidator,
        ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _sprayerMapProvider = sprayerMapProvider ?? throw new ArgumentNullException(nameof(sprayerMapProvider));
        _sprayer = sprayerDevice ?? throw new ArgumentNullException(nameof(sprayerDevice));
        _treatmentMapValidator = treatmentMapValidator ?? throw new ArgumentNullException(nameof(treatmentMapValidator));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

        Caption = Resources.Treatment_Mapping;
    }

    /// <summary>
    /// Created on first access from the device's target drive speed property and reused afterwards.
    /// </summary>
    public DeviceSettingViewModel DriveSpeedSettingViewModel =>
        _driveSpeedSettingViewModel ??= DeviceSettingViewModel.GetViewModel(_sprayer.TargetDriveSpeedProperty, null, null, _loggerFactory);

    public bool IsAutoMode
    {
        get => _sprayMode is SprayMode.Auto;
        set
        {
            // SetProperty reports the change under this property's name, so only the paired
            // property is raised by hand; setting false selects Manual.
            if (SetProperty(ref _sprayMode, value ? SprayMode.Auto : SprayMode.Manual))
            {
                OnPropertyChanged(nameof(IsManualMode));
                RestartValidation();
            }
        }
    }

    public bool IsManualMode
    {
        get => _sprayMode is SprayMode.Manual;
        set
        {
            // Mirror of IsAutoMode: setting false selects Auto, and both flags change together.
            if (SetProperty(ref _sprayMode, value ? SprayMode.Manual : SprayMode.Auto))
            {
                OnPropertyChanged(nameof(IsAutoMode));
                RestartValidation();
            }
        }
    }

    public List<TreatmentViewModel> UnassignedTreatments
    {
        get => _unassignedTreatments;
        set => SetProperty(ref _unassignedTreatments, value);
    }

    /// <summary>
    /// Runs before the new list is stored, so handlers move from the outgoing rows to the incoming
    /// ones and removed rows no longer call UnassignTreatment.
    /// </summary>
    partial void OnBoomAssignmentsChanging(IReadOnlyList<TreatmentViewModel> oldValue, IReadOnlyList<TreatmentViewModel> newValue)
    {
        // Unsubscribe from previous boom assignments
        foreach (var oldAssignment in oldValue ?? [])
        {
            oldAssignment.UnassignTreatmentHandler -= UnassignTreatment;
        }

        // Subscribe to new boom assignments
        foreach (var newAssignment in newValue ?? [])
        {
            newAssignment.UnassignTreatmentHandler += UnassignTreatment;
        }
    }

    /// <summary>
    /// The command guards read BoomAssignments, so they are re-evaluated whenever the list is
    /// replaced.
    /// </summary>
    partial void OnBoomAssignmentsChanged(IReadOnlyList<TreatmentViewModel> value) => InvalidateCommands();

    partial void OnSelectedTreatmentIdChanged(string value)
    {
        // During start-up OnAppeared calls ReloadTreatments itself after selecting the active id.
        if (_initializing)
        {
            return;
        }

        // Loading starts without being awaited; ReloadTreatments catches and reports its own
        // failures.
        ReloadTreatments().SafeFireAndForget();
    }

    [RelayCommand(CanExecute = nameof(CanAutoAssign))]
    private void AutoAssign()
    {
        // Built from the current unassigned list and assigned only at the end, so the index below
        // keeps reading the unchanged original list.
        var newUnusedTreatments = new List<TreatmentViewModel>(UnassignedTreatments);

        var newTreatmentIndex = 0;
        // Fills non-header rows top to bottom with unassigned treatments in their sorted order.
        // For example, unassigned [A, B] and rows [header, boom1, boom2, boom3] give boom1 = A and
        // boom2 = B, and the loop stops at boom3 because the index 2 reaches the count.
        foreach (var boomAssignment in BoomAssignments)
        {
            if (newTreatmentIndex >= UnassignedTreatments.Count)
            {
                break;
            }

            if (boomAssignment.IsModuleHeader)
            {
                continue;
            }

            // Don't save off name of treatment for blank treatments
            if (!string.IsNullOrEmpty(boomAssignment.TreatmentName))
            {
                newUnusedTreatments.Add(new TreatmentViewModel(boomAssignment.TreatmentName, 0));
            }

            // Remove the treatment from the unused treatments list
            boomAssignment.TreatmentName = UnassignedTreatments[newTreatmentIndex].TreatmentName;
            newUnusedTreatments.Remove(UnassignedTreatments[newTreatmentIndex]);
            newTreatmentIndex++;
        }

        SortTreatmentList(newUnusedTreatments);
        UnassignedTreatments = newUnusedTreatments;
        RestartValidation();
    }

    /// <summary>
    /// Enabled only while no row, headers included, holds a treatment name; false while
    /// BoomAssignments is null.
    /// </summary>
    private bool CanAutoAssign() => BoomAssignments?.All(t => string.IsNullOrEmpty(t.TreatmentName)) == true;

    /// <summary>
    /// Ok needs a selected id, at least one real boom (boom number above 0) holding a treatment,
    /// and, in Auto mode, a valid drive speed.
    /// </summary>
    private bool CanSelectOk() =>
        SelectedTreatmentId is not null &&
        BoomAssignments is not null &&
        (_sprayMode != SprayMode.Auto || !DriveSpeedSettingViewModel.IsInvalid) &&
        BoomAssignments.Any(t => t.BoomNumber > 0 && !string.IsNullOrEmpty(t.TreatmentName));

    /// <summary>
    /// Enabled as soon as any row holds a treatment name.
    /// </summary>
    private bool CanUnassignAll() => BoomAssignments?.Any(t => !string.IsNullOrEmpty(t.TreatmentName)) == true;

    /// <summary>
    /// Asynchronously checks if the current treatment mapping has any treatment ID conflicts
    /// </summary>
    public async Task<bool> CheckIfTreatmentMappingHasConflict(ValidationSettings settings, CancellationToken cancellationToken)
    {
        // With no rows there is nothing to mark, so the mapping counts as conflict-free.
        if (BoomAssignments is null || BoomAssignments.Count == 0)
        {
            HasTreatmentConflict = false;
            return false;
        }

        // Only entries with a boom number above 0 are counted. Unassigned treatments enter the map
        // with 0, so a mapping with nothing on a boom clears every row's conflict flag.
        var map = CreateMapFromTreatments();
        var totalMapEntries = map?.Count(pair => pair.Value > 0) ?? 0;
        if (totalMapEntries <= 0)
        {
            HasTreatmentConflict = false;
            BoomAssignments.ForEach(vm => vm.HasConflict = false);
            return false;
        }

        // An invalid Auto drive speed or a missing id ends the check as conflict-free without
        // touching the existing flags; CanSelectOk also blocks Ok in the Auto case.
        if (_sprayMode == SprayMode.Auto && DriveSpeedSettingViewModel.IsInvalid)
        {
            return false;
        }

        if (string.IsNullOrEmpty(SelectedTreatmentId))
        {
            return false;
        }

        // Stops a superseded check before it asks the validator.
        cancellationToken.ThrowIfCancellationRequested();

        // The validator receives the settings snapshot queued with the request rather than the
        // live state, and returns the names of conflicting treatments.
        var conflictingTreatments = await _treatmentMapValidator.GetConflictingTreatments(settings);
        if (conflictingTreatments.Count == 0)
        {
            HasTreatmentConflict = false;
            BoomAssignments.ForEach(vm => vm.HasConflict = false);
            return false;
        }

        HasTreatmentConflict = true;
        // Header rows and empty rows are never flagged; a named row is flagged when its name is in
        // the conflicting set.
        foreach (var assignment in BoomAssignments)
        {
            if (assignment.IsModuleHeader || string.IsNullOrEmpty(assignment.TreatmentName))
            {
                assignment.HasConflict = false;
            }
            else
            {
                assignment.HasConflict = conflictingTreatments.Contains(assignment.TreatmentName);
            }
        }

        return true;
    }

    /// <summary>
    /// Hides the screen without saving anything.
    /// </summary>
    [RelayCommand]
    private Task Close() => Message.TryHide();

    /// <summary>
    /// Merges named, non-header rows on real booms with the unassigned list into
    /// name-to-boom-number pairs, with unassigned names mapping to 0. Names must be unique across
    /// both lists, because ToDictionary throws on a duplicate key.
    /// </summary>
    private IDictionary<string, int> CreateMapFromTreatments()
    {
        var treatments = 
            BoomAssignments.Where(t => !t.IsModuleHeader && !string.IsNullOrEmpty(t.TreatmentName) && t.BoomNumber > 0)
                .ToList();
        treatments.AddRange(UnassignedTreatments);

        return treatments
            .ToDictionary(treatment => treatment.TreatmentName, treatment => treatment.BoomNumber);
    }

    /// <summary>
    /// Removes the handlers attached to the rows and to the drive-speed setting so they no longer
    /// call back into this view model.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        foreach (var assignment in BoomAssignments ?? [])
        {
            assignment.UnassignTreatmentHandler -= UnassignTreatment;
        }

        DriveSpeedSettingViewModel.ValueChanged -= WhenDriveSpeedChanges;
        base.Dispose(disposing);
    }

    private async Task FindAndLoadUniqueTreatmentValuesAsync(string treatmentId)
    {
        // The source is handed to the progress message, and the scan below observes the token that
        // the message exposes.
        using var cancellationTokenSource = new CancellationTokenSource();
        await using var message = await ProgressMessage.ShowAsync(Resources.Finding_treatment_values, null, true, cancellationTokenSource);

        try
        {
            var cancellationToken = message.CancellationToken;
            var treatmentNames = await FindUniqueTreatments(treatmentId, cancellationToken);

            // A null result means the scan was cancelled, so the current lists stay as they were.
            if (treatmentNames is null)
            {
                return;
            }

            await LoadTreatments(treatmentNames);
            RestartValidation();
        }
        catch (OperationCanceledException)
        {
        }

        // Runs after a load, a cancelled scan or an empty result alike, so the command guards
        // reflect whatever lists are now present.
        InvalidateCommands();
    }

    private async Task<IReadOnlyDictionary<string, int>> FindUniqueTreatments(string treatmentId, CancellationToken cancellationToken)
    {
        // Starts from the saved mapping for this id so its boom numbers are kept; with no saved
        // mapping it starts empty.
        var existingTable = (await _sprayerMapProvider.GetTreatmentMapping(treatmentId))?.ToDictionary() ?? [];

        // Plot positions are 1-based: ranges 1 to RangesDeep by rows 1 to RowsWide, with one
        // provider call per plot.
        var size = _sprayerMapProvider.MapInfo.MapSize;

        // iterate ranges
        for (var i = 1; i <= size.RangesDeep; i++)
        {
            // iterate rows
            for (var j = 1; j <= size.RowsWide; j++)
            {
                // Cancellation is checked before each plot, and a cancelled scan returns null
                // rather than a partial table.
                if (cancellationToken.IsCancellationRequested)
                {
                    Logger.LogWarning(
                        "Cancelled treatment id analysis for id {Id} on range {Range} row {Row}",
                        treatmentId,
                        i,
                        j);

                    return null;
                }

                var treatmentsOnPlot = await _sprayerMapProvider.GetPlotTreatments(treatmentId, new PlotPosition(i, j));
                if (treatmentsOnPlot is not null)
                {
                    foreach (var treatmentOnPlot in treatmentsOnPlot)
                    {
                        // TryAdd keeps an existing entry, so a name from the saved mapping keeps
                        // its boom number and newly found names enter with 0.
                        existingTable.TryAdd(treatmentOnPlot, 0);
                    }
                }
            }
        }

        return existingTable;
    }

    /// <summary>
    /// Snapshot of the current screen state for one validation. Manual mode always sends a speed of
    /// 0, the same value SaveAndClose stores for Manual.
    /// </summary>
    private ELBELIA.Sprayer.Maps.ValidationSettings GetCurrentValidationSettings() =>
        new(
            PatternDirection.Forward,
            _sprayMode is SprayMode.Manual ? 0 : (double)DriveSpeedSettingViewModel.Value,
            _sprayMode,
            SelectedTreatmentId,
            CreateMapFromTreatments().ToImmutableDictionary());

    public async Task InitializeTreatmentIds()
    {
        var treatmentIds = await _sprayerMapProvider.GetPossibleTreatmentIds();
        var activeTreatmentId = await _sprayerMapProvider.GetActiveTreatmentId();

        AvailableTreatmentIds = treatmentIds;
        // The active id is selected only when it is among the offered ids; otherwise the selection
        // is left unchanged.
        if (activeTreatmentId is not null && AvailableTreatmentIds.Contains(activeTreatmentId))
        {
            SelectedTreatmentId = activeTreatmentId;
        }
    }

    /// <summary>
    /// The command guards depend on state the commands cannot observe themselves, so callers
    /// refresh them after each change.
    /// </summary>
    private void InvalidateCommands()
    {
        AutoAssignCommand.InvalidateCanExecute();
        UnassignAllCommand.InvalidateCanExecute();
        OkCommand.InvalidateCanExecute();
    }

    private async Task LoadTreatments(IReadOnlyDictionary<string, int> map)
    {
        // Turns a name-to-boom map into the two lists. For example, with 3 active booms and the
        // map {A:0, B:0, C:0, D:0}, no entry has a boom, so after sorting A, B and C go to booms 1
        // to 3 and D stays unassigned.
        if (map is null || map.Count == 0)
        {
            Logger.LogWarning("No treatment values found to load");
            return;
        }

        var activeBoomCount = _sprayer.ActiveBoomCount;

        // The map is non-empty here, so Max has values. A saved boom number above the active count
        // warns the user, and that treatment is unassigned below.
        var maxBoomNumber = map.Values.Max();
        if (maxBoomNumber > activeBoomCount)
        {
            await UserNotification.ShowWarning(Resources.The_saved_treatment_mapping_has_more_booms_configured_than_are_currently_connected, Resources.Could_Not_Show_Full_Mapping_As_Previously_Saved);
        }

        // Entries with a null or empty name are dropped.
        var unusedTreatments =
            map
                .Where(pair => !string.IsNullOrEmpty(pair.Key))
                .Select(item => new TreatmentViewModel(item.Key, item.Value))
                .ToList();

        // Unassign any treatments with boom numbers that exceed active boom count
        unusedTreatments
            .Where(t => t.BoomNumber > activeBoomCount)
            .ForEach(t => t.BoomNumber = 0);
        
        // Sorting first makes the fallback assignment below follow natural name order.
        SortTreatmentList(unusedTreatments);

        // Check if we have any treatments with valid boom numbers after filtering
        var hasAnyTreatments = unusedTreatments.Any(t => t.BoomNumber > 0);
        
        // assign treatments to booms
        if (!hasAnyTreatments)
        {
            // put first treatments on LHS
            for (var boomNumber = 1; boomNumber <= activeBoomCount && boomNumber <= unusedTreatments.Count; boomNumber++)
            {
                // This fallback runs only when no treatment kept a boom: treatment k goes to boom
                // k until the booms or the treatments run out.
                unusedTreatments[boomNumber - 1].BoomNumber = boomNumber;
            }
        }

        // Rows for treatments on booms, followed by an empty row (null name) for each active boom
        // number without a treatment, so every boom from 1 to the active count appears.
        var boomAssignments = unusedTreatments
            .Where(t => t.BoomNumber > 0)
            .ToList();
        for (var boomNumber = 1; boomNumber <= activeBoomCount; boomNumber++)
        {
            if (!boomAssignments.Any(t => t.BoomNumber == boomNumber))
            {
                boomAssignments.Add(new TreatmentViewModel(null, boomNumber));
            }
        }
        // Sorting by boom number puts the rows in boom order before module headers are added.
        boomAssignments.Sort((t1, t2) => t1.BoomNumber.CompareTo(t2.BoomNumber));

        // Track which module we're currently in
        var currentModule = 0;
        // Headers are inserted into boomAssignments while the loop walks this unchanged copy. The
        // difference in length equals the number of headers inserted so far, which shifts the
        // insert position. Example with modules 1, 1, 2: a header goes in at 0, then at index 2 +
        // 1 = 3, giving [H1, b1, b2, H2, b3].
        var initialBoomAssignments = new List<TreatmentViewModel>(boomAssignments);
        for (var i = 0; i < initialBoomAssignments.Count; i++)
        {
            // Every row here has a boom number of 1 or more, and each is looked up on the device
            // to learn its module.
            var boom = _sprayer.GetBoom(initialBoomAssignments[i].BoomNumber);
            var boomModuleNumber = boom.ModuleNumber;

            initialBoomAssignments[i].ModuleNumber = boomModuleNumber;

            // If this boom is in a different module than we've seen before,
            // insert a module header
            if (boomModuleNumber != currentModule)
            {
                var moduleHeader = new TreatmentViewModel(null, 0)
                {
                    IsModuleHeader = true,
                    ModuleNumber = boomModuleNumber
                };

                var insertIndex = boomAssignments.Count - initialBoomAssignments.Count;
                boomAssignments.Insert(i + insertIndex, moduleHeader);
                
                currentModule = boomModuleNumber;
            }
        }
        // Setting the property moves the unassign handlers to these rows and refreshes the
        // commands.
        BoomAssignments = boomAssignments;

        // update unused treatments
        UnassignedTreatments =
            unusedTreatments
                .Where(t => t.BoomNumber <= 0)
                .ToList();
    }

    [RelayCommand(CanExecute = nameof(CanSelectOk))]
    private async Task Ok()
    {
        var messageText = Resources.Given_treatment_mapping_too_many_actuators_will_be_activated + Environment.NewLine + Environment.NewLine + Resources.AreYouSureYouWantToSaveWithTreatmentConflicts;

        try
        {
            // Cancels any check in progress and waits for one run on the current state; only a
            // Valid result saves straight away.
            var result = await _validationSequencer.WaitForValidation(GetCurrentValidationSettings());

            if (result is TreatmentValidationResult.Valid)
            {
                await SaveAndClose();
                return;
            }
        }
        catch (OperationCanceledException)
        {
            // A request that is cancelled, or pushed out by a newer one, ends here without saving
            // or prompting.
            return;
        }

        // display dialog with ok/cancel, view quick reference, save
        await UserNotification.ShowWarning(
            messageText,
            Resources.TreatmentMappingConflict,
            NotificationAction.ForAction(SaveAndClose, Resources.Save, true),
            NotificationAction.ForAction(ShowQuickReference, Resources.QuickReference, true),
            NotificationAction.NoOp(Resources.Cancel));
    }

    public override async Task OnAppeared(SprayerSetupMessage message)
    {
        try
        {
            // Suppresses the selection-change reload until start-up finishes; the finally block
            // clears the flag even when a step throws.
            _initializing = true;

            await _sprayerMapProvider.Reset();

            // init drive speed
            var driveSpeed = await _sprayerMapProvider.GetTargetDriveSpeed();
            try
            {
                // A stored speed that the property's validator rejects is replaced by the property
                // default.
                _sprayer.TargetDriveSpeedProperty.Validator.Validate(driveSpeed);
            }
            catch (PropertyValueValidationException)
            {
                // Revert to default if validation fails
                driveSpeed = _sprayer.TargetDriveSpeedProperty.DefaultValue;
            }
            // The value is set before the handler is attached, so loading it does not queue a
            // validation.
            DriveSpeedSettingViewModel.Value = driveSpeed;
            DriveSpeedSettingViewModel.ValueChanged += WhenDriveSpeedChanges;

            // Assigned to the field directly, which bypasses the mode setters and their
            // validation, so both mode properties are raised by hand.
            _sprayMode = await _sprayerMapProvider.GetSprayMode();
            OnPropertyChanged(nameof(IsAutoMode));
            OnPropertyChanged(nameof(IsManualMode));

            // Setup treatment validation

            _validationSequencer = new SequentialValidator(
                this, 
                _loggerFactory.CreateLogger<SequentialValidator>());

            // Initialize treatment ids and treatments
            await InitializeTreatmentIds();
            // The sequencer exists before this load, so the validation queued after loading runs.
            // InitializeTreatmentIds comes first because loading needs a selected id.
            await ReloadTreatments();
        }
        finally
        {
            _initializing = false;
        }
    }

    private async Task ReloadTreatments()
    {
        // Nothing is loaded until an id is selected.
        if (SelectedTreatmentId is null)
        {
            return;
        }

        try
        {
            await FindAndLoadUniqueTreatmentValuesAsync(SelectedTreatmentId);
        }
        catch (Exception e)
        {
            // Any failure during the load is logged and posted to the user instead of escaping,
            // which matters for the fire-and-forget call from the selection handler.
            Logger.LogError(e);

            UserNotificationPost.SendError(Resources.AnErrorOccurredWhileLoadingTreatmentNames, Resources.FailedToLoadTreatmentNames);
        }
    }

    public void RestartValidation()
    {
        // Before OnAppeared creates the sequencer, or before the first load fills the rows, there
        // is nothing to validate.
        if (_validationSequencer is null || BoomAssignments is null)
        {
            return;
        }

        var validationSettings = GetCurrentValidationSettings();
        _validationSequencer?.QueueValidation(validationSettings);
    }

    private async Task SaveAndClose()
    {
        // The saved map includes unassigned names with boom number 0 as well as the assigned ones.
        var map = CreateMapFromTreatments();

        await _sprayerMapProvider.SaveTreatmentIdMap(SelectedTreatmentId, map);
        await _sprayerMapProvider.SaveActiveTreatmentId(SelectedTreatmentId);

        // The device's spray mode is updated first, and that value is then persisted.
        _sprayer.SprayMode = _sprayMode;
        await _sprayerMapProvider.SaveSprayMode(_sprayer.SprayMode);
        // Manual mode stores a drive speed of 0.
        if (_sprayMode is SprayMode.Auto)
        {
            await DriveSpeedSettingViewModel.Save();
            await _sprayerMapProvider.SaveTargetDriveSpeed(_sprayer.TargetDriveSpeed);
        }
        else
        {
            await _sprayerMapProvider.SaveTargetDriveSpeed(0);
        }

        await Message.TryHide();
    }


    private void ShowQuickReference()
    {
        // Takes the first resource root that contains the quick reference file.
        var source = _sprayer.Configuration.ResourceRoots.Select(dir => Path.Combine(dir, Resources.QuickReferenceFileName))
            .FirstOrDefault(File.Exists);

        if(string.IsNullOrEmpty(source))
        {
            return;
        }

        // The path is quoted so that a path containing spaces reaches explorer as one argument.
        Process.Start("explorer", $"\"{source}\"");
    }

    /// <summary>
    /// Sorts a list of treatments using natural sort order
    /// </summary>
    private static void SortTreatmentList(List<TreatmentViewModel> treatmentList) =>
        treatmentList.Sort((t1, t2) => NaturalSort.Compare(t1.TreatmentName, t2.TreatmentName));

    [RelayCommand(CanExecute = nameof(CanUnassignAll))]
    private void UnassignAll()
    {
        // Each named, non-header row is copied into a boom-0 entry and cleared. The clearing
        // happens inside Select, so it runs once, when ToList enumerates the query.
        var newUnusedTreatments =
            UnassignedTreatments
                .Concat(BoomAssignments
                    .Where(treatment => !string.IsNullOrEmpty(treatment.TreatmentName) && !treatment.IsModuleHeader)
                    .Select(treatment =>
                    {
                        var newTreatment = new TreatmentViewModel(treatment.TreatmentName, 0);
                        treatment.TreatmentName = null;
                        return newTreatment;
                    }))
                .ToList();
        SortTreatmentList(newUnusedTreatments);

        // Selection flags are cleared so that no earlier pick carries into the next assignment.
        if (SelectedBoom is not null)
        {
            SelectedBoom.IsSelected = false;
        }

        if (SelectedTreatment is not null)
        {
            SelectedTreatment.IsSelected = false;
        }

        UnassignedTreatments = newUnusedTreatments;
        RestartValidation();
    }

    private void UnassignTreatment(object sender, EventArgs args)
    {
        // Raised by a boom row; rows no longer in the current list are ignored.
        if (sender is not TreatmentViewModel treatment)
        {
            return;
        }
        
        if (!BoomAssignments.Contains(treatment))
        {
            return;
        }

        // The row stays in place with its name cleared, while a new boom-0 entry carries the name
        // back to the unassigned list.
        var newUnusedTreatments = new List<TreatmentViewModel>(UnassignedTreatments) { new(treatment.TreatmentName, 0) };
        SortTreatmentList(newUnusedTreatments);

        UnassignedTreatments = newUnusedTreatments;

        treatment.TreatmentName = null;
        treatment.IsSelected = false;
        RestartValidation();
    }

    private void WhenDriveSpeedChanges(object sender, ValueChangedEventArgs<object> e) => RestartValidation();

    public void WhenSelectionChanges()
    {
        // Acts only once both a boom row and a treatment are selected, then swaps them: the boom's
        // previous treatment returns to the unassigned list and the picked one moves onto the
        // boom.
        if (SelectedBoom is null || SelectedTreatment is null)
        {
            return;
        }

        // Get a new list based on the current list of unassigned treatments
        var newUnusedTreatments = new List<TreatmentViewModel>(UnassignedTreatments);

        // If there was previously a treatment in the selected boom assignment,
        // add it to the list of unassigned treatments
        if (!string.IsNullOrEmpty(SelectedBoom.TreatmentName))
        {
            newUnusedTreatments.Add(new TreatmentViewModel(SelectedBoom.TreatmentName, 0));
        }

        // Remove the selected treatment from the unassigned list
        newUnusedTreatments.Remove(SelectedTreatment);
        SortTreatmentList(newUnusedTreatments);

        // Update the selected boom with the new treatment
        SelectedBoom.TreatmentName = SelectedTreatment.TreatmentName;
        // Both selections are cleared after each assignment.
        SelectedBoom.IsSelected = false;

        SelectedTreatment.IsSelected = false;

        // Update the unassigned treatments
        UnassignedTreatments = newUnusedTreatments;
        RestartValidation();
    }

    /// <summary>
    /// One validation run that can be awaited directly through GetAwaiter. Its result comes from
    /// Complete, or from Dispose when Complete was not called.
    /// </summary>
    private sealed record TreatmentValidationRequest(ValidationSettings Settings) : IDisposable
    {
        private readonly TaskCompletionSource<TreatmentValidationResult> _completion = new();
        private readonly CancellationTokenSource _tokenSource = new();

        public CancellationToken CancellationToken => _tokenSource.Token;

        public void Dispose()
        {
            // Dispose completes an awaiter that is still waiting: as cancelled if Cancel was
            // called, otherwise as Valid. After Complete, the TrySet calls do nothing, so the
            // stored result stands.
            if (_tokenSource.IsCancellationRequested)
            {
                _completion.TrySetCanceled(_tokenSource.Token);
            }
            else
            {
                _completion.TrySetResult(TreatmentValidationResult.Valid);
            }

            _tokenSource.Dispose();
        }

        public void Cancel() => _tokenSource.Cancel();
        public void Complete(TreatmentValidationResult result) => _completion.TrySetResult(result);
        public TaskAwaiter<TreatmentValidationResult> GetAwaiter() => _completion.Task.GetAwaiter();
    }

    private enum TreatmentValidationResult
    {
        Invalid,
        Valid
    }

    /// <summary>
    /// Runs conflict checks one at a time on a channel of capacity 1, so only the newest queued
    /// settings wait behind the running one.
    /// </summary>
    private sealed class SequentialValidator : IDisposable
    {
        private readonly DataChannel<TreatmentValidationRequest> _channel;
        private readonly ILogger _logger;
        private readonly SprayerSetupViewModel _sprayerViewModel;
        /// <summary>
        /// The request now being handled, kept so that a newer request can cancel it.
        /// </summary>
        private TreatmentValidationRequest _currentRequest;

        public SequentialValidator(SprayerSetupViewModel sprayerViewModel, ILogger<SequentialValidator> logger)
        {
            _sprayerViewModel = sprayerViewModel ?? throw new ArgumentNullException(nameof(sprayerViewModel));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // A request handed to this callback is cancelled and then disposed, which completes
            // its awaiter as cancelled; a waiting Ok then returns without saving.
            _channel = DataChannel.CreateBoundedWithDropOldest<TreatmentValidationRequest>(1, HandleRequest, HandleError, false, r =>
            {
                r.Cancel();
                r.Dispose();
            });
        }

        public void Dispose() => _channel?.Dispose();

        private async Task HandleRequest(TreatmentValidationRequest request,
            CancellationToken cancellationToken)
        {
            try
            {
                _currentRequest = request;

                // The check stops on either the channel's token or the request's own Cancel.
                using var linkedTokenSource =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, request.CancellationToken);
                var result = await _sprayerViewModel.CheckIfTreatmentMappingHasConflict(request.Settings, linkedTokenSource.Token);
                // A true result from the check means conflicts were found, which maps to Invalid.
                request.Complete(result ? TreatmentValidationResult.Invalid : TreatmentValidationResult.Valid);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Disposal always follows, so the awaiter finishes even after cancellation.
                // Commands are refreshed because the conflict flags may have changed.
                request.Dispose();
                _currentRequest = null;
                _sprayerViewModel.InvalidateCommands();
            }
        }

        public void QueueValidation(ValidationSettings validationSettings)
        {
            // The running check is cancelled, and the new request then waits in the channel.
            _currentRequest?.Cancel();

            _channel.TryWrite(new TreatmentValidationRequest(validationSettings));
        }

        public async Task<TreatmentValidationResult> WaitForValidation(ValidationSettings validationSettings)
        {
            // Unlike QueueValidation, this keeps a reference to the request, so the caller can
            // await its result.
            _currentRequest?.Cancel();
            var request = new TreatmentValidationRequest(validationSettings);
            _channel.TryWrite(request);

            return await request;
        }

        private void HandleError(Exception e)
        {
            // Errors are only logged as warnings; no result is set here.
            _logger.LogWarning(e, "An error occurred during validation");
        }
    }
}
