using CommunityToolkit.Mvvm.ComponentModel;

namespace DoomScroller.App.ViewModels;

/// <summary>
/// Drag state for one retention slider, which moves between the 8 snap stops in step-index terms.
/// Changes to the step or to <see cref="Linked"/> are reported to the owner through the callbacks
/// passed in at construction.
/// </summary>
public sealed partial class RetentionSliderViewModel : ViewModelBase
{
    private readonly Action<RetentionSliderViewModel> _daysChanged;
    private readonly Action<RetentionSliderViewModel> _linkedChanged;

    /// <summary>Slider stops in days; 0 = Forever sits at the top of the scale.</summary>
    public static readonly int[] Steps = [7, 14, 30, 60, 90, 180, 365, 0];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DaysText))]
    private double _stepIndex;

    [ObservableProperty]
    private bool _linked;

    public RetentionSliderViewModel(
        string key,
        string title,
        Action<RetentionSliderViewModel> daysChanged,
        Action<RetentionSliderViewModel> linkedChanged)
    {
        _daysChanged = daysChanged;
        _linkedChanged = linkedChanged;
        Key = key;
        Title = title;
        // Setting the field, not the property, means linkedChanged is not called during
        // construction.
        _linked = true;
    }

    public string Key { get; }

    public string Title { get; }

    /// <summary>
    /// A fractional drag index is clamped and rounded, so 2.4 gives 30 days and 9 gives index 7,
    /// which is forever.
    /// </summary>
    public int Days => Steps[(int)Math.Round(Math.Clamp(StepIndex, 0, Steps.Length - 1))];

    public string DaysText => Days switch { 0 => "forever", 365 => "1 year", var d => $"{d} days" };

    /// <summary>Exact match, else the nearest finite snap stop.</summary>
    public static int IndexOf(int days)
    {
        var exact = Array.IndexOf(Steps, days);
        if (exact >= 0)
        {
            return exact;
        }

        // The trailing 0 is left out so an unknown value never snaps to forever; 100 gives 90, and
        // -5 gives 7.
        var finite = Steps[..^1];
        return Array.IndexOf(finite, finite.MinBy(s => Math.Abs(s - days)));
    }

    /// <summary>
    /// This runs on every StepIndex change, including fractional values while dragging.
    /// </summary>
    partial void OnStepIndexChanged(double value) => _daysChanged(this);
    partial void OnLinkedChanged(bool value) => _linkedChanged(this);
}
