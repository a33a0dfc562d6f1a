using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace GaldaZa.Launcher.Core;

/// <summary>What came out of a rename attempt.</summary>
/// <param name="Relaunch">True if we copied ourselves to the new path and the working copy
/// should start that and exit.</param>
/// <param name="Message">Human-readable, for the launcher log.</param>
/// <param name="NewExe">Path to launch instead when <see cref="Relaunch"/> is true.</param>
public sealed record MigrationResult(bool Relaunch, string Message, string? NewExe = null);

/// <summary>
/// One-shot rename from <c>GaldaZaLauncher.exe</c> to <c>DD-WoW.exe</c>.
/// The legacy exe copies itself next to itself under the new name without moving or
/// deleting the original; once that copy is running as DD-WoW.exe the legacy file and
/// its leftovers are retired.
/// </summary>
public static class Rename
{
    public const string OldExeName = "GaldaZaLauncher.exe";
    public const string NewExeName = "DD-WoW.exe";
    public const string OldShortcutName = "GaldaZa WoW Launcher.lnk";
    public const string NewShortcutName = "DD-WoW.lnk";

    /// <summary>
    /// Only the file name is compared, case-insensitively, so the folder the launcher sits in never
    /// matters.
    /// </summary>
    public static bool IsLegacy(string exe) =>
        string.Equals(Path.GetFileName(exe), OldExeName, StringComparison.OrdinalIgnoreCase);

    public static bool IsNew(string exe) =>
        string.Equals(Path.GetFileName(exe), NewExeName, StringComparison.OrdinalIgnoreCase);

    static bool SamePath(string? a, string? b)
    {
        // A shortcut whose target couldn't be read arrives here as null, so it never matches and
        // is left in place.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        // GetFullPath throws on malformed paths. Those count as different, so one bad shortcut
        // doesn't abort its directory.
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// If running as the legacy name, copy to the new name and ask the caller to relaunch there.
    /// The copy is verified by size and moved into place with a replace move, so a half-finished
    /// copy can't become the relaunch target. Shortcuts are then updated via
    /// <see cref="FixShortcuts"/>. This does not delete the legacy exe (see
    /// <see cref="CleanupLegacy"/> for that).
    /// </summary>
    public static MigrationResult Migrate(string exe, IEnumerable<string> shortcutDirs,
        IShortcuts sc, Action<string>? log = null)
    {
        log ??= _ => { };
        if (!IsLegacy(exe))
            return new MigrationResult(false, $"Launcher already named {Path.GetFileName(exe)}.");

        var oldFull = Path.GetFullPath(exe);
        var dir = Path.GetDirectoryName(oldFull)!;
        var newFull = Path.Combine(dir, NewExeName);
        // The copy goes to a side name first, and DD-WoW.exe only appears through the move. The
        // overwrite also clears a stale .migrate from an earlier failed attempt.
        var staged = newFull + ".migrate";

        // Invariant: after this step EITHER DD-WoW.exe exists AND matches the running build's
        // size, OR we returned false having changed nothing.
        try
        {
            File.Copy(oldFull, staged, overwrite: true);
            // Size is the only check here. A short copy is rejected before it can take the real
            // name.
            if (new FileInfo(staged).Length != new FileInfo(oldFull).Length)
                throw new IOException("copy was incomplete");
            File.Move(staged, newFull, overwrite: true);
        }
        catch (Exception ex)
        {
            // Best-effort, because a leftover .migrate is also on CleanupLegacy's list.
            try { if (File.Exists(staged)) File.Delete(staged); } catch { }
            return new MigrationResult(false, $"Couldn't create {NewExeName} ({ex.Message}); keeping {OldExeName} for now.");
        }

        // Shortcut trouble is only logged, so once the exe copy exists the result is always a
        // relaunch.
        FixShortcuts(oldFull, newFull, shortcutDirs, sc, log);
        return new MigrationResult(true, $"Launcher renamed to {NewExeName}; restarting.", newFull);
    }

    /// <summary>
    /// In every existing directory of <paramref name="dirs"/>, remove a
    /// <c>GaldaZa WoW Launcher.lnk</c> whose target is <paramref name="oldExe"/>
    /// (one pointing anywhere else is left alone), then create a <c>DD-WoW.lnk</c>
    /// pointing at <paramref name="newExe"/>.
    /// </summary>
    public static void FixShortcuts(string oldExe, string newExe, IEnumerable<string> dirs,
        IShortcuts sc, Action<string> log)
    {
        foreach (var dir in dirs)
        {
            // Each directory is handled on its own. A failure in one is logged and the rest still
            // run.
            try
            {
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) continue;
                var oldLnk = Path.Combine(dir, OldShortcutName);
                if (File.Exists(oldLnk))
                {
                    string? target = null;
                    try { target = sc.GetTarget(oldLnk); } catch { }
                    if (SamePath(target, oldExe))
                    {
                        File.Delete(oldLnk);
                        log($"Removed old shortcut {oldLnk}.");
                    }
                    else log($"Left {oldLnk} alone (points at {target}).");
                }
                // The new shortcut is created even when the old one was left alone for pointing
                // elsewhere.
                var newLink = Path.Combine(dir, NewShortcutName);
                sc.Create(newLink, targetPath: newExe, workingDir: Path.GetDirectoryName(newExe)!,
                    description: "DD-WoW - GaldaZa WoW launcher");
                log($"Shortcut {newLink} -> {newExe}.");
            }
            catch (Exception ex)
            {
                log($"Shortcut update in {dir} failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Retire the legacy exe once the new name is what's running. The old exe can still
    /// hold locks while the old process is partially closing, so retry a few times. A file
    /// still locked stays put for the next launcher start; nothing here persists state, so
    /// the next run just tries again.
    /// </summary>
    public static void CleanupLegacy(string exe, Action<string>? log = null)
    {
        log ??= _ => { };
        if (!IsNew(exe)) return;                               // only retire once the new name is running
        var dir = Path.GetDirectoryName(Path.GetFullPath(exe))!;

        // The .old, .download and .update-state.json names match what SelfUpdater leaves beside
        // the exe it ran as, so the legacy name's update leftovers go too.
        var names = new List<string>
        {
            OldExeName, OldExeName + ".old", OldExeName + ".download", OldExeName + ".update-state.json",
            NewExeName + ".migrate",
        };
        foreach (var name in names)
        {
            var p = Path.Combine(dir, name);
            if (!File.Exists(p)) continue;
            // Up to 20 tries 300 ms apart, about 6 s per locked file, before leaving it for the
            // next start.
            for (var i = 0; i < 20 && File.Exists(p); i++)
            {
                try { File.Delete(p); }
                catch { Thread.Sleep(300); }
            }
            log(File.Exists(p)
                ? $"Couldn't remove {Path.GetFileName(p)} yet; will retry next start."
                : $"Removed old {Path.GetFileName(p)}.");
        }
    }
}
