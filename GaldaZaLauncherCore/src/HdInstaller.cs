/*
 * Installs optional HD texture archives into a WoW client's Data folder, applies a memory patch to
 * Wow.exe, and can undo both, using manifest.json in the .dd-hd folder as the shared record of
 * progress. Detect classifies the client. InstallAsync only proceeds from NotInstalled or
 * Incomplete: it checks Wow.exe's hash, learns file sizes with HEAD requests, checks disk space,
 * backs up Wow.exe, records the planned files, downloads each one through DownloadAsync, and then
 * patches the exe. The manifest is saved after every meaningful step, so a crash leaves a state
 * that Detect reports as Incomplete and a later call resumes. Restore reverses the install from
 * the manifest, and both paths call EnsureWowClosed before writing Wow.exe.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace GaldaZa.Launcher.Core;

/// <summary>
/// Installs the opt-in HD Graphics package (Project Reforged) into a client
/// folder and keeps it revertible.
/// </summary>
/// <remarks>
/// This downloads texture archives and applies a memory patch to Wow.exe.
/// It never touches realmlist.wtf, session tokens, protocol files, auth, or the
/// login flow.
/// <para>
/// The original Wow.exe is backed up before it is patched. Restore deletes only
/// the Data\patch-*.mpq files the manifest records; a client that already has
/// HD files the launcher didn't install is refused for install.
/// </para></remarks>
public sealed class HdInstaller
{
    /// <summary>
    /// While a folder with this name exists under the client, IsProtected reports the allowed
    /// Data\patch files as protected.
    /// </summary>
    public const string DirName = ".dd-hd";

    private readonly HttpClient _http;
    private readonly string _client;
    private readonly HdGraphicsConfig _cfg;
    /// <summary>
    /// Injectable probes; when null is passed, the constructor falls back to IsWowRunning and
    /// DriveFree, so tests can supply fakes.
    /// </summary>
    private readonly Func<bool> _wowRunning;
    private readonly Func<string, long?> _freeSpace;

    /// <summary>
    /// Waited before every attempt after the first; the wait takes the caller's token, so
    /// cancelling interrupts it.
    /// </summary>
    public TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(3);
    /// <summary>An attempt is abandoned only after this much time with no new bytes.</summary>
    public TimeSpan StallTimeout { get; set; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Counts the first attempt; when the last attempt fails, DownloadAsync throws an IOException
    /// that wraps that failure.
    /// </summary>
    public int MaxAttempts { get; set; } = 6;
    /// <summary>Recorded in the manifest for diagnostics only.</summary>
    public string LauncherVersion { get; set; } = "";

    public HdInstaller(HttpClient http, string clientDir, HdGraphicsConfig cfg,
                       Func<bool>? wowRunning = null, Func<string, long?>? freeSpace = null)
    {
        _http = http;
        // A relative clientDir is resolved against the current directory once, here, so every
        // later Combine and GetParent works on one absolute path.
        _client = Path.GetFullPath(clientDir);
        _cfg = cfg;
        _wowRunning = wowRunning ?? IsWowRunning;
        _freeSpace = freeSpace ?? DriveFree;
    }

    public string Dir => Path.Combine(_client, DirName);
    public string ManifestPath => Path.Combine(Dir, "manifest.json");
    public string ExePath => Path.Combine(_client, "Wow.exe");

    private string Full(string rel) => Path.Combine(_client, rel);
    /// <summary>
    /// Produces the backslash form that SafeRel accepts in Restore and that is looked up
    /// case-insensitively in manifest.Added.
    /// </summary>
    private static string Rel(string name) => "Data\\" + name;

    /// <summary>
    /// A null or empty first value never matches, so a missing recorded hash or the empty hash
    /// Restore uses for an absent Wow.exe always compares unequal.
    /// </summary>
    private static bool Eq(string? a, string b) =>
        !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public static bool IsWowRunning()
    {
        // Each returned Process array is disposed in the finally block, even when the method
        // returns true.
        foreach (string name in new[] { "Wow", "WoW", "wow" })
        {
            Process[] procs = Process.GetProcessesByName(name);
            try { if (procs.Length > 0) return true; }
            finally { foreach (Process p in procs) p.Dispose(); }
        }
        return false;
    }

    /// <summary>
    /// Null means the free space is unknown, and InstallAsync then skips its disk-space check
    /// instead of failing.
    /// </summary>
    private static long? DriveFree(string dir)
    {
        try
        {
            string? root = Path.GetPathRoot(dir);
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch
        {
            return null;
        }
    }

    // ------------------------------------------------------------ protection

    /// <summary>Data\patch-X.mpq for an allowed letter while HD files are present (HD folder exists or Wow.exe carries the patch).</summary>
    public static bool IsProtected(string clientDir, string rel)
    {
        // Accepts either slash and any case, and the captured letter must also be in
        // AllowedLetters.
        Match m = Regex.Match(rel, @"^Data[\\/]patch-([A-Z])\.mpq$", RegexOptions.IgnoreCase);
        if (!m.Success || !HdGraphicsConfig.AllowedLetters.Contains(m.Groups[1].Value)) return false;
        // Protection lasts only while HD traces remain; once Restore deletes the folder and brings
        // back the unwatermarked exe, these files are no longer protected.
        return Directory.Exists(Path.Combine(clientDir, DirName))
               || WowExePatch.HasWatermark(Path.Combine(clientDir, "Wow.exe"));
    }

    // ------------------------------------------------------------- manifest

    public HdManifest? LoadManifest()
    {
        // No manifest returns null, which callers treat as no launcher install; malformed JSON
        // makes the deserializer throw JsonException.
        if (!File.Exists(ManifestPath)) return null;
        return JsonSerializer.Deserialize<HdManifest>(File.ReadAllText(ManifestPath), Json.Options);
    }

    private void Save(HdManifest m)
    {
        // The file is written to a .tmp file and then moved over the real one, so an interrupted
        // write leaves the previous manifest whole rather than truncated.
        Directory.CreateDirectory(Dir);
        string tmp = ManifestPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(m, Json.Options));
        File.Move(tmp, ManifestPath, overwrite: true);
    }

    // ------------------------------------------------------------- manual rollbacks

    /// <summary>
    /// Rollback scripts (rollback*.ps1) left by a manual Project Reforged client
    /// setup in sibling folders (_reforged*).
    /// </summary>
    public List<string> FindManualRollbacks()
    {
        var found = new List<string>();
        try
        {
            // Looks in sibling folders of the client; a client at a drive root has no parent, so
            // the method returns an empty list.
            string? parent = Directory.GetParent(_client)?.FullName;
            if (parent == null) return found;
            foreach (string dir in Directory.GetDirectories(parent, "_reforged*"))
                found.AddRange(Directory.GetFiles(dir, "rollback*.ps1"));
        }
        catch
        {
            // unreadable parent folder: report nothing rather than failing detection
        }
        // Sorted so the paths appear in a stable order in Detect's messages.
        found.Sort(StringComparer.OrdinalIgnoreCase);
        return found;
    }

    // ------------------------------------------------------------ detection

    public HdStatus Detect()
    {
        // The order matters: a manifest is checked before the Data scan, so the launcher's own
        // partial install is reported as Incomplete rather than Foreign.
        if (!_cfg.Enabled)
            return new HdStatus(HdState.Disabled, "HD Graphics is turned off in launcher.json.", Array.Empty<string>());
        if (!File.Exists(ExePath))
            return new HdStatus(HdState.NoClient, "Choose your WoW 3.3.5a folder first.", Array.Empty<string>());

        HdManifest? manifest = LoadManifest();
        if (manifest != null)
        {
            // Every condition must hold: the state string, at least one record, each record
            // complete with its file present, and the exe patched. Any miss yields Incomplete.
            bool complete = manifest.State == "complete"
                && manifest.Added.Count > 0
                && manifest.Added.All(f => f.Complete && File.Exists(Full(f.Path)))
                && manifest.ExePatched;
            return complete
                ? new HdStatus(HdState.Installed, "HD Graphics (Project Reforged) is installed. 'Restore standard graphics' undoes it.", Array.Empty<string>())
                : new HdStatus(HdState.Incomplete, "HD Graphics install isn't finished. Resume it, or Restore to undo what was done so far.", Array.Empty<string>());
        }

        // Only reached without a manifest; it collects which configured archive names already
        // exist in Data.
        List<string> existing = _cfg.Files.Where(f => File.Exists(Path.Combine(_client, "Data", f.Name))).Select(f => f.Name).ToList();
        bool watermarked = WowExePatch.HasWatermark(ExePath);
        List<string> rollbacks = FindManualRollbacks();
        string extraRollback = rollbacks.Count > 0
            ? " To undo it, use its own rollback: " + string.Join(" / ", rollbacks)
            : "";

        // A watermark together with every configured file means ManualInstall. A watermark alone,
        // or any subset of files, means Foreign; with three configured files and two present, the
        // message lists those two.
        if (watermarked && existing.Count == _cfg.Files.Count)
            return new HdStatus(HdState.ManualInstall,
                "HD Graphics is already installed on this client (set up outside the launcher), so the launcher leaves it alone." + extraRollback,
                rollbacks);
        if (watermarked || existing.Count > 0)
            return new HdStatus(HdState.Foreign,
                "This client already has HD/patched files that the launcher didn't install ("
                + string.Join(", ", existing.Concat(watermarked ? new[] { "patched Wow.exe" } : Array.Empty<string>()))
                + "). The launcher won't touch them." + extraRollback,
                rollbacks);

        // The exe is hashed only when no HD traces were found; the message shows the first 12 hex
        // characters.
        string exeHash = Hash.Sha256File(ExePath);
        if (!Eq(exeHash, _cfg.OriginalWowExeSha256))
            return new HdStatus(HdState.UnknownExe,
                $"HD install needs the original 3.3.5a (12340) Wow.exe; this one is different (sha256 {exeHash[..12]}...). Nothing will be changed.",
                Array.Empty<string>());

        return new HdStatus(HdState.NotInstalled,
            "Standard graphics. HD Graphics (Project Reforged) is optional and off.",
            Array.Empty<string>());
    }

    /// <summary>The game must be closed before Wow.exe is replaced.</summary>
    private void EnsureWowClosed()
    {
        // There are two checks: the process list, and then an exclusive open that fails with
        // IOException while another process holds the file.
        if (_wowRunning())
            throw new InvalidOperationException("World of Warcraft is running. Close it first, then try again.");
        try
        {
            // The stream is opened and disposed straight away; the only purpose is to test whether
            // exclusive access is possible.
            using var exclusive = new FileStream(ExePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        }
        catch (FileNotFoundException)
        {
            // A missing Wow.exe is held by no process; Restore puts the backup in its place.
        }
        catch (IOException)
        {
            throw new InvalidOperationException("Wow.exe is in use. Close World of Warcraft first, then try again.");
        }
    }

    // ------------------------------------------------------------- install

    /// <summary>Installs (or resumes) HD Graphics. Safe to call again after a crash or disconnect.</summary>
    public async Task<HdManifest> InstallAsync(IProgress<HdProgress>? p = null, CancellationToken ct = default)
    {
        // The config is validated before anything on disk is read or changed.
        List<string> invalid = _cfg.Validate();
        if (invalid.Count > 0)
            throw new InvalidDataException("HD config invalid: " + string.Join("; ", invalid));

        // Installed, ManualInstall, Foreign, UnknownExe, Disabled and NoClient all stop here, with
        // Detect's own message.
        HdStatus before = Detect();
        if (before.State is not (HdState.NotInstalled or HdState.Incomplete))
            throw new InvalidOperationException(before.Message);
        EnsureWowClosed();

        HdManifest? manifest = LoadManifest();
        string? origHash = null;
        // On a fresh install the exe must match the configured original hash. On a resume before
        // patching it must still match the recorded original. Once the exe is patched, no hash
        // check is done here.
        if (manifest == null)
        {
            origHash = Hash.Sha256File(ExePath);
            if (!Eq(origHash, _cfg.OriginalWowExeSha256))
                throw new InvalidDataException("Wow.exe isn't the original 3.3.5a build this installer knows. Nothing was changed.");
        }
        else if (!manifest.ExePatched)
        {
            // We only ever modify or replace Wow.exe, so a third hash means someone else touched it.
            string current = Hash.Sha256File(ExePath);
            if (!Eq(current, manifest.OriginalWowExeSha256))
                throw new InvalidDataException("Wow.exe changed since the HD install started. Use Restore first.");
        }

        // One preflight sweep: learn every expected size before downloading anything,
        // so a wrong size is caught early and the disk-space check is complete.
        p?.Report(new HdProgress("Checking Project Reforged download sizes...", 0, 0));
        // Holds only files that still need downloading, each with the size and ETag taken from a
        // HEAD request.
        var targets = new List<(HdFileSource Src, long Size, string? Etag)>();
        foreach (HdFileSource f in _cfg.Files)
        {
            string rel = Rel(f.Name);
            HdFileRecord? prior = manifest?.Added.FirstOrDefault(r => r.Path.Equals(rel, StringComparison.OrdinalIgnoreCase));
            // A file is skipped only if its record is complete, the file exists, and its length
            // equals the recorded size; skipped files keep their Complete flag and stored hash.
            if (prior != null && prior.Complete && File.Exists(Full(rel))
                && new FileInfo(Full(rel)).Length == prior.Size)
                continue;  // already downloaded in full
            var (size, etag) = await HeadAsync(f.Url, ct);
            targets.Add((f, size, etag));
        }

        // Counts the bytes still to fetch. For example, a 2 GB file with 0.5 GB already on disk
        // adds 1.5 GB, and Math.Max stops a larger-than-expected file from adding a negative
        // amount.
        long need = 0;
        foreach (var t in targets)
        {
            string final = Full(Rel(t.Src.Name));
            string part = final + ".ddpart";
            // Without a manifest, a final file already in Data is not counted as progress, only a
            // .ddpart file is; with a manifest, the final file's length is used when it exists.
            long have = manifest != null && File.Exists(final) ? new FileInfo(final).Length
                      : File.Exists(part) ? new FileInfo(part).Length : 0;
            need += Math.Max(0, t.Size - have);
        }
        long? free = _freeSpace(_client);
        // The 1024L forces long arithmetic before megabytes become bytes. An unknown free-space
        // value skips the check.
        long margin = _cfg.FreeSpaceMarginMb * 1024L * 1024L;
        if (free is { } freeBytes && freeBytes < need + margin)
            throw new IOException(
                $"Not enough disk space: need {Gb(need + margin)} free, have {Gb(freeBytes)}. Nothing was downloaded.");

        // Back up Wow.exe before the first real change.
        if (manifest == null)
        {
            // Runs only on the first install; origHash was computed in the manifest-null branch
            // above, so it is not null here.
            p?.Report(new HdProgress("Backing up the original Wow.exe...", 0, 0));
            manifest = new HdManifest
            {
                Started = DateTime.Now,
                OriginalWowExeSha256 = origHash!.ToLowerInvariant(),
                LauncherVersion = LauncherVersion,
            };
            string backup = Path.Combine(Dir, manifest.BackupWowExe);
            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
            File.Copy(ExePath, backup, overwrite: true);
            // The copy is hashed again, so an unverified backup stops the install before any
            // download starts.
            if (!Eq(Hash.Sha256File(backup), origHash))
                throw new IOException("Backup copy of Wow.exe didn't verify.");
        }

        var plan = new List<(HdFileRecord Rec, long Size, string? Etag)>();
        foreach (var t in targets)
        {
            string rel = Rel(t.Src.Name);
            // An existing record is reused, otherwise one is added. Complete is reset so that a
            // crash during the download leaves Detect reporting Incomplete.
            HdFileRecord rec = manifest.Added.FirstOrDefault(r => r.Path.Equals(rel, StringComparison.OrdinalIgnoreCase))
                               ?? new HdFileRecord { Path = rel };
            if (!manifest.Added.Contains(rec)) manifest.Added.Add(rec);
            rec.Url = t.Src.Url;
            rec.Complete = false;  // about to (re)download against the possibly-new recorded identity
            plan.Add((rec, t.Size, t.Etag));
        }
        // Saved before any download, so Restore knows every path that may be touched even if the
        // process dies mid-transfer.
        Save(manifest);  // record everything about to be touched

        // Covers only the files in the plan, so files finished in an earlier run are left out of
        // the progress totals.
        long totalBytes = plan.Sum(x => x.Size);
        long doneBytes = 0;
        int index = 0;
        foreach (var item in plan)
        {
            index++;
            await DownloadAsync(manifest, item.Rec, item.Size, item.Etag, $"[{index}/{plan.Count}]", doneBytes, totalBytes, p, ct);
            doneBytes += item.Size;
        }

        if (!manifest.ExePatched)
        {
            p?.Report(new HdProgress("Applying the 4GB memory patch to Wow.exe...", 0, 0));
            // Checked again because downloads can take a long time, and the exe is re-hashed
            // against the recorded original before patching.
            EnsureWowClosed();
            byte[] old = await File.ReadAllBytesAsync(ExePath, ct);
            // Convert.ToHexString returns uppercase hex; Eq ignores case, so this still matches
            // the lowercase stored hash.
            if (!Eq(Convert.ToHexString(SHA256.HashData(old)), manifest.OriginalWowExeSha256))
                throw new InvalidDataException("Wow.exe changed during the HD install. Use Restore.");
            byte[] patched = WowExePatch.Apply(old);
            string patchedHash = Convert.ToHexString(SHA256.HashData(patched)).ToLowerInvariant();
            // When no expected patched hash is configured, this check is skipped.
            if (!string.IsNullOrEmpty(_cfg.PatchedWowExeSha256) && !Eq(patchedHash, _cfg.PatchedWowExeSha256))
                throw new InvalidDataException("Patched Wow.exe didn't match the expected result; Wow.exe was left unchanged.");

            // The patched bytes go to a temporary file that is then moved over Wow.exe, so the exe
            // is never left half-written.
            string tmp = ExePath + ".ddhd-tmp";
            await File.WriteAllBytesAsync(tmp, patched, ct);
            File.Move(tmp, ExePath, overwrite: true);
            // ExePatched is saved before State becomes complete. A crash between the two saves
            // leaves Incomplete, and a resume skips the patch.
            manifest.ExePatched = true;
            manifest.PatchedWowExeSha256 = patchedHash;
            Save(manifest);
        }

        manifest.State = "complete";
        manifest.Completed = DateTime.Now;
        Save(manifest);
        p?.Report(new HdProgress("HD Graphics installed.", totalBytes, totalBytes));
        return manifest;
    }

    /// <summary>
    /// For example, 1610612736 bytes is formatted as "1.5 GB".
    /// </summary>
    private static string Gb(long b) => $"{b / 1024.0 / 1024 / 1024:0.0} GB";

    private async Task<(long Size, string? Etag)> HeadAsync(string url, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Head, url);
        using HttpResponseMessage res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // The server must answer successfully and report a Content-Length of at least 1024 bytes.
        // The ETag, which may be null, ties a partial file to that server version.
        res.EnsureSuccessStatusCode();
        long size = res.Content.Headers.ContentLength
                    ?? throw new InvalidDataException(url + ": server didn't report a size.");
        if (size < 1024) throw new InvalidDataException($"{url}: file is too small ({size} bytes).");
        return (size, res.Headers.ETag?.ToString());
    }

    private async Task DownloadAsync(HdManifest m, HdFileRecord rec, long size, string? etag,
        string tag, long doneBefore, long total, IProgress<HdProgress>? p, CancellationToken ct)
    {
        string final = Full(rec.Path);
        string part = final + ".ddpart";
        // A stable identity plus the exact expected size make resuming safe: a
        // partial that doesn't match is a different file and must not be used.
        bool resumable = rec.Size == size && Eq(rec.Etag, etag) && File.Exists(part);

        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            if (attempt > 1)
                await Task.Delay(RetryDelay, ct);

            long existing = File.Exists(part) ? new FileInfo(part).Length : 0;
            Exception? fail = null;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, rec.Url);
                // Ranged requests happen only on retries within this call, so attempt 1 always
                // fetches the whole file. For example, a 1000 MB file with 400 MB in .ddpart sends
                // a Range from byte 400 MB on attempt 2.
                bool ranged = attempt > 1 && resumable && existing > 0 && existing < size;
                if (ranged) req.Headers.Range = new RangeHeaderValue(existing, null);

                using HttpResponseMessage res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                res.EnsureSuccessStatusCode();
                // Take the full body instead of appending into a 200 response.
                bool append = ranged && res.StatusCode == HttpStatusCode.PartialContent;
                if (!append && File.Exists(part)) File.Delete(part);
                // Size, ETag and the starting byte count are saved before any data is written, so
                // the record describes the partial file as soon as it exists.
                rec.Size = size;
                rec.Etag = etag;
                resumable = true;

                long written = append ? existing : 0;
                rec.Downloaded = written;
                Save(m);

                await using Stream body = await res.Content.ReadAsStreamAsync(ct);
                await using var outFs = new FileStream(part,
                    append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true);
                // CancelAfter is re-armed before each read, so the timer measures time since the
                // last chunk, not total time. A fire that is not a user cancellation becomes a
                // retryable TimeoutException.
                using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var buffer = new byte[256 * 1024];
                var sw = Stopwatch.StartNew();
                long lastLog = 0;
                while (true)
                {
                    int got;
                    stall.CancelAfter(StallTimeout);
                    try
                    {
                        got = await body.ReadAsync(buffer, stall.Token);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        throw new TimeoutException("no data received for " + (int)StallTimeout.TotalSeconds + "s");
                    }
                    if (got == 0) break;
                    await outFs.WriteAsync(buffer.AsMemory(0, got), ct);
                    written += got;
                    rec.Downloaded = written;

                    // The manifest is saved and progress reported every 8 MiB. Speed is bytes per
                    // second, and Math.Max avoids dividing by a near-zero elapsed time.
                    if (written - lastLog >= 8L * 1024 * 1024)
                    {
                        lastLog = written;
                        Save(m);
                        p?.Report(new HdProgress($"{tag} {Gb(written)} of {Gb(size)}",
                            doneBefore + written, total, written, size, written / Math.Max(1.0, sw.Elapsed.TotalSeconds)));
                    }
                }
                ct.ThrowIfCancellationRequested();
                await outFs.FlushAsync(ct);
                outFs.Close();
                // The length is read from disk after the stream closes. A mismatch throws
                // InvalidDataException, which is not in the retry filter, so it ends the install
                // at once.
                rec.Downloaded = new FileInfo(part).Length;
                Save(m);

                if (rec.Downloaded != size)
                    throw new InvalidDataException($"{rec.Path}: after download {rec.Downloaded} bytes, expected {size}.");
                break;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TimeoutException)
            {
                fail = ex;
            }
            if (fail != null)
            {
                if (attempt == MaxAttempts)
                    throw new IOException($"Giving up on {rec.Path} after {MaxAttempts} attempts. Connect to the internet and run Install HD Graphics again.", fail);
                p?.Report(new HdProgress($"{tag} retrying {rec.Path} ({fail.GetType().Name}: {fail.Message})...",
                    doneBefore + (File.Exists(part) ? new FileInfo(part).Length : 0), total));
            }
        }

        p?.Report(new HdProgress($"{tag} verifying {rec.Path}...", doneBefore + size, total));
        // The first four bytes must equal MpqMagic; the file is at least 1024 bytes here, so
        // ReadExactly has enough data.
        var magic = new byte[MpqMagic.Length];
        using (FileStream check = File.OpenRead(part))
            check.ReadExactly(magic);
        if (!magic.AsSpan().SequenceEqual(MpqMagic))
            throw new InvalidDataException($"{rec.Path}: downloaded file isn't an MPQ archive. Delete {part} and run Install again.");
        // Hashing a multi-gigabyte file runs off the calling thread; the hash is only recorded and
        // not compared.
        rec.Sha256 = await Task.Run(() => Hash.Sha256File(part), ct);

        // The file gets its final name only after the size and magic checks pass, and Complete is
        // saved only after the move.
        File.Move(part, final, overwrite: true);
        rec.Complete = true;
        Save(m);
    }

    // ------------------------------------------------------------- restore

    public HdRestoreResult Restore(IProgress<HdProgress>? p = null)
    {
        // Without a manifest, Restore refuses, so manual or foreign installs are never touched.
        HdManifest manifest = LoadManifest()
            ?? throw new InvalidOperationException("HD Graphics wasn't installed by the launcher on this client, so there is nothing for it to restore.");
        EnsureWowClosed();

        bool exeRestored = false;
        // A missing Wow.exe yields an empty hash, which never equals the original, so the backup
        // is put back.
        string current = File.Exists(ExePath) ? Hash.Sha256File(ExePath) : "";
        if (!Eq(current, manifest.OriginalWowExeSha256))
        {
            string backup = Path.Combine(Dir, manifest.BackupWowExe);
            // The backup is verified before anything is changed.
            if (!File.Exists(backup) || !Eq(Hash.Sha256File(backup), manifest.OriginalWowExeSha256))
                throw new InvalidDataException("The backed-up original Wow.exe is missing or damaged, so nothing was changed.");
            p?.Report(new HdProgress("Restoring the original Wow.exe...", 0, 0));
            // Sidecar before replacing: if the current build isn't the one we patched, keep a copy of it.
            if (current != "" && !Eq(current, manifest.PatchedWowExeSha256))
                File.Copy(ExePath, ExePath + ".before-hd-restore-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), overwrite: false);
            string tmp = ExePath + ".ddhd-tmp";
            // The backup is copied to a temporary file, verified, and then moved, so a bad copy
            // never replaces the current exe.
            File.Copy(backup, tmp, overwrite: true);
            if (!Eq(Hash.Sha256File(tmp), manifest.OriginalWowExeSha256))
            {
                File.Delete(tmp);
                throw new IOException("Copy of the original Wow.exe didn't verify; nothing was changed.");
            }
            File.Move(tmp, ExePath, overwrite: true);
            exeRestored = true;
        }

        int filesRemoved = 0;
        foreach (HdFileRecord rec in manifest.Added)
        {
            // Defence in depth: the manifest is local and plain JSON; only ever
            // touch Data\patch-[A-Z].mpq paths under the client folder.
            if (!SafeRel.IsMatch(rec.Path ?? "")) continue;
            // Both the final archive and its .ddpart are removed, and each deleted file counts
            // once in filesRemoved.
            foreach (string path in new[] { Full(rec.Path), Full(rec.Path) + ".ddpart" })
            {
                if (!File.Exists(path)) continue;
                p?.Report(new HdProgress("Removing " + Path.GetFileName(path) + "...", 0, 0));
                File.Delete(path);
                filesRemoved++;
            }
        }

        // The folder, with the manifest and backup, is deleted last, so a failure earlier leaves
        // the manifest for another Restore.
        Directory.Delete(Dir, recursive: true);
        return new HdRestoreResult(exeRestored, filesRemoved);
    }

    /// <summary>
    /// This is stricter than IsProtected's pattern: only the backslash form of the path matches.
    /// </summary>
    private static readonly Regex SafeRel = new(@"^Data\\patch-[A-Z]\.mpq$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Compared with the first four bytes of each downloaded archive before it gets its final name.
    /// </summary>
    private static readonly byte[] MpqMagic = { (byte)'M', (byte)'P', (byte)'Q', 0x1A };
}
