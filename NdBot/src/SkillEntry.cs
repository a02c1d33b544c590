namespace NdBot;

/// <summary>A skill the bot may cast, with its level.</summary>
public struct SkillEntry
{
    /// <summary>
    /// Level is 1-based; Program sets it to the learned step plus one.
    /// </summary>
    public int Id;
    public int Level;
}
