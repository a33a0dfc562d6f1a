/*
 * Brings a client folder in line with a manifest and can undo what it changed. Parse and
 * FetchManifestAsync load and check the manifest. ApplyAsync then renames, deletes and downloads,
 * in that order, calling Protect before each change. Protect backs up the first state of every
 * touched path and records it in a state file under the hidden working folder. Revert reads that
 * record, restores or removes each path, and deletes the working folder. Paths for which
 * HdInstaller.IsProtected returns true are skipped.
 */
using System.Text.Json;

namespace GaldaZa.Launcher.Core;

public sealed class Patcher
{
    private readonly HttpClient _http;
    private readonly string _client;

    public Patcher(HttpClient http, string clientDir)
    {
        _http = http;
        _client = Path.GetFullPath(clientDir);
    }

    private string Dir => Path.Combine(_client, ".ddlauncher");
    private string StatePath => Path.Combine(Dir, "state.json");
    private string PristineDir => Path.Combine(Dir, "pristine");

    /// <summary>
    /// Each relative path is checked and normalized first, so a disallowed path throws before
    /// anything reaches the disk.
    /// </summary>
    private string Full(string rel) => Path.Combine(_client, PathRules.Normalize(rel));

    // ---- manifest

    public static PatchManifest Parse(string json)
    {
        var m = JsonSerializer.Deserialize<PatchManifest>(json.TrimStart('\uFEFF'), Json.Options)
                ?? throw new InvalidDataException("Empty manifest");
        foreach (var f in m.Files)
        {
            // The normalized result is discarded; the call is there only so that Parse throws on a
            // path outside the allowed areas.
            PathRules.Normalize(f.Path);
            // A per-file url must stay relative to the base, with no parent steps, no scheme and
            // no leading slash.
            if (f.Url is not null && (f.Url.Contains("..") || f.Url.Contains("://") || f.Url.StartsWith('/')))
                throw new InvalidDataException($"Bad url for {f.Path}: {f.Url}");
            // Sixty-four is the length of a SHA-256 hex string; the characters themselves are not
            // checked here.
            if (f.Sha256.Length != 64)
                throw new InvalidDataException($"Bad sha256 for {f.Path}");
        }
        foreach (var d in m.Delete) PathRules.Normalize(d);
        foreach (var r in m.Rename)
        {
            PathRules.Normalize(r.From);
            PathRules.Normalize(r.To);
        }
        return m;
    }

    public async Task<PatchManifest> FetchManifestAsync(string url, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.CacheControl = new() { NoCache = true, NoStore = true };
        req.Headers.Pragma.ParseAdd("no-cache");
        using var resp = await _http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        return Parse(await resp.Content.ReadAsStringAsync(ct));
    }

    public List<ManifestFile> ComputeNeeded(PatchManifest m)
        => m.Files.Where(f => !Matches(Full(f.Path), f)).ToList();

    private static bool Matches(string full, ManifestFile f)
    {
        var fi = new FileInfo(full);
        if (!fi.Exists || fi.Length != f.Size) return false;
        return string.Equals(Hash.Sha256File(full), f.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    // ---- apply

    public async Task<PatchResult> ApplyAsync(PatchManifest m, string manifestUrl,
        IProgress<string>? log = null, CancellationToken ct = default)
    {
        var res = new PatchResult();
        var st = LoadState();

        foreach (var r in m.Rename)
        {
            var from = PathRules.Normalize(r.From);
            var to = PathRules.Normalize(r.To);
            var fromFull = Full(from);
            var toFull = Full(to);
            if (HdInstaller.IsProtected(_client, from) || HdInstaller.IsProtected(_client, to))
            {
                log?.Report($"Skipped rename {from}: belongs to HD Graphics");
                continue;
            }
            // A rename runs only when the source exists and the target does not, so applying the
            // same manifest again does nothing.
            if (File.Exists(fromFull) && !File.Exists(toFull))
            {
                // Both ends are recorded before the move, the source as existing and the target as
                // new, so Revert copies the source back and deletes the moved file.
                Protect(st, from);
                Protect(st, to);
                Directory.CreateDirectory(Path.GetDirectoryName(toFull)!);
                File.Move(fromFull, toFull);
                res.Renamed++;
                log?.Report($"Renamed {from} -> {to}");
            }
        }
        foreach (var d in m.Delete)
        {
            var rel = PathRules.Normalize(d);
            var full = Full(rel);
            if (HdInstaller.IsProtected(_client, rel))
            {
                log?.Report($"Skipped delete {rel}: belongs to HD Graphics");
                continue;
            }
            if (File.Exists(full))
            {
                Protect(st, rel);
                File.Delete(full);
                PruneDirs(full);
                res.Deleted++;
                log?.Report($"Removed {rel}");
            }
        }

        // A missing base becomes files/ next to the manifest. A trailing slash is added so that
        // Uri resolution appends to the base instead of replacing its last segment. For example, a
        // manifest at a/manifest.json with an empty base resolves to a/files/.
        var baseStr = string.IsNullOrEmpty(m.BaseUrl) ? "files/" : m.BaseUrl.EndsWith('/') ? m.BaseUrl : m.BaseUrl + "/";
        var baseUri = new Uri(new Uri(manifestUrl), baseStr);

        foreach (var f in ComputeNeeded(m))
        {
            var rel = PathRules.Normalize(f.Path);
            if (HdInstaller.IsProtected(_client, rel))
            {
                log?.Report($"Skipped {rel}: belongs to HD Graphics");
                continue;
            }
            // Without a per-file url, each path segment is escaped and joined with slashes, so the
            // path Data/patch-Z.mpq is fetched as Data/patch-Z.mpq under the base.
            var url = !string.IsNullOrEmpty(f.Url)
                ? new Uri(baseUri, f.Url)
                : new Uri(baseUri, string.Join('/', rel.Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString)));

            log?.Report($"Downloading {rel} ({f.Size / 1024} KB)...");
            // Each download goes to a new temp name inside the working folder, so a failed or
            // partial transfer never touches the real file.
            var tmp = Path.Combine(Dir, "tmp", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.GetDirectoryName(tmp)!);
            try
            {
                using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();
                await using (var src = await resp.Content.ReadAsStreamAsync(ct))
                await using (var dst = File.Create(tmp))
                    await src.CopyToAsync(dst, ct);

                // Size and hash are checked on the temp copy. Either mismatch throws, the finally
                // block removes the temp, and the target stays as it was.
                var len = new FileInfo(tmp).Length;
                if (len != f.Size) throw new InvalidDataException($"{rel}: size {len} != expected {f.Size}");
                if (!Hash.Sha256File(tmp).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"{rel}: sha256 mismatch");

                // Protect runs only after verification, so a failed download adds no backup or
                // state entry for this path.
                Protect(st, rel);
                var full = Full(rel);
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                File.Move(tmp, full, overwrite: true);
                res.Downloaded++;
                res.Bytes += len;
            }
            finally
            {
                if (File.Exists(tmp)) File.Delete(tmp);
            }
        }
        return res;
    }

    // ---- revert

    private void Protect(PatchState st, string rel)
    {
        if (st.Touched.ContainsKey(rel)) return; // keep ORIGINAL (2nd apply must not overwrite first backup)
        var full = Full(rel);
        // The first call for a path records whether the file existed and, if it did, copies it
        // into the pristine folder under the same relative path.
        var existed = File.Exists(full);
        if (existed)
        {
            var bak = Path.Combine(PristineDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(bak)!);
            File.Copy(full, bak, overwrite: true);
        }
        st.Touched[rel] = existed;
        // State is saved on every new entry, so a run that stops partway still leaves a record
        // that Revert can use.
        SaveState(st);
    }

    public int Revert()
    {
        var st = LoadState();
        var n = 0;
        // Entries that existed are copied back from their backup, and entries that were new are
        // deleted. n counts only the files actually restored or removed.
        foreach (var (rel, existed) in st.Touched)
        {
            var full = Full(rel);
            if (existed)
            {
                var bak = Path.Combine(PristineDir, rel);
                if (File.Exists(bak))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                    File.Copy(bak, full, overwrite: true);
                    n++;
                }
            }
            else if (File.Exists(full))
            {
                File.Delete(full);
                PruneDirs(full);
                n++;
            }
        }
        if (Directory.Exists(Dir)) Directory.Delete(Dir, recursive: true); // ALL patcher traces go
        return n;
    }

    private void PruneDirs(string file) // empty dirs we created, never above Interface\AddOns
    {
        var d = Path.GetDirectoryName(file);
        var floor = Path.Combine(_client, "Interface", "AddOns");
        // Walks upward deleting directories while they are empty and sit below Interface\AddOns.
        // Files under Data never qualify, and the loop stops at the first non-empty directory.
        while (d != null && d.Length > floor.Length && d.StartsWith(floor, StringComparison.OrdinalIgnoreCase)
               && Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any())
        {
            Directory.Delete(d);
            d = Path.GetDirectoryName(d);
        }
    }

    private PatchState LoadState()
    {
        if (!File.Exists(StatePath)) return new PatchState();
        var s = JsonSerializer.Deserialize<PatchState>(File.ReadAllText(StatePath), Json.Options)
                ?? new PatchState();
        // OrdinalIgnoreCase even across a json round-trip
        s.Touched = new Dictionary<string, bool>(s.Touched, StringComparer.OrdinalIgnoreCase);
        return s;
    }

    private void SaveState(PatchState s)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(StatePath, JsonSerializer.Serialize(s, Json.Options));
    }
}
