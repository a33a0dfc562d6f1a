/*
 * Checks that LauncherConfig reads keys in either letter case, since "selfUpdate" and
 * "ManifestUrl" are both read. An hdGraphics object that only sets enabled still keeps the seven
 * default HD files. Save followed by Load keeps the client folder. A missing file and a file that
 * isn't valid JSON both give the defaults instead of throwing.
 */
namespace GaldaZa.Launcher.Core.Tests;

public class LauncherConfigTests : TempFolder
{
    [Fact]
    public void Load_ReadsTheFile_SaveKeepsTheClientFolder_AndAMissingOrBrokenFileGivesTheDefaults()
    {
        var path = Put("launcher.json", """{"selfUpdate":false,"ManifestUrl":"https://patch.test/m.json","hdGraphics":{"enabled":false}}""");

        var cfg = LauncherConfig.Load(path);
        Assert.Equal((false, "https://patch.test/m.json", false), (cfg.SelfUpdate, cfg.ManifestUrl, cfg.HdGraphics.Enabled));
        Assert.Equal(7, cfg.HdGraphics.Files.Count);

        cfg.ClientDir = Path.Combine(Dir, "wow");
        cfg.Save(path);
        var saved = LauncherConfig.Load(path);
        Assert.Equal((false, cfg.ClientDir), (saved.SelfUpdate, saved.ClientDir));

        // Both the missing path and the broken file must give the same defaults: self-update on,
        // empty URL and folder, and HD on.
        foreach (var broken in new[] { Path.Combine(Dir, "missing.json"), Put("bad.json", "{ not json") })
        {
            var d = LauncherConfig.Load(broken);
            Assert.Equal((true, "", "", true), (d.SelfUpdate, d.ManifestUrl, d.ClientDir, d.HdGraphics.Enabled));
        }
    }
}
