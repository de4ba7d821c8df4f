/*
 * Holds one command entry as a mutable data object, defaulting to a basic "attack" with empty
 * parameter, labels and target side, and zero rage cost.
 */
using Godot;
using Lordemex.Client.Battle.Data;
using Lordemex.SharedLogic.Network.Dto.Game;

public sealed class OfficialAutoCommandItem
{
    public string Cmd { get; set; } = "attack";
    public string Param { get; set; } = "";
    public string RawName { get; set; } = "";
    public string Category { get; set; } = "basic";
    public string DisplayLabel { get; set; } = "";
    public string TargetSide { get; set; } = "";   // "self"/"enemy"/空
    public int RageCost { get; set; } = 0;           // 战意消耗
    public string Desc { get; set; } = "";            // 悬停说明文本
}
