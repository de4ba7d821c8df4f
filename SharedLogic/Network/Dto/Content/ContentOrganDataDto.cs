/*
 * Every member is nullable, so a sender may omit any of them; Schema stays an unparsed JsonElement
 * for the reader to interpret.
 */
using System.Text.Json;

namespace Lordemex.SharedLogic.Network.Dto.Content;

/// <summary>机关/小游戏参数；Schema 为玩法自定的 JSON 对象。</summary>
public class ContentOrganDataDto
{
    public string? Title { get; set; }
    public string? Hint { get; set; }
    public string? WdfKey { get; set; }
    public JsonElement? Schema { get; set; }
}
