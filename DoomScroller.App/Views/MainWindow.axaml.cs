/*
 * Code-behind for the main window. The constructor fills the list and page templates with controls
 * built in code and applies the stored startup zoom. It also starts a randomly timed quip timer
 * and toggles an "awake" style class as the window gains or loses activation. On opening, the
 * window is shrunk and recentred if it is larger than the screen's working area. Each time the
 * DataContext becomes a MainWindowViewModel, the second grid column is hidden or restored to
 * follow its SecondaryVisible property.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using DoomScroller.App.Services;
using DoomScroller.App.ViewModels;

namespace DoomScroller.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Last nonzero width of grid column 1, restored when the column is shown again; 236 until the
    /// user's layout replaces it.
    /// </summary>
    private GridLength _secondaryWidth = new(236);
    /// <summary>
    /// The first tick comes after 45 seconds; every tick then resets the interval to a random
    /// length.
    /// </summary>
    private readonly DispatcherTimer _skullTimer = new();

    public MainWindow()
    {
        InitializeComponent();
        UseTemplates();
        WelcomePrompt.Text = AgentGuide.SetupPrompt();
        DataContextChanged += (_, _) => HookViewModel();

        // A setting of 125 gives 1.25, which scales the content and multiplies the window size and
        // minimum size by the same factor so the content still fits. This is skipped on Linux and
        // when the factor is within 0.001 of 1.
        double zoom = AppSettingsService.StartupZoomPercent / 100.0;
        if (!OperatingSystem.IsLinux() && Math.Abs(zoom - 1.0) > 0.001)
        {
            ZoomShell.LayoutTransform = new ScaleTransform(zoom, zoom);
            Width *= zoom;
            Height *= zoom;
            MinWidth *= zoom;
            MinHeight *= zoom;
        }

        _skullTimer.Interval = TimeSpan.FromSeconds(45);
        _skullTimer.Tick += (_, _) =>
        {
            // NextDouble is in [0, 1), so each later wait is from 6 up to, but not including, 14
            // minutes.
            _skullTimer.Interval = TimeSpan.FromMinutes(6 + Random.Shared.NextDouble() * 8);
            SkullSpeaks();
        };
        _skullTimer.Start();

        // The window starts out awake so the class matches the activation handlers below before
        // the first event fires.
        Classes.Add("awake");
        Activated += (_, _) => SetAwake(true);
        Deactivated += (_, _) => SetAwake(false);
    }

    /// <summary>The window's templates — nav rows, their panels and the pages — come from the builders.</summary>
    private void UseTemplates()
    {
        SectionList.ItemTemplate = Template<SectionNavItemViewModel>(MainWindowXamlBuilders.BuildSectionNavButton);
        SectionList.ItemsPanel = StackOf(MainWindowXamlBuilders.BuildSectionListPanel);
        GroupList.ItemTemplate = Template<GroupNavItemViewModel>(MainWindowXamlBuilders.BuildGroupRow);
        GroupList.ItemsPanel = StackOf(MainWindowXamlBuilders.BuildGroupListPanel);
        VibeList.ItemTemplate = Template<VibeNavItemViewModel>(MainWindowXamlBuilders.BuildVibeNavButton);
        VibeList.ItemsPanel = StackOf(MainWindowXamlBuilders.BuildVibeListPanel);
        TopicList.ItemTemplate = Template<SettingsTopicViewModel>(MainWindowXamlBuilders.BuildTopicNavButton);
        TopicList.ItemsPanel = StackOf(MainWindowXamlBuilders.BuildTopicAndSourceListPanel);
        SourceList.ItemTemplate = Template<SourceNavItemViewModel>(MainWindowXamlBuilders.BuildSourceRow);
        SourceList.ItemsPanel = StackOf(MainWindowXamlBuilders.BuildTopicAndSourceListPanel);
        PageHost.DataTemplates.AddRange(
        [
            Template<FeedPageViewModel>(MainWindowXamlBuilders.BuildFeedPage),
            Template<PostsPageViewModel>(MainWindowXamlBuilders.BuildPostsPage),
            Template<OverviewPageViewModel>(MainWindowXamlBuilders.BuildOverviewPage),
            Template<PollLogPageViewModel>(MainWindowXamlBuilders.BuildPollLogPage),
            Template<RelicsPageViewModel>(MainWindowXamlBuilders.BuildRelicsPage),
            Template<VibesPageViewModel>(MainWindowXamlBuilders.BuildVibesPage),
            Template<SearchPageViewModel>(_ => BuildSearchPageView()),
            Template<SettingsPageViewModel>(_ => BuildSettingsPageView()),
        ]);
    }

    /// <summary>
    /// The template ignores its data item and calls the builder with a null service provider, so
    /// builders get nothing useful from that argument.
    /// </summary>
    private static FuncDataTemplate<T> Template<T>(Func<IServiceProvider, object> build) => new((_, _) => (Control)build(null!));

    /// <summary>
    /// Panel builders are likewise called with a null service provider.
    /// </summary>
    private static FuncTemplate<Panel?> StackOf(Func<IServiceProvider, object> build) => new(() => (Panel)build(null!));

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        WindowsWindowIcon.Apply(this);
        // Falls back to the primary screen; with no screen at all the size is left as it is.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen == null)
        {
            return;
        }

        // WorkingArea is in physical pixels and Width is in scaled units, so it is divided by
        // Scaling; 2880 pixels at scaling 2.0 gives 1440.
        double workWidth = screen.WorkingArea.Width / screen.Scaling;
        double workHeight = screen.WorkingArea.Height / screen.Scaling;
        bool resized = false;

        if (Width > workWidth)
        {
            Width = workWidth;
            resized = true;
        }

        if (Height > workHeight)
        {
            Height = workHeight;
            resized = true;
        }

        if (resized)
        {
            var area = screen.WorkingArea;
            // Converts Width back to pixels to centre the window, and Math.Max keeps the offset
            // from going negative.
            Position = new PixelPoint(
                area.X + (int)Math.Max(0, (area.Width - Width * screen.Scaling) / 2),
                area.Y + (int)Math.Max(0, (area.Height - Height * screen.Scaling) / 2));
        }
    }

    private void SetAwake(bool awake)
    {
        // The Contains checks keep the class from being added twice or removed when absent.
        if (awake && !Classes.Contains("awake"))
        {
            Classes.Add("awake");
        }
        else if (!awake && Classes.Contains("awake"))
        {
            Classes.Remove("awake");
        }
    }

    private void OnSkullClicked(object? sender, RoutedEventArgs e)
    {
        (DataContext as MainWindowViewModel)?.NextQuip();
    }

    private void SkullSpeaks()
    {
        var vm = DataContext as MainWindowViewModel;
        if (vm == null || WindowState == WindowState.Minimized || !IsVisible)
        {
            return;
        }

        // Quips only appear while the window is the active one and the welcome screen is not
        // showing.
        if (!IsActive || vm.ShowWelcome)
        {
            return;
        }

        // The focused element is saved before the flyout opens and focused again afterwards, so
        // the user's input target is kept.
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();

        vm.NextQuip();
        SkullButton.Flyout?.ShowAt(SkullButton);

        if (focused is InputElement input)
        {
            input.Focus();
        }

        // The flyout closes by itself ten seconds after opening.
        DispatcherTimer.RunOnce(() => SkullButton.Flyout?.Hide(), TimeSpan.FromSeconds(10));
    }

    private void HookViewModel()
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainWindowViewModel.SecondaryVisible))
            {
                ApplySecondaryColumn(vm);
            }
        };
        // Applied at once so the column matches the view model's current state, not just later
        // changes.
        ApplySecondaryColumn(vm);
    }

    private void ApplySecondaryColumn(MainWindowViewModel vm)
    {
        var column = RootGrid.ColumnDefinitions[1];
        if (!vm.SecondaryVisible)
        {
            // A zero width is never saved, so hiding an already hidden column keeps the remembered
            // width.
            if (column.Width.Value > 0)
            {
                _secondaryWidth = column.Width;
            }

            // MinWidth is cleared first; otherwise the 170 minimum would keep the zero-width
            // column visible.
            column.MinWidth = 0;
            column.Width = new GridLength(0);
            return;
        }

        column.MinWidth = 170;
        column.Width = _secondaryWidth;
    }
}
