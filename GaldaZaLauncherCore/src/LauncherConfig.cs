using System.Text.Json;

namespace GaldaZa.Launcher.Core;

/// <summary>
/// The launcher's settings, read from launcher.json beside the exe. A missing or unreadable file gives these
/// defaults, so the launcher still starts; an empty url turns its job off or makes it report why it can't run.
/// </summary>
public sealed class LauncherConfig
{
    public bool SelfUpdate { get; set; } = true;
    /// <summary>The launcher version info that <see cref="SelfUpdater"/> checks.</summary>
    public string SelfUpdateUrl { get; set; } = "";
    /// <summary>The client patch manifest that <see cref="Patcher"/> applies.</summary>
    public string ManifestUrl { get; set; } = "";
    public string NewsUrl { get; set; } = "";
    public string SignupUrl { get; set; } = "";
    /// <summary>The player's WoW 3.3.5a folder, as picked in the launcher window.</summary>
    public string ClientDir { get; set; } = "";
    public HdGraphicsConfig HdGraphics { get; set; } = new();

    public static LauncherConfig Load(string path)
    {
        try { return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path), Json.Options) ?? new(); }
        catch { return new(); }
    }

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Json.Options));
}
