/*
 * Builds the window's list controls in code: topic navigation buttons, the panel that stacks topic
 * and source rows, and source rows, plus factories that return page views. Each row control takes
 * its text and state from the item in its DataContext. Its commands come through WindowBinding
 * paths, and the item itself is passed as the command parameter. Every factory takes an
 * IServiceProvider but none of them reads it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
namespace DoomScroller.App.Views;
public partial class MainWindow : Window
{
    private partial class MainWindowXamlBuilders
    {
        public static object BuildTopicNavButton(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("nav");
            // The "nav" style becomes "active" whenever the bound item's IsActive is true, which
            // marks the currently selected topic.
            button.BindClass("active", new Binding("IsActive"), null);
            button.Bind(Button.CommandProperty, WindowBinding("SettingsPage.SelectTopicCommand"));
            // A Binding with no path binds the whole DataContext, so the command receives the
            // topic item this button represents.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var label = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            label.Bind(TextBlock.TextProperty, new Binding("Title"));
            button.Content = label;
            return button;
        }

        public static object BuildTopicAndSourceListPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Template priority supplies a default gap of 4 between rows, and a local value set on
            // the panel still overrides it.
            panel.SetValue(StackPanel.SpacingProperty, 4d, BindingPriority.Template);
            return panel;
        }

        public static object BuildSourceRow(IServiceProvider serviceProvider)
        {
            // Column 0 (star) holds the select button and column 1 (Auto) the remove button; a
            // hidden remove button takes no layout space, so the Auto column collapses to zero
            // width.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

            var select = new Button();
            Grid.SetColumn(select, 0);
            select.Classes.Add("nav");
            select.BindClass("active", new Binding("IsActive"), null);
            select.Bind(Button.CommandProperty, WindowBinding("ShowSourceCommand"));
            select.Bind(Button.CommandParameterProperty, new Binding());
            grid.Children.Add(select);

            // In the inner grid the title fills the star column and trims with an ellipsis, which
            // keeps the unread chip pinned to the right edge.
            var content = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            select.Content = content;

            var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            name.Bind(TextBlock.TextProperty, new Binding("Title"));
            content.Children.Add(name);

            var chip = new Border();
            Grid.SetColumn(chip, 1);
            chip.Classes.Add("chip");
            // The chip is shown only while HasUnread is true; CountText supplies its label.
            chip.Bind(Visual.IsVisibleProperty, new Binding("HasUnread"));
            var chipText = new TextBlock();
            chipText.Bind(TextBlock.TextProperty, new Binding("CountText"));
            chip.Child = chipText;
            content.Children.Add(chip);

            var remove = new Button();
            Grid.SetColumn(remove, 1);
            remove.Content = "✕";
            remove.Classes.Add("rowicon");
            // The button gets the "danger" style while the item's MarkedForRemoval is true, so
            // clicking it again shows the mark toggling.
            remove.BindClass("danger", new Binding("MarkedForRemoval"), null);
            ToolTip.SetTip(remove, "Mark for removal");
            // Visibility follows a window-level flag rather than the row item, so every row's
            // remove button appears or hides together.
            remove.Bind(Visual.IsVisibleProperty, WindowBinding("ManageSourcesMode"));
            remove.Bind(Button.CommandProperty, WindowBinding("ToggleSourceMarkCommand"));
            remove.Bind(Button.CommandParameterProperty, new Binding());
            grid.Children.Add(remove);

            return grid;
        }

        /// <summary>
        /// Each page factory returns a new view instance on every call, with no state shared
        /// between calls.
        /// </summary>
        public static object BuildFeedPage(IServiceProvider serviceProvider) => new FeedPageView();

        public static object BuildPostsPage(IServiceProvider serviceProvider) => new PostsPageView();

        public static object BuildOverviewPage(IServiceProvider serviceProvider) => new OverviewPageView();

        public static object BuildPollLogPage(IServiceProvider serviceProvider) => new PollLogPageView();

        public static object BuildRelicsPage(IServiceProvider serviceProvider) => new RelicsPageView();

        public static object BuildVibesPage(IServiceProvider serviceProvider) => new VibesPageView();
    }
}
