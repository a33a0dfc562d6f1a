using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using GaldaZa.Launcher.Core;

namespace GaldaZa.Launcher;

public partial class App : Application
{
    /// <summary>The version of this launcher itself, handed to the self-update check to compare against
    /// what the update server offers.</summary>
    public static Version CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);

    // Trail of the startup path, kept in memory as well as in selfupdate.log.
    public static readonly List<string> StartupLog = new();

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Until a window is up the process must stay alive. The self-update path below runs with no window of
        // its own, so it has to set this up front.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var args = e.Args.ToList();
        if (await TrySelfUpdate(args)) { Shutdown(); return; } // a newer launcher is replacing this one; this copy is done.

        // Only the update step was asked for, so no window is shown.
        if (args.Contains("--selfupdate-only")) { Shutdown(); return; }

        // From here on, closing the main window ends the process.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        var window = new MainWindow();
        MainWindow = window;
        window.Show();

        // Optional: "--screenshot <file>" saves the window to the given file and exits.
        var i = args.IndexOf("--screenshot");
        // A trailing "--screenshot" with no file name is ignored and the window stays open.
        if (i >= 0 && i + 1 < args.Count)
        {
            await window.SaveScreenshotAsync(args[i + 1]);
            Shutdown();
        }
    }

    /// <summary>Appends to <see cref="StartupLog"/> and to selfupdate.log beside the exe, which is
    /// deleted when it gets big so it never grows without bound.</summary>
    private static void Log(string s)
    {
        StartupLog.Add(s);
        try
        {
            var f = Path.Combine(AppContext.BaseDirectory, "selfupdate.log");
            var fi = new FileInfo(f);
            // Past 256 KB (262,144 bytes) the whole file is deleted rather than trimmed, so older
            // entries are lost.
            if (fi.Exists && fi.Length > 256 * 1024) fi.Delete();
            File.AppendAllText(f, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {s}\n");
        }
        catch { /* can't write beside the exe (read-only shelf); StartupLog still has it */ }
    }

    /// <summary>Runs once, before this copy has a window: first a one-time rename away from the old name,
    /// then the usual self-update check. Returns true when a new copy has been started to take over, and
    /// false when this one carries on and shows its own window.</summary>
    private static async Task<bool> TrySelfUpdate(List<string> args)
    {
        var self = Environment.ProcessPath;
        // Without a path to this executable there is nothing to rename or replace, so the window
        // opens as usual.
        if (string.IsNullOrEmpty(self)) return false;

        var cfgPath = Path.Combine(AppContext.BaseDirectory, "launcher.json");
        var cfg = LauncherConfig.Load(cfgPath);
        var current = CurrentVersion;

        // Hidden test hook.
        var pretend = Arg("--pretend-version");
        // A missing or unparsable value leaves the real version in place.
        if (pretend != "" && Version.TryParse(pretend, out var fake)) current = fake;

        var updater = new SelfUpdater(new HttpClient(), self, Log);
        // This runs before the rename and the update check, on every start.
        updater.Cleanup(); // leftovers from a previous update

        Log($"Launcher v{current.ToString(3)} starting as {Path.GetFileName(self)}.");

        // One-time move off the old filename, then relaunch once on the new one.
        if (!args.Contains("--no-migrate"))
        {
            if (Rename.IsLegacy(self))
            {
                var migration = Rename.Migrate(self, ShortcutDirs(), new WshShortcuts(), Log);
                Log(migration.Message);
                // If the relaunch fails, this copy goes on to the update check and its own window.
                if (migration.Relaunch && Relaunch(migration.NewExe, args)) return true;
            }
            else Rename.CleanupLegacy(self, Log);
        }

        // Any one of the three switches turns self-update off. The variable counts only when it is
        // exactly "1".
        if (args.Contains("--no-self-update") || !cfg.SelfUpdate
            || Environment.GetEnvironmentVariable("DD_LAUNCHER_NO_SELF_UPDATE") == "1")
        {
            Log("Launcher self-update skipped (turned off).");
            return false;
        }

        var url = Arg("--update-url");
        // A URL on the command line takes precedence over the one in launcher.json.
        if (url == "") url = cfg.SelfUpdateUrl;

        var result = await updater.RunAsync(url, current);
        Log(result.Message);
        if (!result.Updated) return false;

        return Relaunch(result.NewExe, args);

        // Returns the value that follows the named argument, or "" when there is none.
        string Arg(string name)
        {
            var j = args.IndexOf(name);
            // A name given as the last argument has no value, so this yields "".
            return j >= 0 && j + 1 < args.Count ? args[j + 1] : "";
        }
    }

    /// <summary>Hidden test hook: DD_LAUNCHER_SHORTCUT_DIRS (semicolon-separated) overrides the default places
    /// searched for shortcuts that point at this launcher, so the rename can be tested against a temp folder
    /// of decoys instead of the real desktop and Start Menu.</summary>
    private static IEnumerable<string> ShortcutDirs()
    {
        var dirs = Environment.GetEnvironmentVariable("DD_LAUNCHER_SHORTCUT_DIRS");
        // A blank or whitespace-only value falls back to the defaults. Empty entries are dropped,
        // so "a; ;b" gives two folders.
        if (!string.IsNullOrWhiteSpace(dirs))
            return dirs.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
        };
    }

    /// <summary>Starts `exe` again carrying this launcher's own args (minus the hidden
    /// "--pretend-version" test hook and its value). On any failure this logs and returns false, so
    /// the caller carries on with this copy rather than opening nothing at all.</summary>
    private static bool Relaunch(string exe, List<string> args)
    {
        try
        {
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            for (var i = 0; i < args.Count; i++)
            {
                // The value after the flag is skipped too. If the flag comes last, the extra step
                // just ends the loop.
                if (args[i] == "--pretend-version") { i++; continue; }
                psi.ArgumentList.Add(args[i]);
            }
            Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            Log($"Couldn't restart the updated launcher: {ex.Message}. Close and reopen it to finish updating.");
            return false;
        }
    }
}
