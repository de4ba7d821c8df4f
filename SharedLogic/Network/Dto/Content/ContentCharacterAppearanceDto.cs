/*
 * Character look for content views: model name, model view, raw JSON keyed by equipment slot
 * number, and a wardrobe JSON string.
 */
using Lordemex.SharedLogic.Network.Dto.Game;
using System.Text.Json;

namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentCharacterAppearanceDto
{
    public string? Model { get; set; }
    public ModelEntityViewDto? ModelView { get; set; }
    public Dictionary<int, JsonElement>? EquipmentSlots { get; set; }
    public string? OfficialWardrobeJson { get; set; }
}
