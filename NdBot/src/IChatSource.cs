namespace NdBot;

/// <summary>Supplies the lines the bot says after a kill and while idle.</summary>
public interface IChatSource
{
    string KillLine(ushort mobId, int killCount);
    string IdleLine();
}
