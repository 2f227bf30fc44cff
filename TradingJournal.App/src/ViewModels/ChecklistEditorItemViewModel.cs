/*
 * Editable checklist row that copies a ChecklistItem's fields and reports user actions back to its
 * owner through the three callbacks it is given. Text and IsRequired changes call the edit
 * callback, passing false for text and true for the required flag, unless the owner wrote the text
 * through SetTextSilently. The move commands pass -1 or +1 to the owner. CanMoveUp and CanMoveDown
 * are never computed here; the owner sets them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.Core.Domain;

namespace TradingJournal.App.ViewModels;

public sealed partial class ChecklistEditorItemViewModel : ObservableObject
{
    private readonly Action<ChecklistEditorItemViewModel, bool> _onEdited;
    private readonly Action<ChecklistEditorItemViewModel, int> _onMove;
    private readonly Action<ChecklistEditorItemViewModel> _onArchive;
    /// <summary>
    /// True only while SetTextSilently runs, so the change hooks skip the edit callback.
    /// </summary>
    private bool _isSettingFromParent;

    public ChecklistEditorItemViewModel(
        ChecklistItem item,
        Action<ChecklistEditorItemViewModel, bool> onEdited,
        Action<ChecklistEditorItemViewModel, int> onMove,
        Action<ChecklistEditorItemViewModel> onArchive)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(onEdited);
        ArgumentNullException.ThrowIfNull(onMove);
        ArgumentNullException.ThrowIfNull(onArchive);

        Id = item.Id;
        StrategyId = item.StrategyId;
        // Writing the backing fields, not the generated properties, keeps construction from
        // triggering the change hooks and so the edit callback.
        _text = item.Text;
        _isRequired = item.IsRequired;
        SortOrder = item.SortOrder;
        _onEdited = onEdited;
        _onMove = onMove;
        _onArchive = onArchive;
    }

    public int Id { get; }
    public int StrategyId { get; }
    /// <summary>
    /// Plain property: changing it raises no notification.
    /// </summary>
    public int SortOrder { get; set; }

    [ObservableProperty]
    private string _text;

    [ObservableProperty] private bool _isRequired;
    [ObservableProperty] private bool _canMoveUp;
    [ObservableProperty] private bool _canMoveDown;

    public void SetTextSilently(string text)
    {
        _isSettingFromParent = true;
        // The finally block clears the flag even if a change handler throws, so later user edits
        // still reach the owner.
        try { Text = text; }
        finally { _isSettingFromParent = false; }
    }

    partial void OnTextChanged(string value)
    {
        if (!_isSettingFromParent) _onEdited(this, false);
    }

    partial void OnIsRequiredChanged(bool value)
    {
        if (!_isSettingFromParent) _onEdited(this, true);
    }

    [RelayCommand]
    private void MoveUp() => _onMove(this, -1);
    [RelayCommand]
    private void MoveDown() => _onMove(this, 1);
    [RelayCommand]
    private void Archive() => _onArchive(this);
}
