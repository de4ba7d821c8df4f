namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentStealthEscapeDataDto
{
    public List<ContentStealthCoverDto> Covers { get; set; } = new();
    public List<ContentStealthGuardDto> Guards { get; set; } = new();
    public ContentStealthPointDto? Exit { get; set; }
}
