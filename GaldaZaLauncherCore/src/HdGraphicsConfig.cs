/*
 * Holds the settings for an optional set of HD texture archives and checks them before use.
 * DefaultFiles builds the seven standard entries from one base address, and Files starts as that
 * list. Validate checks each entry's name, letter and download address, then the rules that tie
 * letters together, and returns every problem as a message instead of throwing.
 */
using System.Text.RegularExpressions;

namespace GaldaZa.Launcher.Core;

public sealed class HdGraphicsConfig
{
    public const string ReforgedBase = "https://hd-mirror.example/Wrath%20of%20the%20Lich%20King/patches/";
    /// <summary>
    /// These are the letters a file may carry. The name pattern accepts any single letter, so this
    /// set is what turns away others such as F.
    /// </summary>
    public static readonly HashSet<string> AllowedLetters = new(StringComparer.OrdinalIgnoreCase) { "A", "B", "C", "D", "E", "G", "P" };
    private static readonly Regex NameRx = new(@"^patch-([A-Z])\.mpq$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns a new list on each call, so changing one config's Files leaves the defaults
    /// untouched.
    /// </summary>
    public static List<HdFileSource> DefaultFiles() => new()
    {
        new() { Name = "patch-A.mpq", Label = "Characters & NPCs (HD)", Url = ReforgedBase + "patch-A.mpq" },
        new() { Name = "patch-B.mpq", Label = "Buildings",              Url = ReforgedBase + "patch-B.mpq" },
        new() { Name = "patch-C.mpq", Label = "Creatures",              Url = ReforgedBase + "patch-C.mpq" },
        new() { Name = "patch-D.mpq", Label = "Doodads",                Url = ReforgedBase + "patch-D.mpq" },
        new() { Name = "patch-E.mpq", Label = "Environment",            Url = ReforgedBase + "patch-E.mpq" },
        new() { Name = "patch-G.mpq", Label = "Gear & weapons",         Url = ReforgedBase + "patch-G.mpq" },
        new() { Name = "patch-P.mpq", Label = "Spell effects",          Url = ReforgedBase + "patch-P.mpq" },
    };

    public bool Enabled { get; set; } = true;
    public string InfoUrl { get; set; } = "https://projectreforged.github.io/wotlk/downloads/";
    public string PatcherInfoUrl { get; set; } = "https://github.com/sampleuser/Samples-AIO-WoW-EXE-Patcher";
    public double ApproxDownloadGb { get; set; } = 16;
    public string OriginalWowExeSha256 { get; set; } = "aa63a5750d60ef16746c686b3d5e26876d98953eab08b1c026cd0faf78e88cb8";
    public string PatchedWowExeSha256 { get; set; } = "106c123c4415acd8b23a9a0312e1b3a1c62791451288dbaa7181dc1925dcf6d6";
    public long FreeSpaceMarginMb { get; set; } = 1024;
    public List<HdFileSource> Files { get; set; } = DefaultFiles();

    /// <summary>Validates HD file names/letters/urls and the group rules.</summary>
    public List<string> Validate()
    {
        var errs = new List<string>();
        if (Files.Count == 0) errs.Add("no HD files configured");
        var got = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in Files)
        {
            // A null name is matched as an empty string, so it fails the match and is reported as
            // not allowed.
            var m = NameRx.Match(f.Name ?? "");
            if (!m.Success || !AllowedLetters.Contains(m.Groups[1].Value))
            {
                errs.Add($"file name not allowed: '{f.Name}'");
                // Rejected names are never added to got, so they never count toward the group
                // rules below.
                continue;
            }
            // The letter is the key, not the full name, so patch-a.mpq and patch-A.mpq count as
            // duplicates.
            if (!got.Add(m.Groups[1].Value)) errs.Add($"duplicate file: {f.Name}");
            // Only absolute https urls pass, and a host ending in galdaza.org is refused.
            if (!Uri.TryCreate(f.Url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
                errs.Add($"{f.Name}: url must be https");
            else if (u.Host.EndsWith("galdaza.org", StringComparison.OrdinalIgnoreCase))
                errs.Add($"{f.Name}: HD files must come from Project Reforged, never our site");
        }
        // Counts how many of B, D and E were accepted. With B and D but no E the count is 2, and
        // the next line reports an error.
        var trinity = new[] { "B", "D", "E" }.Count(got.Contains); // all three, or none
        if (trinity is not (0 or 3)) errs.Add("patches B, D and E must be installed together");
        // These checks run after every file has been seen, so the order of entries does not
        // matter.
        if (got.Contains("C") && !got.Contains("A")) errs.Add("patch C requires patch A");
        return errs;
    }
}

public sealed class HdFileSource
{
    public string Name { get; set; } = "";   // e.g. patch-A.mpq
    public string Label { get; set; } = "";
    public string Url { get; set; } = "";
}
