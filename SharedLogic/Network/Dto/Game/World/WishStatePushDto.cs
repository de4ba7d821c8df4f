/*
 * Wish state snapshot: an auto-open modal flag, the active gameplay id, banner text and the list
 * of tracks.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class WishStatePushDto
{
    public bool AutoOpenModal { get; set; }
    public string? ActiveGameplayId { get; set; }
    public string? StatusBannerZh { get; set; }
    public List<WishTrackOptionDto> Tracks { get; set; } = new();
}
