/*
 * Code-behind that lets the panel's view model ask for image files without touching Avalonia
 * storage APIs. Whenever the DataContext becomes an AttachmentsPanelViewModel, OpenFileDialogAsync
 * is handed to it as OpenFileInteraction. The view model can then call it to show a multi-select
 * picker and get back each file's name with an open read stream.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using TradingJournal.App.Resources;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

/// <summary>
/// Panel allegati trade: sezione screenshot
/// (griglia thumbnail + Aggiungi file / Incolla CTRL+V).
/// </summary>
public partial class AttachmentsPanelView : UserControl
{
    public AttachmentsPanelView()
    {
        InitializeComponent();
        this.DataContextChanged += OnDataContextChanged;
        ScrollZone.Contain(ScreenshotZone);
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is AttachmentsPanelViewModel vm)
            vm.OpenFileInteraction = OpenFileDialogAsync;
    }

    private async Task<IReadOnlyList<PickedFile>> OpenFileDialogAsync()
    {
        var top = TopLevel.GetTopLevel(this);
        // Without a top level there is no storage provider, so callers get an empty list, as when
        // nothing is picked.
        if (top is null) return System.Array.Empty<PickedFile>();

        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Strings.DialogTitleAddScreenshot,
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(Strings.FilePickerImages)
                {
                    // Extension patterns serve platforms that filter by file name; the MIME type
                    // serves those that filter by content type.
                    Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif" },
                    MimeTypes = new[] { "image/*" },
                },
            },
        });

        var picked = new List<PickedFile>(files.Count);
        foreach (var f in files)
        {
            // Streams are opened here but not disposed, so whoever receives the PickedFile list
            // owns them.
            var stream = await f.OpenReadAsync();
            picked.Add(new PickedFile(f.Name, stream));
        }
        return picked;
    }
}
