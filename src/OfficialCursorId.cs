/// <summary>
/// Mouse cursor ids in the order of OfficialCursorManager's catalogue; Apply(int) casts raw ids to it.
/// </summary>
public enum OfficialCursorId
{
    Hide,
    Normal,
    Edit,
    Press,
    TeamStop,
    Team,
    FriendStop,
    Friend,
    TradeStop,
    Trade,
    MagicStop,
    Magic,
    GiveStop,
    Give,
    AttackStop,
    Attack,
    ProtectStop,
    Protect,
    ItemStop,
    Item,
    CatchStop,
    Catch,
    Click,
    Resize,
    PointNpc,
}
