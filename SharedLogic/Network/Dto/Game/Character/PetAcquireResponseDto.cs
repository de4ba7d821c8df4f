/*
 * Acquisition reply: success or reason, the refreshed inventory, the new pet's id and model, and
 * its model view and bindings.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetAcquireResponseDto
{
    public string? Reason { get; set; }
    public bool Success { get; set; }
    public InventoryDto? Inventory { get; set; }
    public string Model { get; set; } = "";
    public long PetId { get; set; }
    public ModelEntityViewDto? ModelView { get; set; }
    public List<ModelBindingDto>? ModelBindings { get; set; }
}
