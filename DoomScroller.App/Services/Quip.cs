namespace DoomScroller.App.Services;

/// <summary>One of the skull mascot's quips, cited by chapter and verse of the Scroll of Doom.</summary>
public sealed record Quip(string Text, int Chapter, int Verse, string ChapterName)
{
    /// <summary>
    /// Chapter 3, Verse 16 renders as "Scroll of Doom 3:16".
    /// </summary>
    public string Citation => $"Scroll of Doom {Chapter}:{Verse}";
}
