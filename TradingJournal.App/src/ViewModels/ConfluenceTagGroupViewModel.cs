/*
 * Pairs a tag group with the option view models for its tags, so a view can list them under the
 * group's name. A null argument makes the constructor throw.
 */
using System;
using System.Collections.Generic;
using TradingJournal.Core.Domain;

namespace TradingJournal.App.ViewModels;

public sealed class ConfluenceTagGroupViewModel
{
    public ConfluenceTagGroupViewModel(TagGroup group, IReadOnlyList<ConfluenceTagOptionViewModel> tags)
    {
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(tags);
        Group = group;
        Tags = tags;
    }

    public TagGroup Group { get; }

    public string GroupName => Group.Name;

    public IReadOnlyList<ConfluenceTagOptionViewModel> Tags { get; }
}
