/*
 * Tests Patcher against a temp client and a fake server, using a manifest with files to download,
 * a delete and a rename. Setup builds the client and serves the manifest; Entry computes each
 * file's size and SHA-256 from its body so downloads verify. The tests check that applying moves
 * the client forward and then finds nothing left to do, that Revert undoes everything, that one
 * bad entry rejects the whole manifest, and that a download that fails verification leaves nothing
 * behind.
 */
using System.Text;
using System.Text.Json;

namespace GaldaZa.Launcher.Core.Tests;

public class PatcherTests : TempFolder
{
    const string Url = "https://patch.test/client/manifest.json";
    readonly FakeServer _server = new();
    string Wow => Path.Combine(Dir, "wow");

    /// <summary>
    /// Reads a client file as text. Because this helper is named File, the other tests write
    /// System.IO.File in full.
    /// </summary>
    string File(string rel) => System.IO.File.ReadAllText(Path.Combine(Wow, rel));

    /// <summary>
    /// With a null url, the file is fetched from "files/" plus its path under the manifest's
    /// folder. A given url is used under that same folder.
    /// </summary>
    object Entry(string path, string body, string? url = null) => new
    {
        path, url, size = Encoding.UTF8.GetByteCount(body), sha256 = Sha(Encoding.UTF8.GetBytes(body)),
    };

    /// <summary>A client with a file to rename, one to delete, an addon file to replace, and an HD archive the
    /// manifest also names.</summary>
    Patcher Setup()
    {
        Put("wow/Data/patch-Y.MPQ", "y");
        Put("wow/Interface/AddOns/Old/Old.lua", "old");
        Put("wow/Interface/AddOns/Foo/Foo.toc", "foo 1");
        // The installer's folder makes the patcher treat patch-A.mpq as HD Graphics content and
        // skip it.
        Directory.CreateDirectory(Path.Combine(Wow, HdInstaller.DirName));
        // The manifest lists this path with a backslash; it is requested with forward slashes.
        _server.Add("https://patch.test/client/files/Data/patch-Z.MPQ", "zzz");
        _server.Add("https://patch.test/client/files/foo/Foo.toc", "foo 2");
        _server.Add(Url, JsonSerializer.Serialize(new
        {
            files = new[] { Entry("Data\\patch-Z.MPQ", "zzz"), Entry("Interface/AddOns/Foo/Foo.toc", "foo 2", "foo/Foo.toc"),
                            Entry("Data\\patch-A.mpq", "hd") },
            delete = new[] { "Interface\\AddOns\\Old\\Old.lua" },
            rename = new[] { new { from = "Data\\patch-Y.MPQ", to = "Data\\patch-W.MPQ" } },
        }));
        return new Patcher(_server.Client(), Wow);
    }

    [Fact]
    public async Task Apply_RenamesDeletesAndDownloads_ThenHasNothingLeftToDo()
    {
        var patcher = Setup();
        var log = new List<string>();
        var manifest = await patcher.FetchManifestAsync(Url);
        // ComputeNeeded still counts the HD archive. Only ApplyAsync skips it, which is why two
        // files are downloaded.
        Assert.Equal(3, patcher.ComputeNeeded(manifest).Count);

        var result = await patcher.ApplyAsync(manifest, Url, new SyncLog<string>(log));

        // The byte count is 8: "zzz" is 3 bytes and "foo 2" is 5.
        Assert.Equal((2, 1, 1, 8L), (result.Downloaded, result.Deleted, result.Renamed, result.Bytes));
        Assert.Equal("y", File("Data/patch-W.MPQ"));
        Assert.Equal("zzz", File("Data/patch-Z.MPQ"));
        Assert.Equal("foo 2", File("Interface/AddOns/Foo/Foo.toc"));
        // Deleting the only file in the addon folder also removes the folder.
        Assert.False(Directory.Exists(Path.Combine(Wow, "Interface/AddOns/Old")));
        Assert.False(System.IO.File.Exists(Path.Combine(Wow, "Data/patch-A.mpq")));
        Assert.Contains(log, l => l.Contains("patch-A.mpq: belongs to HD Graphics"));
        Assert.Contains("GET https://patch.test/client/files/Data/patch-Z.MPQ", _server.Requests);

        // A second apply against a freshly fetched manifest must find nothing to do.
        var again = await patcher.ApplyAsync(await patcher.FetchManifestAsync(Url), Url);
        Assert.Equal("Client is up to date.", again.ToString());
    }

    [Fact]
    public async Task Revert_PutsBackWhatChanged_AndDeletesWhatWasAdded()
    {
        var patcher = Setup();
        await patcher.ApplyAsync(await patcher.FetchManifestAsync(Url), Url);

        // Counts every file put back or removed.
        Assert.Equal(5, patcher.Revert());

        Assert.Equal("y", File("Data/patch-Y.MPQ"));
        Assert.Equal("old", File("Interface/AddOns/Old/Old.lua"));
        Assert.Equal("foo 1", File("Interface/AddOns/Foo/Foo.toc"));
        Assert.False(System.IO.File.Exists(Path.Combine(Wow, "Data/patch-W.MPQ")));
        Assert.False(System.IO.File.Exists(Path.Combine(Wow, "Data/patch-Z.MPQ")));
        // Once everything is reverted, the launcher's backup folder is gone too.
        Assert.False(Directory.Exists(Path.Combine(Wow, ".ddlauncher")));
    }

    [Theory]
    [InlineData("""{"files":[{"path":"Data\\patch-Z.MPQ","sha256":"$"},{"path":"..\\Wow.exe","sha256":"$"}]}""")]
    [InlineData("""{"files":[{"path":"Data\\patch-Z.MPQ","sha256":"$"},{"path":"Data\\patch-2.MPQ","sha256":"$"}]}""")]
    [InlineData("""{"files":[{"path":"Data\\patch-Z.MPQ","url":"https://elsewhere.test/z","sha256":"$"}]}""")]
    [InlineData("""{"files":[{"path":"Data\\patch-Z.MPQ","sha256":"abc"}]}""")]
    [InlineData("""{"delete":["Wow.exe"]}""")]
    [InlineData("""{"rename":[{"from":"Data\\patch-Y.MPQ","to":"C:\\patch-Y.MPQ"}]}""")]
    public void Parse_RefusesTheWholeManifest_ForOneBadEntry(string json) =>
        Assert.Throws<InvalidDataException>(() => Patcher.Parse(json.Replace("$", new string('0', 64))));

    [Theory]
    [InlineData("zzzz")] // wrong size
    [InlineData("zzy")]  // right size, wrong hash
    public async Task Apply_LeavesNoFile_WhenTheDownloadDoesNotVerify(string served)
    {
        _server.Add("https://patch.test/client/files/Data/patch-Z.MPQ", served);
        var manifest = Patcher.Parse(JsonSerializer.Serialize(new { files = new[] { Entry("Data/patch-Z.MPQ", "zzz") } }));

        await Assert.ThrowsAsync<InvalidDataException>(() => new Patcher(_server.Client(), Wow).ApplyAsync(manifest, Url));

        Assert.False(System.IO.File.Exists(Path.Combine(Wow, "Data/patch-Z.MPQ")));
        // Neither the target file nor any backup file may remain after a failed verification.
        Assert.Empty(Directory.GetFiles(Path.Combine(Wow, ".ddlauncher"), "*", SearchOption.AllDirectories));
    }
}
