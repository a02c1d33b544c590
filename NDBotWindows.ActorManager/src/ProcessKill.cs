using System.Diagnostics;

namespace NDBotWindows.ActorManager;

/// <summary>
/// net48 has no Process.Kill(bool). The bot starts no children of its own, so ending it is the
/// whole tree.
/// </summary>
internal static class ProcessKill
{
    public static void Kill(this Process p, bool entireProcessTree) => p.Kill();
}
