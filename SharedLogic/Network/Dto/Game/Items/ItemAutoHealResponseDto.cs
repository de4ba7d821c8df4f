/*
 * Auto-heal result: success and reason, consumed entries and the heal as raw JsonElement values,
 * one character and a character list, pet entries and the storage state, all nullable.
 */
using System.Text.Json;

namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ItemAutoHealResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public List<JsonElement>? Consumed { get; set; }
    public JsonElement? Heal { get; set; }
    public CharacterDto? Character { get; set; }
    public List<CharacterDto>? Characters { get; set; }
    public List<AutoHealPetDto>? Pets { get; set; }
    public ItemStorageStateDto? State { get; set; }
}
