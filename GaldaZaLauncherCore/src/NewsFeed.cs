using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GaldaZa.Launcher.Core;

/// <summary>
/// The site's news feed (a JSON array of {date?, title, pinned?}, bare or under a
/// "news" or "posts" key) rendered as the launcher's scrolling strip: pinned posts
/// first, then newest, max N, each line "Mmm d: Title". Only fields we know get read,
/// so new feed keys can't break parsing. A missing or unreadable feed means no strip.
/// </summary>
public static class NewsFeed
{
    public sealed record Item(DateTimeOffset? Date, string Title, bool Pinned);

    /// <summary>Pinned first, then newest, at most <paramref name="max"/> (the ticker strip).</summary>
    public static List<Item> Parse(string json, int max = 10)
    {
        static Item? Row(JsonElement e)
        {
            if (e.ValueKind != JsonValueKind.Object) return null;
            var title = e.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
            if (string.IsNullOrWhiteSpace(title)) return null;
            // A date that is absent, not a string or unparseable becomes null. Such posts sort
            // after dated ones in their group.
            DateTimeOffset? date = e.TryGetProperty("date", out var dn) && dn.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(dn.GetString(), out var d) ? d : null;
            // Only a JSON true counts. "true" as a string or 1 leaves the post unpinned.
            var pinned = e.TryGetProperty("pinned", out var pn) && pn.ValueKind == JsonValueKind.True;
            // Collapsing all whitespace, newlines included, keeps each title on the single ticker
            // line.
            return new Item(date, Regex.Replace(title, @"\s+", " ").Trim(), pinned);
        }

        var rows = new List<Item>();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // "news" may hold the array itself or an object with a "posts" key.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("news", out var n)) root = n;
        var arr = root.ValueKind == JsonValueKind.Array ? root
            : root.ValueKind == JsonValueKind.Object && root.TryGetProperty("posts", out var p) ? p
            : default;
        // Any other shape yields an empty list rather than an error, but malformed JSON still
        // throws from JsonDocument.Parse.
        if (arr.ValueKind != JsonValueKind.Array) return rows;
        foreach (var e in arr.EnumerateArray())
            if (Row(e) is { } item) rows.Add(item);
        // LINQ ordering is stable, so posts that tie keep their feed order.
        return rows.OrderByDescending(i => i.Pinned).ThenByDescending(i => i.Date ?? DateTimeOffset.MinValue)
            .Take(max).ToList();
    }

    /// <summary>One strip line per item: "Mmm d: Title" (local date), or just the title when
    /// undated, joined for continuous scrolling.</summary>
    public static string ToTickerText(IEnumerable<Item> items) =>
        string.Join("     •     ", items.Select(i => (i.Date is { } d ? d.ToLocalTime().ToString("MMM d") + ": " : "") + i.Title));

    /// <summary>Fetch and render the feed. Null on any failure or empty feed; never throws.</summary>
    public static async Task<string?> FetchTickerAsync(HttpClient http, string url, CancellationToken ct = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            var rows = Parse(await http.GetStringAsync(url, ct));
            // An empty list, including the case max is 0, becomes null so callers show no strip.
            return rows.Count == 0 ? null : ToTickerText(rows);
        }
        catch { return null; }
    }
}
