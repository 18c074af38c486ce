/*
 * Builds the real main window over a started view model and walks every nav command, recording
 * which view the page host shows after each one. Visit runs the UI dispatcher's pending jobs after
 * each command so the presenter has swapped in the new view before it is read.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using DoomScroller.App.ViewModels;
using DoomScroller.App.Views;

namespace DoomScroller.Tests.App;

public sealed class MainWindowTests
{
    [AvaloniaFact]
    public async Task The_main_window_opens_every_section_from_the_nav()
    {
        var vm = AppHarness.Start(out var store);
        using var _ = store;
        await vm.InitializeAsync();
        var window = new MainWindow { DataContext = vm };
        window.Show();

        // On first start the nav lists the four feed sections in this fixed order, beside the
        // seeded groups and eight vibes.
        Assert.Equal(["discussions", "news", "blogs", "podcasts"], vm.Sections.Select(s => s.Key));
        Assert.Contains(vm.Groups, g => g.Title == "Tech");
        Assert.Equal(8, vm.Vibes.Count);

        var pages = new List<Type>();
        void Visit(System.Windows.Input.ICommand command, object? parameter = null)
        {
            command.Execute(parameter);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            // PageHost is looked up by name each time, and its presenter's child is the view for
            // the current page.
            var host = window.GetVisualDescendants().OfType<ContentControl>().First(c => c.Name == "PageHost");
            pages.Add(host.Presenter!.Child!.GetType());
        }
        Visit(vm.ShowOverviewSectionCommand);
        Visit(vm.ShowVideosSectionCommand);
        Visit(vm.ShowGroupCommand, vm.Groups[0]);
        Visit(vm.ShowSectionCommand, vm.Sections[0]);
        Visit(vm.ShowSourceCommand, vm.Sections[0].Sources[0]);
        Visit(vm.ShowVibesSectionCommand);
        Visit(vm.ShowRelicsSectionCommand);
        Visit(vm.ShowSearchSectionCommand);
        Visit(vm.ShowPollLogCommand);
        Visit(vm.ShowSettingsSectionCommand);
        vm.SettingsPage.SelectTopicCommand.Execute(vm.SettingsPage.Topics[3]);

        Assert.Equal([typeof(OverviewPageView), typeof(FeedPageView), typeof(FeedPageView), typeof(PostsPageView), typeof(PostsPageView),
            typeof(VibesPageView), typeof(RelicsPageView), typeof(SearchPageView), typeof(PollLogPageView), typeof(SettingsPageView)], pages);
        Assert.True(vm.SettingsPage.IsDecayActive);
        Assert.Equal(5, vm.SettingsPage.RetentionSliders.Count);
        window.Close();
    }
}
