namespace DoomScroller.App.Services;

/// <summary>The Search band's matchless one-liners: human voice, and Scripture from the Hebrew.</summary>
public sealed record Quip(string Text, int Chapter, int Verse, string ChapterName)
{
    /// <summary>
    /// Chapter 3, Verse 16 renders as "Scroll of Doom 3:16".
    /// </summary>
    public string Citation => $"Scroll of Doom {Chapter}:{Verse}";
}
