/*
 * Tests SelfUpdater against a fake server that offers version 1.2.0 at a url relative to
 * version.json. A good update swaps the new exe into place and keeps the old one at OldPath until
 * Cleanup. An offer that isn't newer, a bad checksum, and a version that has failed too often all
 * leave the exe untouched. After the checksum failure, the retry limit stops any further download.
 */
using System.Text.Json;

namespace GaldaZa.Launcher.Core.Tests;

public class SelfUpdaterTests : TempFolder
{
    const string Url = "https://site.test/launcher/version.json";
    static readonly Version Current = new(1, 1, 0);
    readonly FakeServer _server = new();
    readonly byte[] _newExe = "new launcher"u8.ToArray();
    string Exe => Path.Combine(Dir, "DD-WoW.exe");

    public SelfUpdaterTests()
    {
        Put("DD-WoW.exe", "old launcher");
        _server.Files["https://site.test/launcher/DD-WoW-1.2.0.exe"] = _newExe;
    }

    /// <summary>
    /// Serves a version document with a relative url and the new exe's size. Each call replaces the
    /// previous offer.
    /// </summary>
    void Offer(string version, string sha256) =>
        _server.Add(Url, JsonSerializer.Serialize(new { version, url = "DD-WoW-1.2.0.exe", sha256, size = _newExe.Length }));

    [Fact]
    public async Task Run_SwapsInTheNewerExe_KeepingTheOldOneAsideUntilCleanup()
    {
        Offer("1.2.0", Sha(_newExe));
        var updater = new SelfUpdater(_server.Client(), Exe);

        var result = await updater.RunAsync(Url, Current);

        // The result asks for a restart from the same exe path, which now holds the new bytes.
        Assert.Equal(new SelfUpdateResult(true, "Launcher updated to v1.2.0; restarting.", Exe), result);
        Assert.Equal(_newExe, File.ReadAllBytes(Exe));
        Assert.Equal("old launcher", File.ReadAllText(updater.OldPath));
        updater.Cleanup();
        Assert.False(File.Exists(updater.OldPath));
    }

    [Fact]
    public async Task Run_LeavesTheExeAlone_WhenUpToDate_OnABadChecksum_AndWhenAVersionKeepsFailing()
    {
        var updater = new SelfUpdater(_server.Client(), Exe) { MaxAttemptsPerVersion = 1 };
        Offer("1.1", Sha(_newExe));
        // "1.1" counts as the same version as the current 1.1.0, and the message shows it with
        // three parts.
        Assert.Equal("Launcher is up to date (v1.1.0).", (await updater.RunAsync(Url, Current)).Message);

        Offer("1.2.0", Sha("another exe"u8.ToArray()));
        // The failed checksum uses up the one allowed attempt, so the next run refuses v1.2.0
        // without downloading it.
        Assert.Equal("Launcher update failed its checksum; keeping the current version.", (await updater.RunAsync(Url, Current)).Message);
        Assert.StartsWith("Launcher v1.2.0 was already tried 1 times", (await updater.RunAsync(Url, Current)).Message);

        Assert.Equal("old launcher", File.ReadAllText(Exe));
        // A download that fails its checksum is not left on disk.
        Assert.False(File.Exists(updater.DownloadPath));
        // Only one exe request was made across all three runs.
        Assert.Single(_server.Requests, r => r.EndsWith(".exe"));
    }
}
