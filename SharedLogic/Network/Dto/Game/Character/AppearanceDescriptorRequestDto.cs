/*
 * Asks for appearance descriptor data for a model, using a JSON selection and a context. It covers
 * either one action, direction and loop slice or several BundleItems slices. Flags ask to list
 * actions or icons and mark owner or try-on preview requests.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AppearanceDescriptorRequestDto
{
    public long Uid { get; set; }
    public string? FetchSourceSha { get; set; }
    public bool ListIcons { get; set; }
    public string Model { get; set; } = "";
    public string SelectionJson { get; set; } = "";
    public string Context { get; set; } = "";
    public string Action { get; set; } = "";
    public int Direction { get; set; }
    public bool Loop { get; set; }
    public bool ListActions { get; set; }
    public int GarmentScope { get; set; }
    public int MountScope { get; set; }
    public bool IsOwner { get; set; }
    public bool TryOnPreview { get; set; }
    public AppearanceBundleSliceDto[]? BundleItems { get; set; }
    public string ChangedItem { get; set; } = "";
}
