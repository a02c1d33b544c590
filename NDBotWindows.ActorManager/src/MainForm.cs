/*
 * Runs a Windows Forms grid that lists game characters read from SQL Server (or a saved TSV
 * roster) and launches one ndbot2.exe process per chosen row, passing that row's account,
 * character, policy, target mode, position and map on the command line. Rows live in a binding
 * list shown by the grid, and launched processes are tracked in a dictionary keyed by character
 * name. A 2-second timer and the grid's formatting handler read that dictionary to colour rows and
 * update their Bot status. Before a batch is launched, rows are filtered by whether their map's
 * game-server port answers a TCP probe, with results cached per map, and by account so that only
 * one row per account is launched.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Text;
using Microsoft.Data.SqlClient;

namespace NDBotWindows.ActorManager;

/// <summary>
/// Auto-combat manager: spawns one ndbot2 per SQL-Server character and keeps each running
/// (Run toggleable per row).
/// </summary>
public class MainForm : Form
{
    private const string MSSQL = "Server=localhost;Database=ND_GAME_0;Integrated Security=true;TrustServerCertificate=true;";
    private static readonly string ROOT = AppContext.BaseDirectory;
    private static readonly string BOTEXE = Path.Combine(ROOT, "ndbot2.exe");
    private static readonly string ROSTER_TSV = Path.Combine(ROOT, "roster.tsv");

    /// <summary>
    /// Bound to the grid as its data source, so adding or removing rows here updates the grid
    /// directly.
    /// </summary>
    private readonly BindingList<ActorRow> _rows = new();
    /// <summary>
    /// Keyed by character name, not by row, so a row that is reloaded from SQL keeps its link to
    /// the process it already started. Entries for bots that exited on their own stay here until
    /// they are killed or replaced.
    /// </summary>
    private readonly Dictionary<string, Process> _running = new();
    /// <summary>
    /// Map id to whether its GS port answered. It stays valid only until the next MarkMapsDown
    /// clears it; a spawn batch drops the maps that were down.
    /// </summary>
    private readonly Dictionary<int, bool> _gsUp = new();
    private readonly DataGridView _grid = new();
    private readonly TextBox _host = new TextBox { Text = "127.0.0.1", Width = 110 };
    private readonly TextBox _pwd = new TextBox { Text = "", Width = 70 };
    private readonly CheckBox _portByMap = new CheckBox { Text = "GS port theo Map (25000+id)", AutoSize = true, Checked = false, Padding = new Padding(6, 4, 0, 0) };
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 2000 };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
    private Font _bold = default!;
    private static readonly string[] PARTY = { "Lang nhan", "Cai Bang", "Beegoong", "Thieu Lam", "Nockrim", "Vo Dang", "Ma giao" };
    private static readonly string[] POLICIES = { "tanker_melee", "ranged_kite", "healer_support", "pk_assassin", "berserker" };
    private static readonly string[] TARGETS = { "monster_nearest", "monster_weakest", "player_nearest", "target_uid", "mixed" };

    private static readonly Color INK = Color.FromArgb(0x00, 0x20, 0xA0);       // dark blue: running bot
    private static readonly Color MAPON = Color.FromArgb(0xC6, 0xEF, 0xCE);     // xanh: map do GS dang mo

    public MainForm()
    {
        Text = "NDBot_Windows — Actor Manager (SQL to Actor)";
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Width = 1370;
        Height = 660;
        StartPosition = FormStartPosition.CenterScreen;

        _portByMap.Checked = true;
        // The handle check keeps a change made before the form is shown from probing ports or
        // touching the status bar; after that, each toggle clears the status line and probes
        // again.
        _portByMap.CheckedChanged += (_, _) => { if (IsHandleCreated) { _status.Text = ""; MarkMapsDown(); } };

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 68, Padding = new Padding(6, 6, 6, 2), WrapContents = true };

        void Add(Control c) => top.Controls.Add(c);

        // Adds a button to the top panel in call order, so the panel's last child is always the
        // button just created, which the Tag assignment below relies on.
        void Btn(string text, EventHandler on, Color? bg = null, int w = 92)
        {
            var b = new Button { Text = text, Width = w, Height = 26 };
            if (bg.HasValue) b.BackColor = bg.Value;
            b.Click += on;
            Add(b);
        }

        // SELECT COUNT(*) only - never run the roster query from this button.
        Btn("Test SQL", (_, _) => TestSql(), null, 74);
        // The tooltip loop later in the constructor turns any string Tag on a top-panel control
        // into its tooltip.
        top.Controls[top.Controls.Count - 1].Tag =
            "CHI DEM so nhan vat — bam \"Lam moi\" moi NAP danh sach vao bang.";

        Add(new Label { Text = "Host:", AutoSize = true, Padding = new Padding(6, 6, 0, 0) });
        Add(_host);
        Add(new Label { Text = "Pass:", AutoSize = true, Padding = new Padding(6, 6, 0, 0) });
        Add(_pwd);
        Add(_portByMap);
        Btn("Lam moi", (_, _) => LoadRoster(), null, 72);
        Btn("Combat toan bo", (_, _) => SpawnAll(), Color.LightGreen, 110);
        Btn("Apply live", (_, _) => SpawnSelected(), Color.PaleGreen, 82);
        Btn("Dung", (_, _) => StopSelected(), null, 60);
        Btn("Dung tat ca", (_, _) => StopAll(), Color.MistyRose, 90);
        Btn("Chon tat ca", (_, _) => ToggleAllRun(), null, 92);
        Btn("Tick/bo", (_, _) => ToggleRun(), null, 66);
        Btn("Them actor", (_, _) => AddActor(), null, 86);
        Btn("Xoa", (_, _) => RemoveSelected(), null, 54);
        Btn("Lay vi tri SQL", (_, _) => LoadRoster(), null, 100);
        Btn("Luu roster", (_, _) => SaveRosterTsv(), null, 84);
        Btn("Nap roster", (_, _) => LoadRosterTsv(), null, 84);
        Btn("Mo thu muc", (_, _) => OpenFolder(), null, 88);

        _grid.Dock = DockStyle.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = true;
        _grid.AutoGenerateColumns = false;
        _grid.EditMode = DataGridViewEditMode.EditOnEnter;
        BuildColumns();
        _grid.DataSource = _rows;
        // Falls back to the form's font when the grid has no default cell font.
        _bold = new Font(_grid.DefaultCellStyle.Font ?? Font, FontStyle.Bold);

        // Running bots in dark blue + bold; the map cell turns green when its GS is listening.
        _grid.CellFormatting += (_, e) =>
        {
            // Formatting can fire for header cells or stale indices, so anything outside the bound
            // rows is ignored.
            if (e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count) return;
            if (_grid.Rows[e.RowIndex].DataBoundItem is not ActorRow r) return;
            bool run = IsRunning(r.Name);
            bool up = MapUpCached(r);                                    // GS of its map is listening
            // Colour is chosen per row and applied to every cell in it: running rows take the blue
            // ink, rows whose map counts as up are black, and the rest are grey.
            e.CellStyle.ForeColor = run ? INK : (up ? Color.Black : Color.Gray);
            if (run) e.CellStyle.Font = _bold;
            if (up && _grid.Columns[e.ColumnIndex].DataPropertyName == "MapText")
            {
                e.CellStyle.BackColor = MAPON;       // map do
                e.CellStyle.Font = _bold;
                if (!run) e.CellStyle.ForeColor = Color.FromArgb(0x00, 0x61, 0x00);
            }
        };

        // Every tick compares each row's Status with whether its process is still alive; see
        // RefreshRunState.
        _poll.Tick += (_, _) => RefreshRunState();
        _poll.Start();

        var tt = new ToolTip();
        foreach (Control c in top.Controls) if (c.Tag is string tip) tt.SetToolTip(c, tip);
        foreach (DataGridViewColumn c in _grid.Columns)
            if (c.DataPropertyName == "MapText")
                c.ToolTipText = "Map dang dung = cot `zone` trong SQL (ND_V01_CurBasicInfo). Ten map doc tu mapnames.txt.";
        tt.SetToolTip(_portByMap, "Server Windows: moi zone 1 GS port (25000 + id map, vd zone 19 -> 25019).");

        // The fill grid is added before the docked top panel and status label, so in WinForms dock
        // order it takes the space the other two leave.
        Controls.Add(_grid);
        Controls.Add(top);
        Controls.Add(_status);
        // The roster loads only once the form is loading, so the grid and status label already
        // exist when LoadRoster writes to them.
        Load += (_, _) => LoadRoster();
        // Closing the window kills every bot this form started.
        FormClosing += (_, _) => StopAll();
    }

    private void BuildColumns()
    {
        void Combo(string name, string prop, string[] items, int w)
        {
            var c = new DataGridViewComboBoxColumn { HeaderText = name, DataPropertyName = prop, Width = w, FlatStyle = FlatStyle.Flat };
            foreach (var it in items) c.Items.Add(it);
            _grid.Columns.Add(c);
        }
        void Check(string name, string prop, int w)
        {
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = name, DataPropertyName = prop, Width = w });
        }
        // Run is the only editable check column; it decides which rows Apply live launches.
        Check("Goi", "Run", 44);
        Col("Bot", "Status", 92);
        Col("Acc#", "AccUid", 44);
        // Account and Name are left editable (the last argument false); the other text columns are
        // read-only.
        Col("Account", "Account", 90, false);
        Col("Name", "Name", 100, false);
        Col("Nick", "Nick", 90);
        Col("Phai", "Party", 80);
        Col("Cls", "ClassId", 40);
        Col("Grd", "ClassGrade", 40);
        Col("Sex", "Sex", 40);
        Col("Map", "MapText", 165);
        Col("SpawnX", "SpawnX", 70);
        Col("SpawnZ", "SpawnZ", 70);
        Col("Lvl", "Level", 44);
        // Combo columns offer fixed choices, and the selected string is passed unchanged as
        // --policy or --targetmode.
        Combo("Policy", "Policy", POLICIES, 120);
        Combo("Target mode", "TargetMode", TARGETS, 130);
    }

    private void TestSql()
    {
        // SELECT COUNT(*) - fast, only reports the count; the
        // full roster is only loaded by LoadRoster ("Lam moi").
        try
        {
            using var c = new SqlConnection(MSSQL);
            c.Open();
            using var cmd = new SqlCommand("SELECT COUNT(*) FROM ND_V01_Charac WHERE delete_flag=0", c);
            _status.Text = $"SQL Server ND_GAME_0 OK — {cmd.ExecuteScalar()} nhan vat.";
        }
        catch (Exception ex)
        {
            _status.Text = "SQL loi: " + ex.Message;
            return;
        }
        // Appended only on success; the failure path returns early so the error text stays alone.
        _status.Text += "  (chi DEM — bam \"Lam moi\" de nap danh sach). Ten map: " + MapNames.Source;
    }

    private void LoadRoster()
    {
        // Reads live from SQL Server ND_GAME_0: name, nickname, party, class, level + current zone/x/z.
        try
        {
            // Settings the user set in the grid (Policy, TargetMode, Run) are carried across a
            // reload by matching character name; if two old rows share a name, the later one wins.
            var cur = new Dictionary<string, ActorRow>();
            foreach (var r in _rows) cur[r.Name] = r;
            _rows.Clear();
            foreach (var row in LoadMsSql())
            {
                if (cur.TryGetValue(row.Name, out var old))
                {
                    row.Policy = old.Policy;
                    row.TargetMode = old.TargetMode;
                    row.Run = old.Run;
                }
                // Status is recomputed from the process table rather than copied, so a reload
                // shows only bots that are really alive.
                row.Status = _running.TryGetValue(row.Name, out var p) && !p.HasExited ? "DANG CHAY" : "";
                _rows.Add(row);
            }
            _status.Text = $"Nap {_rows.Count} actor tu SQL Server ND_GAME_0 " +
                           $"(vi tri hien tai: zone/x/z trong SQL). {MapSummary()} Dang chay: {CountRunning()}.";
            // Runs after the status text is set, since it appends the lists of up and down maps to
            // it.
            MarkMapsDown();
        }
        catch (Exception ex)
        {
            _status.Text = "Nap roster loi: " + ex.Message;
        }
    }

    private List<ActorRow> LoadMsSql()
    {
        var list = new List<ActorRow>();
        using var c = new SqlConnection(MSSQL);
        c.Open();
        // Zone, x, z and level are wrapped in ISNULL, so characters with no position or state row
        // come back as map 0 at (0,0), level 0, and the reader below can convert them without a
        // DBNull check.
        const string sql = "SELECT c.unique_id, c.user_id, c.chr_name, c.chr_nic, c.party, c.class, c.class_grade, c.sex, " +
                           "       ISNULL(b.zone,0), ISNULL(b.x,0), ISNULL(b.z,0), ISNULL(s.inner_level,0) " +
                           "FROM ND_V01_Charac c " +
                           "LEFT JOIN ND_V01_CurBasicInfo b ON b.unique_id = c.unique_id " +
                           "LEFT JOIN ND_V01_CharacState  s ON s.unique_id = c.unique_id " +
                           "WHERE c.delete_flag = 0 " +
                           "ORDER BY c.unique_id";
        using var cmd = new SqlCommand(sql, c);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Party is an index into PARTY; for example 2 becomes "Beegoong", while an index
            // outside the array, such as 9, is shown as the number "9".
            int party = r.IsDBNull(4) ? 0 : Convert.ToInt32(r[4]);
            list.Add(new ActorRow
            {
                AccUid = r.IsDBNull(0) ? 0 : Convert.ToInt32(r[0]),
                Account = r.IsDBNull(1) ? "" : r[1].ToString()!.Trim(),
                Name = r.IsDBNull(2) ? "" : r[2].ToString()!.Trim(),
                Nick = r.IsDBNull(3) ? "" : r[3].ToString()!.Trim(),
                Party = party >= 0 && party < PARTY.Length ? PARTY[party] : party.ToString(),
                ClassId = r.IsDBNull(5) ? 0 : Convert.ToInt32(r[5]),
                ClassGrade = r.IsDBNull(6) ? 0 : Convert.ToInt32(r[6]),
                Sex = r.IsDBNull(7) ? 0 : Convert.ToInt32(r[7]),
                MapId = Convert.ToInt32(r[8]),
                SpawnX = Math.Round(Convert.ToDouble(r[9]), 2),
                SpawnZ = Math.Round(Convert.ToDouble(r[10]), 2),
                Level = Convert.ToInt32(r[11]),
            });
        }
        return list;
    }

    // Probe each loaded map's GS port once. Rows whose map GS is down show "MAP TAT".
    // Result is cached in _gsUp so the per-row repaint stays free of socket I/O.
    private void MarkMapsDown()
    {
        // Clearing first means maps no longer in the roster drop out, and each map still present
        // is probed once, since the ContainsKey check below skips repeats.
        _gsUp.Clear();
        var host = _host.Text.Trim();
        foreach (var r in _rows)
        {
            // Map 0 (no position row) is never probed and always counts as up.
            if (r.MapId <= 0 || _gsUp.ContainsKey(r.MapId)) continue;
            _gsUp[r.MapId] = PortOpen(host, MapNames.GsPort(r.MapId));
        }
        var down = new List<string>();
        var up = new List<string>();
        foreach (var kv in _gsUp)
            (kv.Value ? up : down).Add($"{MapNames.Text(kv.Key)} ({MapNames.GsPort(kv.Key)})");
        // Only blank or "MAP TAT" statuses are rewritten, so "DANG CHAY", "TRUNG ACC" and similar
        // states are kept.
        foreach (ActorRow r in _rows)
            if (r.Status == "MAP TAT" || r.Status == "")
                r.Status = MapUpCached(r) ? "" : "MAP TAT";
        _grid.Refresh();
        if (up.Count > 0) _status.Text += "  MAP DANG MO: " + string.Join(", ", up) + ".";
        if (down.Count > 0) _status.Text += "  Map chua bat: " + string.Join(", ", down) + ".";
    }

    /// <summary>
    /// Used for painting only, so it never probes: a map with no cached answer counts as down, and
    /// it ignores the port-by-map checkbox.
    /// </summary>
    private bool MapUpCached(ActorRow r) => r.MapId <= 0 || (_gsUp.TryGetValue(r.MapId, out var u) && u);

    // True when spawning this bot makes sense: filter off, or its map's GS port is listening
    // (evaluated on demand for maps not probed yet).
    private bool MapReady(ActorRow r)
    {
        // With the checkbox off, or for map 0, every row is allowed to launch without a probe.
        if (!_portByMap.Checked || r.MapId <= 0) return true;
        if (!_gsUp.TryGetValue(r.MapId, out var up))
        {
            // The answer is stored, so later rows on the same map in one batch reuse it instead of
            // probing again.
            up = PortOpen(_host.Text.Trim(), MapNames.GsPort(r.MapId));
            _gsUp[r.MapId] = up;
        }
        return up;
    }

    private string MapSummary()
    {
        var cnt = new Dictionary<int, int>();
        // Counts rows per map id, for example three rows in zone 19 and one in zone 0 give two
        // entries, 19→3 and 0→1, each shown with MapNames.Text and an "x" count.
        foreach (ActorRow r in _rows) { cnt.TryGetValue(r.MapId, out var c); cnt[r.MapId] = c + 1; }
        if (cnt.Count == 0) return "";
        var sb = new StringBuilder("Map: ");
        var first = true;
        foreach (var kv in cnt)
        {
            if (!first) sb.Append(", ");
            first = false;
            sb.Append(MapNames.Text(kv.Key)).Append(" x").Append(kv.Value);
        }
        return sb.Append('.').ToString();
    }

    /// <summary>
    /// Copies the list so that SpawnList and the account switching in Spawn never walk the live
    /// binding list they may change.
    /// </summary>
    private void SpawnAll() => SpawnList(new List<ActorRow>(_rows), "Combat toan bo");

    // Apply live uses TICKED rows (Goi column), each with its own
    // Policy/targetmode/spawnXZ/account/character.
    // If nothing is ticked, falls back to the rows highlighted in the grid.
    private void SpawnSelected()
    {
        var list = new List<ActorRow>();
        foreach (ActorRow r in _rows) if (r.Run) list.Add(r);
        if (list.Count == 0)
        {
            foreach (DataGridViewRow v in _grid.SelectedRows)
                if (v.DataBoundItem is ActorRow r) list.Add(r);
        }
        if (list.Count == 0)
        {
            MessageBox.Show("Chua tick char nao o cot \"Goi\" (va cung chua chon dong nao).",
                            "Apply live", MessageBoxButtons.OK, MessageBoxIcon.Information);
            _status.Text = "Apply live: chua tick char nao o cot \"Goi\".";
            return;
        }
        SpawnList(list, "Apply live");
    }

    private void SpawnList(List<ActorRow> rows, string what)
    {
        // Two bots sharing one account corrupt each other, so dedupe by account:
        // the first row of an account wins unless a later one is ticked and it isn't.
        var byAcc = new Dictionary<string, ActorRow>(StringComparer.OrdinalIgnoreCase);
        var skipped = new List<string>();
        var downSkipped = new List<string>();
        // A map found down before this batch is probed again: its GS may have started since.
        foreach (var k in _gsUp.Where(kv => !kv.Value).Select(kv => kv.Key).ToList()) _gsUp.Remove(k);
        foreach (ActorRow r in rows)
        {
            if (string.IsNullOrEmpty(r.Name)) continue;
            // Off-map bot: its GS isn't listening — spawning would just die, so skip cleanly.
            if (!MapReady(r))
            {
                r.Status = "MAP TAT";
                downSkipped.Add($"{r.Name}: GS {MapNames.GsPort(r.MapId)} cua {MapNames.Text(r.MapId)} chua bat");
                continue;
            }
            // A null account is treated as empty, so all rows without an account share one key and
            // only one of them launches.
            var acc = r.Account ?? "";
            if (byAcc.TryGetValue(acc, out var prev))
            {
                // Ticked row wins within the same account.
                var skip = r.Run && !prev.Run ? prev : r;
                if (skip == prev) byAcc[acc] = r;
                skip.Status = "TRUNG ACC";
                skipped.Add(skip.Name + ": trung tai khoan '" + acc + "'");
            }
            else
            {
                byAcc[acc] = r;
            }
        }
        int spawned = 0;
        foreach (ActorRow r in byAcc.Values)
            if (Spawn(r)) spawned++;
        _grid.Refresh();
        var msg = new StringBuilder($"{what}: trieu hoi {spawned}/{rows.Count} actor. Dang chay: {CountRunning()}.");
        if (skipped.Count > 0) msg.Append($"  Bo qua TRUNG ACC: {skipped.Count}.");
        if (downSkipped.Count > 0) msg.Append($"  Bo qua MAP CHUA BAT: {downSkipped.Count}.");
        _status.Text = msg.ToString();
        // A batch that launches nothing shows a dialog with every skip reason, so the cause is
        // visible even when the status line is cut off.
        if (spawned == 0)
        {
            // Surface WHY nothing launched.
            var why = new List<string>(downSkipped);
            why.AddRange(skipped);
            MessageBox.Show(why.Count > 0 ? string.Join(Environment.NewLine, why)
                                          : "Khong trieu hoi duoc actor nao.",
                            what, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        else if (skipped.Count + downSkipped.Count > 0)
            _status.Text += "  (" + string.Join("; ", downSkipped.Concat(skipped)) + ")";
    }

    // Launches ndbot2 for one row with its account, character, policy, target mode and SQL spawn XZ.
    private bool Spawn(ActorRow r)
    {
        if (string.IsNullOrEmpty(r.Name)) return false;
        // A process that has already exited does not block a relaunch; its old Process object is
        // disposed when the new one replaces it.
        if (_running.TryGetValue(r.Name, out var v) && !v.HasExited) return false;   // already live

        // One client per account: stop any other running row of the same account first.
        foreach (ActorRow u in _rows)
        {
            if (ReferenceEquals(u, r) || string.IsNullOrEmpty(u.Name)) continue;
            if (!string.Equals(u.Account, r.Account, StringComparison.OrdinalIgnoreCase)) continue;
            if (_running.TryGetValue(u.Name, out var up) && !up.HasExited)
            {
                KillByName(u.Name);
                u.Status = "da doi sang " + r.Name;
            }
        }
        try
        {
            var args = new StringBuilder();
            args.Append("--host=").Append(QuoteArg(_host.Text.Trim()));
            args.Append(" --account=").Append(QuoteArg(r.Account));
            args.Append(" --password=").Append(QuoteArg(_pwd.Text.Trim()));
            args.Append(" --character=").Append(QuoteArg(r.Name));
            args.Append(" --policy=").Append(QuoteArg(r.Policy));
            args.Append(" --targetmode=").Append(QuoteArg(r.TargetMode));
            // Invariant culture keeps the decimal point a dot, whatever the Windows regional
            // settings are.
            args.Append(" --spawnx=").Append(r.SpawnX.ToString(CultureInfo.InvariantCulture));
            args.Append(" --spawnz=").Append(r.SpawnZ.ToString(CultureInfo.InvariantCulture));
            args.Append(" --map=").Append(r.MapId);
            if (_portByMap.Checked && r.MapId > 0)
            {
                var port = MapNames.GsPort(r.MapId);
                // Probed again right before launch even though SpawnList checked the map, because
                // a GS can stop between the two checks; that row then gets a status message and is
                // not launched.
                if (!PortOpen(_host.Text.Trim(), port))
                {
                    _status.Text = $"{r.Name}: GS {port} cua map {MapNames.Text(r.MapId)} KHONG bat -> bo qua (bat map do bang Start9D.bat).";
                    return false;
                }
                args.Append(" --gsport=").Append(port);
            }
            // Always passed with 0, whatever the row holds.
            args.Append(" --holdsec=0");
            var psi = new ProcessStartInfo(BOTEXE, args.ToString())
            {
                UseShellExecute = false,
                CreateNoWindow = false,
                WorkingDirectory = ROOT,
            };
            var p = Process.Start(psi);
            // Disposes the exited process object left over from an earlier run of this character,
            // if any, before the dictionary entry is replaced.
            v?.Dispose();
            _running[r.Name] = p!;
            r.Status = "DANG CHAY";
            return true;
        }
        catch (Exception ex)
        {
            _status.Text = "Loi trieu hoi " + r.Name + ": " + ex.Message;
            return false;
        }
    }

    // Quotes a value so it stays one argument on the bot's command line.
    private static string QuoteArg(string? s)
    {
        s ??= "";
        // Values with no space, tab or quote are returned as they are; backslashes alone need no
        // escaping there.
        if (s.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return s;
        var sb = new StringBuilder("\"");
        int bs = 0;
        foreach (char ch in s)
        {
            // Backslashes are counted rather than written, because how many to emit depends on
            // whether a quote follows them.
            if (ch == '\\') { bs++; continue; }
            // Before a quote, the pending backslashes are doubled and one more escapes the quote,
            // so say "hi" becomes "say \"hi\"".
            if (ch == '"') { sb.Append('\\', bs * 2 + 1).Append('"'); bs = 0; continue; }
            sb.Append('\\', bs).Append(ch);
            bs = 0;
        }
        // Trailing backslashes are doubled so they do not escape the closing quote; for example
        // C:\my dir\ becomes "C:\my dir\\".
        sb.Append('\\', bs * 2).Append('"');
        return sb.ToString();
    }

    private void StopSelected()
    {
        foreach (DataGridViewRow row in _grid.SelectedRows)
            if (row.DataBoundItem is ActorRow r) Kill(r);
        _grid.Refresh();
        _status.Text = $"Da dung. Dang chay: {CountRunning()}.";
    }

    /// <summary>
    /// Also used on form closing, so it checks for a window handle before refreshing the grid.
    /// </summary>
    private void StopAll()
    {
        // Snapshot keys before KillByName mutates the dictionary.
        foreach (var name in new List<string>(_running.Keys))
            KillByName(name);
        // Every row is cleared, including "TRUNG ACC" or "MAP TAT" marks, not only rows that were
        // running.
        foreach (ActorRow r in _rows) r.Status = "";
        if (IsHandleCreated) _grid.Refresh();
    }

    private void Kill(ActorRow r) { KillByName(r.Name); r.Status = ""; }

    private void KillByName(string name)
    {
        if (_running.TryGetValue(name, out var p))
        {
            // Kill(true) also ends the bot's child processes; errors, for example from a process
            // that exits between the check and the kill, are ignored so the entry is still removed
            // and disposed.
            try { if (!p.HasExited) p.Kill(true); } catch { }
            _running.Remove(name);
            p.Dispose();
        }
    }

    private static bool PortOpen(string host, int port)
    {
        // Quick probe with a short wait: does the GS have this port listening?
        try
        {
            using var t = new System.Net.Sockets.TcpClient();
            var ar = t.BeginConnect(host, port, null, null);
            // Waits at most 300 ms; a timeout, a refused connection or any exception (such as an
            // unresolvable host) all count as closed. On timeout the client is disposed by the
            // using, which drops the pending connect.
            bool ok = ar.AsyncWaitHandle.WaitOne(300) && t.Connected;
            if (ok) t.EndConnect(ar);
            return ok;
        }
        catch { return false; }
    }

    private int CountRunning()
    {
        int n = 0;
        foreach (Process p in _running.Values) if (!p.HasExited) n++;
        return n;
    }

    private bool IsRunning(string name) => !string.IsNullOrEmpty(name) && _running.TryGetValue(name, out var p) && !p.HasExited;

    /// <summary>
    /// Only the "DANG CHAY" status is changed in either direction: a live bot gets it, and a row
    /// that had it but whose process exited becomes "DA THOAT". Rows stopped through Kill are
    /// already removed from the table and cleared, so they stay blank.
    /// </summary>
    private void RefreshRunState()
    {
        bool changed = false;
        foreach (ActorRow r in _rows)
        {
            bool live = IsRunning(r.Name);
            if (live && r.Status != "DANG CHAY") { r.Status = "DANG CHAY"; changed = true; }
            else if (!live && r.Status == "DANG CHAY") { r.Status = "DA THOAT"; changed = true; }
        }
        // The grid is repainted only when some status changed, to avoid a full redraw every two
        // seconds.
        if (changed) _grid.Refresh();
    }

    private void ToggleRun()
    {
        foreach (DataGridViewRow row in _grid.SelectedRows)
            if (row.DataBoundItem is ActorRow r) r.Run = !r.Run;
        _grid.Refresh();
        _status.Text = $"Da doi tick. Dang tick: {CountRun()} char (Apply live se trieu hoi dung nhung char nay).";
    }

    private int CountRun()
    {
        int n = 0;
        foreach (ActorRow r in _rows) if (r.Run) n++;
        return n;
    }

    private void ToggleAllRun()
    {
        // Works as a toggle: if every row is ticked they are all unticked, otherwise all are
        // ticked. With an empty roster nothing changes.
        bool all = _rows.Count > 0 && CountRun() == _rows.Count;
        foreach (ActorRow r in _rows) r.Run = !all;
        _grid.Refresh();
        _status.Text = all ? "Da BO tick tat ca." : $"Da TICK tat ca {_rows.Count} char (Apply live se trieu hoi nhung char nay).";
    }

    private void RemoveSelected()
    {
        // Selected rows are gathered first, because removing items from the bound list while
        // walking SelectedRows would change that collection.
        var list = new List<ActorRow>();
        foreach (DataGridViewRow row in _grid.SelectedRows)
            if (row.DataBoundItem is ActorRow r) list.Add(r);
        foreach (ActorRow r in list)
        {
            // The row's bot is stopped before the row goes, so no process is left in the table
            // without a row to show it.
            KillByName(r.Name);
            _rows.Remove(r);
        }
        _status.Text = $"Xoa {list.Count} actor khoi roster (khong dung DB).";
    }

    private void AddActor()
    {
        // New row with defaults; the user can rename/re-account it afterwards.
        var r = new ActorRow { Account = "bot", Name = "bot_new", Nick = "bot_new", Party = PARTY[0], Policy = "tanker_melee", TargetMode = "monster_nearest", Run = true };
        _rows.Add(r);
        _status.Text = "Them 1 actor moi (sua Account/Name/Policy roi Apply live).";
    }

    // ---------- TSV roster ----------

    private void SaveRosterTsv()
    {
        try
        {
            // Overwrites the file each time; numbers use the invariant culture so ParseD reads
            // them back the same.
            using var w = new StreamWriter(ROSTER_TSV, false, Encoding.UTF8);
            w.WriteLine("# accUid\taccount\tname\tnick\tparty\tclass\tgrade\tsex\tmap\tspawnX\tspawnZ\tlevel\tpolicy\ttargetMode\thidden");
            foreach (var r in _rows)
                w.WriteLine($"{r.AccUid}\t{r.Account}\t{r.Name}\t{r.Nick}\t{r.Party}\t{r.ClassId}\t{r.ClassGrade}\t{r.Sex}\t{r.MapId}\t{r.SpawnX.ToString(CultureInfo.InvariantCulture)}\t{r.SpawnZ.ToString(CultureInfo.InvariantCulture)}\t{r.Level}\t{r.Policy}\t{r.TargetMode}\t{(r.Run ? 1 : 0)}");
            _status.Text = $"Luu {_rows.Count} actor -> {ROSTER_TSV}";
        }
        catch (Exception ex) { _status.Text = "Luu roster loi: " + ex.Message; }
    }

    private void LoadRosterTsv()
    {
        try
        {
            if (!File.Exists(ROSTER_TSV)) { _status.Text = "Chua co " + ROSTER_TSV; return; }
            // The grid is emptied before the file is read, so a read error partway leaves only the
            // rows parsed so far. Loaded rows start with no status until the timer marks any that
            // are still running.
            _rows.Clear();
            foreach (var line in File.ReadAllLines(ROSTER_TSV))
            {
                if (line.Length == 0 || line[0] == '#') continue;
                var f = line.Split('\t');
                // Lines with fewer than twelve fields are skipped; policy, target mode and the Run
                // flag (fields 13–15) are optional and keep the row's defaults when missing.
                if (f.Length < 12) continue;
                var r = new ActorRow
                {
                    AccUid = ParseI(f[0]), Account = f[1], Name = f[2], Nick = f[3], Party = f[4],
                    ClassId = ParseI(f[5]), ClassGrade = ParseI(f[6]), Sex = ParseI(f[7]), MapId = ParseI(f[8]),
                    SpawnX = ParseD(f[9]), SpawnZ = ParseD(f[10]), Level = ParseI(f[11]),
                };
                if (f.Length > 12) r.Policy = f[12];
                if (f.Length > 13) r.TargetMode = f[13];
                if (f.Length > 14) r.Run = ParseI(f[14]) != 0;
                _rows.Add(r);
            }
            _status.Text = $"Nap {_rows.Count} actor tu roster TSV.";
        }
        catch (Exception ex) { _status.Text = "Nap roster TSV loi: " + ex.Message; }
    }

    private void OpenFolder()
    {
        // The trailing backslash of the base directory is trimmed before the path is passed to
        // Explorer; any failure to start it is ignored.
        try { Process.Start(new ProcessStartInfo("explorer.exe", ROOT.TrimEnd('\\')) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Bad or empty text parses as 0, so a damaged TSV field becomes zero rather than stopping the
    /// load.
    /// </summary>
    private static int ParseI(string s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;
    private static double ParseD(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0.0;

    // ---------- small UI helpers ----------

    private void Col(string name, string prop, int w, bool ro = true)
    {
        // Text columns are read-only unless a caller passes false, as Account and Name do.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = name, DataPropertyName = prop, Width = w, ReadOnly = ro });
    }
}
