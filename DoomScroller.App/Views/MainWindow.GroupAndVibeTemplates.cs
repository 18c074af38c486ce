/*
 * Builds, in code, the Avalonia controls for two sidebar lists, groups and vibes: one builder per
 * list item and one for the vertical panel that holds the items. Each item control binds its text,
 * icon, badge and "active" class to its own DataContext, the list item. Its commands are bound
 * through WindowBinding to the enclosing window's DataContext, with the item itself passed as the
 * command parameter.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace DoomScroller.App.Views;

public partial class MainWindow : Window
{
    private partial class MainWindowXamlBuilders
    {
        /// <summary>
        /// Walks up the visual tree to the nearest Window and reads the path from that window's
        /// DataContext. For example, "ShowGroupCommand" becomes "DataContext.ShowGroupCommand".
        /// This lets a control whose DataContext is a single list item still reach window-level
        /// commands and flags.
        /// </summary>
        private static Binding WindowBinding(string path) =>
            new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window)
                }
            };

        /// <summary>
        /// A group row: a nav button holding the group's name and badge chip, with a
        /// remove button beside it.
        /// </summary>
        public static object BuildGroupRow(IServiceProvider serviceProvider)
        {
            // The nav button fills the star column, and the remove button sits in the Auto column
            // at the right edge.
            var root = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };

            var navButton = new Button();
            root.Children.Add(navButton);
            navButton.Classes.Add("nav");
            // Adds the "active" class while IsActive is true and removes it otherwise.
            navButton.BindClass("active", new Binding("IsActive"), null!);
            navButton.Bind(Button.CommandProperty, WindowBinding("ShowGroupCommand"));
            // An empty Binding passes the row's own DataContext, the group item, as the command
            // parameter, so the window command knows which group was clicked.
            navButton.Bind(Button.CommandParameterProperty, new Binding());

            // The name stretches in the star column and trims with an ellipsis, so a long title
            // never pushes the chip out of view.
            var content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            navButton.Content = content;

            var nameText = new TextBlock();
            content.Children.Add(nameText);
            nameText.Bind(TextBlock.TextProperty, new Binding("Title"));
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;

            var chip = new Border();
            content.Children.Add(chip);
            Grid.SetColumn(chip, 1);
            chip.Classes.Add("chip");
            // When HasUnwatched is false the chip is hidden, and the Auto column collapses to zero
            // width.
            chip.Bind(Visual.IsVisibleProperty, new Binding("HasUnwatched"));

            var chipText = new TextBlock();
            chip.Child = chipText;
            chipText.Bind(TextBlock.TextProperty, new Binding("CountText"));

            var removeButton = new Button();
            root.Children.Add(removeButton);
            Grid.SetColumn(removeButton, 1);
            removeButton.Classes.Add("rowicon");
            removeButton.Classes.Add("danger");
            removeButton.Content = "✕";
            ToolTip.SetTip(removeButton, "Remove this group");
            AutomationProperties.SetName(removeButton, "Remove group");
            // The remove button is shown only while the window's ManageGroupsMode is true.
            // Clicking it passes this group to the window's ArmGroupRemovalCommand.
            removeButton.Bind(Visual.IsVisibleProperty, WindowBinding("ManageGroupsMode"));
            removeButton.Bind(Button.CommandProperty, WindowBinding("ArmGroupRemovalCommand"));
            removeButton.Bind(Button.CommandParameterProperty, new Binding());

            return root;
        }

        public static object BuildGroupListPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Template priority means a local value set later on the panel still overrides this
            // spacing.
            panel.SetValue(StackPanel.SpacingProperty, 4d, BindingPriority.Template);
            return panel;
        }

        /// <summary>
        /// A nav button with an icon and a label.
        /// </summary>
        public static object BuildVibeNavButton(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("nav");
            // Uses the same active-class and item-as-parameter pattern as the group row, but
            // targets ShowVibeCommand.
            button.BindClass("active", new Binding("IsActive"), null!);
            button.Bind(Button.CommandProperty, WindowBinding("ShowVibeCommand"));
            button.Bind(Button.CommandParameterProperty, new Binding());

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 11d
            };
            button.Content = content;

            var icon = new PathIcon();
            content.Children.Add(icon);
            // The icon's geometry comes from the item's Icon property.
            icon.Bind(PathIcon.DataProperty, new Binding("Icon"));

            var label = new TextBlock();
            content.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("Title"));
            // Centring keeps the label aligned with the icon inside the horizontal stack.
            label.VerticalAlignment = VerticalAlignment.Center;
            label.TextTrimming = TextTrimming.CharacterEllipsis;

            return button;
        }

        public static object BuildVibeListPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Uses the same 4-unit spacing and Template priority as the group list panel.
            panel.SetValue(StackPanel.SpacingProperty, 4d, BindingPriority.Template);
            return panel;
        }
    }
}
