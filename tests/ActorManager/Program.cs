// Tests of the actor manager through its own buttons, run under Mono and an X display:
//   mono ActorManagerTests.exe <GameServer.dll> <world.txt>
// It starts the game-server stand-in, opens the window over the example database and clicks.
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace NDBotWindows.ActorManager.Tests;

/// <summary>
/// Drives the manager's own window in this process: each step clicks buttons by their text, pumps
/// the message loop so the handlers run, then checks the status label and the bound rows. All steps
/// share one form and build on the state the earlier ones leave, so their order matters: for
/// example, AddRemove expects the four rows that Reload and SaveLoad end with.
/// </summary>
internal static class Program
{
    private static int _pass, _fail;
    private static MainForm _form = null!;
    private static Label _status = null!;
    private static DataGridView _grid = null!;
    /// <summary>
    /// Read from the grid's DataSource on every use, so it follows whatever list the form binds
    /// after a reload or a roster load.
    /// </summary>
    private static BindingList<ActorRow> Rows => (BindingList<ActorRow>)_grid.DataSource;

    [STAThread]
    private static int Main(string[] args)
    {
        // A modal message box or a hang fails the run instead of blocking it.
        new Thread(() => { Thread.Sleep(240000); Console.WriteLine("FAIL: timed out"); Environment.Exit(2); }) { IsBackground = true }.Start();
        string root = AppDomain.CurrentDomain.BaseDirectory;
        File.Delete(Path.Combine(root, "ND_GAME_0.db"));
        File.Delete(Path.Combine(root, "roster.tsv"));
        Directory.CreateDirectory(Path.Combine(root, "data"));
        var lump = Path.Combine(root, "data", "lump.dat");
        // A fixed seed gives the same 4096 lump bytes on every run.
        var key = new byte[4096];
        new Random(3).NextBytes(key);
        File.WriteAllBytes(lump, key);
        // dotnet runs args[0] with the world and lump paths, in the order GameServer.Main expects
        // them.
        var gs = Process.Start(new ProcessStartInfo("dotnet", $"\"{args[0]}\" \"{args[1]}\" \"{lump}\"") { UseShellExecute = false })!;
        try
        {
            // 25019 and 25001 are GsPortBase plus zones 19 and 1. The form is built only after
            // both ports answer, so its first load sees those maps up, while 25007 stays closed.
            Wait(() => PortOpen(25019) && PortOpen(25001), 30000);
            _form = new MainForm();
            _form.Show();
            Pump(300);
            _grid = Find<DataGridView>(_form).Single();
            // Single throws if there is not exactly one bottom-docked label.
            _status = Find<Label>(_form).Single(l => l.Dock == DockStyle.Bottom);

            Run("reload reads the roster from the database", Reload);
            Run("Test SQL counts the characters", () =>
            {
                Click("Test SQL");
                Check(_status.Text.StartsWith("SQL Server ND_GAME_0 OK — 4 nhan vat."), "count");
            });
            Run("save then load roster.tsv round-trips", SaveLoad);
            Run("add and remove an actor", AddRemove);
            Run("tick and tick all", Ticks);
            Run("spawn and stop bots", SpawnStop);
            Run("spawn all and stop all", SpawnAllStopAll);
        }
        finally
        {
            _form?.Close();
            gs.Kill();
        }
        Console.WriteLine($"{_pass} passed, {_fail} failed");
        // Exit code 0 means every step passed and 1 means one or more failed; the watchdog exits
        // with 2.
        return _fail == 0 ? 0 : 1;
    }

    private static void Reload()
    {
        // Set before the reload, to prove that a reload keeps this per-row setting.
        Row("bot3").Policy = "berserker";
        Click("Lam moi");
        Check(_status.Text.StartsWith("Nap 4 actor tu SQL Server ND_GAME_0"), "status");
        Check(_status.Text.Contains("MAP DANG MO: 19 Rung phia bac (25019)") && _status.Text.Contains("Map chua bat: 7 Thung lung (25007)"), "maps");
        Check(Rows.Count == 4 && !Rows.Any(r => r.Name == "gone1"), "deleted character left out");
        var b = Row("bot2");
        Check(b.MapText == "19 Rung phia bac" && b.SpawnX == 100.12 && b.SpawnZ == 100.5 && b.Level == 10 && b.Party == "Cai Bang", "bot2 row");
        // away1's map port is closed, so its row gets level 0 and MAP TAT; bot2's map is up, so
        // its status stays empty.
        Check(Row("away1").Level == 0 && Row("away1").Status == "MAP TAT" && b.Status == "", "map down");
        Check(Row("bot3").Policy == "berserker", "policy kept over a reload");
    }

    private static void SaveLoad()
    {
        // Saved as mixed and then changed, so only the loaded file can bring mixed back.
        Row("bot3").TargetMode = "mixed";
        Click("Luu roster");
        Check(_status.Text.StartsWith("Luu 4 actor -> "), "save status");
        Row("bot3").TargetMode = "monster_nearest";
        Click("Nap roster");
        Check(_status.Text == "Nap 4 actor tu roster TSV.", "load status");
        Check(Rows.Count == 4 && Row("bot3").TargetMode == "mixed" && Row("bot2").SpawnX == 100.12 && Row("bot2").Nick == "Kiem Khach", "rows");
    }

    private static void AddRemove()
    {
        Click("Them actor");
        Check(Rows.Count == 5 && Row("bot_new").Run && _status.Text.StartsWith("Them 1 actor moi"), "add");
        Edit("bot_new", "Account", "away");
        Edit("bot_new", "Name", "bot_x");
        Check(Row("bot_x").Account == "away", "account and name edited in the grid");
        Select("bot_x");
        Click("Xoa");
        Check(Rows.Count == 4 && _status.Text.StartsWith("Xoa 1 actor khoi roster"), "remove");
    }

    private static void Ticks()
    {
        Select("bot3");
        Click("Tick/bo");
        // Only bot3 should be ticked; the second click of Chon tat ca reverses the first.
        Check(Row("bot3").Run && Rows.Count(r => r.Run) == 1 && _status.Text.StartsWith("Da doi tick. Dang tick: 1 char"), "tick");
        Click("Chon tat ca");
        Check(Rows.All(r => r.Run) && _status.Text.StartsWith("Da TICK tat ca 4 char"), "tick all");
        Click("Chon tat ca");
        Check(!Rows.Any(r => r.Run) && _status.Text == "Da BO tick tat ca.", "untick all");
    }

    private static void SpawnStop()
    {
        // Picks the second TextBox outside the grid in control order, so reordering the form's
        // text boxes changes which field gets the value.
        Find<TextBox>(_form).Where(t => !_grid.Contains(t)).ElementAt(1).Text = "secret";   // not the grid's editing box
        Select("bot2", "bot2alt", "away1");
        Click("Tick/bo");
        // The bot clears a stale command file once it has logged in and started to hunt.
        var cmd = Path.Combine(Path.GetTempPath(), "ndbot", "bot2.cmd");
        Directory.CreateDirectory(Path.GetDirectoryName(cmd)!);
        // Written before Apply live, so the file already exists when the bot starts.
        File.WriteAllText(cmd, "");
        Click("Apply live");
        // Of the three selected rows, only bot2 is spawned; the other two land in the two skip
        // counts that the status names.
        Check(_status.Text.StartsWith("Apply live: trieu hoi 1/3 actor. Dang chay: 1.  Bo qua TRUNG ACC: 1.  Bo qua MAP CHUA BAT: 1."), "status");
        Check(Row("bot2").Status == "DANG CHAY" && Row("bot2alt").Status == "TRUNG ACC" && Row("away1").Status == "MAP TAT", "row status");
        // Taken before Dung, since Bots returns only the processes the manager still tracks.
        var bots = Bots();
        Wait(() => !File.Exists(cmd), 30000);
        Check(!File.Exists(cmd), "the bot reached its hunt");
        // Makes sure the bot is still running a while after it reached its hunt.
        Pump(2500);
        Check(Row("bot2").Status == "DANG CHAY", "still running");
        Select("bot2");
        Click("Dung");
        Check(_status.Text == "Da dung. Dang chay: 0." && Row("bot2").Status == "", "stop");
        Wait(() => bots.All(p => p.HasExited), 5000);
        Check(bots.Count == 1 && bots.All(p => p.HasExited), "the bot process ended");
    }

    private static void SpawnAllStopAll()
    {
        Click("Combat toan bo");
        Check(_status.Text.StartsWith("Combat toan bo: trieu hoi 2/4 actor. Dang chay: 2."), "status");
        Check(Row("bot2").Status == "DANG CHAY" && Row("bot3").Status == "DANG CHAY", "row status");
        var bots = Bots();
        Click("Dung tat ca");
        Wait(() => bots.All(p => p.HasExited), 5000);
        Check(Rows.All(r => r.Status == ""), "all stopped");
        Check(bots.Count == 2 && bots.All(p => p.HasExited), "the bot processes ended");
        // away1's map was down at the reload and has started since.
        var map7 = new TcpListener(IPAddress.Loopback, 25007);
        map7.Start();
        Click("Apply live");
        Check(Row("away1").Status == "DANG CHAY", "a map started after the reload");
        Click("Dung tat ca");
        map7.Stop();
    }

    /// <summary>
    /// Depth-first over all nested controls, each parent before its children.
    /// </summary>
    private static IEnumerable<T> Find<T>(Control c) where T : Control
    {
        foreach (Control k in c.Controls)
        {
            if (k is T t) yield return t;
            foreach (var x in Find<T>(k)) yield return x;
        }
    }

    /// <summary>The ndbot2 processes the manager started and still tracks.</summary>
    private static List<Process> Bots() =>
        ((Dictionary<string, Process>)typeof(MainForm).GetField("_running", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_form)).Values.Select(p => Process.GetProcessById(p.Id)).ToList();

    /// <summary>
    /// Single throws on a missing or repeated name, which fails the current step.
    /// </summary>
    private static ActorRow Row(string name) => Rows.Single(r => r.Name == name);

    private static void Select(params string[] names)
    {
        _grid.ClearSelection();
        foreach (DataGridViewRow v in _grid.Rows) v.Selected = names.Contains(((ActorRow)v.DataBoundItem).Name);
    }

    private static void Edit(string name, string prop, string value)
    {
        // The column is found by DataPropertyName, not by header text. The row index assumes the
        // grid shows the rows in the list's order.
        _grid.CurrentCell = _grid.Rows[Rows.IndexOf(Row(name))].Cells[_grid.Columns.Cast<DataGridViewColumn>().Single(c => c.DataPropertyName == prop).Index];
        // BeginEdit returns false for a read-only cell, which fails the step with "<prop>
        // editable".
        Check(_grid.IsCurrentCellInEditMode || _grid.BeginEdit(false), prop + " editable");
        _grid.EditingControl.Text = value;
        _grid.EndEdit();
    }

    private static void Click(string text)
    {
        Find<Button>(_form).Single(b => b.Text == text).PerformClick();
        // The pause lets messages queued by the click run before the checks.
        Pump(200);
    }

    private static void Pump(int ms)
    {
        var end = Environment.TickCount + ms;
        // Runs at least once, even when ms is zero.
        do { Application.DoEvents(); Thread.Sleep(20); } while (Environment.TickCount < end);
    }

    private static void Wait(Func<bool> done, int ms)
    {
        var end = Environment.TickCount + ms;
        while (!done() && Environment.TickCount < end) Pump(100);
    }

    private static bool PortOpen(int port)
    {
        // A completed connect means something is listening on the port.
        try { using (new TcpClient("127.0.0.1", port)) return true; }
        catch (SocketException) { return false; }
    }

    private static void Check(bool ok, string what)
    {
        // The status text is added to the message because most failures show up there first.
        if (!ok) throw new Exception(what + " | status: " + _status.Text);
    }

    private static void Run(string name, Action test)
    {
        // A failed step is counted and the next one still runs, on whatever state the failed one
        // left.
        try { test(); _pass++; Console.WriteLine("  ok   " + name); }
        catch (Exception e) { _fail++; Console.WriteLine("  FAIL " + name + ": " + e.Message); }
    }
}
