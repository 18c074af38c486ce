/*
 * Reads a subscriptions CSV line by line, splits each line with a small quote-aware parser, and
 * hands the channel id, title and url tuples to the store's ImportChannels. Parse can also be
 * called alone to get the rows without importing.
 */
using DoomScroller.Core.Models;
using DoomScroller.Core.Storage;
using System.Text;

namespace DoomScroller.Platforms.YouTube;

/// <summary>
/// Imports the YouTube "Subscriptions" CSV (from Google Takeout) into the channel list.
/// Columns: Channel Id,Channel Url,Channel Title.
/// </summary>
public sealed class SubscriptionImporter
{
    private readonly ContentStore store;

    public SubscriptionImporter(ContentStore store)
    {
        this.store = store;
    }

    public ImportResult Import(Stream csv)
    {
        return store.ImportChannels(Parse(csv));
    }

    /// <summary>Parses rows into (channelId, title, url) tuples ready for ImportChannels.</summary>
    public static List<(string ChannelId, string Title, string? Url)> Parse(Stream csv)
    {
        // Disposing the StreamReader also closes the caller's stream, so the stream can't be
        // reused after Parse.
        using var reader = new StreamReader(csv);
        var rows = new List<(string, string, string?)>();

        var firstLine = true;
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;

            var fields = ParseCsvLine(line);

            // Only the first non-blank line is tested as a header, and if its first field isn't
            // Channel Id it is kept as data.
            if (firstLine)
            {
                firstLine = false;
                // Header row: Channel Id,Channel Url,Channel Title
                if (fields.Count > 0 && fields[0].Trim().Equals("Channel Id", StringComparison.OrdinalIgnoreCase))
                    continue;
            }

            // Rows with fewer than three fields are skipped, and the file order id,url,title is
            // reordered into id,title,url.
            if (fields.Count >= 3)
            {
                var channelId = fields[0].Trim();
                var title = fields[2].Trim();
                var url = fields[1].Trim();
                rows.Add((channelId, title, url));
            }
        }

        return rows;
    }

    /// <summary>Simple CSV field parser that respects quoted fields containing commas.</summary>
    private static List<string> ParseCsvLine(string line)
    {
        var fields = new List<string>();
        var sb = new StringBuilder();
        var inQuotes = false;

        // Quotes switch on a mode where commas are literal and a doubled quote yields one quote,
        // so a,"b, c","say ""hi""" gives a | b, c | say "hi".
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];

            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }
            else
            {
                if (c == '"')
                {
                    inQuotes = true;
                }
                else if (c == ',')
                {
                    fields.Add(sb.ToString());
                    sb.Clear();
                }
                else
                {
                    sb.Append(c);
                }
            }
        }

        // The last field is always added, so a,b, ends with an empty third field.
        fields.Add(sb.ToString());
        return fields;
    }
}
