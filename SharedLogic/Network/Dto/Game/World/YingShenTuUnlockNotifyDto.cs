/*
 * Unlock notice carrying the entry, whether its yin annotation is new, toast text and model
 * bindings.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class YingShenTuUnlockNotifyDto
{
    public YingShenTuEntryDto? Entry { get; set; }
    public bool IsYinAnnotationNew { get; set; }
    public string? ToastText { get; set; }
    public List<ModelBindingDto>? ModelBindings { get; set; }
}
