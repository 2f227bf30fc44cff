/*
 * Holds one tag's precomputed result figures for display and calls a supplied callback with the
 * tag id whenever the row's summary-inclusion flag changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TradingJournal.Core.Domain;

namespace TradingJournal.App.ViewModels;

public sealed partial class SliceRowViewModel : ObservableObject
{
    private const int LowSampleThreshold = 10;
    /// <summary>
    /// Receives the tag id and the new inclusion flag; when null, toggles are not reported.
    /// </summary>
    private readonly Action<int, bool>? _onIncludedInSummaryChanged;

    [ObservableProperty]
    private bool _isIncludedInSummary;

    public required string TagName { get; init; }
    public required int TradeCount { get; init; }
    public required string WinRate { get; init; }
    public required string NetPnl { get; init; }
    public required string AvgRMultiple { get; init; }

    /// <summary>トレード一覧（ドリルダウン用、IncludeTags で Trade.Tags を含む）</summary>
    public IReadOnlyList<Trade> Trades { get; init; } = [];
    /// <summary>サンプル数が少ないため信頼度が低いことを示す。10件未満で true。</summary>
    public bool IsLowSample => TradeCount < LowSampleThreshold;
    public string? GroupName { get; init; }
    public int? TagId { get; init; }

    public SliceRowViewModel()
        : this(true, null) { }

    public SliceRowViewModel(bool isIncludedInSummary, Action<int, bool>? onIncludedInSummaryChanged)
    {
        // Writes the backing field directly, so the initial value does not trigger the change
        // callback.
        _isIncludedInSummary = isIncludedInSummary;
        _onIncludedInSummaryChanged = onIncludedInSummaryChanged;
    }

    partial void OnIsIncludedInSummaryChanged(bool value)
    {
        // Rows without a TagId toggle without notifying anyone.
        if (TagId is { } id)
            _onIncludedInSummaryChanged?.Invoke(id, value);
    }
}
