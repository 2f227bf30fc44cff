/*
 * Builds the code-made parts of the main window's list item templates: rule-violation badges drawn
 * from simple shapes on 16 by 16 canvases, emoji buttons for screenshots and auto-tags, a wrapping
 * items panel and an underline tab toggle. Every binding has a path and no source, so it resolves
 * against the DataContext of the item that hosts the control.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using TradingJournal.App.Resources;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Styling;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

/// <summary>Main application window.</summary>
public partial class MainWindow : Window
{
    /// <summary>Info, warning and error badges for rule violations, each shown by its own flag.</summary>
    private Control BuildViolationBadges()
    {
        // Hidden badges take no room in the StackPanel, so a row with a single violation stays
        // compact.
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Shapes use canvas coordinates in the 16 by 16 box. The 14-wide circle at offset 1 spans
        // 1 to 15 and is centred on 8, as are the 2-wide dot and bar placed at x 7.
        var infoIcon = new Canvas { Width = 16, Height = 16, UseLayoutRounding = true };
        infoIcon.Children.Add(CreateEllipse(1, 1, 14, 14, 0xFF4C9BE8));
        infoIcon.Children.Add(CreateEllipse(7, 4, 2, 2, 0xFFFFFFFF));
        infoIcon.Children.Add(CreateRoundedBar(7, 7, 2, 5, 0xFFFFFFFF));
        panel.Children.Add(CreateViolationButton("HasInfoViolation", infoIcon));

        var warningIcon = new Canvas { Width = 16, Height = 16, UseLayoutRounding = true };
        // The path is a triangle with its apex at (8, 1) and its base along y 14. The bar and dot
        // added after it draw on top because later children render above earlier ones.
        warningIcon.Children.Add(new Path
        {
            Fill = new ImmutableSolidColorBrush(0xFFD08A2E),
            Data = Geometry.Parse("M8 1 L15 14 L1 14 Z")
        });
        warningIcon.Children.Add(CreateRoundedBar(7, 6, 2, 4, 0xFF000000));
        warningIcon.Children.Add(CreateEllipse(7, 11, 2, 2, 0xFF000000));
        panel.Children.Add(CreateViolationButton("HasWarningViolation", warningIcon));

        var errorIcon = new Canvas { Width = 16, Height = 16, UseLayoutRounding = true };
        errorIcon.Children.Add(CreateEllipse(1, 1, 14, 14, 0xFFC0392B));
        // Two stroked diagonals from 5.6 to 10.4 on each axis form a cross centred on 8.
        errorIcon.Children.Add(new Path
        {
            Stroke = new ImmutableSolidColorBrush(0xFFFFFFFF),
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            Data = Geometry.Parse("M5.6 5.6 L10.4 10.4 M10.4 5.6 L5.6 10.4")
        });
        panel.Children.Add(CreateViolationButton("HasCriticalViolation", errorIcon));

        return panel;
    }

    /// <summary>
    /// The path names a boolean property on the item, so the badge shows only while that flag is
    /// true. All three badges share the violation-icon class and one click handler.
    /// </summary>
    private Button CreateViolationButton(string visibilityPath, Control icon)
    {
        var button = new Button { Content = icon };
        button.Classes.Add("violation-icon");
        button.Bind(IsVisibleProperty, new Binding(visibilityPath));
        button.Click += ViolationBadge_Click;
        return button;
    }

    /// <summary>
    /// The colour is a packed ARGB value. Left and top are Canvas attached properties, so the shape
    /// is positioned only when its parent is a Canvas.
    /// </summary>
    private static Ellipse CreateEllipse(double left, double top, double width, double height, uint color)
    {
        var ellipse = new Ellipse
        {
            Width = width,
            Height = height,
            Fill = new ImmutableSolidColorBrush(color)
        };
        Canvas.SetLeft(ellipse, left);
        Canvas.SetTop(ellipse, top);
        return ellipse;
    }

    /// <summary>
    /// A corner radius of 1 on a 2-wide bar rounds each end into a half circle.
    /// </summary>
    private static Rectangle CreateRoundedBar(double left, double top, double width, double height, uint color)
    {
        var bar = new Rectangle
        {
            Width = width,
            Height = height,
            RadiusX = 1,
            RadiusY = 1,
            Fill = new ImmutableSolidColorBrush(color)
        };
        Canvas.SetLeft(bar, left);
        Canvas.SetTop(bar, top);
        return bar;
    }

    /// <summary>
    /// Reuses the violation-icon class so this button matches the badges, and it shows only while
    /// HasScreenshots is true.
    /// </summary>
    private Control BuildScreenshotsButton()
    {
        var button = new Button { Content = "🖼", FontSize = 13 };
        button.Classes.Add("violation-icon");
        button.Bind(IsVisibleProperty, new Binding("HasScreenshots"));
        button.Click += ScreenshotsButton_Click;
        ToolTip.SetTip(button, Strings.SectionScreenshots);
        return button;
    }

    /// <summary>
    /// Follows the screenshots pattern, gated on HasAutoTags.
    /// </summary>
    private Control BuildAutoTagsButton()
    {
        var button = new Button { Content = "🏷", FontSize = 13 };
        button.Classes.Add("violation-icon");
        button.Bind(IsVisibleProperty, new Binding("HasAutoTags"));
        button.Click += AutoTagsBadge_Click;
        ToolTip.SetTip(button, Strings.SectionAutoTags);
        return button;
    }

    private static Panel BuildWrapItemsPanel()
    {
        var panel = new WrapPanel();
        // Spacing is set at Template priority instead of as a local value, so a local value set
        // later still takes precedence.
        panel.SetValue(WrapPanel.ItemSpacingProperty, 12d, BindingPriority.Template);
        panel.SetValue(WrapPanel.LineSpacingProperty, 4d, BindingPriority.Template);
        return panel;
    }

    private static Control BuildUnderlineTab()
    {
        var toggle = new ToggleButton();
        toggle.Classes.Add("underline-tab");
        toggle.Bind(ContentControl.ContentProperty, new Binding("Title"));
        // Two-way mode lets a click write the checked state back to IsSelected, and view model
        // changes to IsSelected update the toggle.
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        return toggle;
    }
}
