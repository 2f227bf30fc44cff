/*
 * Manages the journal's active accounts: Items is rebuilt from the repository, the selected row is
 * copied into editable form fields, and saves go to the repository (create) or the service
 * (update, delete). SetSelection is the only path that loads a row into the form. Reload rebuilds
 * the list and re-selects by id, so the form survives a refresh. Every write checks the
 * JournalWriteGate, and checks it again after any confirmation dialog. The view supplies the
 * dialogs as delegates, and when one is unset its confirmation answers false. After each
 * successful change the owner is told through the onAccountsChanged callback.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Licensing;
using TradingJournal.App.Resources;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Trading;
using TradingJournal.Data;
using TradingJournal.Data.Repositories;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Backs the Accounts management section. Offers every account — including the one currently
/// selected — for live editing, with an explicit add / save / cancel cycle.
///
/// Editing an account only says how *it* reads its own session; the view's timezone and session
/// start are its own setting (<see cref="SettingsViewModel"/>). So a view can sit in one timezone
/// while a Prop firm account keeps its compliance day in another.
/// </summary>
public sealed partial class AccountsViewModel : ObservableObject
{
    /// <summary>
    /// Applied to new accounts by AddAccount; an edited account shows its stored currency instead.
    /// </summary>
    private const string DefaultCurrency = "USD";

    private readonly AccountRepository _accounts;
    private readonly AccountService _service;
    /// <summary>
    /// Invoked only after a create, save, copy or delete has gone through, never after a refusal,
    /// failed validation or cancelled dialog.
    /// </summary>
    private readonly Action _onAccountsChanged;
    /// <summary>The seam deciding whether the journal can be written — a change of account is a write too.</summary>
    private readonly JournalWriteGate _gate;

    /// <summary>
    /// What the view resolves to, re-read every time it changes. Kept in step by
    /// <see cref="SetInheritedTradingDay"/> so the inherited rows say what will apply now.
    /// </summary>
    private TradingDayRules _inheritedRules;

    /// <summary>
    /// Reload runs last, after every field is set, because building rows needs _inheritedRules and
    /// the list properties read the gate.
    /// </summary>
    public AccountsViewModel(
        AccountRepository accounts,
        AccountService service,
        TradingDayRules inheritedRules,
        Action onAccountsChanged,
        bool canWriteJournal = true,
        JournalWriteGate? gate = null)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(inheritedRules);
        ArgumentNullException.ThrowIfNull(onAccountsChanged);

        // canWriteJournal matters only when no gate is passed; a supplied gate always decides on
        // its own.
        _gate = gate ?? JournalWriteGate.Fixed(canWriteJournal);
        // Raising CanWriteJournal is what lets the view's bindings re-read it — the write gate
        // can open or close after this page is built.
        _gate.Watch(this, viewModel => viewModel.OnWriteAccessChanged());
        _accounts = accounts;
        _service = service;
        _inheritedRules = inheritedRules;
        _onAccountsChanged = onAccountsChanged;
        // Set on the backing field so the non-nullable picker value already holds the inherit
        // entry before anything is selected.
        _selectedTimeZone = TimeZones[0];

        Reload();
    }

    public ObservableCollection<AccountListItemViewModel> Items { get; } = new();

    /// <summary>
    /// Everything the account-timezone picker offers: <i>Inherit from view</i>, followed by the
    /// full .NET timezone catalog. Shared with the view's own timezone picker
    /// (<see cref="TimeZonePicker"/>).
    /// </summary>
    public ObservableCollection<TimeZoneOption> TimeZones { get; } =
        TimeZonePicker.CreateWithInherit(Strings.LabelTradingDayInherited);

    public bool HasNoAccounts => Items.Count == 0;
    /// <summary>
    /// The form shows while adding, or while a row is selected, even if its fields still hold
    /// values from an earlier row.
    /// </summary>
    public bool HasForm => IsAddingNew || SelectedItem is not null;

    public string FormHeader => IsAddingNew
        ? Strings.SectionAddAccount
        : Strings.Format(Strings.LabelEditAccount, SelectedItem?.Name ?? string.Empty);

    /// <summary>
    /// Whether this install may change the journal. Add, save, delete and copy all stop here.
    /// </summary>
    public bool CanWriteJournal => _gate.CanStartWrite;

    /// <summary>
    /// Raises every property whose getter reads the gate, so bound buttons enable or disable when
    /// write access changes.
    /// </summary>
    private void OnWriteAccessChanged()
    {
        OnPropertyChanged(nameof(CanWriteJournal));
        OnPropertyChanged(nameof(CanDelete));
        OnPropertyChanged(nameof(CanCopyData));
    }
    /// <summary>
    /// The last active account cannot be deleted: the transactions and roll-ups that carry the
    /// journal's income sign must live on some account, and there is no sensible one to guess.
    /// </summary>
    public bool CanDelete => CanWriteJournal && !IsAddingNew && SelectedItem is not null && Items.Count > 1;

    /// <summary>
    /// Copying needs somewhere else to copy from and somewhere else to copy to (which for the
    /// last account is itself), so it asks for at least two accounts — and the same write seam
    /// as every other change.
    /// </summary>
    public bool CanCopyData => CanWriteJournal && Items.Count > 1;

    /// <summary>What "Inherit from view" means <i>right now</i> — quoted back on each row.</summary>
    public string InheritedTradingDayHint => Strings.Format(
        Strings.HintAccountTradingDayInherited,
        _inheritedRules.TimeZoneId,
        _inheritedRules.SessionStart.ToString("HH:mm", CultureInfo.InvariantCulture));

    // --- Editable form ---

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasForm))]
    [NotifyPropertyChangedFor(nameof(FormHeader))]
    [NotifyPropertyChangedFor(nameof(CanDelete))]
    private AccountListItemViewModel? _selectedItem;

    /// <summary>
    /// Kept exclusive with SelectedItem: selecting a row clears this flag, and AddAccount clears
    /// the selection before setting it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasForm))]
    [NotifyPropertyChangedFor(nameof(FormHeader))]
    [NotifyPropertyChangedFor(nameof(CanDelete))]
    private bool _isAddingNew;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _currency = DefaultCurrency;

    /// <summary>
    /// Text parsed by MinorUnits.TryParse into a minor-unit long; a blank entry saves as 0.
    /// </summary>
    [ObservableProperty]
    private string _startingBalance = string.Empty;

    /// <summary>Always one of <see cref="TimeZones"/> — never null once the VM is constructed.</summary>
    [ObservableProperty]
    private TimeZoneOption _selectedTimeZone;

    /// <summary>Empty means "inherit the view's boundary".</summary>
    [ObservableProperty]
    private string _tradingDayStart = string.Empty;

    /// <summary>
    /// Off once the selected account already has trades.
    /// </summary>
    [ObservableProperty]
    private bool _canEditCurrency = true;

    /// <summary>
    /// FormError reports a problem with the form or a refused write; StatusMessage reports a
    /// completed action. Each command clears both before it starts.
    /// </summary>
    [ObservableProperty]
    private string? _formError;

    [ObservableProperty]
    private string? _statusMessage;

    // --- Interactions wired by the view ---

    /// <summary>Returns true when the deletion is confirmed. Wired to a modal confirmation dialog.</summary>
    public Func<string, AccountDeletionCounts, Task<bool>>? ConfirmDeleteInteraction { get; set; }

    /// <summary>Returns true when re-cutting and re-rolling is confirmed. Wired to a modal confirmation dialog.</summary>
    public Func<int, Task<bool>>? ConfirmRecutInteraction { get; set; }

    /// <summary>
    /// Copies data from the given source account; returns null when nothing was copied.
    /// </summary>
    public Func<int, Task<AccountCopyOutcome?>>? CopyDataInteraction { get; set; }

    [RelayCommand]
    private void AddAccount()
    {
        // Clears the selection first: SetSelection(null) returns early, so the flag set next is
        // not reset, and the fields below are overwritten explicitly.
        SetSelection(null);
        IsAddingNew = true;
        FormError = null;
        StatusMessage = null;
        Name = string.Empty;
        Currency = DefaultCurrency;
        StartingBalance = string.Empty;
        SelectTimeZoneById(null);
        TradingDayStart = string.Empty;
        CanEditCurrency = true;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        // SetSelection(null) leaves the field values as they were; the form hides only because
        // HasForm becomes false.
        IsAddingNew = false;
        FormError = null;
        SetSelection(null);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        FormError = null;
        StatusMessage = null;

        // A change of account is a write, so it waits on the same gate as every other change.
        if (!CanWriteJournal)
        {
            FormError = _gate.RefusalText;
            return;
        }

        // On failure TryReadForm has already set FormError, so nothing more is reported here.
        if (!TryReadForm(out var form))
        {
            return;
        }

        if (IsAddingNew)
        {
            // Create returns the new id; after Reload the new row is found by that id and loaded
            // into the form as a normal edit.
            var id = _accounts.Create(
                form.Name, form.Currency, form.StartingBalanceMinor, form.TimeZoneId, form.TradingDayStart);

            IsAddingNew = false;
            Reload();
            SetSelection(Items.FirstOrDefault(item => item.Id == id));
            StatusMessage = Strings.MessageAccountCreated;
            _onAccountsChanged();
            return;
        }

        // Captured before any await, so the dialog cannot change which account is updated.
        var editing = SelectedItem;
        if (editing is null)
        {
            return;
        }

        if (WouldRecutTradingDay(editing.Account, form))
        {
            // Re-cutting is not neutral, so it is confirmed first. `editing` is the account the
            // user saw; match by its id, never a grid selection that may have been cleared while
            // the modal was up.
            var affected = _service.CountTradesToRecut(editing.Id);
            // With no trades to re-cut, the dialog is skipped; with an unwired dialog and affected
            // trades, the save stops here.
            if (affected > 0 && !await ConfirmRecut(affected))
            {
                return;
            }
            // The user has sat in the dialog; the write gate may have closed meanwhile.
            if (!CanWriteJournal)
            {
                FormError = _gate.RefusalText;
                return;
            }
        }

        try
        {
            // Update is handed the form values after the re-cut check, so a change of zone or
            // start is written only once it has been confirmed.
            _service.Update(
                editing.Id,
                form.Name,
                form.Currency,
                form.StartingBalanceMinor,
                form.TimeZoneId,
                form.TradingDayStart);
        }
        catch (InvalidOperationException)
        {
            // Any InvalidOperationException from Update is reported as the locked-currency hint.
            FormError = Strings.HintCurrencyLocked;
            return;
        }

        // Reloading replaces every row object, so the edited account is found again by id, and the
        // form reloads the stored values, such as the uppercased currency.
        var editedId = editing.Id;
        Reload();
        SetSelection(Items.FirstOrDefault(item => item.Id == editedId));
        StatusMessage = Strings.MessageAccountSaved;

        _onAccountsChanged();
    }

    [RelayCommand]
    private async Task CopyDataAsync()
    {
        if (CopyDataInteraction is null || !CanCopyData)
        {
            return;
        }

        FormError = null;
        StatusMessage = null;

        // CanCopyData requires more than one row, so Items[0] exists when nothing is selected.
        var sourceId = SelectedItem?.Id ?? Items[0].Id;

        // The copy happens inside the delegate; null means nothing was copied, so no status
        // message is set and the owner is not notified.
        var result = await CopyDataInteraction(sourceId);
        if (result is null)
        {
            return;
        }

        StatusMessage = AccountCopySummary.Describe(result);
        _onAccountsChanged();
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // Captured before the dialog so the deletion targets the account that was shown, even if
        // the selection changes.
        var doomed = SelectedItem;
        if (doomed is null || !CanDelete)
        {
            return;
        }

        FormError = null;
        StatusMessage = null;

        // The counts are passed to the dialog so the user sees what will be removed.
        var counts = _accounts.CountForDeletion(doomed.Id);

        if (!await ConfirmDelete(doomed.Name, counts))
        {
            return;
        }

        // The user has sat in the confirmation dialog; the write gate may have closed meanwhile.
        if (!CanWriteJournal)
        {
            FormError = _gate.RefusalText;
            return;
        }

        // After deletion the old id is missing from the active list, so Reload finds no match, and
        // the selection is cleared explicitly as well.
        _service.Delete(doomed.Id);

        Reload();
        SetSelection(null);
        StatusMessage = Strings.MessageAccountDeleted;
        _onAccountsChanged();
    }

    /// <summary>
    /// Every row is a new object, so anything that holds a row reference must look it up again by
    /// id after this runs.
    /// </summary>
    internal void Reload()
    {
        var preservedId = SelectedItem?.Id;

        Items.Clear();
        foreach (var account in _accounts.GetActive())
        {
            Items.Add(new AccountListItemViewModel(account, _inheritedRules, SetSelection));
        }

        // These getters depend on Items.Count, which is not observed, so they are raised by hand
        // after the rebuild.
        OnPropertyChanged(nameof(HasNoAccounts));
        OnPropertyChanged(nameof(CanDelete));
        OnPropertyChanged(nameof(CanCopyData));

        // If the preserved account is no longer active, the lookup yields null and the selection
        // is cleared.
        if (preservedId is int id)
        {
            SetSelection(Items.FirstOrDefault(item => item.Id == id));
        }
    }

    private void SetSelection(AccountListItemViewModel? item)
    {
        foreach (var candidate in Items)
        {
            // Matched by reference, so passing a row from before a Reload marks no row as
            // selected.
            candidate.IsSelected = ReferenceEquals(candidate, item);
        }

        SelectedItem = item;

        // A null item only clears the selection; the form fields keep their current values.
        if (item is null)
        {
            return;
        }

        IsAddingNew = false;
        FormError = null;

        var account = item.Account;
        Name = account.Name;
        Currency = account.Currency;
        StartingBalance = MinorUnits.Format(account.StartingBalanceMinor);
        SelectTimeZoneById(account.TimeZoneId);
        TradingDayStart = account.TradingDayStart?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? string.Empty;
        // Queried on each selection, so the currency lock follows the stored trades rather than a
        // cached flag.
        CanEditCurrency = !_accounts.HasTrades(account.Id);
    }

    /// <summary>
    /// Checks run in order and stop at the first failure, which sets FormError; form stays default
    /// in that case.
    /// </summary>
    private bool TryReadForm(out AccountForm form)
    {
        form = default;

        if (string.IsNullOrWhiteSpace(Name))
        {
            FormError = Strings.ValidationAccountName;
            return false;
        }

        // When the currency is locked and an account is selected, the typed text is ignored and
        // the stored value is checked and saved.
        var currency = CanEditCurrency || SelectedItem is null
            ? Currency?.Trim() ?? string.Empty
            : SelectedItem.Account.Currency; // locked for editing: keep what is stored

        // Length is checked after trimming, so " usd " passes and is saved as "USD".
        if (currency.Length != 3)
        {
            FormError = Strings.ValidationAccountCurrency;
            return false;
        }

        // A blank entry keeps 0; text that does not parse, or parses below zero (for example
        // "-5"), is rejected.
        long balance = 0;
        if (!string.IsNullOrWhiteSpace(StartingBalance)
            && (!MinorUnits.TryParse(StartingBalance, out balance) || balance < 0))
        {
            FormError = Strings.ValidationStartingBalance;
            return false;
        }

        // No entry — "Inherit from view" — is how an account goes back to the view being authoritative.
        var timeZoneId = SelectedTimeZone?.Id;

        // Blank stays null, meaning inherit; "9:30" parses under the invariant culture as 09:30.
        TimeOnly? sessionStart = null;
        if (!string.IsNullOrWhiteSpace(TradingDayStart))
        {
            if (!TimeOnly.TryParse(TradingDayStart.Trim(), CultureInfo.InvariantCulture, out var parsed))
            {
                FormError = Strings.ValidationTradingDayStart;
                return false;
            }

            sessionStart = parsed;
        }

        // Only the name is trimmed here; the currency was trimmed above and is uppercased now.
        form = new AccountForm(Name.Trim(), currency.ToUpperInvariant(), balance, timeZoneId, sessionStart);
        return true;
    }

    /// <summary>
    /// Whether saving this draft would cut days somewhere other than where they are today.
    /// Only such a change asks for confirmation — renaming an account reads no trade.
    /// </summary>
    private bool WouldRecutTradingDay(Account current, AccountForm form)
    {
        // Compares the rules that actually apply before and after the change, using a copy of the
        // account, so edits that resolve to the same zone and start ask for no confirmation.
        var before = current.ResolveTradingDayRules(_inheritedRules);
        var after = current with { TimeZoneId = form.TimeZoneId, TradingDayStart = form.TradingDayStart };
        return before != after.ResolveTradingDayRules(_inheritedRules);
    }

    /// <summary>
    /// Points the picker at <paramref name="id"/> via <see cref="TimeZonePicker.FindOrAdd"/>.
    /// The inherit sentinel — null — points at the first entry.
    /// </summary>
    internal void SelectTimeZoneById(string? id)
    {
        // Null stands for inherit, which is always the first entry of TimeZones.
        if (id is null)
        {
            SelectedTimeZone = TimeZones[0];
            return;
        }

        SelectedTimeZone = TimeZonePicker.FindOrAdd(TimeZones, id);
    }

    /// <summary>Re-points the inherited rows at whatever the view resolves to now.</summary>
    internal void SetInheritedTradingDay(TradingDayRules rules)
    {
        ArgumentNullException.ThrowIfNull(rules);

        // Stored before Reload so the rebuilt rows are built with the new rules.
        _inheritedRules = rules;
        OnPropertyChanged(nameof(InheritedTradingDayHint));
        Reload(); // re-quotes each account's resolved value
    }

    /// <summary>
    /// Without a wired dialog this answers false, so DeleteAsync never deletes.
    /// </summary>
    private Task<bool> ConfirmDelete(string name, AccountDeletionCounts counts)
    {
        return ConfirmDeleteInteraction is not null
            ? ConfirmDeleteInteraction(name, counts)
            : Task.FromResult(false);
    }

    private Task<bool> ConfirmRecut(int affectedTrades)
    {
        return ConfirmRecutInteraction is not null
            ? ConfirmRecutInteraction(affectedTrades)
            : Task.FromResult(false);
    }

    /// <summary>
    /// A validated snapshot of the form: the balance is in minor units, and a null zone or start
    /// means inherit from the view.
    /// </summary>
    private readonly record struct AccountForm(
        string Name,
        string Currency,
        long StartingBalanceMinor,
        string? TimeZoneId,
        TimeOnly? TradingDayStart);
}
