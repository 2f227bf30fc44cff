/*
 * A collection handed out once and never changed afterwards, so it raises no change events.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace TradingJournal.App.ViewModels;

/// <summary>An <see cref="ObservableCollection{T}"/> that keeps its change notifications to itself.</summary>
public sealed class NonNotifyingObservableCollection<T> : ObservableCollection<T>
{
    public NonNotifyingObservableCollection(IEnumerable<T> items) : base(items)
    {
    }

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
    }
}
