/*
 * A collection filled once, at construction, and handed out as a read-only list: filling it through
 * the constructor raises no change event, and nothing changes it afterwards.
 */
using System.Collections.ObjectModel;

namespace TradingJournal.App.ViewModels;

/// <summary>An <see cref="ObservableCollection{T}"/> that gets its items at construction only.</summary>
public sealed class NonNotifyingObservableCollection<T> : ObservableCollection<T>
{
    public NonNotifyingObservableCollection(IEnumerable<T> items) : base(items)
    {
    }
}
