/*
 * Tallies what one patch run changed and turns the counts into a one-line summary, reporting bytes
 * in whole kilobytes.
 */
namespace GaldaZa.Launcher.Core;

public sealed class PatchResult
{
    public int Downloaded;
    public int Deleted;
    public int Renamed;
    public long Bytes;

    public override string ToString() =>
        Downloaded + Deleted + Renamed == 0
            ? "Client is up to date."
            : $"Patched: {Downloaded} downloaded ({Bytes / 1024} KB), {Deleted} deleted, {Renamed} renamed.";
}
