/*
 * Carries one part's item key and its optional list of preset names.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>敦煌部件的预设方案：Part 为 1 起的部件位，Names 为各方案名（值写作 "Item:序号"）。</summary>
public class OfficialDunhuangPresetDto
{
    public int Part { get; set; }
    public string Item { get; set; } = "";
    public string[]? Names { get; set; }
}
