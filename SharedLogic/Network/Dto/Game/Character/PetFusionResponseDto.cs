/*
 * Fusion reply: DouDou and LingDou returned, and the new pet's id, model and storage page. It also
 * carries refreshed inventory and storage, and the pet's model view and bindings.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetFusionResponseDto
{
    public bool Success { get; set; }
    public int ReturnDouDou { get; set; }
    public int ReturnLingDou { get; set; }
    public int StoragePageIndex { get; set; }
    public string ResultModel { get; set; } = "";
    public InventoryDto? Inventory { get; set; }
    public PetStorageStateDto? PetStorage { get; set; }
    public long NewPetId { get; set; }
    public string? Reason { get; set; }
    public ModelEntityViewDto? ModelView { get; set; }
    public List<ModelBindingDto>? ModelBindings { get; set; }
}
