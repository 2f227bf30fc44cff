/*
 * Builds item controls in code for three lists: checklist entries, warning cards and suggestion
 * cards. Each builder returns a control whose bindings use relative paths, so the control shows
 * whatever item its data context holds. Warning and suggestion cards share the helpers below: a
 * bordered card around a vertical stack, a semibold title, and smaller faded detail and note
 * lines.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using TradingJournal.App.ViewModels;
namespace TradingJournal.App.Views;
public partial class MainWindow : Window
{
	private static Control BuildChecklistItem()
	{
		// The tick is display only: with hit testing and focus turned off, clicks and keys never
		// toggle it.
		var checkBox = new CheckBox
		{
			IsHitTestVisible = false,
			Focusable = false
		};
		// The binding is one way, so the box only mirrors IsChecked and never writes back to the
		// item.
		checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.OneWay });

		var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
		text.Bind(TextBlock.TextProperty, new Binding("Text"));
		checkBox.Content = text;

		return checkBox;
	}

	private static Control BuildWarningItem()
	{
		var panel = new StackPanel { Spacing = 2 };
		// The card wraps the panel before any children are added, and later additions still show
		// because the card holds the same panel object.
		var card = CreateCard(panel);

		panel.Children.Add(CreateTitle("Title"));
		panel.Children.Add(CreateDetail("Message"));

		var footer = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8
		};

		var severity = new TextBlock { FontSize = 11 };
		severity.Bind(TextBlock.TextProperty, new Binding("Severity") { Converter = DisplayLabels.SeverityConverter });
		// Each class is on only while its flag binding is true, which lets styles restyle the
		// label for warning and for critical items.
		severity.BindClass("severity-warning", new Binding("IsWarning"), null);
		severity.BindClass("severity-critical", new Binding("IsCritical"), null);
		footer.Children.Add(severity);

		footer.Children.Add(CreateNote("Context"));
		panel.Children.Add(footer);

		return card;
	}

	private static Control BuildSuggestionItem()
	{
		var panel = new StackPanel { Spacing = 2 };
		var card = CreateCard(panel);

		panel.Children.Add(CreateTitle("Title"));
		panel.Children.Add(CreateDetail("Description"));
		panel.Children.Add(CreateNote("Detail"));

		return card;
	}

	private static Border CreateCard(Control content)
	{
		var border = new Border
		{
			Margin = new Thickness(0, 0, 0, 6),
			Padding = new Thickness(8, 6, 8, 6),
			CornerRadius = new CornerRadius(4),
			BorderThickness = new Thickness(1),
			Child = content
		};
		// The brush comes from a theme resource as an observable, so the border follows it when
		// the resource resolves or the theme changes.
		border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("SystemControlForegroundBaseLowBrush"));
		return border;
	}

	private static TextBlock CreateTitle(string path)
	{
		var text = new TextBlock
		{
			FontWeight = FontWeight.SemiBold,
			TextWrapping = TextWrapping.Wrap
		};
		text.Bind(TextBlock.TextProperty, new Binding(path));
		return text;
	}

	private static TextBlock CreateDetail(string path)
	{
		var text = new TextBlock
		{
			TextWrapping = TextWrapping.Wrap,
			FontSize = 11
		};
		text.Bind(TextBlock.TextProperty, new Binding(path));
		// Detail and note text read the same opacity resource, so both fade to the same degree.
		text.Bind(Visual.OpacityProperty, text.GetResourceObservable("AppSubtleTextOpacity"));
		return text;
	}

	private static TextBlock CreateNote(string path)
	{
		var text = new TextBlock { FontSize = 11 };
		text.Bind(TextBlock.TextProperty, new Binding(path));
		text.Bind(Visual.OpacityProperty, text.GetResourceObservable("AppSubtleTextOpacity"));
		return text;
	}
}
