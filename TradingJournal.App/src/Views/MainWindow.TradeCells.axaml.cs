/*
 * Builds the controls for trade-list cells in code, each bound by path to whatever item becomes
 * the cell's data context. The direction badge puts an icon and a word inside a rounded border.
 * The border's short class follows the item's IsLong flag, so styles can restyle it. The two value
 * cells only bind text and set alignment and weight. Each builder returns a fresh control tree on
 * every call, so cells share no state.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using TradingJournal.App.Resources;
using CommunityToolkit.Mvvm.Messaging;
using TradingJournal.App.ViewModels;
using TradingJournal.Data;

namespace TradingJournal.App.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// nameScope may be null; in that case the visible word is still created but is not
        /// registered under TradeDirectionWord.
        /// </summary>
        private static Control BuildDirectionBadge(INameScope nameScope)
        {
            var badge = new Border
            {
                Padding = new Thickness(5.0, 0.0, 5.0, 0.0),
                CornerRadius = new CornerRadius(3.0, 3.0, 3.0, 3.0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            badge.Classes.Add("direction");
            // The ! negates the bound value, so short is on exactly when IsLong is false, while
            // the direction class stays on for every trade.
            badge.BindClass("short", new Binding("!IsLong"), null);

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4.0
            };
            badge.Child = content;

            // Uniform stretch scales whatever geometry the path is given to fit the 7 by 7 box
            // without distortion.
            var icon = new Avalonia.Controls.Shapes.Path
            {
                Width = 7.0,
                Height = 7.0,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center
            };
            content.Children.Add(icon);

            // A Panel stacks all its children on top of one another, so its width is that of its
            // widest child.
            var wordPanel = new Panel
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            content.Children.Add(wordPanel);

            // Invisible placeholders keep the badge as wide as its longest word.
            wordPanel.Children.Add(new TextBlock
            {
                Text = Strings.DirectionLong,
                FontSize = 11.0,
                Opacity = 0.0,
                IsHitTestVisible = false
            });
            wordPanel.Children.Add(new TextBlock
            {
                Text = Strings.DirectionShort,
                FontSize = 11.0,
                Opacity = 0.0,
                IsHitTestVisible = false
            });

            // This is added last, so it draws above the placeholders; its text comes from
            // DirectionText, not from the IsLong flag.
            var directionWord = new TextBlock
            {
                Name = "TradeDirectionWord"
            };
            wordPanel.Children.Add(directionWord);
            nameScope?.Register("TradeDirectionWord", directionWord);
            directionWord.Bind(TextBlock.TextProperty, new Binding("Direction"));
            directionWord.FontSize = 11.0;
            directionWord.HorizontalAlignment = HorizontalAlignment.Center;
            directionWord.VerticalAlignment = VerticalAlignment.Center;

            return badge;
        }

        private static Control BuildSecondaryValueCell()
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("SecondaryText"));
            // Opacity follows the AppSecondaryValueOpacity resource through an observable, so it
            // updates if the resource found from this block changes.
            textBlock.Bind(Visual.OpacityProperty, textBlock.GetResourceObservable("AppSecondaryValueOpacity"));
            textBlock.HorizontalAlignment = HorizontalAlignment.Right;
            return textBlock;
        }

        private static Control BuildPrimaryValueCell()
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("PrimaryText"));
            textBlock.FontWeight = FontWeight.SemiBold;
            textBlock.HorizontalAlignment = HorizontalAlignment.Right;
            return textBlock;
        }
    }
}
