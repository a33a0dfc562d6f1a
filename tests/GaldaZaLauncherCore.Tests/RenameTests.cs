/*
 * Tests Rename with shortcuts modelled as text files that hold their target path. Migrate must
 * copy the exe to its new name and add a new-name shortcut in each folder that exists. It must
 * delete only the old shortcut that pointed at the old exe, while the old exe stays. CleanupLegacy
 * must act only when called from the new exe, where it removes the old exe and its ".old"
 * leftover.
 */
namespace GaldaZa.Launcher.Core.Tests;

public class RenameTests : TempFolder
{
    /// <summary>A shortcut here is a text file holding its target.</summary>
    sealed class TextShortcuts : IShortcuts
    {
        public string? GetTarget(string lnkPath) => File.ReadAllText(lnkPath);
        public void Create(string lnkPath, string targetPath, string workingDir, string description) =>
            File.WriteAllText(lnkPath, targetPath);
    }

    [Fact]
    public void Migrate_CopiesToTheNewName_AndReplacesOnlyShortcutsToTheOldExe()
    {
        var old = Put("app/GaldaZaLauncher.exe", "launcher");
        // The desktop shortcut points at the old exe, while the menu shortcut points at an exe in
        // another folder.
        Put("desktop/GaldaZa WoW Launcher.lnk", old);
        var elsewhere = Put("menu/GaldaZa WoW Launcher.lnk", Path.Combine(Dir, "other", "GaldaZaLauncher.exe"));
        // The "missing" folder doesn't exist and must be skipped without error.
        var dirs = new[] { "desktop", "menu", "missing" }.Select(d => Path.Combine(Dir, d));

        var result = Rename.Migrate(old, dirs, new TextShortcuts());

        var newExe = Path.Combine(Dir, "app", "DD-WoW.exe");
        Assert.Equal(new MigrationResult(true, "Launcher renamed to DD-WoW.exe; restarting.", newExe), result);
        Assert.Equal("launcher", File.ReadAllText(newExe));
        // The old exe is copied rather than moved, so it still exists after migrating.
        Assert.True(File.Exists(old));
        Assert.False(File.Exists(Path.Combine(Dir, "desktop", Rename.OldShortcutName)));
        // The menu gets a new-name shortcut, but its old shortcut stays because it targets another
        // exe.
        Assert.True(File.Exists(elsewhere));
        Assert.Equal(newExe, File.ReadAllText(Path.Combine(Dir, "desktop", Rename.NewShortcutName)));
        Assert.Equal(newExe, File.ReadAllText(Path.Combine(Dir, "menu", Rename.NewShortcutName)));
    }

    [Fact]
    public void CleanupLegacy_RetiresTheOldFiles_OnlyOnceTheNewNameRuns()
    {
        var old = Put("app/GaldaZaLauncher.exe", "launcher");
        var leftover = Put("app/GaldaZaLauncher.exe.old", "older");
        var renamed = Put("app/DD-WoW.exe", "launcher");

        Rename.CleanupLegacy(old);
        // Called from the old path, cleanup leaves the old exe in place.
        Assert.True(File.Exists(old));

        Rename.CleanupLegacy(renamed);
        Assert.False(File.Exists(old));
        Assert.False(File.Exists(leftover));
        Assert.True(File.Exists(renamed));
    }
}
