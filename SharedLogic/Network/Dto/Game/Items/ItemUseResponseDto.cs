/*
 * Result of using an item; Heal stays a raw JsonElement, so its layout is not fixed by this type
 * and must be inspected when read.
 */
using System.Text.Json;

namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ItemUseResponseDto
{
    public JsonElement? Heal { get; set; }
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public CharacterDto? Character { get; set; }
    public ItemStorageStateDto? State { get; set; }
    public Dictionary<string, int>? LearnedFormations { get; set; }
}
