/*
 * Builds the profile choices for the import wizard's first step: a Custom entry with no profile,
 * followed by one entry per supplied built-in profile. It also exposes the current selection and
 * the export help derived from it. Changing SelectedProfile raises change notifications for
 * ActiveProfile, Help and HasHelp, so bound views re-read all three from the new selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TradingJournal.App.Resources;
using TradingJournal.Core.Domain;

namespace TradingJournal.App.ViewModels;

/// <summary>A discoverable built-in profile offered in the step 1 dropdown.</summary>
public sealed record SelectableProfile(string DisplayName, ImportProfile? Profile);

/// <summary>
/// Step 1 (profile) view-model — offers the discovered built-in profiles plus a custom mapping.
/// A custom mapping has no profile to hand off (its Profile is null).
/// </summary>
public sealed partial class ProfileStepViewModel : ObservableObject
{
    public ProfileStepViewModel(IReadOnlyList<ImportProfile> profiles)
    {
        // A null list throws ArgumentNullException, while an empty list is accepted and leaves
        // Custom as the only option.
        ArgumentNullException.ThrowIfNull(profiles);
        // Custom is added first so it comes before the profiles, which keep their incoming order;
        // for example, two profiles give three options.
        var options = new List<SelectableProfile> { new(Strings.LabelCustomMapping, null) };
        options.AddRange(profiles.Select(p => new SelectableProfile(p.Name, p)));
        Profiles = options;
        // Starting on Custom means ActiveProfile is null until the user picks a built-in profile.
        SelectedProfile = options[0];
    }

    /// <summary>Discovered profile choices; index 0 is always Custom.</summary>
    public IReadOnlyList<SelectableProfile> Profiles { get; }

    /// <summary>
    /// A newly picked option notifies the wizard (for the button state) AND refreshes the
    /// export help, which is derived from the profile — kept in by hand because the source
    /// generator cannot see a property built on another property.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveProfile))]
    [NotifyPropertyChangedFor(nameof(Help))]
    [NotifyPropertyChangedFor(nameof(HasHelp))]
    private SelectableProfile? _selectedProfile;

    /// <summary>The selected built-in profile — null for Custom.</summary>
    public ImportProfile? ActiveProfile => SelectedProfile?.Profile;

    /// <summary>Export instructions for the profile in use; null when none are known.</summary>
    public ExportHelp? Help => BuiltInProfileHelp.For(ActiveProfile?.Name);

    /// <summary>Drives visibility of the export-instruction panel.</summary>
    public bool HasHelp => Help is not null;
}
