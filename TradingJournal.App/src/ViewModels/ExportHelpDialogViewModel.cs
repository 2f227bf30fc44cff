/*
 * Shows the built-in export guides as a selectable list and opens on the guide whose profile name
 * was passed in.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TradingJournal.App.Resources;

namespace TradingJournal.App.ViewModels;
//
// The platform activation guide (docs/export_platform_guide_spec.md): the platforms
// side by side, the requested one in front.
//
public sealed partial class ExportHelpDialogViewModel : ObservableObject
{
    public ExportHelpDialogViewModel(string? initialProfileName = null)
    {
        Platforms = new ObservableCollection<ExportHelp>(BuiltInProfileHelp.All);
        // A null or unmatched name falls back to the first guide; index 0 exists because the
        // catalogue always has two entries.
        Selected = Platforms.FirstOrDefault(p => p.ProfileName == initialProfileName) ?? Platforms[0];
    }

    public ObservableCollection<ExportHelp> Platforms { get; }

    /// <summary>
    /// The toolkit generates a public Selected property that raises change notification, so the
    /// view can switch guides.
    /// </summary>
    [ObservableProperty]
    private ExportHelp _selected;
}
