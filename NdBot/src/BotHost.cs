using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NdBot;

/// <summary>Routes Console output per bot-thread so many bots share one process but
/// each still gets its own per-character log file.</summary>
public sealed class ConsoleRouter : TextWriter
{
    /// <summary>
    /// AsyncLocal follows the bot's task and its awaited continuations, so each bot's Console
    /// output reaches its own log. Code with no value set writes to the fallback.
    /// </summary>
    public static readonly AsyncLocal<TextWriter?> Current = new();
    private readonly TextWriter _fallback;
    public ConsoleRouter(TextWriter fallback) { _fallback = fallback; }
    public override Encoding Encoding => Encoding.UTF8;
    private TextWriter W => Current.Value ?? _fallback;
    /// <summary>
    /// Locks on the target writer, the same object the flush timer locks, so writes and flushes do
    /// not interleave.
    /// </summary>
    public override void Write(char value) { var w = W; lock (w) w.Write(value); }
    public override void Write(string? value) { var w = W; lock (w) w.Write(value); }
    public override void WriteLine(string? value) { var w = W; lock (w) w.WriteLine(value); }
}

/// <summary>A log that moves to <c>.old.log</c> once it passes a size cap (a long-lived
/// idle bot must not fill the disk with heartbeat lines).</summary>
public sealed class RotatingWriter : TextWriter
{
    private readonly string _path, _oldPath;
    private readonly long _cap;
    private StreamWriter _w;
    private long _written;
    public RotatingWriter(string path, long capBytes)
    {
        // "Foo.log" rotates to "Foo.old.log" in the same directory, and only one old generation is
        // kept.
        _path = path; _oldPath = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + ".old.log");
        _cap = capBytes; _w = Open();
    }
    /// <summary>
    /// FileMode.Create truncates any log left from an earlier run or roll. FileShare.ReadWrite lets
    /// other processes read it while it is written.
    /// </summary>
    private StreamWriter Open() => new(new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite),
        System.Text.Encoding.UTF8, bufferSize: 16 << 10) { AutoFlush = false };
    public override Encoding Encoding => Encoding.UTF8;
    // The cap is checked on every write.
    public override void Write(char c)   { _w.Write(c); _written++; Roll(); }
    /// <summary>
    /// The count is in characters, not encoded bytes, so UTF-8 text with accented letters makes the
    /// file larger than the cap.
    /// </summary>
    public override void Write(string? s) { _w.Write(s); _written += s?.Length ?? 0; Roll(); }
    /// <summary>
    /// The +2 counts a two-character newline.
    /// </summary>
    public override void WriteLine(string? s) { _w.WriteLine(s); _written += (s?.Length ?? 0) + 2; Roll(); }
    public override void Flush() { try { _w.Flush(); } catch { } }
    private void Roll()
    {
        if (_written < _cap) return;
        try
        {
            _w.Flush(); _w.Dispose();
            // The old file is deleted first because File.Move fails when the destination exists. A
            // log that cannot be moved (another process holds it) is copied, so the truncation below
            // loses nothing.
            try { File.Delete(_oldPath); } catch { }
            try { File.Move(_path, _oldPath); } catch { try { File.Copy(_path, _oldPath, true); } catch { } }
            _w = Open(); _written = 0;
        }
        catch { }
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing) { try { _w.Flush(); _w.Dispose(); } catch { } }
        base.Dispose(disposing);
    }
}

public static class BotHost
{
    private static NineDragons.Data.MonsterTable? _mobs;
    private static WeaponTable? _weapons;
    private static SkillTable? _skills;
    private static readonly ConcurrentDictionary<string, Running> _bots = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _tableLock = new();
    public static NineDragons.Data.MonsterTable? Mobs => _mobs;
    public static WeaponTable? Weapons => _weapons;
    public static SkillTable? Skills => _skills;

    private sealed class Running
    {
        public string Name = "";
        public CancellationTokenSource Cts = null!;
        public Task Task = null!;
        public TextWriter Log = null!;
    }

    public static void LoadTables(BotConfig cfg)
    {
        lock (_tableLock)
        {
            // Each table is loaded at most once per process. A missing or failed load stays null
            // and is tried again on the next Spawn.
            if (_mobs == null && File.Exists(cfg.Monref))
                try { _mobs = NineDragons.Data.MonsterTable.Load(cfg.Monref); } catch { }
            if (_weapons == null && File.Exists(cfg.ItemTable))
                try { _weapons = WeaponTable.Load(cfg.ItemTable); } catch { }
            if (_skills == null && File.Exists(cfg.SkillTable))
                try { _skills = SkillTable.Load(cfg.SkillTable); } catch { }
        }
    }

    public static IEnumerable<string> RunningNames { get { foreach (var (n, r) in _bots) if (!r.Task.IsCompleted) yield return n; } }
    public static bool IsRunning(string name) => _bots.TryGetValue(name, out var r) && !r.Task.IsCompleted;

    // One spawn at a time, so two connections spawning the same name cannot both pass the running check.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public static (bool ok, string info) Spawn(BotConfig cfg, Func<BotConfig, CancellationToken, int> body)
    {
        if (string.IsNullOrWhiteSpace(cfg.Character)) return (false, "thieu ten nhan vat");
        // Names compare case-insensitively, so a running "Bot" blocks "bot". This case reports
        // ok=true.
        if (IsRunning(cfg.Character)) return (true, cfg.Character + " dang chay roi");
        LoadTables(cfg);
        // With logging off, output goes to TextWriter.Null and no flush timer is started.
        if (cfg.LogLevel <= 0)
        {
            var cts0 = new CancellationTokenSource(); TextWriter nul = TextWriter.Null;
            var r0 = new Running { Name = cfg.Character, Cts = cts0, Log = nul };
            r0.Task = Task.Factory.StartNew(() => { ConsoleRouter.Current.Value = nul;
                try { body(cfg, cts0.Token); } catch (OperationCanceledException) { } catch { } }, cts0.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            _bots[cfg.Character] = r0; return (true, "da goi " + cfg.Character + " (khong ghi log)");
        }
        // The character name becomes part of a file path. A name whose full path lands outside the
        // ndbot temp directory, e.g. one containing "..", is rejected.
        var logDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(Path.GetTempPath(), "ndbot")));
        var path = Path.GetFullPath(Path.Combine(logDir, cfg.Character + ".log"));
        if (!path.StartsWith(logDir + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            return (false, "ten nhan vat khong hop le: " + cfg.Character);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        TextWriter log;
        // The cap is at least 64 KB: the default 1024 gives 1,048,576 bytes and 10 gives 65,536.
        try { log = new RotatingWriter(path, Math.Max(64, cfg.LogCapKB) * 1024L); }
        catch (Exception e) { return (false, "khong mo duoc log: " + e.Message); }
        var cts = new CancellationTokenSource();
        var r = new Running { Name = cfg.Character, Cts = cts, Log = log };
        r.Task = Task.Factory.StartNew(() =>
        {
            ConsoleRouter.Current.Value = log;
            try { body(cfg, cts.Token); }
            catch (OperationCanceledException) { }
            catch (Exception e) { try { log.WriteLine("!! bot dung do loi: " + e); } catch { } }
            finally { try { log.Flush(); log.Dispose(); } catch { } }
        }, cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        // This overwrites any finished entry with the same name.
        _bots[cfg.Character] = r;
        EnsureFlusher();
        return (true, "da goi " + cfg.Character);
    }

    // Flushes every bot log every 2 seconds.
    private static Timer? _flusher;
    private static void EnsureFlusher()
    {
        // Double-checked under the lock so only one flush timer exists per process.
        if (_flusher != null) return;
        lock (_tableLock)
        {
            if (_flusher != null) return;
            _flusher = new Timer(_ =>
            {
                foreach (var (_, r) in _bots)
                {
                    var w = r.Log;
                    if (w != null) { try { lock (w) w.Flush(); } catch { } }
                }
            }, null, 2000, 2000);
        }
    }
    /// <summary>
    /// Removing the entry frees the name at once. The bot only ends when its body observes the
    /// cancelled token.
    /// </summary>
    public static bool Stop(string name) { bool ok = _bots.TryRemove(name, out var r); if (ok) try { r!.Cts.Cancel(); } catch { } return ok; }
    /// <summary>
    /// Keys are copied first because Stop removes entries during the loop.
    /// </summary>
    public static int StopAll() { int n = 0; foreach (var k in new List<string>(_bots.Keys)) if (Stop(k)) n++; return n; }

    /// <summary>TCP control port on loopback. One line per connection:
    /// list | stopall | stop &lt;name&gt; | spawn &lt;key=value ...&gt; (each token becomes a --key=value flag).</summary>
    public static void Serve(int port, Func<BotConfig, CancellationToken, int> body, Action<string> note)
    {
        var srv = new TcpListener(IPAddress.Loopback, port);
        srv.Start();
        note("BotHost nghe lenh o 127.0.0.1:" + port);
        // Each connection runs on its own task. The loop only ends when accepting throws.
        while (true) { TcpClient c; try { c = srv.AcceptTcpClient(); } catch { break; } var cc = c; Task.Run(() => Handle(cc, body, note)); }
    }

    private static void Handle(TcpClient c, Func<BotConfig, CancellationToken, int> body, Action<string> note)
    {
        try
        {
            using (c)
            using (var r = new StreamReader(c.GetStream(), Encoding.UTF8))
            using (var w = new StreamWriter(c.GetStream(), new UTF8Encoding(false)) { AutoFlush = true })
            {
                // Only the first line is read: one command per connection.
                var line = r.ReadLine(); if (line == null) return;
                w.WriteLine(Execute(line.Trim(), body, note));
            }
        }
        catch { }
    }
    private static string Execute(string line, Func<BotConfig, CancellationToken, int> body, Action<string> note)
    {
        if (line.Length == 0) return "ERR lenh rong";
        var sp = line.IndexOf(' '); var cmd = (sp < 0 ? line : line[..sp]).ToLowerInvariant(); var rest = sp < 0 ? "" : line[(sp + 1)..].Trim();
        switch (cmd)
        {
            case "list": return "OK " + string.Join(",", RunningNames);
            case "stopall": return "OK dung " + StopAll() + " bot";
            case "stop": return Stop(rest) ? "OK dung " + rest : "ERR khong thay " + rest;
            case "spawn":
            {
                var args = new List<string>();
                // "spawn char=a pk" becomes --char=a --pk. Tokens split on spaces, so a value
                // cannot contain one.
                foreach (var p in rest.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    args.Add("--" + p);  // BotConfig.Load: later flags win
                BotConfig cfg;
                // Clamp runs here, after Load; Load alone does not clamp.
                try { cfg = BotConfig.Load(args.ToArray()); cfg.Clamp(); }
                catch (Exception e) { return "ERR tham so hong: " + e.Message; }
                var (ok, info) = Spawn(cfg, body); note(info); return (ok ? "OK " : "ERR ") + info;
            }
            default: return "ERR khong hieu lenh " + cmd;
        }
    }
}
