namespace NDBotWindows.ActorManager;

/// <summary>
/// Map names from mapnames.txt beside the exe, one "id name" per line ('#' starts a comment). Each
/// map's game server listens on 25000 + its id.
/// </summary>
public static class MapNames
{
    private static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, "mapnames.txt");
    private static readonly Dictionary<int, string> Names = Load();

    /// <summary>Where the names came from, for the status line.</summary>
    public static string Source => Names.Count > 0 ? $"{FilePath} ({Names.Count} map)" : "khong co mapnames.txt";

    /// <summary>"id name", or the bare id for a map the file does not name.</summary>
    public static string Text(int id) => Names.TryGetValue(id, out var n) ? $"{id} {n}" : id.ToString();

    public static int GsPort(int id) => 25000 + id;

    private static Dictionary<int, string> Load()
    {
        var d = new Dictionary<int, string>();
        if (!File.Exists(FilePath)) return d;
        foreach (var line in File.ReadAllLines(FilePath))
        {
            var t = line.Trim();
            int sp = t.IndexOfAny(new[] { ' ', '\t' });
            if (t.Length == 0 || t[0] == '#' || sp < 0 || !int.TryParse(t.Substring(0, sp), out int id)) continue;
            d[id] = t.Substring(sp + 1).Trim();
        }
        return d;
    }
}
