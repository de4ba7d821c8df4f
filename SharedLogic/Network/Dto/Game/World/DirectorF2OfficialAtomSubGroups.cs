/*
 * Fixed list of nine sub-group keys, so reordering or inserting an entry moves every group that
 * comes after it.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>官服单原子演武的子分组（列表按此顺序排列）。</summary>
public static class DirectorF2OfficialAtomSubGroups
{
    public static readonly IReadOnlyList<string> OrderedKeys = new[]
    {
        "合集速览", "镜头切景", "幕帘对白", "演员调度", "特效播片", "音轨后期", "光影着色器", "官服粒子", "战演与交互",
    };
}
