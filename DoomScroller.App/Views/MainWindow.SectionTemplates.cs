/*
 * Builds in code the controls for the section navigation list: a vertical stack with 4-pixel
 * spacing, and a button for each nav entry whose bindings read that entry's IsActive, Icon, Title,
 * HasBadge and BadgeText. Clicks go to the window's ShowSectionCommand with the entry as
 * parameter. Inside each button a three-column grid lays out the icon, the title and an optional
 * badge.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace DoomScroller.App.Views;

public partial class MainWindow : Window
{
    private partial class MainWindowXamlBuilders
    {
        public static object BuildSectionListPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Set at Template priority, so a local value assigned to Spacing takes precedence over
            // this default.
            panel.SetValue(StackPanel.SpacingProperty, 4d, BindingPriority.Template);
            return panel;
        }

        public static object BuildSectionNavButton(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("nav");
            // Adds the "active" class only while the entry's IsActive is true, so styles can
            // highlight the current section.
            button.BindClass("active", new Binding("IsActive"), null);
            // The button's own DataContext is the nav entry, so the command is looked up on the
            // enclosing window's DataContext. Without the ancestor lookup, ShowSectionCommand would
            // resolve against the entry and clicks would do nothing.
            button.Bind(Button.CommandProperty, new Binding("DataContext.ShowSectionCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window)
                }
            });
            // An empty binding passes the entry itself as the parameter, telling the command which
            // section to show.
            button.Bind(Button.CommandParameterProperty, new Binding());

            // The icon and badge columns size to their content and the title takes the remaining
            // width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            button.Content = grid;

            var icon = new PathIcon();
            grid.Children.Add(icon);
            icon.Bind(PathIcon.DataProperty, new Binding("Icon"));

            var title = new TextBlock();
            grid.Children.Add(title);
            Grid.SetColumn(title, 1);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.VerticalAlignment = VerticalAlignment.Center;
            title.Margin = new Thickness(11, 0, 0, 0);
            // Long titles are cut with an ellipsis inside their column.
            title.TextTrimming = TextTrimming.CharacterEllipsis;

            var badge = new Border();
            grid.Children.Add(badge);
            Grid.SetColumn(badge, 2);
            badge.Classes.Add("chip");
            // When HasBadge is false the badge is hidden.
            badge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));

            var badgeText = new TextBlock();
            badge.Child = badgeText;
            badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));

            return button;
        }
    }
}
