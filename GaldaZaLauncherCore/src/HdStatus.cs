/*
 * Immutable result carrying an HD state, a message and notes for manual rollbacks.
 */
namespace GaldaZa.Launcher.Core;

public sealed record HdStatus(HdState State, string Message, IReadOnlyList<string> ManualRollbacks);
