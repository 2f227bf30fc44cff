/*
 * Wraps an Account as a side-list row. Id, Name and Account read straight through to the wrapped
 * account. The subtitle is built once from the currency and from the time zone of the account's
 * trading-day rules, resolved against the inherited ones. Clicking runs SelectCommand, which
 * passes this row to the owner's callback, and the row never sets IsSelected itself.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Trading;

namespace TradingJournal.App.ViewModels;

/// <summary>An account row, as the rail on the left lists it, with whether it is the one the journal shows.</summary>
public sealed partial class AccountListItemViewModel : ObservableObject
{
    private readonly Account _account;

    /// <summary>Wraps the account.</summary>
    public AccountListItemViewModel(
        Account account, TradingDayRules inheritedRules, Action<AccountListItemViewModel> onSelected)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(inheritedRules);
        ArgumentNullException.ThrowIfNull(onSelected);
        _account = account;
        // The lambda captures this row, so one shared callback can tell which row was picked.
        SelectCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => onSelected(this));

        // Subtitle has no setter, so later changes to the account's currency or rules only show
        // once the row is rebuilt.
        var rules = account.ResolveTradingDayRules(inheritedRules);
        Subtitle = account.Currency + " · " + rules.TimeZoneId;
    }

    /// <summary>Which account it is.</summary>
    public int Id => _account.Id;

    /// <summary>What it is called.</summary>
    public string Name => _account.Name;

    /// <summary>The currency and session rules it uses, as a quiet second line.</summary>
    public string Subtitle { get; }

    /// <summary>The underlying account.</summary>
    public Account Account => _account;

    /// <summary>Whether it is the one the journal, reviews and analysis are about.</summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>Selects the account.</summary>
    public CommunityToolkit.Mvvm.Input.IRelayCommand SelectCommand { get; }
}
