namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Payload of the <c>battle_music</c> op: action play / stop / restore, by id or by event.</summary>
public class BattleMusicOpPayload
{
    public string? Action { get; set; }
    public int MusicId { get; set; }
    public string? MusicEvent { get; set; }
    public bool? IsAdvanced { get; set; }
    public int FadeMs { get; set; }
    public bool Loop { get; set; } = true;
}
