using System.Text.Json;

namespace GaldaZa.Launcher.Core;

/// <summary>The options for every JSON file the launcher reads or writes: camelCase keys, read without regard to case.</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };
}
