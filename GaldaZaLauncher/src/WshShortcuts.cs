using System;
using GaldaZa.Launcher.Core;

namespace GaldaZa.Launcher;

/// <summary>Creates and retargets Windows shortcut (.lnk) files through WScript.Shell, late-bound so
/// nothing has to be added to the project. The rename in <see cref="Rename.Migrate"/> is its only user.</summary>
internal sealed class WshShortcuts : IShortcuts
{
    /// <summary>
    /// A new WScript.Shell object is created on every call, and none is kept between calls.
    /// </summary>
    private static dynamic Shell() => Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;

    public string GetTarget(string lnk) => (string)Shell().CreateShortcut(lnk).TargetPath;

    public void Create(string lnk, string target, string wd, string desc)
    {
        dynamic s = Shell().CreateShortcut(lnk);
        s.TargetPath = target;
        s.WorkingDirectory = wd;
        s.Description = desc;
        // ",0" picks the first icon stored in the target executable.
        s.IconLocation = target + ",0";
        s.Save();
    }
}
