using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GaldaZa.Launcher.Core;

/// <summary>Snapshot emitted by the download task.</summary>
public sealed record HdProgress(
    string  Message,
    long    Done  = 0,
    long    Total = 0,
    long    FileDone  = 0,
    long    FileTotal = 0,
    double  BytesPerSecond = 0);

/// <summary>Final result of a restore operation.</summary>
public sealed record HdRestoreResult(
    bool ExeRestored,
    int  FilesRemoved);

/// <summary>One row in the install manifest, capturing a single on-disk file the client added.</summary>
public sealed class HdFileRecord
{
    /// <summary>
    /// Missing JSON keys keep these initializers, so a deserialized record has empty strings here
    /// instead of null.
    /// </summary>
    public string Path     { get; set; } = "";
    public string Url      { get; set; } = "";
    public long   Size     { get; set; }
    public string Sha256   { get; set; } = "";
    public string? Etag    { get; set; }
    /// <summary>Bytes of this file on disk so far.</summary>
    public long   Downloaded { get; set; }
    public bool   Complete { get; set; }
}

/// <summary>The on-disk transaction log.</summary>
public sealed class HdManifest
{
    /// <summary>
    /// A stored manifest without this key still reads as format 1.
    /// </summary>
    public int      Format                   { get; set; } = 1;
    /// <summary>
    /// Starts as "installing", so a manifest saved before this changes reads as an unfinished
    /// install.
    /// </summary>
    public string   State                    { get; set; } = "installing";
    public DateTime Started                  { get; set; }
    public DateTime? Completed               { get; set; }
    public string   LauncherVersion          { get; set; } = "";
    public string   OriginalWowExeSha256     { get; set; } = "";
    public string   PatchedWowExeSha256      { get; set; } = "";
    /// <summary>
    /// Relative path; the doubled backslash is a C# escape, so the value holds one separator.
    /// </summary>
    public string   BackupWowExe             { get; set; } = "original\\Wow.exe";
    public bool     ExePatched               { get; set; }
    public List<HdFileRecord> Added          { get; set; } = new();
}
