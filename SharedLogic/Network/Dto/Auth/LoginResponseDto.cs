/*
 * Login reply that carries, beside the account id and session token, the starting state: map,
 * tiles, music, characters, party, pose, formations, permissions, inventory, storage and wallet.
 * Most parts are nullable, so readers must expect them absent.
 */
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.SharedLogic.Network.Dto.Auth;

public class LoginResponseDto
{
    public bool Success { get; set; }
    public long AccountId { get; set; }
    public string SessionToken { get; set; } = "";
    public bool IsFirstLogin { get; set; }
    public bool IsAdmin { get; set; }
    public RuntimeQueryLimitsDto? RuntimeQueryLimits { get; set; }
    public int CurrentMapId { get; set; }
    public MapTileManifestDto? TileManifest { get; set; }
    public MapBgmHandleDto? MapBgm { get; set; }
    public Dictionary<string, string>? CatalogVersions { get; set; }
    public List<CharacterDto>? Characters { get; set; }
    public PartyLayoutDto? PartyLayout { get; set; }
    /// <summary>
    /// PartyFormation, HudSkin and FollowTeammates have non-null defaults that remain when the
    /// sender omits these fields.
    /// </summary>
    public string PartyFormation { get; set; } = "普通";
    public string HudSkin { get; set; } = "现有";
    public bool FollowTeammates { get; set; } = true;
    public WorldPoseDto? WorldPose { get; set; }
    public Dictionary<string, int>? LearnedFormations { get; set; }
    public Dictionary<string, bool>? FeaturePermissions { get; set; }
    public InventoryDto? Inventory { get; set; }
    public StorageDto? Storage { get; set; }
    public WalletDto? Wallet { get; set; }
}
