namespace GaldaZa.Launcher.Core
{
    /// <summary>
    /// Reads and writes Windows shortcut (.lnk) files.
    /// </summary>
    public interface IShortcuts
    {
        /// <summary>The shortcut's target path, or null if it cannot be read.</summary>
        string? GetTarget(string lnkPath);
        /// <summary>Creates or overwrites a shortcut.</summary>
        void Create(string lnkPath, string targetPath, string workingDir, string description);
    }
}
