namespace Nd.Packets;

/// <summary>MOVE_MODE_* values for <see cref="MsgMove.Mode"/>.</summary>
public static class MoveMode
{
    public const int ReqMove = 0;
    public const int PlayerMove = 1;
    public const int CharacStop = 2;
    public const int Stop = 3;
    public const int LpsJumpReq = 10;
    public const int LpsJumpSuccess = 11;
    public const int GotoPos = 20;
    public const int SetSequence = 21;
    public const int Error = 30;
}

/// <summary>CHARAC_SEL_MODE_* — location tags sent in <see cref="MsgCharacSelectMode"/>.</summary>
public static class CharacSelMode
{
    public const int AtCity = 0;
    public const int AtSave = 1;
    public const int AtLast = 2;
    public const int WaitHelp = 3;
    public const int CancelWait = 4;
    public const int SpellRebirth = 5;
    public const int ItemUse = 6;
    public const int InCastle = 7;
}

/// <summary>STATE_CHANGE_MODE_* for <see cref="MsgStateChange.Mode"/>.</summary>
public static class StateChangeMode
{
    /// <summary>
    /// Each notice is its request plus 5, so 3 pairs with 8 and 4 pairs with 9.
    /// </summary>
    public const int PeaceReq = 3;       // switch to peace mode
    public const int BattleReq = 4;      // switch to battle mode
    public const int NoticePeace = 8;    // confirm peace mode
    public const int NoticeBattle = 9;   // confirm battle mode
}

/// <summary>_INVEN_* slot indices.</summary>
public static class InvSlot
{
    public const int Amor = 0;
    public const int Pants = 1;
    public const int Adae = 2;
    public const int Shoes = 3;
    public const int Cap = 4;
    public const int Mask = 7;
    public const int Weapon = 10;
    /// <summary>
    /// Slots below 25 are named singly, and the named ones are not contiguous.
    /// </summary>
    public const int PocketStart = 25;
    /// <summary>
    /// Valid slot indices run 0 to 149.
    /// </summary>
    public const int TotalCount = 150;
}
