/*
 * Row and section models for the dialog in which the user ticks tags to delete. Each row shows a
 * tag with its trade count, and every change of its tick calls back to the owner, which can then
 * recompute its own state. A section simply pairs a tag group with the rows it is given.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.Core.Domain;
using TradingJournal.App.Resources;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Fila d'un tag dins del diàleg d'esborrar tags: una casella (per marcar-lo) i la quantitat
/// de trades on se segueix utilitzant.
/// </summary>
public sealed partial class TagRemovalRowViewModel : ObservableObject
{
    private readonly Action _onCheckedChanged;

    public TagRemovalRowViewModel(
        Tag tag,
        int tradeCount,
        bool isBeingAdded,
        Action onCheckedChanged)
    {
        ArgumentNullException.ThrowIfNull(tag);
        ArgumentNullException.ThrowIfNull(onCheckedChanged);

        Tag = tag;
        TradeCount = tradeCount;
        IsBeingAdded = isBeingAdded;
        _onCheckedChanged = onCheckedChanged;
    }

    public Tag Tag { get; }

    public int Id => Tag.Id;

    public string Name => Tag.Name;

    public int TradeCount { get; }

    public string TradeCountText =>
        TradeCount.ToString(CultureInfo.CurrentCulture);

    public bool IsBeingAdded { get; }

    /// <summary>
    /// A tag that is being added in the current edit cannot be ticked for removal.
    /// </summary>
    public bool CanBePicked => !IsBeingAdded;

    [ObservableProperty]
    private bool _isChecked;

    [SuppressMessage(
        "Performance",
        "CA1822:Mark members as static",
        Justification = "Generats per source generators parcials; no han de ser estàtics.")]
    partial void OnIsCheckedChanged(bool value)
    {
        // This runs on both ticking and unticking. The generated setter calls it only when the
        // value actually changes, so setting the same value again does not notify the owner.
        _onCheckedChanged();
    }
}

/// <summary>
/// Secció del diàleg: tipus de tag i la seua llista de files amb tickets.
/// </summary>
public sealed class TagRemovalGroupViewModel
{
    public TagRemovalGroupViewModel(
        TagGroup group,
        IReadOnlyList<TagRemovalRowViewModel> rows)
    {
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(rows);

        Group = group;
        // The rows list is kept exactly as given, and this class neither filters nor reorders it.
        Rows = rows;
    }

    public TagGroup Group { get; }

    public string Name => Group.Name;

    public IReadOnlyList<TagRemovalRowViewModel> Rows { get; }
}
