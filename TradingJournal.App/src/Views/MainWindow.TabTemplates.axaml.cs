/*
 * Builds, in code, the control template for the main tab control and four small text templates.
 * The tab template stacks three grid rows: a header that docks the tab strip and a filter toggle
 * button, then a filter bar, then the selected tab's content. The button and the bar bind to a
 * Filters object on the data context, while the bar's visibility comes from the tab control's own
 * data context. Each text template yields a TextBlock bound to one named property of its item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace TradingJournal.App.Views;

public partial class MainWindow : Window
{
    private static FuncControlTemplate<TabControl> CreateMainTabsTemplate() =>
        new((tabs, scope) =>
        {
            var header = new DockPanel();
            Grid.SetRow(header, 0);

            // PART_ names follow the template part convention the tab control looks parts up by,
            // so these presenters are registered in the template's name scope.
            var itemsPresenter = new ItemsPresenter { Name = "PART_ItemsPresenter" }.RegisterInNameScope(scope);
            itemsPresenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));
            DockPanel.SetDock(itemsPresenter, Dock.Left);
            header.Children.Add(itemsPresenter);

            // The geometry is drawn on a 20 by 20 canvas, which the Viewbox scales down to 17 by
            // 17.
            var filterIcon = new Avalonia.Controls.Shapes.Path
            {
                Name = "FilterIcon",
                Data = Geometry.Parse("M2.5 4 L17.5 4 L11.4 10.6 L11.4 17 L8.6 15.2 L8.6 10.6 Z")
            };

            var filtersToggle = new Button
            {
                Name = "FiltersToggle",
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Content = new Viewbox
                {
                    Width = 17,
                    Height = 17,
                    Child = new Canvas
                    {
                        Width = 20,
                        Height = 20,
                        Children = { filterIcon }
                    }
                }
            }.RegisterInNameScope(scope);
            // The icon sits inside the button's content, so it is registered on its own to be
            // found by name like the other parts.
            filterIcon.RegisterInNameScope(scope);
            filtersToggle.Classes.Add("icon-action");
            // The "filtering" class is on only while Filters.HasActiveFilters is true, so styles
            // can mark the button when filters apply.
            filtersToggle.BindClass("filtering", new Binding("Filter.IsFiltering"), null);
            filtersToggle.Bind(Button.CommandProperty, new Binding("Filter.ToggleBarCommand"));
            filtersToggle.Bind(ToolTip.TipProperty, new Binding("Filter.ToggleTip"));
            DockPanel.SetDock(filtersToggle, Dock.Left);
            header.Children.Add(filtersToggle);

            var filterStrip = new GlobalFilterBar
            {
                Name = "GlobalFilterStrip",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 14, 0, 0)
            }.RegisterInNameScope(scope);
            Grid.SetRow(filterStrip, 1);
            // Setting DataContext to Filters changes what plain binding paths resolve against on
            // this bar. The visibility binding below therefore walks up to the TabControl and
            // reads its DataContext, because a plain "IsGlobalFilterVisible" path would be looked
            // up on Filters.
            filterStrip.Bind(StyledElement.DataContextProperty, new Binding("Filter"));
            filterStrip.Bind(Visual.IsVisibleProperty, new Binding("DataContext.IsFilterBarOnScreen")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(TabControl) }
            });

            var contentHost = new ContentPresenter { Name = "PART_SelectedContentHost" }.RegisterInNameScope(scope);
            Grid.SetRow(contentHost, 2);
            // The tab control's Padding is applied as the content's margin, not inside the whole
            // template.
            contentHost.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            contentHost.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(TabControl.HorizontalContentAlignmentProperty));
            contentHost.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(TabControl.VerticalContentAlignmentProperty));
            contentHost.Bind(ContentPresenter.ContentProperty, new TemplateBinding(TabControl.SelectedContentProperty));
            contentHost.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(TabControl.SelectedContentTemplateProperty));

            // The two Auto rows size to the header and the bar, and a hidden bar takes no height.
            // The star row gives all remaining space to the content.
            return new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*"),
                Children = { header, filterStrip, contentHost }
            };
        });

    private static FuncDataTemplate<object> CreateLabelTemplate() =>
        new((_, _) =>
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Label"));
            return text;
        });

    private static FuncDataTemplate<object> CreateSubtitleTemplate() =>
        CreateSecondaryTextTemplate("Subtitle");

    private static FuncDataTemplate<object> CreateDetailTemplate() =>
        CreateSecondaryTextTemplate("Detail");

    /// <summary>
    /// Shared by the subtitle and detail templates. The opacity follows the
    /// AppSecondaryValueOpacity resource as an observable, so a change to that resource also
    /// updates text that is already shown.
    /// </summary>
    private static FuncDataTemplate<object> CreateSecondaryTextTemplate(string path) =>
        new((_, _) =>
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding(path));
            text.Bind(Visual.OpacityProperty, text.GetResourceObservable("AppSecondaryValueOpacity"));
            return text;
        });

    private static FuncDataTemplate<object> CreateTitleTemplate() =>
        new((_, _) =>
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Title"));
            text.FontWeight = FontWeight.SemiBold;
            return text;
        });
}
