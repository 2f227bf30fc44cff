/*
 * Turns property reads into lookups of interface text, and each property's own name is the
 * resource key. Every property goes through Get, which asks the shared ResourceManager for that
 * key in the current UI culture. When nothing is found, Get returns the key framed by exclamation
 * marks. The class holds no state except that manager, so the culture is read again on every
 * access, and a culture change affects only reads made after it. Formatting is a separate step: a
 * caller fetches a template through a property and then passes it to Format, which fills
 * placeholders under the regional culture, not the interface language.
 */
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;

namespace TradingJournal.App.Resources;

/// <summary>
/// Because the class is static, the type initializer runs before the first member access and
/// creates Manager exactly once. Adding a text takes two matching pieces: a property here and an
/// entry with exactly the same name in the resource files. A property with no entry still compiles
/// and shows as its bracketed key at run time.
/// </summary>
public static class Strings
{
    /// <summary>
    /// The base name must match the full manifest name of the neutral resource file embedded in
    /// this assembly, and ResourceManager looks for culture-specific texts in that assembly's
    /// satellite assemblies. The constructor only stores the name and the assembly. A wrong base
    /// name therefore surfaces on the first lookup, where GetString throws
    /// MissingManifestResourceException instead of returning null, so the exclamation-mark fallback
    /// in Get never applies.
    /// </summary>
    private static readonly ResourceManager Manager = new ResourceManager("TradingJournal.App.Resources.Strings", typeof(Strings).Assembly);

    /// <summary>
    /// Uses CurrentCulture, the regional number and date culture, not CurrentUICulture. The words
    /// therefore come from the interface language while digits, separators and dates follow
    /// regional settings. Example: with English interface text and German regional settings,
    /// Format("{0:N2}", 1234.5) yields 1.234,50. A template with an index beyond the arguments,
    /// such as {1} with a single argument, or with an unbalanced brace throws FormatException. A
    /// fallback text such as !Key! has no braces, so it passes through unchanged whatever arguments
    /// come with it. A call with no arguments passes an empty array.
    /// </summary>
    public static string Format(string format, params object[] arguments) => string.Format(CultureInfo.CurrentCulture, format, arguments);

    /// <summary>
    /// With no argument, the compiler supplies the calling member's name, which for a property
    /// getter is the property name itself. So LabelSchemaVersion looks up the key
    /// LabelSchemaVersion, and renaming a property renames its key and leaves the old resource
    /// entry unmatched. GetString falls back from the specific culture through its parent cultures
    /// to the neutral resources before it returns null. The bracketed key therefore appears only
    /// when no level holds the entry. Matching is case-sensitive, because the manager's IgnoreCase
    /// is never set here. An entry that exists but is not a string makes GetString throw instead.
    /// </summary>
    internal static string Get([CallerMemberName] string key = "") => Manager.GetString(key, CultureInfo.CurrentUICulture) ?? "!" + key + "!";

    /// <summary>
    /// Like every property below, this one has no backing field. Each read repeats the lookup,
    /// relying on the manager's own cache of loaded resource sets. CurrentUICulture is per thread,
    /// so a read on a background thread returns the language of that thread's UI culture, which can
    /// differ from the UI thread's.
    /// </summary>
    public static string LabelSchemaVersion => Get();

    // ===== Account =====
    public static string SectionAccount => Get();
    /// <summary>
    /// Field labels are returned exactly as stored. A colon, unit or required marker must either be
    /// part of the resource text or be added by the caller, because nothing here appends to what
    /// GetString returns.
    /// </summary>
    public static string FieldAccountName => Get();
    public static string FieldAccountCurrency => Get();
    public static string FieldStartingBalance => Get();
    /// <summary>
    /// Validation texts come back as raw strings. If a translation contains placeholders, they are
    /// filled only when a caller passes the text through Format; a caller that shows it directly
    /// displays the braces literally.
    /// </summary>
    public static string ValidationStartingBalance => Get();
    public static string ActionSaveAccount => Get();
    public static string MessageAccountSaved => Get();

    // ===== New trade =====
    public static string SectionNewTrade => Get();
    /// <summary>
    /// The new-trade and edit-trade headings are two keys, so each language can word them
    /// differently. A view that switches between the two modes has to read the other property,
    /// because one key never yields both texts.
    /// </summary>
    public static string SectionEditTrade => Get();
    public static string FieldInstrument => Get();
    public static string FieldEntryTimeZone => Get();
    /// <summary>
    /// A hint is always available through its property, whatever state the form is in. Whether the
    /// hint is shown is decided wherever the property is read, since Get takes no condition.
    /// </summary>
    public static string HintEntryTimeZoneLocked => Get();
    public static string FieldDirection => Get();
    public static string FieldQuantity => Get();
    public static string FieldEntryTime => Get();
    public static string FieldExitTime => Get();
    public static string FieldEntryPrice => Get();
    public static string FieldExitPrice => Get();
    public static string FieldStopLoss => Get();
    public static string FieldTakeProfit => Get();
    public static string FieldCommission => Get();
    public static string FieldNotes => Get();

    // ----- Tags -----
    public static string SectionTags => Get();
    public static string FieldTagType => Get();
    public static string ActionAddTag => Get();
    public static string DialogTitleAddTag => Get();
    public static string ActionUseExisting => Get();
    public static string ActionCreate => Get();
    public static string ActionCreateAndUse => Get();
    public static string ActionCancel => Get();
    public static string WatermarkTagName => Get();
    public static string FieldStrategy => Get();
    public static string LabelNoStrategy => Get();
    public static string LabelChecklist => Get();
    public static string ActionSaveTrade => Get();
    public static string ActionUpdateTrade => Get();
    public static string ActionEditTrade => Get();
    public static string MessageTradeSaved => Get();
    /// <summary>
    /// The returned word changes with the interface language, so the same direction reads
    /// differently after a language switch. Comparing a displayed string against this property only
    /// matches while the UI culture is the same as when that string was read.
    /// </summary>
    public static string DirectionLong => Get();
    public static string DirectionShort => Get();
    public static string HintTimeFormat => Get();
    public static string HintPickDateTime => Get();
    public static string ActionApplyPickedTime => Get();
    public static string HintOpenPosition => Get();
    public static string HintNoStopNoR => Get();
    public static string SectionPreview => Get();
    public static string PreviewGross => Get();
    public static string PreviewNet => Get();
    public static string PreviewRisk => Get();
    public static string PreviewRMultiple => Get();
    /// <summary>
    /// This key and NotAvailable further down are separate entries. They can be translated
    /// differently, or one can be missing and show its bracketed key while the other resolves.
    /// </summary>
    public static string PreviewNotAvailable => Get();

    // ===== Trade list =====
    public static string SectionTrades => Get();
    /// <summary>
    /// The empty-list hint and the filtered and demo variants further down are separate keys.
    /// Choosing which one applies to the current list is left to the reader of these properties.
    /// </summary>
    public static string ActionAddTrade => Get();
    public static string HintTradesEmpty => Get();
    public static string ColumnDay => Get();
    /// <summary>
    /// Column headers are read whenever the grid asks for them. A header captured once keeps the
    /// language that was current at that moment, because the returned string carries no link back
    /// to its key.
    /// </summary>
    public static string ColumnOpened => Get();
    public static string ColumnClosed => Get();
    public static string ColumnSymbol => Get();
    public static string ColumnDirection => Get();
    public static string ColumnQuantity => Get();
    public static string ColumnEntry => Get();
    public static string ColumnExit => Get();
    public static string ColumnNet => Get();
    public static string ColumnR => Get();
    public static string ColumnStopLoss => Get();
    public static string ColumnTakeProfit => Get();
    public static string ColumnCommission => Get();
    public static string ColumnNotes => Get();
    public static string ColumnGross => Get();
    public static string ColumnRisk => Get();
    public static string ColumnPattern => Get();
    public static string ColumnMistake => Get();
    public static string ColumnMarket => Get();
    public static string ColumnEmotion => Get();
    public static string ColumnStrategy => Get();
    public static string ColumnViolations => Get();
    public static string ColumnScreenshots => Get();
    /// <summary>
    /// Status words such as this one are display text only. Since the text differs per interface
    /// language, it cannot serve as a stored or compared state value across language changes.
    /// </summary>
    public static string StatusOpen => Get();
    public static string LabelNoTrades => Get();

    // ===== Tabs =====
    public static string TabJournal => Get();
    /// <summary>
    /// Tab captions resolve like every other key. A tab whose entry is missing from every culture
    /// shows its bracketed key, for example !TabPerformance!, instead of staying blank.
    /// </summary>
    public static string TabPerformance => Get();

    // ===== Performance =====
    public static string SectionMetrics => Get();
    /// <summary>
    /// Metric captions carry no figures. When a caption is used as a template, numbers placed into
    /// it through Format follow the regional culture, not the interface language.
    /// </summary>
    public static string MetricNetPnl => Get();
    public static string MetricTrades => Get();
    public static string MetricWinRate => Get();
    public static string MetricAverageWin => Get();
    public static string MetricAverageLoss => Get();
    public static string MetricProfitFactor => Get();
    public static string MetricExpectancy => Get();
    public static string MetricWinStreak => Get();
    public static string MetricLossStreak => Get();
    public static string MetricCommission => Get();
    public static string MetricCommissionShare => Get();
    public static string MetricMaxDrawdown => Get();
    public static string MetricMaxDrawdownPercent => Get();
    public static string MetricLongestDrawdown => Get();
    public static string MetricRecovery => Get();
    public static string MetricTopThreeShare => Get();
    public static string MetricAvgTimeToNextLoss => Get();
    /// <summary>
    /// Chart titles and axis captions are fetched as plain strings. A chart built once keeps the
    /// text of the culture current when it was built, unless the property is read again.
    /// </summary>
    public static string ChartPnlHistogram => Get();
    public static string ChartTradesPerDay => Get();
    public static string AxisNetPnl => Get();
    public static string AxisTradeCount => Get();
    public static string HintStartingBalanceForPercent => Get();
    public static string ChartEquity => Get();
    public static string ChartUnderwater => Get();
    public static string ActionToggleViolationMarkers => Get();
    public static string LegendViolationWarning => Get();
    public static string LegendViolationCritical => Get();

    // ===== Bulk edit =====
    public static string MessageBulkEditApplied => Get();
    /// <summary>
    /// Summary keys hold only the wording. The counts of affected trades are supplied where the
    /// text is formatted, because Get has no notion of quantity.
    /// </summary>
    public static string DialogTitleBulkEdit => Get();
    public static string HintBulkEditSameForAll => Get();
    public static string SectionBulkStrategy => Get();
    public static string SectionBulkAddTags => Get();
    public static string SectionBulkRemoveTags => Get();
    public static string LabelRemoveAllExceptAdded => Get();
    public static string LabelTagsToRemove => Get();
    public static string WarningTagStagedForRemoval => Get();
    public static string WarningBulkStripsEveryTag => Get();
    public static string SummaryBulkStrategy => Get();
    public static string SummaryBulkTagsAdded => Get();
    public static string SummaryBulkTagsRemoved => Get();
    public static string ActionApplyBulkEdit => Get();
    public static string ActionBulkEditTrades => Get();
    public static string DialogTitleRemoveTags => Get();
    public static string HintRemoveTagsFromSelection => Get();
    public static string LabelNoTagsOnSelection => Get();
    public static string HintTagAlreadyBeingAdded => Get();
    public static string ActionAddSelectedTags => Get();
    public static string LabelTradesSelected => Get();
    /// <summary>
    /// The singular and plural units are separate keys, and this class never chooses between them.
    /// Unlike the One, Few and Many triples used elsewhere, only these two entries exist here for
    /// any language.
    /// </summary>
    public static string UnitTrades => Get();
    public static string UnitTradeOne => Get();
    public static string UnitMinutes => Get();
    public static string NotAvailable => Get();
    public static string ValidationInstrument => Get();
    public static string ValidationQuantity => Get();
    public static string ValidationEntryPrice => Get();
    public static string ValidationExitPrice => Get();
    public static string ValidationStopLoss => Get();
    public static string ValidationTakeProfit => Get();
    public static string ValidationCommission => Get();
    public static string ValidationEntryTime => Get();
    public static string ValidationExitTime => Get();
    public static string ValidationExitBeforeEntry => Get();
    public static string ValidationTimeDoesNotExist => Get();
    public static string WarningPriceOffTickGrid => Get();
    public static string ValidationAccountName => Get();
    public static string HintCurrencyLocked => Get();
    public static string ValidationAccountCurrency => Get();
    /// <summary>
    /// Property order and grouping in this class have no effect on lookup, so entries that sit
    /// apart from their related group still resolve by name alone.
    /// </summary>
    public static string TabSlices => Get();
    public static string SectionScreenshots => Get();
    public static string LabelScreenshotRole => Get();
    public static string ActionPasteScreenshot => Get();
    public static string ActionAddScreenshotFromFile => Get();
    public static string HintScreenshotMissing => Get();
    public static string ActionOpenFullSize => Get();
    public static string LabelNoScreenshots => Get();
    public static string LabelSliceGroup => Get();
    public static string ColumnSliceTag => Get();
    public static string ColumnSliceTrades => Get();
    public static string ColumnSliceWinRate => Get();
    public static string ColumnSliceNetPnl => Get();
    public static string ColumnSliceAvgR => Get();
    /// <summary>
    /// Texts for data conditions in the slice view are returned the same way whether or not the
    /// condition holds. Detecting the condition is outside this class.
    /// </summary>
    public static string SlicesMixedCurrencies => Get();
    public static string SlicesNoData => Get();
    public static string SectionConfluence => Get();
    public static string DescriptionConfluence => Get();
    public static string HintSelectConfluenceTags => Get();
    public static string HintNoConfluenceMatches => Get();
    public static string SlicesGroupAll => Get();
    public static string ColumnSliceGroup => Get();
    public static string ColumnSliceInclude => Get();
    public static string HintLowSampleSize => Get();
    public static string HintIncludeInSummary => Get();
    public static string LabelSliceSummaryTotal => Get();

    // ===== Import wizard =====
    public static string ActionImportTrades => Get();
    /// <summary>
    /// Wizard captions are fetched one at a time, each with its own lookup. A language missing only
    /// some of them shows a mix of translated and neutral texts, because fallback to the neutral
    /// resources works key by key.
    /// </summary>
    public static string WizardTitle => Get();

    // Step labels
    public static string WizardStepFile => Get();
    /// <summary>
    /// Step labels are independent keys, not an indexed list. The order in which steps appear is
    /// set by whoever reads them.
    /// </summary>
    public static string WizardStepProfile => Get();
    public static string WizardStepMapping => Get();
    public static string WizardStepValidation => Get();
    public static string WizardStepConfirm => Get();
    public static string ActionBrowseFile => Get();
    public static string ActionNext => Get();
    public static string ActionBack => Get();
    public static string ActionImport => Get();
    public static string ActionReviewImport => Get();
    public static string ActionCloseWizard => Get();
    public static string ActionHelpClose => Get();
    public static string ActionRollback => Get();
    public static string LabelFile => Get();
    public static string LabelAccount => Get();
    public static string LabelPreview => Get();
    /// <summary>
    /// A warning text gives no information about whether its condition occurred. Its presence in
    /// the resources only guarantees that wording is available when a caller decides to show it.
    /// </summary>
    public static string WarnDuplicateFile => Get();
    public static string LabelProfile => Get();
    public static string LabelCustomMapping => Get();
    public static string LabelDelimiter => Get();
    /// <summary>
    /// Delimiter captions are display names only. The actual separator character used for parsing
    /// cannot come from these properties, because their texts vary with the interface language.
    /// </summary>
    public static string DelimiterComma => Get();
    public static string DelimiterSemicolon => Get();
    public static string DelimiterTab => Get();
    public static string LabelDateFormat => Get();
    public static string LabelDecimalSeparator => Get();
    public static string LabelTimezone => Get();
    public static string MapFieldStatus => Get();
    public static string LabelTimezoneUnset => Get();
    public static string LabelRequiredStatus => Get();
    public static string LabelTradingViewSymbol => Get();
    /// <summary>
    /// Import messages that mention time zones or values need the specific zone or value filled in
    /// through Format. Format renders numbers and dates by the regional culture, while the
    /// surrounding words follow the interface culture.
    /// </summary>
    public static string ImportTimeZoneAllRejected => Get();
    public static string HintProfileZoneLegacy => Get();
    public static string HintPreviewTimeZone => Get();
    public static string HintPreviewTimeZoneUtcFallback => Get();
    /// <summary>
    /// Parse error texts may be read once per rejected row. Each read repeats the lookup, and the
    /// manager's cached resource set is what keeps repeated reads cheap.
    /// </summary>
    public static string ParseErrorMissingField => Get();
    public static string ParseErrorBadDateWithFormat => Get();
    public static string ParseErrorBadDate => Get();
    public static string ParseErrorNonexistentLocalTime => Get();
    public static string ParseErrorBadNumber => Get();
    public static string ParseErrorBadDirection => Get();
    public static string ParseErrorBadSide => Get();
    public static string ParseErrorUnknownSymbol => Get();
    public static string ParseErrorWrongAccount => Get();
    public static string ParseErrorNotExecuted => Get();
    public static string LabelSkippedNotExecuted => Get();
    public static string LabelNotExecutedSection => Get();
    public static string LabelSkipRows => Get();
    public static string LabelHasHeader => Get();
    public static string LabelAlgorithm => Get();
    public static string AlgorithmFifo => Get();
    public static string AlgorithmDirect => Get();
    public static string LabelStripFuturesExpiry => Get();
    public static string LabelSaveAsNewProfile => Get();
    public static string LabelProfileName => Get();
    public static string LabelColumnMappings => Get();
    public static string LabelNotMapped => Get();
    public static string WizardValidating => Get();
    /// <summary>
    /// One, Few and Many are three separate keys. This class never inspects a count, so the caller
    /// must pick which one to read and then insert the number through Format. A language with fewer
    /// plural forms can give two of them identical text.
    /// </summary>
    public static string LabelValidationResultOne => Get();
    public static string LabelValidationResultFew => Get();
    public static string LabelValidationResultMany => Get();
    public static string LabelValidationErrors => Get();
    public static string WizardImporting => Get();
    public static string LabelImportSummaryOne => Get();
    public static string LabelImportSummaryFew => Get();
    public static string LabelImportSummaryMany => Get();
    public static string LabelImportCompleteOne => Get();
    public static string LabelImportCompleteFew => Get();
    public static string LabelImportCompleteMany => Get();
    public static string LabelImportPartialOne => Get();
    public static string LabelImportPartialFew => Get();
    public static string LabelImportPartialMany => Get();
    public static string LabelSkippedDueToError => Get();
    public static string LabelDuplicatesIgnoredOne => Get();
    public static string LabelDuplicatesIgnoredFew => Get();
    public static string LabelDuplicatesIgnoredMany => Get();
    public static string LabelValidationDuplicates => Get();
    public static string MessageDuplicateSkipped => Get();
    public static string TabImportHistory => Get();
    public static string LabelNoImportHistory => Get();
    public static string ColumnBatchFile => Get();
    public static string ColumnBatchDate => Get();
    public static string ColumnBatchImported => Get();
    public static string ColumnBatchSkipped => Get();
    public static string ColumnBatchStatus => Get();
    /// <summary>
    /// Batch status captions are for display. Turning a stored status into one of these texts is
    /// done by the caller, and there is no reverse lookup from a text back to its key.
    /// </summary>
    public static string BatchStatusOk => Get();
    public static string BatchStatusPartial => Get();
    public static string BatchStatusRolledBack => Get();

    // IBKR export guide
    public static string IbkrHelpTitle => Get();
    /// <summary>
    /// Numbered help steps are separate keys, not one list. A guide gains a step only when both a
    /// new property and a matching resource entry exist. A property whose entry is absent shows its
    /// bracketed key in place of that step.
    /// </summary>
    public static string IbkrHelpStep1 => Get();
    public static string IbkrHelpStep2 => Get();
    public static string IbkrHelpStep3 => Get();
    public static string IbkrHelpStep4 => Get();
    public static string IbkrHelpStep5 => Get();
    public static string IbkrHelpNote => Get();

    // Export guide
    public static string ExportHelpTitle => Get();
    /// <summary>
    /// The platform label and the guide titles are independent keys, so switching between guides
    /// means reading a different set of properties, not passing a parameter.
    /// </summary>
    public static string LabelExportHelpPlatform => Get();

    // TradingView list export
    public static string TradingViewHelpTitle => Get();
    /// <summary>
    /// These steps and notes follow the same one-key-per-paragraph pattern as the guide above.
    /// Reordering the properties changes nothing on screen unless the reader's order changes too.
    /// </summary>
    public static string TradingViewHelpStep1 => Get();
    public static string TradingViewHelpStep2 => Get();
    public static string TradingViewHelpStep3 => Get();
    public static string TradingViewHelpStep4 => Get();
    public static string TradingViewHelpStep5 => Get();
    public static string TradingViewHelpStep6 => Get();
    public static string TradingViewHelpStep7 => Get();
    public static string TradingViewHelpNoteLoaded => Get();
    public static string TradingViewHelpNoteBalance => Get();
    public static string TradingViewHelpNoteClock => Get();

    // Strategies & checklists
    public static string TabStrategies => Get();
    /// <summary>
    /// Strategy captions and dialog titles resolve at read time. A dialog opened before a language
    /// change keeps its old texts until the properties are read again.
    /// </summary>
    public static string SectionStrategies => Get();
    public static string LabelNoStrategies => Get();
    public static string LabelSelectStrategy => Get();
    public static string LabelNoChecklistItems => Get();
    public static string LabelShowArchivedStrategies => Get();
    public static string LabelArchived => Get();
    public static string HintChecklistRequiredMarker => Get();
    public static string ActionAddStrategy => Get();
    public static string ActionEditStrategy => Get();
    public static string ActionArchiveStrategy => Get();
    public static string ActionSaveStrategy => Get();
    public static string DialogTitleNewStrategy => Get();
    public static string DialogTitleEditStrategy => Get();
    public static string FieldStrategyName => Get();
    public static string FieldStrategyDescription => Get();
    public static string ValidationStrategyNameRequired => Get();
    /// <summary>
    /// Two name-taken messages exist, one for an active clash and one for an archived one. The
    /// caller decides which condition holds and reads the matching key.
    /// </summary>
    public static string ValidationStrategyNameTaken => Get();
    public static string ValidationStrategyNameTakenArchived => Get();
    public static string ActionAddChecklistItem => Get();
    public static string WatermarkChecklistItem => Get();
    public static string LabelChecklistRequired => Get();
    public static string TooltipMoveChecklistItemUp => Get();
    public static string TooltipMoveChecklistItemDown => Get();
    public static string TooltipArchiveChecklistItem => Get();
    /// <summary>
    /// Confirmation prompts are plain text. Any name they mention has to be inserted through Format
    /// by the caller, which throws FormatException if the template uses more placeholders than
    /// arguments are passed.
    /// </summary>
    public static string ConfirmArchiveStrategy => Get();

    /// <summary>
    /// These tab captions sit away from the other tab entries. Only the property name decides the
    /// key, so their position here changes nothing.
    /// </summary>
    public static string TabDiscipline => Get();
    public static string TabSystem => Get();
    public static string TabAbout => Get();

    /// <summary>
    /// The blocked-delete tooltip is fetched like any other text. Whether deletion is blocked, and
    /// so whether the tooltip shows, is decided where it is read.
    /// </summary>
    public static string ActionDeleteStrategy => Get();
    public static string TooltipDeleteStrategyBlocked => Get();
    public static string DialogTitleDeleteRule => Get();
    public static string ConfirmDeleteRule => Get();

    // Discipline rules
    public static string TabRules => Get();
    /// <summary>
    /// Rule captions are display text only. A rule's stored type or severity cannot be recovered
    /// from these strings, because they change with the interface language.
    /// </summary>
    public static string SectionRules => Get();
    public static string LabelNoRules => Get();
    public static string ActionAddRule => Get();
    public static string ActionDeleteRule => Get();
    public static string ActionSaveRule => Get();
    public static string LabelEditRule => Get();
    public static string LabelRuleName => Get();
    public static string LabelRuleType => Get();
    public static string LabelSeverity => Get();
    /// <summary>
    /// The three severity captions are independent entries. A missing translation for one of them
    /// falls back to the neutral text for that key alone.
    /// </summary>
    public static string SeverityInfo => Get();
    public static string SeverityWarning => Get();
    public static string SeverityCritical => Get();
    public static string LabelEnabled => Get();
    public static string ValidationRuleName => Get();
    public static string ValidationRuleType => Get();
    public static string ValidationRuleParam => Get();
    /// <summary>
    /// Rule type captions map one-to-one to properties. Adding a rule type that needs a caption
    /// requires both a property here and a resource entry with the same name.
    /// </summary>
    public static string RuleTypeMaxPositionSize => Get();
    public static string RuleTypeSizeAboveMedian => Get();
    public static string RuleTypeRevengeTrade => Get();
    public static string RuleTypeMaxTradesPerDay => Get();
    public static string RuleTypeTradingHours => Get();
    public static string RuleTypeEntryWithoutPlan => Get();
    public static string RuleTypeSizeUpAfterLosses => Get();
    /// <summary>
    /// Parameter labels carry no values or units beyond what their resource texts contain. Limits,
    /// counts and times shown next to them are formatted elsewhere.
    /// </summary>
    public static string LabelMaxQuantity => Get();
    public static string LabelFactor => Get();
    public static string LabelLookbackTrades => Get();
    public static string LabelMinutesAfterLoss => Get();
    public static string LabelMaxCount => Get();
    public static string LabelFromTime => Get();
    public static string LabelToTime => Get();
    public static string LabelTimeZoneId => Get();
    public static string LabelRequirePattern => Get();
    public static string LabelRequireChecklist => Get();
    public static string LabelConsecutiveLosses => Get();
    public static string SectionViolations => Get();
    public static string LabelNoViolations => Get();
    public static string ActionDismiss => Get();
    public static string ActionClose => Get();
    public static string LabelDetectedAt => Get();

    // column layout
    public static string ColumnAutoTags => Get();
    /// <summary>
    /// Column layout captions are read on demand. A dialog built from them reflects the interface
    /// language at the moment it reads each property.
    /// </summary>
    public static string ActionEditColumns => Get();
    public static string DialogTitleColumnLayout => Get();
    public static string ActionResetColumnsToDefault => Get();
    public static string ActionSaveColumns => Get();
    public static string HintMoveColumnUp => Get();
    public static string HintMoveColumnDown => Get();

    // auto-tags configuration
    public static string SectionAutoTags => Get();
    /// <summary>
    /// Auto-tag and dismissal captions pair an empty-state label with a section title. Both are
    /// always available, and choosing the empty-state label is left to the caller.
    /// </summary>
    public static string LabelNoAutoTags => Get();
    public static string SectionAutoTagRules => Get();
    public static string HintAutoTagMarker => Get();
    public static string SectionAddRule => Get();
    public static string ActionUndoDismissedRules => Get();
    public static string ActionUndoDismissedAutoTags => Get();
    public static string SectionDismissedViolations => Get();
    public static string SectionDismissedAutoTags => Get();
    public static string LabelNoDismissedViolations => Get();
    public static string LabelNoDismissedAutoTags => Get();
    public static string ActionRestore => Get();

    public static string TabInsights => Get();
    /// <summary>
    /// Insight texts are templates or plain sentences held in resources. Any figures, names or
    /// periods they mention are inserted through Format, so numbers in them follow regional formats
    /// while the wording follows the interface language.
    /// </summary>
    public static string SectionInsights => Get();
    public static string DescriptionInsights => Get();
    public static string LabelPeriod => Get();
    public static string LabelPeriodCustomFrom => Get();
    public static string LabelPeriodCustomTo => Get();
    /// <summary>
    /// Period captions are labels only. The date range that each period stands for is not computed
    /// here.
    /// </summary>
    public static string PeriodAllTime => Get();
    public static string PeriodCustom => Get();
    public static string PeriodTradingDay => Get();
    public static string PeriodTradingWeek => Get();
    public static string PeriodTradingMonth => Get();
    public static string PeriodAnchorToday => Get();
    public static string PeriodAnchorYesterday => Get();
    public static string PeriodAnchorCurrent => Get();
    public static string PeriodAnchorPrevious => Get();
    public static string PeriodAnchorLastAvailable => Get();
    public static string ActionPeriodStepBack => Get();
    public static string ActionPeriodStepForward => Get();
    public static string LabelFilterSymbol => Get();
    public static string LabelFilterStrategy => Get();
    public static string FilterAll => Get();
    public static string FilterWithoutStrategy => Get();
    public static string HintTradesEmptyFilters => Get();
    /// <summary>
    /// Three week-range templates exist as separate keys. Which one applies, and the dates placed
    /// into it, are decided by the caller, and dates formatted through Format follow the regional
    /// culture.
    /// </summary>
    public static string FormatWeekRange => Get();
    public static string FormatWeekRangeAcrossMonths => Get();
    public static string FormatWeekRangeAcrossYears => Get();
    public static string InsightsNoTrades => Get();
    public static string InsightsNoClosedTrades => Get();
    public static string InsightsRulesOff => Get();
    public static string InsightsPremiseMissing => Get();
    public static string InsightsNotEnoughData => Get();
    public static string InsightsNothingNotable => Get();
    public static string SectionInsightRules => Get();
    public static string InsightCostliestPatternAuto => Get();
    public static string InsightCostliestPatternManual => Get();
    public static string InsightAdviceRevengeTrade => Get();
    public static string InsightAdviceNoStopLoss => Get();
    public static string InsightAdviceOversized => Get();
    public static string InsightAdviceSizeUpAfterLosses => Get();
    public static string InsightAdviceOutsideTradingHours => Get();
    public static string InsightCostliestEvidenceCost => Get();
    public static string InsightCostliestEvidenceWinOnly => Get();
    public static string InsightCostliestWinNone => Get();
    public static string InsightCostliestWinTimes => Get();
    public static string InsightCostliestWinPoints => Get();
    /// <summary>
    /// The ratio wording comes in three separate keys. Picking one by the size of a ratio is not
    /// done here, so each key returns its fixed text regardless of any number.
    /// </summary>
    public static string InsightRatioTwice => Get();
    public static string InsightRatioThrice => Get();
    public static string InsightRatioManyTimes => Get();
    public static string InsightDisciplineGapCostly => Get();
    public static string InsightDisciplineGapHarmless => Get();
    public static string InsightProfitConcentration => Get();
    public static string InsightCurrentStreakWin => Get();
    public static string InsightCurrentStreakLoss => Get();
    public static string InsightCurrentStreakIsLongest => Get();
    public static string InsightCurrentStreakNotLongest => Get();
    public static string InsightSessionHoursCheck => Get();
    public static string InsightRecentTrendUp => Get();
    public static string InsightRecentTrendDown => Get();
    public static string InsightChecklistGapRewarded => Get();
    public static string InsightChecklistGapUnderused => Get();
    public static string InsightChecklistGapNoEffect => Get();
    public static string InsightChecklistHabit => Get();
    public static string InsightChecklistHabitWithProfit => Get();
    public static string InsightTimeOfDayBothSidesCell => Get();
    public static string InsightTimeOfDayBothSidesSameDay => Get();
    public static string InsightTimeOfDayBothSidesHour => Get();
    public static string InsightTimeOfDayBothSidesWeekday => Get();
    public static string InsightTimeOfDayWorstOnlyCell => Get();
    public static string InsightTimeOfDayWorstOnlyHour => Get();
    public static string InsightTimeOfDayWorstOnlyWeekday => Get();
    public static string InsightTimeOfDayBestOnlyCell => Get();
    public static string InsightTimeOfDayBestOnlyHour => Get();
    public static string InsightTimeOfDayBestOnlyWeekday => Get();
    /// <summary>
    /// Weekday names here come from resources and follow the interface culture. Day names from
    /// CurrentCulture.DateTimeFormat follow the regional culture instead, so mixing the two sources
    /// can put two languages in one sentence.
    /// </summary>
    public static string InsightWeekdayMonday => Get();
    public static string InsightWeekdayTuesday => Get();
    public static string InsightWeekdayWednesday => Get();
    public static string InsightWeekdayThursday => Get();
    public static string InsightWeekdayFriday => Get();
    public static string InsightWeekdaySaturday => Get();
    public static string InsightWeekdaySunday => Get();
    public static string DetailSizeAboveMedian => Get();
    public static string DetailRevengeMinutes => Get();
    public static string DetailSizeUpAfterLosses => Get();
    public static string DetailOutsideHours => Get();
    /// <summary>
    /// Violation and auto-tag texts are fixed wording per key. Details such as minutes or
    /// quantities are added through Format where they are shown.
    /// </summary>
    public static string ViolationMaxPositionSize => Get();
    public static string ViolationMaxTradesPerDay => Get();
    public static string ViolationEntryNoPattern => Get();
    public static string ViolationEntryChecklistIncomplete => Get();
    public static string ViolationEntryWithoutPlan => Get();
    public static string AutoTagNoStopLoss => Get();
    public static string ActionRemoveScreenshot => Get();
    /// <summary>
    /// Error texts contain no exception detail. Adding text from a caught exception is up to the
    /// caller, and that text keeps whatever language the exception produced.
    /// </summary>
    public static string ErrorScreenshotSaveFailed => Get();
    public static string ErrorClipboardRead => Get();
    public static string ErrorFilePickerOpen => Get();
    public static string ErrorScreenshotAlreadyAdded => Get();
    public static string ErrorScreenshotLoad => Get();
    public static string ErrorScreenshotRemove => Get();
    public static string ErrorScreenshotRoleChange => Get();
    public static string WatermarkNoFileSelected => Get();
    public static string HintSelectFileForPreview => Get();
    public static string HintProfilePrefill => Get();
    public static string HintProfileColumnsNotFound => Get();
    public static string HintProfileColumnNotFound => Get();
    /// <summary>
    /// File access errors have one key per condition. The condition is detected where the file is
    /// opened, and this class only supplies the matching wording.
    /// </summary>
    public static string ErrorFileInUse => Get();
    public static string ErrorFileUnreadable => Get();
    public static string LabelNoStatusFilter => Get();
    public static string HintAlgorithmFifo => Get();
    public static string HintAlgorithmDirect => Get();
    public static string LabelTradesToImport => Get();
    public static string ColumnImportDir => Get();
    public static string ColumnImportGrossPnl => Get();
    public static string ColumnImportRow => Get();
    public static string ColumnImportMessage => Get();
    public static string DialogTitleSelectCsvFile => Get();
    /// <summary>
    /// File picker filter captions are just the visible labels. File-name patterns attached to them
    /// are not produced here, since these properties return translatable text only.
    /// </summary>
    public static string FilePickerCsvFiles => Get();
    public static string FilePickerAllFiles => Get();
    public static string DialogTitleAddScreenshot => Get();
    public static string FilePickerImages => Get();
    /// <summary>
    /// Screenshot role captions are display names, so a stored role cannot be matched against them
    /// after a language change.
    /// </summary>
    public static string ScreenshotRoleContext => Get();
    public static string ScreenshotRoleEntry => Get();
    public static string ScreenshotRoleManagement => Get();
    public static string ScreenshotRoleExit => Get();
    /// <summary>
    /// A numbered caption template needs its number supplied through Format. A template whose
    /// number placeholder uses an index higher than the arguments passed throws FormatException.
    /// </summary>
    public static string FormatScreenshotNumbered => Get();
    public static string TabSettings => Get();
    public static string SectionSettingsInterface => Get();
    /// <summary>
    /// After CurrentUICulture changes, every later read of a property here returns the new
    /// language, because this class caches nothing. Texts already placed on screen stay as they
    /// were read.
    /// </summary>
    public static string LabelSettingsLanguage => Get();
    public static string ActionApplyLanguage => Get();
    public static string HintSettingsRestartRequired => Get();
    /// <summary>
    /// Format reads CurrentCulture, which is independent of CurrentUICulture. Changing only the
    /// interface language therefore leaves the number and date output of Format unchanged.
    /// </summary>
    public static string HintSettingsFormatsFollowWindows => Get();
    public static string LabelSettingsTheme => Get();
    public static string SettingsThemeSystem => Get();
    public static string SettingsThemeLight => Get();
    public static string SettingsThemeDark => Get();
    public static string HintSettingsThemeSystemOnce => Get();
    /// <summary>
    /// Mapping captions name import fields for display. The field identifiers used in parsing
    /// cannot come from these properties, because their texts vary with the interface language.
    /// </summary>
    public static string MapFieldSymbol => Get();
    public static string MapFieldDateTime => Get();
    public static string MapFieldQuantity => Get();
    public static string MapFieldPrice => Get();
    public static string MapFieldSide => Get();
    public static string MapFieldTradeId => Get();
    public static string MapFieldCommission => Get();
    public static string MapFieldDirection => Get();
    public static string MapFieldEntryDateTime => Get();
    public static string MapFieldEntryPrice => Get();
    public static string MapFieldExitDateTime => Get();
    public static string MapFieldExitPrice => Get();
    public static string MapFieldGrossPnl => Get();
    /// <summary>
    /// Auto-tag and insight type captions are separate keys from the longer insight texts above, so
    /// a type name and its sentence can be translated independently.
    /// </summary>
    public static string AutoTagTypeNoStopLoss => Get();
    public static string AutoTagTypeOversized => Get();
    public static string AutoTagTypeRevengeTrade => Get();
    public static string AutoTagTypeSizeUpAfterLosses => Get();
    public static string AutoTagTypeOutsideTradingHours => Get();
    public static string InsightTypeCostliestPattern => Get();
    public static string InsightTypeDisciplineGap => Get();
    public static string InsightTypeProfitConcentration => Get();
    public static string InsightTypeCurrentStreak => Get();
    public static string InsightTypeSessionHoursCheck => Get();
    public static string InsightTypeRecentTrend => Get();
    public static string InsightTypeChecklistGap => Get();
    public static string InsightTypeTimeOfDay => Get();
    public static string DescriptionDiscipline => Get();
    public static string DisciplineNoTrades => Get();
    public static string LabelDisciplineClean => Get();
    public static string LabelDisciplineChecklist => Get();
    public static string LabelDisciplineUnits => Get();
    public static string DisciplineUnitsValue => Get();
    /// <summary>
    /// The discipline level names are five separate keys. Which level applies is decided outside
    /// this class, and each property returns its fixed word.
    /// </summary>
    public static string DisciplineLevelCritical => Get();
    public static string DisciplineLevelLow => Get();
    public static string DisciplineLevelModerate => Get();
    public static string DisciplineLevelGood => Get();
    public static string DisciplineLevelExcellent => Get();
    public static string DisciplineVerdictHeadingPrefix => Get();
    public static string DisciplineCriticalCountLabel => Get();
    /// <summary>
    /// Count texts such as this one are templates whose numbers come through Format, so a count
    /// like 1234 renders with the regional group separator.
    /// </summary>
    public static string DisciplineCountOfTotal => Get();
    public static string DisciplineCleanNotMeasured => Get();
    public static string DisciplineChecklistNotMeasured => Get();
    public static string SectionDisciplineViolations => Get();
    public static string DisciplineViolationTotals => Get();
    public static string DisciplineNoViolations => Get();
    public static string LabelDisciplineBySeverity => Get();
    public static string LabelDisciplineByRule => Get();
    public static string LabelDisciplineByStrategy => Get();
    public static string ColumnViolationCount => Get();
    public static string ColumnSeverity => Get();
    public static string LabelTotal => Get();
    public static string ColumnRule => Get();
    public static string SectionDisciplineChecklists => Get();
    public static string LabelChecklistComplete => Get();
    public static string LabelChecklistIncomplete => Get();
    public static string LabelChecklistNoStrategy => Get();
    public static string LabelChecklistNoRequiredItems => Get();
    public static string ColumnTradeCount => Get();
    public static string ColumnChecklistComplete => Get();
    public static string LabelDisciplineByCompletion => Get();
    public static string ColumnChecklistState => Get();
    public static string ColumnShare => Get();
    public static string DisciplineChecklistTotals => Get();
    public static string DisciplineNoChecklists => Get();
    public static string TabAccounts => Get();
    /// <summary>
    /// Account captions resolve per read. A balance shown beside LabelCurrentBalance is formatted
    /// separately from the caption.
    /// </summary>
    public static string LabelCurrentBalance => Get();
    public static string HintAccountsAreSeparate => Get();
    public static string LabelSelectAccount => Get();
    public static string ActionAddAccount => Get();
    public static string SectionAddAccount => Get();
    public static string LabelEditAccount => Get();
    public static string FieldAccountTimeZone => Get();
    public static string FieldAccountTradingDayStart => Get();
    public static string HintAccountTradingDayInherited => Get();
    public static string ActionDeleteAccount => Get();
    public static string HintLastAccountKept => Get();
    public static string DialogTitleDeleteAccount => Get();
    public static string ConfirmDeleteAccount => Get();
    public static string ConfirmDeleteAccountWithData => Get();
    public static string DialogTitleRecutTradingDay => Get();
    public static string ConfirmRecutTradingDay => Get();
    public static string ActionRecutTradingDay => Get();
    public static string LabelTradingDayInherited => Get();
    public static string ValidationTradingDayStart => Get();
    public static string MessageAccountCreated => Get();
    public static string MessageAccountDeleted => Get();
    public static string LabelNoAccountsYet => Get();
    public static string SectionSettingsTradingDay => Get();
    public static string HintSettingsTradingDay => Get();
    public static string ActionSaveTradingDay => Get();
    public static string MessageTradingDaySaved => Get();
    public static string DialogTitleRecutDefaultTradingDay => Get();
    public static string ConfirmRecutDefaultTradingDay => Get();
    public static string MapFieldCurrency => Get();
    public static string ImportCurrencyMismatch => Get();
    public static string ImportCurrencyMismatchSingle => Get();
    public static string ImportCurrencyUnchecked => Get();
    public static string ImportCurrencyStopped => Get();
    /// <summary>
    /// Copy dialog texts include a full and a partial variant for each kind of data. The two are
    /// independent keys, so the caller decides which variant a given outcome needs.
    /// </summary>
    public static string ActionCopyAccountData => Get();
    public static string DialogTitleCopyAccountData => Get();
    public static string LabelCopyFrom => Get();
    public static string LabelCopyTo => Get();
    public static string LabelCopyWhat => Get();
    public static string LabelCopyTrades => Get();
    public static string LabelCopyStrategies => Get();
    public static string LabelCopyTags => Get();
    public static string LabelCopyDisciplineRules => Get();
    public static string LabelCopyAutoTagRules => Get();
    public static string HintCopyIndependent => Get();
    public static string HintCopyNoDragging => Get();
    public static string HintCopyRecomputed => Get();
    public static string HintCopySkipExisting => Get();
    public static string HintCopyCurrencyBlocked => Get();
    public static string ActionCopy => Get();
    public static string MessageCopyFailed => Get();
    public static string MessageCopyDone => Get();
    public static string MessageCopySkipped => Get();
    public static string MessageCopyNothing => Get();
    public static string CopySummaryTrades => Get();
    public static string CopySummaryStrategies => Get();
    public static string CopySummaryTags => Get();
    public static string CopySummaryDisciplineRules => Get();
    public static string CopySummaryAutoTagRules => Get();
    public static string LabelCopyTradesPartial => Get();
    public static string LabelCopyStrategiesPartial => Get();
    public static string LabelCopyTagsPartial => Get();
    public static string LabelCopyDisciplineRulesPartial => Get();
    public static string LabelCopyAutoTagRulesPartial => Get();
    public static string LabelCopyInstruments => Get();
    public static string LabelCopyInstrument => Get();
    public static string TabTags => Get();
    /// <summary>
    /// Tag management texts pair a hint for each action with a blocked or refused variant. All of
    /// them are always available, and the blocking condition is decided by the caller.
    /// </summary>
    public static string HintTagsSection => Get();
    public static string LabelNoTagsYet => Get();
    public static string LabelSelectTag => Get();
    public static string LabelShowArchivedTags => Get();
    public static string LabelTagDimension => Get();
    public static string FieldTagName => Get();
    public static string LabelTagOnTrades => Get();
    public static string LabelTagFromAutoTag => Get();
    public static string LabelTagMergedFrom => Get();
    public static string LabelTagUnused => Get();
    public static string ActionRenameTag => Get();
    public static string ActionArchiveTag => Get();
    public static string ActionDeleteTag => Get();
    public static string HintTagRename => Get();
    public static string HintTagRenameBlocked => Get();
    public static string HintTagDeleteFree => Get();
    public static string HintTagDeleteBlocked => Get();
    public static string ValidationTagName => Get();
    public static string ValidationTagNameTaken => Get();
    public static string MessageTagCreated => Get();
    public static string MessageTagRenamed => Get();
    public static string MessageTagArchived => Get();
    public static string MessageTagDeleted => Get();
    public static string MessageTagDeleteRefused => Get();
    public static string ActionDeleteTagWithTrades => Get();
    public static string HintTagDeleteWithTrades => Get();
    public static string DialogTitleRemoveTagFromTrades => Get();
    public static string ConfirmRemoveTagFromTrades => Get();
    public static string ActionRemoveTagFromTrades => Get();
    public static string MessageTagRemovedFromTrades => Get();
    /// <summary>
    /// The four instrument-copy labels are separate keys, and the caller picks one. None of them is
    /// derived from another.
    /// </summary>
    public static string LabelCopyInstrumentsAll => Get();
    public static string LabelCopyInstrumentsSome => Get();
    public static string LabelCopyInstrumentsNone => Get();
    public static string LabelCopyInstrumentsEvery => Get();
    public static string LabelStrategyNotSelected => Get();
    public static string HintTradeDetailsNothingSelected => Get();
    public static string HintTradeDetailsSeveralSelected => Get();
    public static string ActionCollapseHeader => Get();
    public static string ActionExpandHeader => Get();
    public static string ActionHideFilters => Get();
    public static string ActionShowFilters => Get();
    /// <summary>
    /// The trial day counts come as One, Few and Many keys, and the caller picks one by count. The
    /// day number itself goes in through Format.
    /// </summary>
    public static string TrialDaysLeftOne => Get();
    public static string TrialDaysLeftFew => Get();
    public static string TrialDaysLeftMany => Get();
    public static string TrialEnded => Get();
    public static string DemoBanner => Get();
    public static string ActionOpenDemoJournal => Get();
    public static string ActionLeaveDemoJournal => Get();
    public static string HintDemoJournal => Get();
    public static string HintTradesEmptyDemo => Get();
    public static string SectionSettingsDemoJournal => Get();
    public static string DialogTitleTrialEnding => Get();
    public static string MessageTrialKeyNeeded => Get();
    public static string DialogTitleTrialEnded => Get();
    public static string ActionBuyLicence => Get();
    public static string MessageTrialEndedState => Get();
    public static string MessageTrialEndedAction => Get();
    public static string ActionEnterKey => Get();
    public static string MessageHaveKeyAlready => Get();
    public static string ActionClickHere => Get();
    /// <summary>
    /// Activation dialog texts are plain resources like the rest. A key entered by the user or a
    /// server reply is never placed into them here, only through Format by a caller.
    /// </summary>
    public static string DialogTitleEnterKey => Get();
    public static string MessageEnterKey => Get();
    public static string ActionActivate => Get();
    public static string StatusActivating => Get();
    public static string ActionRestart => Get();
    public static string MessageActivated => Get();
    public static string MessageKeyNotRecognised => Get();
    public static string MessageKeyLimitReached => Get();
    public static string MessageKeyRevoked => Get();
    public static string MessageActivationNoConnection => Get();
    public static string MessageActivationUnavailable => Get();
    public static string MessageActivationIncomplete => Get();
    public static string MessageActivationNeedsSupport => Get();
    public static string MessageActivationTemporarilyUnavailable => Get();
    public static string LicenceGraceEndingSoon => Get();
    public static string LicenceGraceExhausted => Get();
    public static string MessageLicenceRevoked => Get();
    public static string MessageActivationAbsent => Get();
    public static string MessageTrialStillFull => Get();
    public static string ActionDoNotShowWindowAgain => Get();
    public static string MessageLicenceUnreadable => Get();
    public static string MessageInstallationIncomplete => Get();
    /// <summary>
    /// Confirmation texts come in parallel sets with similar wording. Each set is a distinct group
    /// of keys, so editing one set's text leaves the other unchanged.
    /// </summary>
    public static string EmailConfirmationTitle => Get();
    public static string EmailReasonNewDevice => Get();
    public static string EmailReasonReplacement => Get();
    public static string EmailReasonAuthorization => Get();
    public static string EmailOwnerAddress => Get();
    public static string EmailMailQueued => Get();
    public static string EmailMailSent => Get();
    public static string EmailMailFailed => Get();
    public static string EmailMailUnknown => Get();
    public static string EmailSpamHint => Get();
    public static string EmailLinkValidUntil => Get();
    public static string EmailResendIn => Get();
    /// <summary>
    /// Status texts such as queued, sent and failed are separate keys. Turning a delivery state
    /// into one of them happens outside this class.
    /// </summary>
    public static string DeviceResendTooSoon => Get();
    public static string DeviceMailQueued => Get();
    public static string DeviceMailSent => Get();
    public static string DeviceMailFailed => Get();
    public static string DeviceMailUnknown => Get();
    public static string DeviceSpamHint => Get();
    public static string DeviceNotConfirmedYet => Get();
    public static string DeviceEmailUnavailable => Get();
    public static string DeviceNoConnection => Get();
    public static string ActionDeviceConfirmed => Get();
    public static string EmailNotConfirmedYet => Get();
    public static string EmailNoConnection => Get();
    public static string EmailServerBusy => Get();
    public static string EmailCancelled => Get();
    public static string EmailNotCancelled => Get();
    public static string EmailExpiredActivation => Get();
    public static string EmailExpiredAuthorization => Get();
    public static string EmailNoLongerValid => Get();
    public static string EmailConfirmed => Get();
    public static string EmailKeyNotAccepted => Get();
    public static string EmailKeyNeeded => Get();
    public static string EmailAccessTrial => Get();
    public static string EmailAccessReadOnly => Get();
    public static string EmailAboutWaiting => Get();
    public static string EmailAboutGate => Get();
    public static string ActionEmailSendAgain => Get();
    public static string ActionEmailRequestConfirmed => Get();
    public static string ActionEmailCancel => Get();
    public static string ActionEmailCloseWindow => Get();
    public static string ActionEmailSendLetter => Get();
    public static string ActionEmailNoAccess => Get();
    public static string MessageEmailConfirmationUnavailable => Get();
    public static string MessageEditingStoppedUntilEmail => Get();
    public static string MessageLicensingSunset => Get();
    public static string LabelLicensedTo => Get();
    /// <summary>
    /// About-page labels are captions only. The values shown beside them, such as a version or a
    /// file path, are inserted separately.
    /// </summary>
    public static string LabelEmail => Get();
    public static string LabelActivatedOn => Get();
    public static string LabelLicenseAgreement => Get();
    public static string AboutTermsAccepted => Get();
    public static string LabelActivationCode => Get();
    public static string LabelVersion => Get();
    public static string LabelDatabaseSchema => Get();
    public static string LabelJournalFile => Get();
    public static string LabelProductDescription => Get();
    public static string LabelDevelopedBy => Get();
    public static string LabelTechnicalSupport => Get();
    public static string LabelWebAddress => Get();
    public static string LabelVideoLessons => Get();
    /// <summary>
    /// This value is a resource like any other, so it can differ per interface language and falls
    /// back the same way. A missing entry yields !VideoLessonsUrl!, which a caller would get back
    /// as a literal string, not as an address.
    /// </summary>
    public static string VideoLessonsUrl => Get();
    public static string LabelRightsHolder => Get();
    public static string MessageProductDescription => Get();

    // ===== Settings: update notification =====
    public static string SectionSettingsUpdates => Get();
    /// <summary>
    /// Update notification texts that mention versions need them inserted through Format. Version
    /// numbers are not read or compared here.
    /// </summary>
    public static string LabelSettingsCheckUpdates => Get();
    public static string ActionCheckUpdatesNow => Get();
    public static string StatusUpdatesChecking => Get();
    public static string StatusUpdatesUpToDate => Get();
    public static string StatusUpdatesFailed => Get();
    public static string StatusUpdatesRevoked => Get();
    public static string StatusBarUpdateAvailable => Get();
    public static string TooltipUpdateAvailable => Get();
    public static string AboutVersionInstalled => Get();
    public static string AboutVersionAvailable => Get();
    public static string DialogTitleUpdateAvailable => Get();
    public static string MessageUpdateInstalledAndAvailable => Get();
    public static string ActionDownloadVersion => Get();
    public static string HintUpdateNotAutomatic => Get();
    public static string ActionUpdateDontRemind => Get();
    /// <summary>
    /// The last property follows the same pattern as the rest. Any new text added to the class also
    /// needs a resource entry with exactly the same name, or it shows as its bracketed key.
    /// </summary>
    public static string StartupJournalNewerThanApplication => Get();
}
