/*
 * Wraps one tag, with its display name and usage counts, as a row of the tag management list. The
 * flags and the Subtitle text are derived from Usage and the tag on each read, and Select hands
 * the row back to its owner through the callback. IsSelected is only stored here and is never set
 * by this class.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Resources;
using TradingJournal.Core.Domain;
using TradingJournal.Data.Repositories;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Una fila de la gestió de tags: nom visible, ús i estat.
/// </summary>
public sealed partial class TagListItemViewModel : ObservableObject
{
    /// <summary>
    /// The owner's callback, which decides what selecting this row means.
    /// </summary>
    private readonly Action<TagListItemViewModel> _onSelected;

    [ObservableProperty]
    private bool _isSelected;

    public TagListItemViewModel(
        Tag tag,
        string displayName,
        TagUsage usage,
        Action<TagListItemViewModel> onSelected)
    {
        ArgumentNullException.ThrowIfNull(tag);
        ArgumentNullException.ThrowIfNull(usage);
        ArgumentNullException.ThrowIfNull(onSelected);

        Tag = tag;
        DisplayName = displayName;
        Usage = usage;
        _onSelected = onSelected;
    }

    public Tag Tag { get; }

    public int Id => Tag.Id;

    public string DisplayName { get; }

    public TagUsage Usage { get; }

    public bool IsArchived => Tag.IsArchived;

    /// <summary>The tag was merged into another one.</summary>
    public bool IsMergedAway => Tag.MergedIntoId is not null;

    /// <summary>Hi ha alguna <c>auto_tag_rules</c> que apunta aquí; vegeu <see cref="TagUsage"/>.</summary>
    public bool IsWrittenByARule => Usage.AutoTagRules > 0;

    /// <summary>
    /// Només hi apunten trades: cap regla, cap fusió cap aquí i no s'ha fusionat en un altre tag.
    /// </summary>
    public bool OnlyTradesPointAtIt =>
        Usage.Trades > 0 && Usage.AutoTagRules == 0 && Usage.MergedFrom == 0 && !IsMergedAway;

    /// <summary>
    /// Parts appear in a fixed order: trades, rule, merged-from, then archived, joined by " · ".
    /// For example, a tag on 3 trades that is also archived shows the trades label and then the
    /// archived label. An archived tag with no usage shows only the archived label. The unused
    /// label appears only when no part applies.
    /// </summary>
    public string Subtitle
    {
        get
        {
            List<string> parts = [];

            if (Usage.Trades > 0)
            {
                parts.Add(Strings.Format(Strings.LabelTagOnTrades, Usage.Trades));
            }

            if (IsWrittenByARule)
            {
                parts.Add(Strings.LabelTagFromAutoTag);
            }

            if (Usage.MergedFrom > 0)
            {
                parts.Add(Strings.Format(Strings.LabelTagMergedFrom, Usage.MergedFrom));
            }

            if (IsArchived)
            {
                parts.Add(Strings.LabelArchived);
            }

            return parts.Count == 0 ? Strings.LabelTagUnused : string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// The row does not change IsSelected itself; that is left to the callback.
    /// </summary>
    [RelayCommand]
    private void Select() => _onSelected(this);
}
