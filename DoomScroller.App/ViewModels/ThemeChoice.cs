namespace DoomScroller.App.ViewModels;

/// <summary>A palette as the settings' colour-scheme picker lists it.</summary>
public sealed record ThemeChoice(string Key, string Label);
