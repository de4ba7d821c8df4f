namespace Lordemex.SharedLogic.Network.Dto.Content;

public class WorldActorAppearanceDto
{
    public double Opacity { get; set; }
    public bool? Transparent { get; set; }
    public string? WalkAnime { get; set; }
    public string? StepAnime { get; set; }
    public bool ResetPattern { get; set; }
}
