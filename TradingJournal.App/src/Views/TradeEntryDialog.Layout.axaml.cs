/*
 * Builds the whole trade-entry window in code: a footer with error, warning and hint lines, a
 * result preview and Save/Cancel, docked under a scrolling three-column form. Each control is
 * bound by path. The form's ScrollViewer narrows its DataContext to Entry, so paths inside the form
 * are relative to Entry, while footer paths spell out "Entry." or point at window-level members such
 * as ErrorMessage and SaveCommand. Named controls are registered in one NameScope that
 * InitializeComponent creates before building and completes afterwards, which is what lets
 * FindControl lookups like the named parts below resolve them. Styles and the CalendarIcon
 * resource are added before the form is built, because CreateFields reads the icon with
 * FindResource while building.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TradingJournal.App.ViewModels;
using TradingJournal.App.Resources;
using TradingJournal.Core.Domain;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace TradingJournal.App.Views;

public partial class TradeEntryDialog : Window
{
    /// <summary>
    /// Sets up the name scope, window size and the Ctrl+V paste binding, then adds styles and the
    /// icon resource before building content. The footer must be added to the DockPanel before the
    /// form: the footer docks to the bottom, and the last child fills the remaining space, so
    /// swapping the two would let the form claim the whole window. names.Complete runs only after
    /// every Register call made while building.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();
        NameScope.SetNameScope(this, names);

        this.Bind(TitleProperty, new Binding("Entry.FormTitle"));
        Width = 1016;
        Height = 653;
        MinWidth = 860;
        MinHeight = 420;
        CanResize = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var pasteBinding = new KeyBinding { Gesture = KeyGesture.Parse("Ctrl+V") };
        // A key binding is not in the tree and has no DataContext of its own, so it reads the window's.
        pasteBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext.Entry.Attachments.PasteFromClipboardCommand") { Source = this });
        KeyBindings.Add(pasteBinding);

        AddStyles();
        Resources.Add("CalendarIcon", CreateCalendarIconGeometry());

        var root = new DockPanel { Margin = new Thickness(20) };
        root.Children.Add(CreateFooter());
        root.Children.Add(CreateForm(names));
        Content = root;

        names.Complete();
    }

    // The named parts the code-behind reaches, looked up in the name scope built above.
    private TextBox EntryTimeBox => this.FindControl<TextBox>("EntryTimeBox")!;
    private TextBox ExitTimeBox => this.FindControl<TextBox>("ExitTimeBox")!;
    private Border ChecklistZone => this.FindControl<Border>("ChecklistZone")!;
    private Border TagZone => this.FindControl<Border>("TagZone")!;

    /// <summary>
    /// Adds window-level styles selected by the classes "label", "section", "derived-value" and
    /// "time-picker". Opacities and brushes come from dynamic resources, so they follow resource
    /// changes at run time.
    /// </summary>
    private void AddStyles()
    {
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(Visual.OpacityProperty, new DynamicResourceExtension("AppMutedTextOpacity")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 8, 0, 2)),
            },
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("section"))
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.FontSizeProperty, 14d),
            },
        });

        // Applies only while a derived-value box is disabled. It restores the normal text
        // foreground so the locked time zone box keeps its regular text colour while it cannot be
        // edited.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("derived-value").Class(":disabled"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextControlForeground")),
            },
        });

        // The picker button sits inside a text box. It has no border or background fill, and it is
        // not focusable, so Tab moves between text fields and never stops on the button.
        Styles.Add(new Style(x => x.OfType<Button>().Class("time-picker"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 0, 4, 0)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.FocusableProperty, false),
            },
        });

        // The calendar Path inside the picker has no Fill set, so this stroke is what makes the
        // icon visible.
        Styles.Add(new Style(x => x.OfType<Button>().Class("time-picker").Descendant().OfType<ShapePath>())
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Shapes.Shape.StrokeProperty, new DynamicResourceExtension("AppIconBrush")),
                new Setter(Avalonia.Controls.Shapes.Shape.StrokeThicknessProperty, 1d),
            },
        });
    }

    /// <summary>
    /// Returns the bottom strip, docked by the caller's DockPanel. From top to bottom it holds a
    /// separator, the error line, the warning line, the no-stop hint, and a row with the preview
    /// and the action buttons.
    /// </summary>
    private Control CreateFooter()
    {
        var footer = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);

        footer.Children.Add(new Separator { Margin = new Thickness(0, 0, 0, 10) });

        var errorText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFFC0392B),
            Margin = new Thickness(0, 0, 0, 8),
        };
        // ErrorMessage has no "Entry." prefix, so it is read from the window's own DataContext, not
        // from the form.
        errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        // The error line is hidden whenever ErrorMessage is null or empty, so it takes no space
        // until there is something to show.
        errorText.Bind(Visual.IsVisibleProperty, new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty });
        footer.Children.Add(errorText);

        var warningText = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFFD08A2E),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        warningText.Bind(TextBlock.TextProperty, new Binding("Entry.PriceGridWarning"));
        warningText.Bind(Visual.IsVisibleProperty, new Binding("Entry.PriceGridWarning") { Converter = StringConverters.IsNotNullOrEmpty });
        footer.Children.Add(warningText);

        var noStopHint = new TextBlock
        {
            Text = Strings.HintNoStopNoR,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        BindResource(noStopHint, Visual.OpacityProperty, "AppHintTextOpacity");
        // Unlike the error and warning lines, this hint's visibility comes from a boolean on the
        // form, not from whether its text is empty.
        noStopHint.Bind(Visual.IsVisibleProperty, new Binding("Entry.ShowNoStopHint"));
        footer.Children.Add(noStopHint);

        // The middle star column takes the spare width, pushing the preview to the left edge and
        // the buttons to the right.
        var summary = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var previewBorder = new Border
        {
            Padding = new Thickness(10, 6),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(previewBorder, 0);
        BindResource(previewBorder, Border.BorderBrushProperty, "SystemControlForegroundBaseLowBrush");

        // Columns 0 and 4 hold labels and columns 2 and 6 hold values. Columns 1 and 5 are 6 px
        // gaps inside a pair, and column 3 is a 24 px gap between pairs. Row 1 is a 3 px spacer,
        // so gross/net sit in row 0 and risk/R-multiple in row 2.
        var preview = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,6,Auto,24,Auto,6,Auto"),
            RowDefinitions = new RowDefinitions("Auto,3,Auto"),
        };
        preview.Children.Add(CreateMutedText(Strings.PreviewGross, 0, 0));
        preview.Children.Add(CreateBoundText("Entry.GrossText", 0, 2));
        preview.Children.Add(CreateMutedText(Strings.PreviewNet, 0, 4));
        var netText = CreateBoundText("Entry.NetText", 0, 6);
        netText.FontWeight = FontWeight.SemiBold;
        preview.Children.Add(netText);
        preview.Children.Add(CreateMutedText(Strings.PreviewRisk, 2, 0));
        preview.Children.Add(CreateBoundText("Entry.RiskText", 2, 2));
        preview.Children.Add(CreateMutedText(Strings.PreviewRMultiple, 2, 4));
        preview.Children.Add(CreateBoundText("Entry.RMultipleText", 2, 6));
        previewBorder.Child = preview;
        summary.Children.Add(previewBorder);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(actions, 2);

        var saveButton = new Button { Padding = new Thickness(14, 5) };
        saveButton.Bind(ContentControl.ContentProperty, new Binding("Entry.SaveButtonLabel"));
        // The button text comes from the form, while the command is taken from the window's
        // DataContext.
        saveButton.Bind(Button.CommandProperty, new Binding("SaveCommand"));
        actions.Children.Add(saveButton);

        var cancelButton = new Button { Content = Strings.ActionCancel, Padding = new Thickness(14, 5) };
        cancelButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
        actions.Children.Add(cancelButton);

        summary.Children.Add(actions);
        footer.Children.Add(summary);
        return footer;
    }

    /// <summary>
    /// Builds the scrolling form area. It is a five-column grid: fields, a 24 px gap, strategy at
    /// 1.1*, another 24 px gap, and tags at 0.9*. The attachments panel fills the lower row under
    /// strategy and tags.
    /// </summary>
    private Control CreateForm(INameScope names)
    {
        var formScroll = new ScrollViewer
        {
            Name = "FormScroll",
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        names.Register("FormScroll", formScroll);
        // The gutter padding is applied only when the AppScrollGutter resource exists and is a
        // Thickness. Otherwise the ScrollViewer keeps its default padding.
        if (this.FindResource("AppScrollGutter") is Thickness gutter)
        {
            formScroll.Padding = gutter;
        }

        // From here on, every binding path inside the form is relative to Entry.
        formScroll.Bind(DataContextProperty, new Binding("Entry"));

        // The star rows share the height left after the ScreenMargin pixel row in the ratio 1.237
        // to 1. For example, 680 px of remaining height gives the top row about 376 px and the
        // bottom row about 304 px.
        var layout = new Grid
        {
            MinHeight = 471,
            ColumnDefinitions = new ColumnDefinitions("*,24,1.1*,24,0.9*"),
            RowDefinitions = new RowDefinitions
            {
                new RowDefinition(1.237, GridUnitType.Star),
                new RowDefinition(ScreenMargin, GridUnitType.Pixel),
                new RowDefinition(1, GridUnitType.Star),
            },
        };
        // The grid's height follows the visible viewport, so the star rows divide the visible
        // area. When the viewport is shorter than MinHeight 471, the grid stays at 471 and the
        // ScrollViewer scrolls.
        layout.Bind(Layoutable.HeightProperty, new Binding("Viewport.Height") { Source = formScroll });

        layout.Children.Add(CreateFields(names));
        layout.Children.Add(CreateStrategyPanel(names));
        layout.Children.Add(CreateTagsPanel(names));

        var attachments = new AttachmentsPanelView();
        Grid.SetColumn(attachments, 2);
        Grid.SetColumnSpan(attachments, 3);
        Grid.SetRow(attachments, 2);
        // Relative to Entry, this resolves to Entry.Attachments, the same object whose PasteCommand
        // the window's Ctrl+V binding calls.
        attachments.Bind(DataContextProperty, new Binding("Attachments"));
        layout.Children.Add(attachments);

        formScroll.Content = layout;
        return formScroll;
    }

    /// <summary>
    /// Lays out the left column across all three layout rows. Rows 0 to 7 size to their content,
    /// and row 8 takes the remaining height so the notes box grows with the window.
    /// </summary>
    private Control CreateFields(INameScope names)
    {
        var fields = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,*") };
        Grid.SetColumn(fields, 0);
        Grid.SetRowSpan(fields, 3);

        var instrumentCombo = CreateComboBox("Instruments", "SelectedInstrument",
            new FuncDataTemplate<Instrument>((_, _) => CreateDisplayNameItem()));
        var timeZoneBox = CreateTextBox("TimeZoneId");
        timeZoneBox.Classes.Add("derived-value");
        // The time zone box is shown but cannot be edited; the tooltip carries the explanation.
        timeZoneBox.IsEnabled = false;
        ToolTip.SetTip(timeZoneBox, Strings.HintEntryTimeZoneLocked);
        fields.Children.Add(CreateFieldRow(0, "*,8,*", false,
            CreateField(0, Strings.FieldInstrument, instrumentCombo),
            CreateField(2, Strings.FieldEntryTimeZone, timeZoneBox)));

        var directionCombo = CreateComboBox("Directions", "SelectedDirection",
            new FuncDataTemplate<DirectionOption>((_, _) => CreateLabelItem()));
        fields.Children.Add(CreateFieldRow(1, "*,8,*", true,
            CreateField(0, Strings.FieldDirection, directionCombo),
            CreateField(2, Strings.FieldQuantity, CreateTextBox("Quantity"))));

        // If the resource is missing or is not a Geometry, the icon is null and the picker buttons
        // get an empty path.
        var calendarIcon = this.FindResource("CalendarIcon") as Geometry;

        var entryTimeBox = CreateTimeBox(names, "EntryTimeBox", "EntryTimePickerButton", "EntryTime", calendarIcon, OnEntryTimePickerClick);
        fields.Children.Add(CreateFieldRow(2, "2*,8,*", true,
            CreateField(0, Strings.FieldEntryTime, entryTimeBox),
            CreateField(2, Strings.FieldEntryPrice, CreateTextBox("EntryPrice"))));

        var exitTimeBox = CreateTimeBox(names, "ExitTimeBox", "ExitTimePickerButton", "ExitTime", calendarIcon, OnExitTimePickerClick);
        // Listening for Direct and Bubble routing means focus arriving on a part inside the box
        // still reaches the handler.
        exitTimeBox.AddHandler(InputElement.GotFocusEvent, OnExitTimeGotFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        fields.Children.Add(CreateFieldRow(3, "2*,8,*", true,
            CreateField(0, Strings.FieldExitTime, exitTimeBox),
            CreateField(2, Strings.FieldExitPrice, CreateTextBox("ExitPrice"))));

        // This hint sits in its own row between the exit fields and stop/target. It is always
        // visible and only rendered faint.
        var openPositionHint = new TextBlock
        {
            Text = Strings.HintOpenPosition,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        };
        Grid.SetRow(openPositionHint, 4);
        BindResource(openPositionHint, Visual.OpacityProperty, "AppFaintTextOpacity");
        fields.Children.Add(openPositionHint);

        fields.Children.Add(CreateFieldRow(5, "*,8,*", true,
            CreateField(0, Strings.FieldStopLoss, CreateTextBox("StopLoss")),
            CreateField(2, Strings.FieldTakeProfit, CreateTextBox("TakeProfit"))));

        // The commission row keeps the two-column layout with a single field, so the box takes
        // half the width like the fields above it.
        fields.Children.Add(CreateFieldRow(6, "*,8,*", true,
            CreateField(0, Strings.FieldCommission, CreateTextBox("Commission"))));

        var notesLabel = new TextBlock { Text = Strings.FieldNotes };
        Grid.SetRow(notesLabel, 7);
        notesLabel.Classes.Add("label");
        fields.Children.Add(notesLabel);

        // The notes box is multiline with wrapping. Its text is aligned to the top, and it is at
        // least 69 px tall even when row 8 has less space.
        var notesBox = CreateTextBox("Notes");
        Grid.SetRow(notesBox, 8);
        notesBox.AcceptsReturn = true;
        notesBox.MinHeight = 69;
        notesBox.TextWrapping = TextWrapping.Wrap;
        notesBox.VerticalContentAlignment = VerticalAlignment.Top;
        fields.Children.Add(notesBox);

        return fields;
    }

    /// <summary>
    /// Builds the strategy column in the top row. The strategy picker binds under Entry.StrategyPicker,
    /// and the checklist block below it is shown only once a strategy is picked.
    /// </summary>
    private Control CreateStrategyPanel(INameScope names)
    {
        var strategyPanel = new DockPanel();
        Grid.SetColumn(strategyPanel, 2);
        Grid.SetRow(strategyPanel, 0);

        var strategyLabel = CreateLabel(Strings.FieldStrategy);
        DockPanel.SetDock(strategyLabel, Dock.Top);
        strategyPanel.Children.Add(strategyLabel);

        var strategyCombo = CreateComboBox("StrategyPicker.AvailableStrategies", "StrategyPicker.SelectedStrategy",
            new FuncDataTemplate<Strategy>((_, _) => CreateNameItem()));
        strategyCombo.Name = "StrategyCombo";
        names.Register("StrategyCombo", strategyCombo);
        DockPanel.SetDock(strategyCombo, Dock.Top);
        strategyPanel.Children.Add(strategyCombo);

        var checklistPanel = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        checklistPanel.Bind(Visual.IsVisibleProperty, new Binding("StrategyPicker.HasStrategy"));

        var checklistLabel = CreateLabel(Strings.LabelChecklist);
        DockPanel.SetDock(checklistLabel, Dock.Top);
        checklistPanel.Children.Add(checklistLabel);

        var checklistItems = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ChecklistItemViewModel>((_, _) => CreateCheckItem()),
        };
        checklistItems.Classes.Add("checklist");
        checklistItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("StrategyPicker.ChecklistItems"));
        // The checklist items scroll inside a bordered zone that is at least 100 px tall.
        checklistPanel.Children.Add(CreateZone(names, "ChecklistZone", 100, checklistItems));

        strategyPanel.Children.Add(checklistPanel);
        return strategyPanel;
    }

    /// <summary>
    /// Builds the tags column in the top row. A header row holds the title and an Add button, with
    /// a bordered, scrolling list of tag pickers underneath.
    /// </summary>
    private Control CreateTagsPanel(INameScope names)
    {
        var tagsPanel = new DockPanel();
        Grid.SetColumn(tagsPanel, 4);
        Grid.SetRow(tagsPanel, 0);

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        DockPanel.SetDock(header, Dock.Top);

        var title = new TextBlock { Text = Strings.SectionTags, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(title, 0);
        title.Classes.Add("section");
        header.Children.Add(title);

        var addTagButton = new Button
        {
            Content = Strings.ActionAddTag,
            Padding = new Thickness(8, 4),
            FontSize = 12,
        };
        Grid.SetColumn(addTagButton, 2);
        addTagButton.Bind(Button.CommandProperty, new Binding("AddTagCommand"));
        header.Children.Add(addTagButton);

        tagsPanel.Children.Add(header);

        var tagItems = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TagPickerViewModel>((_, _) => CreateTagRow()),
        };
        tagItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("TagPickers"));

        var tagZone = CreateZone(names, "TagZone", 106, tagItems);
        tagZone.Margin = new Thickness(0, 4, 0, 0);
        tagsPanel.Children.Add(tagZone);

        return tagsPanel;
    }

    /// <summary>
    /// Builds a masked date-time text box with a calendar button embedded at its right edge. Both
    /// controls are registered under the given names. The click handler is attached as a routed
    /// handler on the button, not as a command.
    /// </summary>
    private static TextBox CreateTimeBox(INameScope names, string boxName, string pickerName, string path, Geometry? icon, EventHandler<RoutedEventArgs> onPickerClick)
    {
        var box = CreateTextBox(path);
        box.Name = boxName;
        names.Register(boxName, box);
        box.PlaceholderText = Strings.HintTimeFormat;
        // The mask behaviour is attached to the box itself; the placeholder shows the expected
        // format while the box is empty.
        DateTimeMaskBehavior.SetIsEnabled(box, true);

        var picker = new Button
        {
            Name = pickerName,
            Content = new ShapePath { Data = icon },
        };
        names.Register(pickerName, picker);
        picker.Classes.Add("time-picker");
        ToolTip.SetTip(picker, Strings.HintPickDateTime);
        picker.AddHandler(Button.ClickEvent, onPickerClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        box.InnerRightContent = picker;
        return box;
    }

    /// <summary>
    /// Wraps an items list in a bordered, named zone whose inner ScrollViewer scrolls vertically
    /// once items outgrow the space. MinHeight is a floor, and the zone can be taller when the
    /// layout gives it room.
    /// </summary>
    private static Border CreateZone(INameScope names, string name, double minHeight, ItemsControl items)
    {
        var zone = new Border
        {
            Name = name,
            MinHeight = minHeight,
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
        };
        names.Register(name, zone);
        zone.Classes.Add("zone");
        BindResource(zone, Border.BorderBrushProperty, "SystemControlForegroundBaseLowBrush");

        // AllowAutoHide is false, so the scrollbar stays visible instead of collapsing when the
        // pointer leaves.
        zone.Child = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            AllowAutoHide = false,
            Content = items,
        };
        return zone;
    }

    /// <summary>
    /// Each field already carries its own column index, so a column string like "*,8,*" puts fields
    /// at columns 0 and 2 with an 8 px gutter. With "2*,8,*" the first field gets two thirds of the
    /// remaining width.
    /// </summary>
    private static Grid CreateFieldRow(int row, string columns, bool spaced, params Control[] fields)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(columns) };
        Grid.SetRow(grid, row);
        if (spaced)
        {
            grid.Margin = new Thickness(0, 8, 0, 0);
        }

        foreach (var field in fields)
        {
            grid.Children.Add(field);
        }

        return grid;
    }

    /// <summary>
    /// Stacks a muted label above the input and places the pair in the given grid column.
    /// </summary>
    private static StackPanel CreateField(int column, string label, Control input)
    {
        var field = new StackPanel();
        Grid.SetColumn(field, column);
        field.Children.Add(CreateLabel(label));
        field.Children.Add(input);
        return field;
    }

    private static TextBlock CreateLabel(string text)
    {
        var label = new TextBlock { Text = text, Margin = new Thickness(0, 0, 0, 2) };
        label.Classes.Add("label");
        return label;
    }

    /// <summary>
    /// Avalonia's TextBox.Text binds two-way by default, so edits flow back to the bound property
    /// without setting a mode.
    /// </summary>
    private static TextBox CreateTextBox(string path)
    {
        var box = new TextBox();
        box.Bind(TextBox.TextProperty, new Binding(path));
        return box;
    }

    private static ComboBox CreateComboBox(string itemsPath, string selectedPath, IDataTemplate itemTemplate)
    {
        var combo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = itemTemplate,
        };
        combo.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        combo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath));
        return combo;
    }

    private static TextBlock CreateMutedText(string text, int row, int column)
    {
        var block = new TextBlock { Text = text };
        Grid.SetRow(block, row);
        Grid.SetColumn(block, column);
        BindResource(block, Visual.OpacityProperty, "AppMutedTextOpacity");
        return block;
    }

    private static TextBlock CreateBoundText(string path, int row, int column)
    {
        var block = new TextBlock();
        Grid.SetRow(block, row);
        Grid.SetColumn(block, column);
        block.Bind(TextBlock.TextProperty, new Binding(path));
        return block;
    }

    /// <summary>
    /// Binds to the resource as an observable, looked up from the target's place in the tree. The
    /// value therefore updates when the resource changes, instead of being read once.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }
}
