namespace NdBot;

/// <summary>Picks random lines from the configured pools; <c>{mob}</c> and <c>{n}</c>
/// in a kill line become the monster id and the kill count.</summary>
public sealed class CannedChatSource : IChatSource
{
    private readonly List<string> _kill, _idle;
    // Per-instance Random: a static shared instance is NOT thread-safe, and bot threads
    // draw lines concurrently.
    private readonly Random _rng = new();
    /// <summary>
    /// A non-empty list is kept by reference, not copied, so lines added to it later are drawn too.
    /// </summary>
    public CannedChatSource(List<string>? kill, List<string>? idle)  // null/empty -> default pool
    { _kill = kill is { Count: > 0 } ? kill : new List<string> { "Chet di!" }; _idle = idle is { Count: > 0 } ? idle : new List<string> { "..." }; }
    public string KillLine(ushort mobId, int killCount)
        => _kill[_rng.Next(_kill.Count)].Replace("{mob}", mobId.ToString()).Replace("{n}", killCount.ToString());
    public string IdleLine() => _idle[_rng.Next(_idle.Count)];
}

/// <summary>Asks a text generator for the line; falls back to another source when the
/// generator fails or returns nothing.</summary>
public sealed class LlmChatSource : IChatSource
{
    private readonly IChatSource _fallback;
    private readonly Func<string, string> _generate;
    public LlmChatSource(IChatSource fallback, Func<string, string> generate)
    { _fallback = fallback; _generate = generate; }
    public string KillLine(ushort mobId, int killCount)
    {
        try
        {
            var g = _generate?.Invoke($"You are a cocky 9Dragons fighter. You just killed monster #{mobId} (kill #{killCount}). "
                + "Say ONE short taunt in Vietnamese, no quotes, under 12 words.");
            // An empty or whitespace-only reply counts as failure. A usable reply is trimmed.
            if (!string.IsNullOrWhiteSpace(g)) return g.Trim();
        }
        catch { }
        // Any exception from the generator also ends here.
        return _fallback.KillLine(mobId, killCount);
    }
    public string IdleLine() { try { var g = _generate?.Invoke("Say ONE short cocky idle taunt in Vietnamese, under 10 words, no quotes."); if (!string.IsNullOrWhiteSpace(g)) return g.Trim(); } catch { } return _fallback.IdleLine(); }
}
