namespace DoomScroller.App.Services;

/// <summary>
/// What the Search page looks for. Plain text matches the content; the scope words BEFORE it
/// narrow things down: `videos:`, `relics:` (remembered items only), any section key (`news:`,
/// …), `vibe:<key>` and `source:<key>`. Only a leading run of scope tokens counts, so a message
/// that merely contains "news:" mid-sentence still searches as text. Text and scopes AND together.
/// </summary>
public sealed record SearchQuery(bool Videos, bool Relics, IReadOnlyList<string> Sections,
                                 IReadOnlyList<string> VibeKeys, IReadOnlyList<string> SourceKeys, string Text)
{
    public bool HasScopes => Videos || Relics || Sections.Count > 0 || VibeKeys.Count > 0 || SourceKeys.Count > 0;

    public static SearchQuery Parse(string? input, Func<string, bool> isSectionKey)
    {
        // A null separator splits on any whitespace and drops empties, so null or blank input
        // gives no scopes and empty text.
        var toks = (input ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        bool videos = false, relics = false;
        var sections = new List<string>();
        var vibes = new List<string>();
        var sources = new List<string>();
        int i = 0;
        string rest = "";
        for (; i < toks.Length; i++)
        {
            // Lowercased for matching only; a query tail after a section colon is cut from the
            // original token, so it keeps its case.
            var raw = toks[i].ToLowerInvariant();
            int colon = raw.IndexOf(':');
            // No colon, or a leading one, ends the scope run, so a bare "videos" searches as text.
            if (colon <= 0) break;
            string key = raw[..colon], val = raw[(colon + 1)..];
            if (key == "vibe" && val.Length > 0) vibes.Add(val);
            else if (key == "source" && val.Length > 0) sources.Add(val);
            else
            {
                if (key == "videos") videos = true;
                else if (key == "relics") relics = true;
                else if (isSectionKey(key)) sections.Add(key);
                else break; // not a scope -> the text starts here
                // `section:query` keeps BOTH: the scope AND the query, so the first word may follow
                // the colon without a space.
                if (val.Length > 0) { rest = toks[i][(colon + 1)..]; i++; break; }
            }
        }
        // Example: "make:Mustard chicken" gives sections [make] and text "Mustard chicken".
        string text = string.Join(' ', toks[i..]);
        if (rest.Length > 0) text = text.Length == 0 ? rest : rest + " " + text;
        return new SearchQuery(videos, relics, sections, vibes, sources, text);
    }
}
