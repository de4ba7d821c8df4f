/*
 * Market search filter sent as plain ints and longs: Category, ItemKind and CoinFilter are codes,
 * Page selects a result page, and each Min and Max pair bounds a range, all defaulting to zero
 * when absent.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MarketBrowseRequestDto
{
    public int Category { get; set; }
    public int ItemKind { get; set; }
    public int CoinFilter { get; set; }
    public int Page { get; set; }
    public string? NameLike { get; set; }
    public int LevelMin { get; set; }
    public int LevelMax { get; set; }
    public long PriceMin { get; set; }
    public long PriceMax { get; set; }
    public int SkillNumMin { get; set; }
    public int SkillNumMax { get; set; }
    public int SlotsMin { get; set; }
    public int SlotsMax { get; set; }
}
