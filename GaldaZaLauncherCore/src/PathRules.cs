/*
 * Checks a relative path from a manifest and returns it with platform separators, throwing for
 * anything outside the two allowed areas.
 */
using System.Text.RegularExpressions;

namespace GaldaZa.Launcher.Core;

/// <summary>What the launcher is allowed to touch inside the player's WoW\ folder.</summary>
public static class PathRules
{
    private static readonly char S = Path.DirectorySeparatorChar;
    private static readonly Regex DataPatch = new(
        @"^Data[\\/](?:[a-z]{2}[A-Z]{2}[\\/])?patch-(?:[a-z]{2}[A-Z]{2}-)?([^\\/]+)\.mpq$",
        RegexOptions.IgnoreCase);
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase) { "2", "3" };

    public static string Normalize(string rel)
    {
        // A colon or a leading slash would make the path drive-qualified or rooted, so both are
        // refused before splitting.
        if (string.IsNullOrWhiteSpace(rel) || rel.Contains(':') || rel.StartsWith('/') || rel.StartsWith('\\'))
            throw new InvalidDataException($"Path not allowed: '{rel}'");
        var parts = rel.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Empty segments are dropped, so a//b is accepted, but dot segments and segments with
        // leading or trailing spaces are refused.
        if (parts.Any(p => p is "." or ".." || p != p.Trim()))
            throw new InvalidDataException($"Path not allowed: '{rel}'");

        var norm = string.Join(S, parts);
        var m = DataPatch.Match(norm); // locale dir optional
        // The locale parts are optional. Data/enUS/patch-enUS-4.mpq captures 4 and passes, while
        // Data/patch-2.mpq captures a reserved name and fails.
        var okData = m.Success && !Reserved.Contains(m.Groups[1].Value);
        // An addon path needs a file inside an addon folder, so Interface/AddOns/Foo.toc, which
        // has only three parts, fails.
        var okAddon = parts.Length >= 4
                      && parts[0].Equals("Interface", StringComparison.OrdinalIgnoreCase)
                      && parts[1].Equals("AddOns", StringComparison.OrdinalIgnoreCase)
                      && !parts[2].StartsWith("Blizzard_", StringComparison.OrdinalIgnoreCase);
        if (!okData && !okAddon)
            throw new InvalidDataException($"Path not allowed: '{rel}' (only Data\\patch-X.MPQ and Interface\\AddOns\\<addon>\\...)");
        return norm;
    }
}
