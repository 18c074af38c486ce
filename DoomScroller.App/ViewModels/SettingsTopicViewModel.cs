using CommunityToolkit.Mvvm.ComponentModel;

namespace DoomScroller.App.ViewModels;

/// <summary>
/// One row of the settings' topic nav. <see cref="Key"/> is the stable machine key;
/// <see cref="Title"/> is the display label.
/// </summary>
public sealed partial class SettingsTopicViewModel : ViewModelBase
{
    public SettingsTopicViewModel(string key, string title)
    {
        Key = key;
        Title = title;
    }

    public string Key { get; }

    public string Title { get; }

    /// <summary>
    /// Generated as IsActive with change notification, so the nav row restyles when the active
    /// topic switches.
    /// </summary>
    [ObservableProperty] private bool _isActive;
}
