/*
 * Holds the export guides as plain records: each ExportHelp pairs a profile name with a title,
 * ordered steps and notes, all taken from localized strings. BuiltInProfileHelp lists the two
 * built-in guides and finds one by profile name.
 */
using System.Collections.Generic;
using System.Linq;

namespace TradingJournal.App.ViewModels;
//
// Platform activation guide (docs/export_platform_guide_spec.md): pure data, nothing executable
// behind it. Profile is the link — the dialog can bring the requested platform in front.
//
public sealed record ExportHelp(
    string ProfileName,
    string Title,
    IReadOnlyList<string> Steps,
    IReadOnlyList<string> Notes);

//
// Guides of the platform presets (docs/export_platform_guide_spec.md §4.4).
//
public static class BuiltInProfileHelp
{
    /// <summary>
    /// These names are the lookup keys for For and for the dialog's preselection, and they are
    /// compared exactly, case included.
    /// </summary>
    public const string IbkrProfileName = "IBKR Flex Query (Execution)";
    public const string TradingViewProfileName = "TradingView (Order History)";

    // Wording: Resources/Strings.resx — §4.3/§8 of docs/export_platform_guide_spec.md;
    // the composition stays here, the text comes from the table.
    public static IReadOnlyList<ExportHelp> All =>
    [
        new(
            IbkrProfileName,
            Resources.Strings.IbkrHelpTitle,
            [
                Resources.Strings.IbkrHelpStep1,
                Resources.Strings.IbkrHelpStep2,
                Resources.Strings.IbkrHelpStep3,
                Resources.Strings.IbkrHelpStep4,
                Resources.Strings.IbkrHelpStep5,
            ],
            [Resources.Strings.IbkrHelpNote]),

        new(
            TradingViewProfileName,
            Resources.Strings.TradingViewHelpTitle,
            [
                Resources.Strings.TradingViewHelpStep1,
                Resources.Strings.TradingViewHelpStep2,
                Resources.Strings.TradingViewHelpStep3,
                Resources.Strings.TradingViewHelpStep4,
                Resources.Strings.TradingViewHelpStep5,
                Resources.Strings.TradingViewHelpStep6,
                Resources.Strings.TradingViewHelpStep7,
            ],
            [
                Resources.Strings.TradingViewHelpNoteLoaded,
                Resources.Strings.TradingViewHelpNoteBalance,
                Resources.Strings.TradingViewHelpNoteClock,
            ]),
    ];

    /// <summary>
    /// Null or empty names return null without building the list; otherwise All builds a new list
    /// and is searched with an ordinal, case-sensitive match, and an unknown name also gives null.
    /// </summary>
    public static ExportHelp? For(string? profileName) =>
        string.IsNullOrEmpty(profileName) ? null : All.FirstOrDefault(h => h.ProfileName == profileName);
}
