namespace GaldaZa.Launcher.Core;

/// <summary>The client patch manifest the patch server serves; <see cref="Patcher.Parse"/> checks every path in it.</summary>
public sealed class PatchManifest
{
    /// <summary>Where file urls resolve from, relative to the manifest's own url; empty means "files/".</summary>
    public string? BaseUrl { get; set; }
    public List<ManifestFile> Files { get; set; } = new();
    public List<string> Delete { get; set; } = new();
    public List<RenameEntry> Rename { get; set; } = new();
}

public sealed class ManifestFile
{
    public string Path { get; set; } = "";
    /// <summary>Relative to the base url; without it the url is built from the path.</summary>
    public string? Url { get; set; }
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

public sealed class RenameEntry
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
}

/// <summary>What the patcher touched (path → whether it existed before), kept in .ddlauncher\state.json for Revert.</summary>
public sealed class PatchState
{
    public Dictionary<string, bool> Touched { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
