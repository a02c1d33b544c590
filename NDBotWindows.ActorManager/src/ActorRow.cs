/*
 * Holds one roster character's settings and state as plain settable properties for the grid to
 * bind. Every string starts empty except Policy and TargetMode, which start as "tanker_melee" and
 * "monster_nearest". MapText is recomputed from MapId through MapNames on every read.
 */
namespace NDBotWindows.ActorManager;

/// <summary>One character of the roster, as the grid binds it.</summary>
public class ActorRow
{
    public bool Run { get; set; }
    public string Status { get; set; } = "";
    public int AccUid { get; set; }
    public string Account { get; set; } = "";
    public string Name { get; set; } = "";
    public string Nick { get; set; } = "";
    public string Party { get; set; } = "";
    public int ClassId { get; set; }
    public int ClassGrade { get; set; }
    public int Sex { get; set; }
    public int MapId { get; set; }
    public string MapText => MapNames.Text(MapId);
    public double SpawnX { get; set; }
    public double SpawnZ { get; set; }
    public int Level { get; set; }
    public string Policy { get; set; } = "tanker_melee";
    public string TargetMode { get; set; } = "monster_nearest";
}
