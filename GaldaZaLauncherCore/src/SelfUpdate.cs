using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace GaldaZa.Launcher.Core;

/// <summary>
/// Launcher-side manifest, fetched with no-cache. Its sha is the pin that decides
/// whether the downloaded exe runs at all: a bad sha just leaves the old launcher running.
/// </summary>
public sealed class LauncherVersionInfo
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public string Notes { get; set; } = "";
}

public sealed record SelfUpdateResult(bool Updated, string Message, string? NewExe = null);

/// <summary>
/// Keeps the launcher from being a one-file island: it replaces its own exe and hands
/// the new copy back to the caller to re-launch, the standard single-exe self-update
/// dance (rename locked exe aside, drop new one in, start it, exit).
/// Rules: any failure means run what you have; a bad sha means no swap.
/// </summary>
public sealed class SelfUpdater
{
    public TimeSpan ManifestTimeout { get; set; } = TimeSpan.FromSeconds(8);
    public TimeSpan DownloadTimeout { get; set; } = TimeSpan.FromMinutes(5);
    public int MaxAttemptsPerVersion { get; set; } = 2;                          // don't loop on a launcher build that won't start

    readonly HttpClient _http;
    readonly string _exe;                 // the exe's own path
    readonly Action<string> _log;
    /// <summary>
    /// These three sit beside the exe. Rename.CleanupLegacy deletes the same suffixes for the
    /// legacy name.
    /// </summary>
    public string StatePath => _exe + ".update-state.json";
    public string OldPath => _exe + ".old";
    public string DownloadPath => _exe + ".download";

    public SelfUpdater(HttpClient http, string exePath, Action<string>? log = null)
    { _http = http; _exe = exePath; _log = log ?? (_ => { }); }

    /// <summary>
    /// Retire the swapped-aside .old copy and any stale .download from a previous run.
    /// Safe to call at any startup: a missing file is fine, and a still-locked file
    /// (the previous launcher process may still be closing) just stays for next launch.
    /// </summary>
    public void Cleanup()
    {
        foreach (var p in new[] { OldPath, DownloadPath })
        {
            // Up to 10 tries 300 ms apart, about 3 s per locked file.
            for (var i = 0; i < 10 && File.Exists(p); i++)
            {
                try { File.Delete(p); }
                catch { Thread.Sleep(300); }   // old exe / OS may still be letting go
            }
            if (File.Exists(p))
                _log($"Couldn't remove {Path.GetFileName(p)} yet; will retry next start.");
        }
    }

    /// <summary>
    /// Check the launcher manifest and, if there's a newer launcher, download it,
    /// verify the sha, and swap it in. Failing soft: any problem (offline, timeout,
    /// already latest, bad hash, locked files, loop guard) returns Updated=false with why,
    /// so the caller just opens the launcher UI on the current exe.
    /// </summary>
    public async Task<SelfUpdateResult> RunAsync(string manifestUrl, Version current)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(manifestUrl))
                return new SelfUpdateResult(false, "Launcher self-update disabled.");

            using var fetch = new HttpRequestMessage(HttpMethod.Get, manifestUrl);
            fetch.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var cts = new CancellationTokenSource(ManifestTimeout);
            using var resp = await _http.SendAsync(fetch, cts.Token);
            resp.EnsureSuccessStatusCode();
            // A leading byte-order mark is not JSON whitespace and would make the parse fail.
            var info = JsonSerializer.Deserialize<LauncherVersionInfo>(
                (await resp.Content.ReadAsStringAsync(cts.Token)).TrimStart('\uFEFF'), Json.Options);
            // 64 characters is the hex length of a SHA-256 digest. Only the length is checked
            // here; the content is compared after download.
            if (info is null || string.IsNullOrWhiteSpace(info.Version) || string.IsNullOrWhiteSpace(info.Url) || info.Sha256.Trim().Length != 64)
                return new SelfUpdateResult(false, "Launcher update info is incomplete; skipping.");

            // An unparseable Version also counts as not newer, so it lands here and the attempt
            // count is cleared.
            if (!IsNewer(info.Version, current))
            {
                ClearState();
                return new SelfUpdateResult(false, $"Launcher is up to date (v{Norm(current).ToString(3)}).");
            }

            // Loop guard: if THIS version was already tried MaxAttemptsPerVersion times
            // without ever taking (the new process died before it could reset the state),
            // stop re-downloading it on every start.
            var state = LoadState();
            // With the default of 2, a given version is downloaded at most twice: the count goes
            // 1, then 2, and the third start skips.
            if (state.Version == info.Version && state.Attempts >= MaxAttemptsPerVersion)
                return new SelfUpdateResult(false, $"Launcher v{info.Version} was already tried {state.Attempts} times without taking; skipping. Re-download it from the site if this keeps happening.");
            // The attempt is recorded before downloading, so a crash mid-update still counts. A
            // different version restarts the count at 1.
            SaveState(new State { Version = info.Version, Attempts = (state.Version == info.Version ? state.Attempts : 0) + 1 });

            // A relative Url resolves against the manifest's address; an absolute one is used as
            // is.
            var downloadUrl = new Uri(new Uri(manifestUrl), info.Url);
            _log($"Updating launcher to v{info.Version}...");

            TryDelete(DownloadPath);
            // The block scope closes the file before it is hashed and moved. An open handle would
            // block the Move below.
            using (var dlCts = new CancellationTokenSource(DownloadTimeout))
            {
                // Reading headers only streams the body to disk instead of buffering the whole exe
                // in memory.
                using var dl = await _http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, dlCts.Token);
                dl.EnsureSuccessStatusCode();
                await using var fs = File.Create(DownloadPath);
                await dl.Content.CopyToAsync(fs, dlCts.Token);
            }
            var got = Hash.Sha256File(DownloadPath);
            if (!string.Equals(got, info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(DownloadPath);
                return new SelfUpdateResult(false, "Launcher update failed its checksum; keeping the current version.");
            }
            // Size is optional in the manifest, and zero or less skips this check.
            if (info.Size > 0 && new FileInfo(DownloadPath).Length != info.Size)
            {
                TryDelete(DownloadPath);
                return new SelfUpdateResult(false, "Launcher update has the wrong size; keeping the current version.");
            }

            // The swap: Windows won't let a running exe be overwritten or deleted, but it
            // CAN be renamed. Move the locked one aside, move the new one into its place.
            TryDelete(OldPath);                 // clear out the previous swap's leftover
            // If this fails, nothing has moved yet. The exception goes to the catches below, which
            // only drop the download.
            File.Move(_exe, OldPath);
            try
            {
                File.Move(DownloadPath, _exe);  // takes the free slot
            }
            catch
            {
                // Put the old one back so we're never left without a launcher at all.
                try { File.Move(OldPath, _exe); } catch { }
                TryDelete(DownloadPath);
                // Rethrown to the outer catches, which delete the download again and return
                // Updated=false with the reason.
                throw;
            }

            // State stays: the NEW process resets it on a clean start, and keeps the
            // attempt count if IT can't start either.
            return new SelfUpdateResult(true, $"Launcher updated to v{info.Version}; restarting.", _exe);
        }
        catch (TaskCanceledException)
        {
            // Both timeouts land here, since cancelling either token source surfaces as
            // TaskCanceledException.
            TryDelete(DownloadPath);
            return new SelfUpdateResult(false, "Update server timed out; using this launcher version.");
        }
        catch (HttpRequestException ex)
        {
            TryDelete(DownloadPath);
            return new SelfUpdateResult(false, $"Couldn't check for launcher updates ({ex.Message}); using this version.");
        }
        catch (UnauthorizedAccessException)
        {
            TryDelete(DownloadPath);
            return new SelfUpdateResult(false, "Launcher folder isn't writable, so it can't self-update. Move it to a folder you own (e.g. Desktop or Documents).");
        }
        catch (Exception ex)
        {
            TryDelete(DownloadPath);
            return new SelfUpdateResult(false, $"Launcher self-update failed: {ex.Message}. Using this version.");
        }
    }

    State LoadState()
    {
        try
        {
            // Missing, empty or unreadable state files all read as a fresh State with no version
            // and zero attempts.
            return File.Exists(StatePath)
                ? JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath), Json.Options) ?? new State()
                : new State();
        }
        catch { return new State(); }
    }

    void SaveState(State s) { try { File.WriteAllText(StatePath, JsonSerializer.Serialize(s, Json.Options)); } catch { } }
    void ClearState() => TryDelete(StatePath);

    static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

    public static bool IsNewer(string candidate, Version current) =>
        Version.TryParse(candidate, out var c) && Norm(c) > Norm(current);

    // Fill missing components so a "1.1" vs "1.1.0.0" comparison is an equality, not a
    // greater-than (assembly versions often leave revision at -1).
    static Version Norm(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    sealed class State
    {
        public string Version { get; set; } = "";
        public int Attempts { get; set; }
    }
}
