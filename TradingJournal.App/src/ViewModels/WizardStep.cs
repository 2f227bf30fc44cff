/*
 * The import wizard's steps. The wizard steps back by decrementing and compares with < and >, so
 * the declaration order is the step order.
 */
namespace TradingJournal.App.ViewModels;

/// <summary>A step of <see cref="ImportWizardViewModel"/>, in the order the wizard walks them.</summary>
public enum WizardStep
{
    File,
    Profile,
    Mapping,
    Validation,
    Confirm,
}
