using System.Security.Cryptography;

namespace GaldaZa.Launcher.Core;

public static class Hash
{
    /// <summary>SHA-256 of a file's content as lower-case hex, read as a stream so large files aren't loaded whole.</summary>
    public static string Sha256File(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(fs));
    }
}
