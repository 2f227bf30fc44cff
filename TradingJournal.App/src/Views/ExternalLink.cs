/*
 * Lets a TextBlock's own text act as a link to a web page or an e-mail address. Setting the
 * attached Opens value turns the hand cursor and a left-button release handler on or off for that
 * block. On release, Follow first checks for a text selection, then builds the address from the
 * current text through Target. It then passes the address to Launcher, which by default asks the
 * operating system shell to open it. A launch that throws is swallowed, so a click can never raise
 * an error.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace TradingJournal.App.Views
{
    /// <summary>
    /// How a centred mono caption link resolves the text that is actually shown.
    /// </summary>
    public enum ExternalLinkKind
    {
        /// <summary>Nothing is followed - the default, as on every attached property here.</summary>
        None,

        /// <summary>The visible text is itself the address, shown in full.</summary>
        Url,

        /// <summary>The visible text is an e-mail address; it is opened as <c>mailto:</c>.</summary>
        Mail,
    }

    /// <summary>
    /// Turns a caption that carries a literal URI or e-mail address into a link the user can
    /// follow, by way of <see cref="ExternalLinkKind"/>.
    ///
    /// A caption is bound as before and this property states what its visible text is: a
    /// public resource, or an e-mail address.
    /// </summary>
    public static class ExternalLink
    {
        /// <summary>
        /// One shared cursor instance serves every linked block, instead of a new one being created
        /// on each change.
        /// </summary>
        private static readonly Cursor HandCursor = new(StandardCursorType.Hand);

        /// <summary>
        /// What the caption's visible text is. Set it; <see cref="Target(TextBlock)"/> and the
        /// handler derive the address themselves.
        /// </summary>
        public static readonly AttachedProperty<ExternalLinkKind> OpensProperty =
            AvaloniaProperty.RegisterAttached<TextBlock, ExternalLinkKind>(
                "Opens", typeof(ExternalLink), ExternalLinkKind.None);

        /// <summary>
        /// Replaceable in tests, which must observe the address that would be launched without
        /// launching one on a build machine.
        /// </summary>
        internal static Action<string> Launcher { get; set; } = Shell;

        /// <summary>
        /// Runs once, before the class is first used. After that, every change of Opens on any
        /// TextBlock reaches OnOpensChanged.
        /// </summary>
        static ExternalLink()
        {
            OpensProperty.Changed.AddClassHandler<TextBlock>(OnOpensChanged);
        }

        /// <summary>Gets the value of <see cref="OpensProperty"/> on a block.</summary>
        public static ExternalLinkKind GetOpens(TextBlock block)
            => block.GetValue(OpensProperty);

        /// <summary>Sets the value of <see cref="OpensProperty"/> on a block.</summary>
        public static void SetOpens(TextBlock block, ExternalLinkKind value)
            => block.SetValue(OpensProperty, value);

        /// <summary>
        /// The address a block's text resolves to for its declared kind, or <c>null</c> when the
        /// block opens nothing or carries no text. A URL is taken as shown; an e-mail address is
        /// the text behind a <c>mailto:</c> scheme.
        /// </summary>
        public static string? Target(TextBlock block)
        {
            var text = block.Text;
            // Null, empty or whitespace-only text gives no address, so a blank caption never
            // launches anything.
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            return GetOpens(block) switch
            {
                ExternalLinkKind.Url => text,
                ExternalLinkKind.Mail => "mailto:" + text,
                _ => null,
            };
        }

        /// <summary>
        /// Follows a block's <see cref="Target(TextBlock)"/>, unless a span of its text is
        /// selected - in which case the press belongs to the selection instead of opening a
        /// browser underneath the user.
        /// </summary>
        internal static void Follow(TextBlock block)
        {
            // Unequal start and end mean a non-empty selection. A plain TextBlock has no selection
            // and skips this check.
            if (block is SelectableTextBlock selectable
                && selectable.SelectionStart != selectable.SelectionEnd)
            {
                return;
            }

            var target = Target(block);
            if (target is null)
            {
                return;
            }

            // The test launcher runs inside this guard too.
            try
            {
                Launcher(target);
            }
            catch (Exception)
            {
                // The shell may refuse the address; a refused launch is a refused launch.
            }
        }

        private static void OnOpensChanged(TextBlock block, AvaloniaPropertyChangedEventArgs args)
        {
            // Removing the handler before adding it keeps at most one subscription per block.
            // Without this, a change from Url to Mail would attach the handler twice and launch
            // twice per click.
            block.PointerReleased -= OnPointerReleased;

            if (GetOpens(block) == ExternalLinkKind.None)
            {
                // Clears the hand cursor, so an unlinked block looks like plain text again.
                block.Cursor = null;
                return;
            }

            block.Cursor = HandCursor;
            block.PointerReleased += OnPointerReleased;
        }

        private static void OnPointerReleased(object? sender, PointerReleasedEventArgs args)
        {
            // InitialPressMouseButton is the button that began the press, so right and middle
            // clicks never open anything.
            if (args.InitialPressMouseButton != MouseButton.Left)
            {
                return;
            }

            // Sender is the block that the handler was attached to in OnOpensChanged.
            if (sender is TextBlock block)
            {
                Follow(block);
            }
        }

        // UseShellExecute is what turns a URI into the default browser and an address into the
        // mail client rather than a file name handed to the current directory.
        private static void Shell(string target)
            => System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
    }
}
