/*
 * Builds the global filter's selector state from the available symbols and strategies and the
 * current selection, then exposes commands to apply, reset or close. The constructor fills both
 * collections in input order, selects the entries matching the current symbol and strategy id, and
 * wraps the period and custom range in a PeriodFilterViewModel.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.Core.Services;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// État du filtre global : symbole, stratégie et période.
/// </summary>
public partial class GlobalFilterViewModel : ObservableObject
{
    public GlobalFilterViewModel(
        IReadOnlyList<string> symbols,
        string? currentSymbol,
        IReadOnlyList<FilterStrategy> strategies,
        long? currentStrategyId,
        PeriodFilter period,
        DateTime? customStart,
        DateTime? customEnd)
    {
        foreach (var symbol in symbols) Symbols.Add(new SymbolFilterOption(symbol));
        foreach (var strategy in strategies) Strategies.Add(new StrategyFilterOption(strategy.Id, strategy.Name));

        // With no match the first option is selected, and with an empty list the selection stays
        // null. For example, with options A and B and a current value of C, A is selected.
        SelectedSymbol = Symbols.FirstOrDefault(o => o.Value == currentSymbol) ?? Symbols.FirstOrDefault();
        SelectedStrategy = Strategies.FirstOrDefault(o => o.Id == currentStrategyId) ?? Strategies.FirstOrDefault();

        // The custom start and end are copied through the initializer, so they may be null
        // whatever period is chosen.
        Period = new PeriodFilterViewModel(period) { CustomStart = customStart, CustomEnd = customEnd };

        // Period.WishesCustomRange is read each time the command runs, not once when it is built,
        // so Apply gets the latest period choice.
        ApplyCommand = new RelayCommand(() => Apply(Period.WishesCustomRange));
        ResetCommand = new RelayCommand(() => Reset());
        CloseCommand = new RelayCommand(() => RaiseClosed(default));
    }

    public ObservableCollection<SymbolFilterOption> Symbols { get; } = new();
    public ObservableCollection<StrategyFilterOption> Strategies { get; } = new();

    [ObservableProperty] private SymbolFilterOption? selectedSymbol;
    [ObservableProperty] private StrategyFilterOption? selectedStrategy;
    public PeriodFilterViewModel Period { get; }
}

/// <summary>Une entrée du sélecteur de symbole.</summary>
public sealed class SymbolFilterOption
{
    /// <summary>
    /// Value may be null, and Label starts empty independently of it.
    /// </summary>
    public SymbolFilterOption(string? value) => Value = value;
    public string? Value { get; }
    public string Label { get; set; } = "";
}

/// <summary>Une entrée du sélecteur de stratégie.</summary>
public sealed class StrategyFilterOption
{
    /// <summary>
    /// The label passed here is the strategy name, and the setter allows replacing it later.
    /// </summary>
    public StrategyFilterOption(long? id, string label) { Id = id; Label = label; }
    public long? Id { get; }
    public string Label { get; set; } = "";
}
