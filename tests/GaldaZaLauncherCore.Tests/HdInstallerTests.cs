/*
 * Tests HdInstaller against a temp client folder, a fake HTTP server and a generated exe. Every
 * test builds a fresh installer through Hd(), which reads the _running and _free fields through
 * callbacks and has a zero retry delay, so a test steers the installer by setting those fields.
 * The config's two hashes come from MakeExe and its patched form, which lets Detect tell the
 * original exe, the patched exe and any other file apart. The tests cover each detected state, a
 * resumed download, restore, and each refusal that must happen before any download.
 */
namespace GaldaZa.Launcher.Core.Tests;

public class HdInstallerTests : TempFolder
{
    const string ArchiveUrl = "https://hd.test/patch-A.mpq";
    static readonly byte[] OriginalExe = MakeExe();
    /// <summary>
    /// The archive body: a 4-byte header followed by random bytes, 5000 bytes in all.
    /// </summary>
    readonly byte[] _archive = new byte[5000];
    readonly FakeServer _server = new();
    readonly HdGraphicsConfig _cfg;
    /// <summary>
    /// Returned by the installer's running check each time it is called. Setting it to true makes
    /// the install refuse, as the refusal test shows.
    /// </summary>
    bool _running;
    /// <summary>
    /// Returned by the free-space probe. Null gives no figure, while 1000 bytes is too little for
    /// the download and makes the install fail.
    /// </summary>
    long? _free;

    string Wow => Path.Combine(Dir, "wow");
    string Exe => Path.Combine(Wow, "Wow.exe");
    string Archive => Path.Combine(Wow, "Data\\patch-A.mpq"); // where the installer puts it, on Windows Data\patch-A.mpq

    /// <summary>Zeros, with the bytes each of WowExePatch's edits expects at its offset.</summary>
    static byte[] MakeExe()
    {
        // Long enough to reach 64 bytes past the watermark, so every edit offset and the watermark
        // fit inside the array. Everything else stays zero.
        var exe = new byte[WowExePatch.WatermarkOffset + WowExePatch.Watermark.Length + 64];
        // Each edit's expected old bytes are placed at its offset, which makes the array count as
        // the original exe.
        foreach (var e in WowExePatch.Edits) e.Old.CopyTo(exe, e.Offset);
        return exe;
    }

    public HdInstallerTests()
    {
        "MPQ\x1A"u8.CopyTo(_archive);
        // A fixed seed keeps the body and its hash the same on every run.
        new Random(7).NextBytes(_archive.AsSpan(4));
        _server.Files[ArchiveUrl] = _archive;
        _cfg = new HdGraphicsConfig
        {
            OriginalWowExeSha256 = Sha(OriginalExe),
            PatchedWowExeSha256 = Sha(WowExePatch.Apply(OriginalExe)),
            Files = new() { new() { Name = "patch-A.mpq", Url = ArchiveUrl } },
        };
        // Every test starts from an unpatched exe and an existing Data folder.
        Put("wow/Wow.exe", OriginalExe);
        Directory.CreateDirectory(Path.Combine(Wow, "Data"));
    }

    /// <summary>
    /// A zero retry delay lets the broken-transfer test retry at once instead of waiting.
    /// </summary>
    HdInstaller Hd() => new(_server.Client(), Wow, _cfg, () => _running, _ => _free) { RetryDelay = TimeSpan.Zero };

    HdState State() => Hd().Detect().State;

    [Fact]
    public void Detect_TellsEachStateApart()
    {
        // With no archive and the original exe, the state is NotInstalled. Turning HD off in the
        // config gives Disabled.
        Assert.Equal(HdState.NotInstalled, State());
        _cfg.Enabled = false;
        Assert.Equal(HdState.Disabled, State());
        _cfg.Enabled = true;

        Put("wow/Data/patch-A.mpq", _archive);
        // An archive on disk that the installer has no record of is reported as Foreign.
        Assert.Equal(HdState.Foreign, State());
        // A rollback script in a folder beside the client, together with a patched exe, marks a
        // manual install. The script path must appear in both the list and the message.
        var script = Put("_reforged-1/rollback-all.ps1", "");
        Put("wow/Wow.exe", WowExePatch.Apply(OriginalExe));
        var manual = Hd().Detect();
        Assert.Equal(HdState.ManualInstall, manual.State);
        Assert.Equal(new[] { script }, manual.ManualRollbacks);
        Assert.Contains(script, manual.Message);

        File.Delete(Path.Combine(Wow, "Data/patch-A.mpq"));
        // An exe that matches neither hash is UnknownExe. With no exe at all the state is
        // NoClient.
        Put("wow/Wow.exe", "another build");
        Assert.Equal(HdState.UnknownExe, State());
        File.Delete(Exe);
        Assert.Equal(HdState.NoClient, State());
    }

    [Fact]
    public async Task Install_DownloadsResumingABrokenTransfer_PatchesWowExe_AndIsInstalled()
    {
        // The server cuts the transfer after 2000 bytes. The retry must resume with a request
        // starting at byte 2000 rather than from zero.
        _server.BreakAfter = 2000;
        var progress = new List<HdProgress>();

        var manifest = await Hd().InstallAsync(new SyncLog<HdProgress>(progress));

        Assert.Equal(("complete", true), (manifest.State, manifest.ExePatched));
        Assert.Contains("GET https://hd.test/patch-A.mpq from 2000", _server.Requests);
        Assert.Contains(progress, p => p.Message.Contains("retrying"));
        Assert.Equal(_archive, File.ReadAllBytes(Archive));
        Assert.Equal(WowExePatch.Apply(OriginalExe), File.ReadAllBytes(Exe));
        // The backup path in the manifest is relative to the installer's folder and must hold the
        // untouched original exe.
        Assert.Equal(OriginalExe, File.ReadAllBytes(Path.Combine(Hd().Dir, manifest.BackupWowExe)));
        Assert.Equal(Sha(_archive), manifest.Added[0].Sha256);
        Assert.Equal(HdState.Installed, State());
    }

    [Fact]
    public async Task Restore_BringsBackTheOriginalExe_AndRemovesOnlyRecordedArchives()
    {
        await Hd().InstallAsync();
        // An archive the install did not record must survive restore.
        var other = Put("wow/Data\\patch-B.mpq", _archive);

        var result = Hd().Restore();

        // Means the exe was put back and one file, the recorded archive, was removed.
        Assert.Equal(new HdRestoreResult(true, 1), result);
        Assert.Equal(OriginalExe, File.ReadAllBytes(Exe));
        Assert.False(File.Exists(Archive));
        Assert.True(File.Exists(other));
        Assert.False(Directory.Exists(Hd().Dir));
        Assert.Equal(HdState.NotInstalled, State());
    }

    [Fact]
    public async Task Restore_WithWowExeMissing_PutsBackTheOriginal()
    {
        await Hd().InstallAsync();
        // Restore writes the backup even when there is no exe to replace.
        File.Delete(Exe);

        Assert.Equal(new HdRestoreResult(true, 1), Hd().Restore());
        Assert.Equal(OriginalExe, File.ReadAllBytes(Exe));
    }

    [Fact]
    public async Task Install_WithADownloadThatIsNoMpq_StopsIncomplete_AndResumesLater()
    {
        // A body of the right length without the archive header.
        _server.Files[ArchiveUrl] = new byte[5000];
        var e = await Assert.ThrowsAsync<InvalidDataException>(() => Hd().InstallAsync());
        Assert.Contains("isn't an MPQ archive", e.Message);
        // The exe is patched only after the downloads pass, so a failed check leaves it original
        // and the state Incomplete. The second run finishes the install.
        Assert.Equal(OriginalExe, File.ReadAllBytes(Exe));
        Assert.Equal(HdState.Incomplete, State());

        _server.Files[ArchiveUrl] = _archive;
        await Hd().InstallAsync();
        Assert.Equal(HdState.Installed, State());
    }

    [Fact]
    public async Task Install_Refuses_BeforeDownloadingOrTouchingWowExe()
    {
        // Each guard is tried in turn: game running, low disk space, an invalid file set, then an
        // unknown exe. The final checks prove none of them made a GET request or created the
        // installer's folder.
        _running = true;
        await Assert.ThrowsAsync<InvalidOperationException>(() => Hd().InstallAsync());
        _running = false;

        _free = 1000;
        var space = await Assert.ThrowsAsync<IOException>(() => Hd().InstallAsync());
        Assert.StartsWith("Not enough disk space", space.Message);
        _free = null;

        // Adding B alone breaks the rule that some patches must be installed together.
        _cfg.Files.Add(new() { Name = "patch-B.mpq", Url = "https://hd.test/patch-B.mpq" });
        var invalid = await Assert.ThrowsAsync<InvalidDataException>(() => Hd().InstallAsync());
        Assert.Contains("B, D and E must be installed together", invalid.Message);
        _cfg.Files.RemoveAt(1);

        // Only this guard needs a changed exe, so it is tried last, after the others have run
        // against the original.
        Put("wow/Wow.exe", "another build");
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => Hd().InstallAsync());
        Assert.Contains("needs the original 3.3.5a", unknown.Message);

        Assert.DoesNotContain(_server.Requests, r => r.StartsWith("GET"));
        Assert.False(Directory.Exists(Hd().Dir));
    }

    [Theory]
    [InlineData("patch-A.mpq", "")]
    [InlineData("", "no HD files configured")]
    [InlineData("patch-F.mpq", "file name not allowed: 'patch-F.mpq'")]
    [InlineData("patch-A.mpq patch-a.mpq", "duplicate file: patch-a.mpq")]
    [InlineData("patch-A.mpq patch-B.mpq patch-D.mpq", "patches B, D and E must be installed together")]
    [InlineData("patch-C.mpq", "patch C requires patch A")]
    [InlineData("patch-A.mpq@http://hd.test/", "patch-A.mpq: url must be https")]
    [InlineData("patch-A.mpq@https://cdn.galdaza.org/", "patch-A.mpq: HD files must come from Project Reforged, never our site")]
    public void Validate_AppliesTheConfigRules(string files, string error)
    {
        // Each row lists names separated by spaces, with an optional "@folder" that replaces the
        // default https folder in the url. Every error from Validate is joined with "; ", and an
        // empty string means the config is valid.
        var cfg = new HdGraphicsConfig { Files = new() };
        foreach (var f in files.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = f.Split('@'); // name, or name@url-folder
            cfg.Files.Add(new() { Name = parts[0], Url = (parts.Length > 1 ? parts[1] : "https://hd.test/") + parts[0] });
        }
        Assert.Equal(error, string.Join("; ", cfg.Validate()));
    }
}
