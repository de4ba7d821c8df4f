/*
 * Full meridian picture for one character. It lists the available streams and schemes and marks
 * which stream, nodes and scheme are active. It also holds dan counters, with MeridianSchemeDto
 * and MeridianDanCostDto used inside it.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MeridianStateDto
{
    public bool Success { get; set; }
    public long CharacterId { get; set; }
    public string School { get; set; } = "";
    public int Level { get; set; }
    public int UnlockLevel { get; set; }
    public List<MeridianStreamDto> Streams { get; set; } = new();
    public string? ActiveStream { get; set; }
    public List<string> ActiveNodes { get; set; } = new();
    public int ActiveScheme { get; set; }
    public List<MeridianSchemeDto> Schemes { get; set; } = new();
    /// <summary>
    /// SpentDan, RefinedDan, MaxDan and FullDan are sent as separate values, and this type derives
    /// none of them from another.
    /// </summary>
    public int SpentDan { get; set; }
    public int RefinedDan { get; set; }
    public int MaxDan { get; set; }
    public bool FullDan { get; set; }
    /// <summary>下一颗丹的炼化条件；null 表示已满。</summary>
    public MeridianDanCostDto? NextDanCost { get; set; }
    public string? ErodedNode { get; set; }
}

public class MeridianSchemeDto
{
    public int Slot { get; set; }
    public string Name { get; set; } = "";
}

public class MeridianDanCostDto
{
    /// <summary>
    /// Index of the next dan, the level it requires, and whether it can be refined now.
    /// </summary>
    public int DanIndex { get; set; }
    public int RequiredLevel { get; set; }
    public bool CanRefine { get; set; }
}
