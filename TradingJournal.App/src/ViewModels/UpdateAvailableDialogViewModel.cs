/*
 * Builds the update dialog from the installed version and a non-empty list of newer releases, and
 * names the first entry in that list as the newest in both the message and the label of the tick
 * box. Each release becomes its own row view model with a header, its notes and a download command
 * that checks the link against the allowed domains before launching it. The dialog never closes
 * itself: the Close command only raises CloseRequested, so the view must subscribe to it.
 * OpenedSilenced keeps the tick state from opening, so the caller can compare it with DontRemind
 * once the dialog is gone.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Resources;
using TradingJournal.App.Updates;
using TradingJournal.Core.Updates;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// The window that appears when a newer version than the installed one exists: the installed version,
/// the newer releases one after another, each with its own header, its own notes and its own download
/// link. Below that stands a tick box that silences a version and a close button.
/// </summary>
public sealed partial class UpdateAvailableDialogViewModel : ObservableObject
{
    /// <summary>
    /// Backs the generated DontRemind property bound to the tick box; it starts at the value passed
    /// to the constructor.
    /// </summary>
    [ObservableProperty]
    private bool _dontRemind;

    public UpdateAvailableDialogViewModel(
        AppVersion installed,
        IReadOnlyList<FeedRelease> newer,
        bool dontRemind = false)
    {
        ArgumentNullException.ThrowIfNull(newer);

        // An empty list is rejected here because the next step reads newer[0] without a guard.
        if (newer.Count == 0)
        {
            throw new ArgumentException("A window about updates needs at least one.", nameof(newer));
        }

        // The list is not sorted here, so whatever the caller puts first is the version named as
        // newest and offered for silencing.
        Newest = newer[0].Version;
        Message = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Strings.MessageUpdateInstalledAndAvailable,
            installed,
            Newest);
        Releases = newer.Select(release => new UpdateReleaseViewModel(release)).ToList();
        DontRemindLabel = string.Format(
            System.Globalization.CultureInfo.CurrentCulture, Strings.ActionUpdateDontRemind, Newest);
        // Writing the field rather than the generated property sets the start value without
        // raising PropertyChanged during construction.
        _dontRemind = dontRemind;
        // Stays fixed from here on, while DontRemind follows the tick box.
        OpenedSilenced = dontRemind;
    }

    /// <summary>
    /// Whether the tick box stood ticked when the dialog opened.
    /// </summary>
    public bool OpenedSilenced { get; }

    /// <summary>
    /// The newest version on offer.
    /// </summary>
    public AppVersion Newest { get; }

    public string Title => Strings.DialogTitleUpdateAvailable;

    /// <summary>
    /// The installed version and the newest one in one sentence.
    /// </summary>
    public string Message { get; }

    public IReadOnlyList<UpdateReleaseViewModel> Releases { get; }

    public string DontRemindLabel { get; }

    public string Hint => Strings.HintUpdateNotAutomatic;

    public string CloseLabel => Strings.ActionClose;

    /// <summary>
    /// Raised only by the Close command; with no subscriber, pressing close does nothing.
    /// </summary>
    public event EventHandler? CloseRequested;

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// One release of the window about updates: its number, when it was released, what is new in it and the
/// download link of that release.
/// </summary>
public sealed partial class UpdateReleaseViewModel
{
    private readonly string _downloadUrl;

    public UpdateReleaseViewModel(FeedRelease release)
    {
        ArgumentNullException.ThrowIfNull(release);
        _downloadUrl = release.DownloadUrl;
        // Date part uses day without leading zero, full month name and four-digit year in the UI
        // culture, so month names follow the interface language while the version text uses the
        // current culture.
        Header = string.Create(
            System.Globalization.CultureInfo.CurrentCulture,
            $"{release.Version} · {release.ReleasedOn.ToString("d MMMM yyyy", System.Globalization.CultureInfo.CurrentUICulture)}");
        Notes = release.Notes;
        DownloadLabel = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Strings.ActionDownloadVersion,
            release.Version);
    }

    public string Header { get; }

    public IReadOnlyList<string> Notes { get; }

    public bool HasNotes => Notes.Count > 0;

    public string DownloadLabel { get; }

    /// <summary>
    /// Opens the download link in the default browser, but only when <see cref="DownloadLink.IsAllowed"/>
    /// accepts it for the trusted download domains. A launch that fails is swallowed so it cannot tear
    /// down the dialog.
    /// </summary>
    [RelayCommand]
    private void Download()
    {
        // A link the check refuses is dropped without any message, so the button simply does
        // nothing for it.
        if (!DownloadLink.IsAllowed(_downloadUrl, UpdateFeedTrustStore.Current.DownloadDomains))
        {
            return;
        }

        try
        {
            TradingJournal.App.Views.ExternalLink.Launcher(_downloadUrl);
        }
        catch (Exception)
        {
        }
    }
}
