/*
 * Node data sent inside MeridianStreamDto.Nodes: display text, an optional icon alias or path, and
 * the node's DanCost.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>经脉图上的一个穴位：Z 为层（1..9），X 为该层内的列。</summary>
public class MeridianNodeDto
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Desc { get; set; } = "";
    public string? IconAlias { get; set; }
    public string? IconPath { get; set; }
    public int Z { get; set; }
    public int X { get; set; }
    public int DanCost { get; set; }
}
