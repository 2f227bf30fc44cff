/*
 * Runs a five-step import wizard by holding one view-model per step and moving CurrentStep forward
 * through File, Profile, Mapping, Validation and Confirm. NextCommand runs a different advance
 * method for each step, and each method passes data from the earlier steps on to the next one: the
 * file path, headers and account, the active profile, the built or saved profile, and the
 * validation result. Change notifications from the steps re-query the Next and Back commands. The
 * optional write gate is checked before a new profile is saved and before the import runs. After
 * the import, the results are exposed for the caller.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Resources;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Trading;
using TradingJournal.Data;
using TradingJournal.Data.Repositories;
using TradingJournal.Import;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Top-level view-model for the multi-step import wizard.
/// Owns the five step view-models and drives step navigation.
/// </summary>
public sealed partial class ImportWizardViewModel : ObservableObject
{
    private readonly ImportOrchestrator _orchestrator;
    private readonly ImportProfileRepository _profileRepo;
    private readonly TradingDayRules _defaultTradingDayRules;
    private readonly DisciplineService _disciplineService;
    private readonly AutoTagService _autoTagService;
    /// <summary>
    /// The machine's resolved IANA zone, or null when it could not be resolved.
    /// ProposeSourceTimeZoneAsync treats it as one of two nullable fallbacks.
    /// </summary>
    private readonly string _systemTimeZoneId;
    /// <summary>
    /// Write gate, consulted at the two points that write data: inserting a new profile and running
    /// the import. When it returns false, the wizard stays on its current step.
    /// </summary>
    private readonly Func<bool> _canWrite;
    /// <summary>
    /// ID of the profile saved as new during this wizard session, so a repeated pass through
    /// Mapping updates it instead of storing it again.
    /// </summary>
    private int? _savedNewProfileId;

    /// <summary>
    /// Raised by Cancel and by a Next press after a completed import. The wizard only signals here
    /// and leaves closing to the subscriber.
    /// </summary>
    public event EventHandler? CloseRequested;

    // ── Step view-models ─────────────────────────────────────────────────────

    public FileStepViewModel FileStep { get; }
    public ProfileStepViewModel ProfileStep { get; }
    public MappingStepViewModel MappingStep { get; }
    public ValidationStepViewModel ValidationStep { get; }
    public ConfirmStepViewModel ConfirmStep { get; }

    // ── Construction ─────────────────────────────────────────────────────────

    public ImportWizardViewModel(
        ImportOrchestrator orchestrator,
        ImportProfileRepository profileRepo,
        IReadOnlyList<ImportProfile> profiles,
        IReadOnlyList<Account> accounts,
        int initialAccountId,
        ImportBatchRepository batches,
        TradingDayRules defaultTradingDayRules,
        DisciplineService disciplineService,
        AutoTagService autoTagService,
        string? systemTimeZoneId = null,
        Func<bool>? canWrite = null)
    {
        // Only systemTimeZoneId and canWrite may be omitted; every other dependency is required.
        ArgumentNullException.ThrowIfNull(orchestrator);
        ArgumentNullException.ThrowIfNull(profileRepo);
        ArgumentNullException.ThrowIfNull(profiles);
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(batches);
        ArgumentNullException.ThrowIfNull(defaultTradingDayRules);
        ArgumentNullException.ThrowIfNull(disciplineService);
        ArgumentNullException.ThrowIfNull(autoTagService);

        _orchestrator = orchestrator;
        _profileRepo = profileRepo;
        _defaultTradingDayRules = defaultTradingDayRules;
        _disciplineService = disciplineService;
        _autoTagService = autoTagService;
        // When the caller passes no zone, the machine's zone is resolved once here. The result can
        // still be null.
        _systemTimeZoneId = systemTimeZoneId ?? ResolveSystemTimeZoneId()!;
        // Without a gate, writes are always allowed.
        _canWrite = canWrite ?? (() => true);

        // The step view-models are created once and kept for the wizard's lifetime. Going Back
        // shows the same instances with their earlier state.
        FileStep = new FileStepViewModel(accounts, batches, initialAccountId);
        ProfileStep = new ProfileStepViewModel(profiles);
        MappingStep = new MappingStepViewModel();
        ValidationStep = new ValidationStepViewModel();
        ConfirmStep = new ConfirmStepViewModel();

        // CanGoNext reads properties of the step view-models, so changes to CurrentStep alone
        // would leave NextCommand's enabled state stale. These handlers re-query it when a step's
        // readiness changes. ProfileStep has no handler because CanGoNext is always true on that
        // step.
        FileStep.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(FileStepViewModel.CanProceed))
                NextCommand.NotifyCanExecuteChanged();
        };

        MappingStep.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MappingStepViewModel.CanProceed))
                NextCommand.NotifyCanExecuteChanged();
        };

        ValidationStep.PropertyChanged += (_, e) =>
        {
            // Both properties matter here, because Next stays disabled while validation is running
            // even if CanProceed is already true.
            if (e.PropertyName is nameof(ValidationStepViewModel.CanProceed) or nameof(ValidationStepViewModel.IsValidating))
                NextCommand.NotifyCanExecuteChanged();
        };

        ConfirmStep.PropertyChanged += (_, e) =>
        {
            // Import progress changes four things at once: whether Next and Back are enabled, the
            // Next label (Import becomes Close), and Cancel visibility, which is hidden once the
            // import finishes.
            if (e.PropertyName is nameof(ConfirmStepViewModel.IsImporting) or nameof(ConfirmStepViewModel.IsComplete))
            {
                NextCommand.NotifyCanExecuteChanged();
                BackCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(NextButtonText));
                OnPropertyChanged(nameof(ShowCancelButton));
            }
        };
    }

    // ── Current step content ─────────────────────────────────────────────────

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentStepContent))]
    [NotifyPropertyChangedFor(nameof(CanGoBack))]
    [NotifyPropertyChangedFor(nameof(CanGoNext))]
    [NotifyPropertyChangedFor(nameof(NextButtonText))]
    [NotifyPropertyChangedFor(nameof(ShowCancelButton))]
    [NotifyPropertyChangedFor(nameof(ShowFileStep))]
    [NotifyPropertyChangedFor(nameof(ShowProfileStep))]
    [NotifyPropertyChangedFor(nameof(ShowMappingStep))]
    [NotifyPropertyChangedFor(nameof(ShowValidationStep))]
    [NotifyPropertyChangedFor(nameof(ShowConfirmStep))]
    [NotifyPropertyChangedFor(nameof(StepFileActive))]
    [NotifyPropertyChangedFor(nameof(StepProfileActive))]
    [NotifyPropertyChangedFor(nameof(StepMappingActive))]
    [NotifyPropertyChangedFor(nameof(StepValidationActive))]
    [NotifyPropertyChangedFor(nameof(StepConfirmActive))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    [NotifyCanExecuteChangedFor(nameof(BackCommand))]
    private WizardStep _currentStep = WizardStep.File;

    /// <summary>
    /// Returns the ViewModel currently displayed in the content area.
    /// </summary>
    public object CurrentStepContent => CurrentStep switch
    {
        WizardStep.Profile => ProfileStep,
        WizardStep.Mapping => MappingStep,
        WizardStep.Validation => ValidationStep,
        WizardStep.Confirm => ConfirmStep,
        _ => FileStep,
    };

    // ── Availability ─────────────────────────────────────────────────────────

    public bool CanGoBack => CurrentStep > WizardStep.File && !ConfirmStep.IsImporting;

    /// <summary>
    /// Each step decides readiness in its own way. For example, on Validation with CanProceed true
    /// but IsValidating true, this is false. On Confirm it is false only while importing, so Next
    /// also stays enabled after completion to close the wizard.
    /// </summary>
    public bool CanGoNext =>
        CurrentStep switch
        {
            WizardStep.File => FileStep.CanProceed,
            WizardStep.Profile => true,
            WizardStep.Mapping => MappingStep.CanProceed,
            WizardStep.Validation => ValidationStep.CanProceed && !ValidationStep.IsValidating,
            WizardStep.Confirm => !ConfirmStep.IsImporting,
            _ => false,
        };

    /// <summary>
    /// On Confirm, the same button first starts the import and, after IsComplete, closes the
    /// wizard. HandleConfirmAsync branches on IsComplete in the same way.
    /// </summary>
    public string NextButtonText => CurrentStep switch
    {
        WizardStep.Validation => Strings.ActionReviewImport,
        WizardStep.Confirm => ConfirmStep.IsComplete ? Strings.ActionCloseWizard : Strings.ActionImport,
        _ => Strings.ActionNext,
    };

    /// <summary>Cancel is shown up to the validation step, and on the confirm step only while the import is running.</summary>
    public bool ShowCancelButton => CurrentStep <= WizardStep.Validation || ConfirmStep.IsImporting;

    // ── Step visibility ──

    public bool ShowFileStep => CurrentStep == WizardStep.File;
    public bool ShowProfileStep => CurrentStep == WizardStep.Profile;
    public bool ShowMappingStep => CurrentStep == WizardStep.Mapping;
    public bool ShowValidationStep => CurrentStep == WizardStep.Validation;
    public bool ShowConfirmStep => CurrentStep == WizardStep.Confirm;

    // ── Step indicator state ──

    public bool StepFileActive => CurrentStep == WizardStep.File;
    public bool StepProfileActive => CurrentStep == WizardStep.Profile;
    public bool StepMappingActive => CurrentStep == WizardStep.Mapping;
    public bool StepValidationActive => CurrentStep == WizardStep.Validation;
    public bool StepConfirmActive => CurrentStep == WizardStep.Confirm;

    // Step indicator labels — sourced from Strings.

    public string StepFileLabel => Strings.WizardStepFile;
    public string StepProfileLabel => Strings.WizardStepProfile;
    public string StepMappingLabel => Strings.WizardStepMapping;
    public string StepValidationLabel => Strings.WizardStepValidation;
    public string StepConfirmLabel => Strings.WizardStepConfirm;

    // ── Commands ─────────────────────────────────────────────────────────────

    [RelayCommand(CanExecute = nameof(CanExecuteNext))]
    private async Task NextAsync()
    {
        // Each branch moves CurrentStep forward only after its own work finishes. If an advance
        // method returns early, the wizard stays where it is.
        switch (CurrentStep)
        {
            case WizardStep.File:
                AdvanceFromFile();
                break;
            case WizardStep.Profile:
                await AdvanceFromProfileAsync();
                break;
            case WizardStep.Mapping:
                await AdvanceFromMappingAsync();
                break;
            case WizardStep.Validation:
                AdvanceFromValidation();
                break;
            case WizardStep.Confirm:
                await HandleConfirmAsync();
                break;
        }
    }

    /// <summary>
    /// Moves to the enum value one below the current step. Here and in CanGoBack, the declaration
    /// order of WizardStep is treated as the step order.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecuteBack))]
    private void Back()
    {
        if (CurrentStep > WizardStep.File)
            CurrentStep--;
    }

    /// <summary>
    /// Has no CanExecute condition; whether Cancel can be used is governed only by the view through
    /// ShowCancelButton.
    /// </summary>
    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, EventArgs.Empty);

    private bool CanExecuteNext() => CanGoNext;
    private bool CanExecuteBack() => CanGoBack;

    // ── Step advance methods ──────────────────────────────────────────────────

    private void AdvanceFromFile()
    {
        // The file step needs no processing, because its CanProceed check already gated this call.
        CurrentStep = WizardStep.Profile;
    }

    private async Task AdvanceFromProfileAsync()
    {
        // Populate the mapping step columns from the detected CSV headers and the selected profile.
        char delimiter = FileStep.DetectedDelimiter;
        // The mapping step receives the file's columns and delimiter first. The profile's settings
        // are then applied on top of them.
        MappingStep.SetHeaders(FileStep.CsvHeaders, delimiter);

        if (ProfileStep.ActiveProfile is not null)
            MappingStep.PopulateFromProfile(ProfileStep.ActiveProfile);

        // Both probes are awaited before the step changes, so the mapping step is fully populated
        // when it appears.
        await ProposeSourceTimeZoneAsync(ProfileStep.ActiveProfile);

        // Offer the profile's status values for wizard-session mapping.
        await OfferStatusValuesAsync(ProfileStep.ActiveProfile);

        CurrentStep = WizardStep.Mapping;
    }

    /// <summary>
    /// Proposes the source time zone of the export for a profile without an
    /// explicit zone. A background probe analyzes the file's timestamps; for
    /// built-in profiles a conclusive verdict is selected, otherwise the
    /// account or system zone is used as fallback. Legacy user profiles keep
    /// their pick and only get a conclusive verdict as a hint.
    /// </summary>
    private async Task ProposeSourceTimeZoneAsync(ImportProfile? profile)
    {
        // A null profile gets no proposal, and a profile with its own zone keeps that zone
        // untouched.
        if (profile is null || !string.IsNullOrWhiteSpace(profile.SourceTimezone))
            return; // explicit profile zone wins

        // With explicit UTC, the timestamps are not in the file's local clock, so no zone needs to
        // be proposed.
        if (MappingStep.ExplicitUtc)
            return; // not the picked file's clock

        Account? account = FileStep.SelectedAccount;
        if (account is null)
            return;

        if (string.IsNullOrEmpty(FileStep.FilePath))
            return;

        // Takes the account's zone from its trading-day rules, with the application defaults
        // filling in missing values. Validation and import use the same source.
        string? accountZone = account.ResolveTradingDayRules(_defaultTradingDayRules).TimeZoneId;
        string? systemZone = _systemTimeZoneId;
        // Picks which zone is tried first. For example, with PrefersSystemTimeZone set, system
        // zone null and account zone A, the fallback is A. With the flag cleared and account zone
        // null, it is the system zone. Both may be null.
        string? fallback = MappingStep.PrefersSystemTimeZone
            ? systemZone ?? accountZone
            : accountZone ?? systemZone;

        // Legacy user profiles keep their pick; a conclusive verdict is only
        // shown as a hint.
        bool legacyUserProfile = profile is { IsBuiltin: false };
        SourceTimeZoneProbeResult probe;
        try
        {
            // The path is copied to a local before the background lambda runs, so the probe reads
            // the value as it was when the step advanced.
            string path = FileStep.FilePath;
            // The probe reads the file, so it runs off the calling thread. The await brings the
            // result back before MappingStep is touched.
            probe = await Task.Run(() => _orchestrator.ProposeSourceTimeZone(
                path, profile, accountZone, systemZone));
        }
        catch
        {
            // If the probe fails, a builtin profile still gets the fallback zone, and a legacy
            // profile is left as it is.
            if (!legacyUserProfile)
                MappingStep.SelectSourceTimeZone(fallback);
            return;
        }

        if (legacyUserProfile)
        {
            // Only a Proposed verdict that carries a zone produces the hint. Any other outcome
            // leaves the legacy profile without a notice.
            if (probe.Verdict == SourceTimeZoneVerdict.Proposed && probe.TimeZoneId is { } adviceZone)
            {
                MappingStep.TimeZoneNotice = Strings.Format(Strings.HintProfileZoneLegacy, adviceZone);
            }
            return;
        }

        // A Proposed verdict supplies the zone; every other verdict falls back, which may select
        // null.
        MappingStep.SelectSourceTimeZone(probe.Verdict == SourceTimeZoneVerdict.Proposed
            ? probe.TimeZoneId
            : fallback);

        // The notice tells the user that no candidate zone fit the timestamps, even though a
        // fallback zone has been selected.
        if (probe.Verdict == SourceTimeZoneVerdict.UndeterminedAllRejected)
            MappingStep.TimeZoneNotice = Strings.ImportTimeZoneAllRejected;
    }

    /// <summary>
    /// Offers the distinct values of the profile's status column so the
    /// mapping step can let the user pick which values mean "executed".
    /// Offers none without a profile or a readable file.
    /// </summary>
    private async Task OfferStatusValuesAsync(ImportProfile? profile)
    {
        // An empty list is set explicitly, so values from an earlier pass through this step are
        // cleared.
        if (profile is null || string.IsNullOrEmpty(FileStep.FilePath))
        {
            MappingStep.SetStatusValues(Array.Empty<string>());
            return;
        }

        try
        {
            string path = FileStep.FilePath;
            // Reading the distinct values scans the file, so it runs on a background thread, like
            // the zone probe.
            IReadOnlyList<string> values = await Task.Run(() =>
                _orchestrator.DistinctStatusValues(path, profile));
            MappingStep.SetStatusValues(values);
        }
        catch
        {
            // A read failure is treated like having no profile: no values are offered, and the
            // wizard still advances.
            MappingStep.SetStatusValues(Array.Empty<string>());
        }
    }

    /// <summary>
    /// Resolves the running machine's IANA time zone ID (TimeZoneInfo.Local),
    /// or null when it cannot be determined. The local ID may already be an
    /// IANA ID or a Windows ID that has to be converted; either way it is
    /// normalized to the current canonical IANA zone.
    /// </summary>
    private static string? ResolveSystemTimeZoneId()
    {
        TimeZoneInfo local = TimeZoneInfo.Local;
        // On systems that report IANA IDs directly, only canonicalization is needed. Windows IDs
        // are converted first, and an unconvertible ID yields null.
        if (local.HasIanaId)
            return TimeZonePicker.ToCurrentIanaId(local.Id);
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(local.Id, out string? iana)
            ? TimeZonePicker.ToCurrentIanaId(iana)
            : null;
    }

    private async Task AdvanceFromMappingAsync()
    {
        // The profile built from the current mapping is what validation and import use, whether or
        // not it is saved.
        ImportProfile updatedProfile = MappingStep.BuildImportProfile();

        // If saving as new profile, persist it now.
        if (MappingStep.SaveAsNewProfile && !string.IsNullOrWhiteSpace(MappingStep.NewProfileName))
        {
            // A closed gate stops the whole advance. Validation does not run and the wizard stays
            // on Mapping.
            if (!_canWrite()) return;
            // The saved copy is always a user profile, named with the trimmed name. Because of the
            // blank check above, the name is never empty.
            ImportProfile toSave = updatedProfile with
            {
                Name = MappingStep.NewProfileName.Trim(),
                IsBuiltin = false,
            };
            if (_savedNewProfileId is { } savedId)
                _profileRepo.Update(toSave with { Id = savedId });
            int newId = _savedNewProfileId ??= _profileRepo.Insert(toSave);
            // The ID returned by the insert is carried forward, so later steps work with the
            // stored profile.
            updatedProfile = toSave with { Id = newId };
        }

        // Stored here because HandleConfirmAsync reads the profile from
        // ValidationStep.CurrentProfile rather than rebuilding it.
        ValidationStep.CurrentProfile = updatedProfile;
        await ValidationStep.RunAsync(
            _orchestrator,
            FileStep.FilePath!,
            updatedProfile,
            FileStep.SelectedAccount!.Id,
            FileStep.SelectedAccount!.ResolveTradingDayRules(_defaultTradingDayRules).TimeZoneId);

        // The step changes only after validation has finished, so the validation step opens with
        // its result.
        CurrentStep = WizardStep.Validation;
    }

    private void AdvanceFromValidation()
    {
        // The confirm step is filled from the result produced by RunAsync in
        // AdvanceFromMappingAsync.
        ConfirmStep.Populate(ValidationStep.ValidationResult!);
        CurrentStep = WizardStep.Confirm;
    }

    private async Task HandleConfirmAsync()
    {
        // A second Next press after the import has completed only closes the wizard and never
        // imports again.
        if (ConfirmStep.IsComplete)
        {
            // Import done — close the wizard.
            CloseRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Trading gate blocks the gesture; the wizard stays on the confirm step.
        if (!_canWrite())
            return;

        // The import receives the full trading-day rules and the discipline and auto-tag services,
        // while validation received only the rules' zone ID.
        await ConfirmStep.RunAsync(
            _orchestrator,
            FileStep.FilePath!,
            ValidationStep.CurrentProfile!,
            FileStep.SelectedAccount!.Id,
            FileStep.SelectedAccount!.ResolveTradingDayRules(_defaultTradingDayRules),
            _disciplineService,
            _autoTagService);

        // An import that completes with zero rows leaves ImportedSomething false and
        // ImportedAccountId null.
        ImportedSomething = ConfirmStep.RowsImported > 0;
        ImportedAccountId = ImportedSomething ? FileStep.SelectedAccount!.Id : null;

        // Update next button label after import completes.
        OnPropertyChanged(nameof(NextButtonText));
    }

    // ── Import result ────────────────────────────────────────────────────────

    /// <summary>True when at least one row was actually imported.</summary>
    public bool ImportedSomething { get; private set; }

    /// <summary>The account into which rows were imported (null on cancel or empty).</summary>
    public int? ImportedAccountId { get; private set; }
}
