namespace Lordemex.SharedLogic.Character.Data;

public class PlayerData
{
    public PlayerData(string accountId, string playerName)
    {
        AccountId = accountId;
        PlayerName = playerName;
    }

    public string AccountId { get; set; }
    public string PlayerName { get; set; }
    /// <summary>
    /// List order is the party order. GetParty returns this same list, not a copy.
    /// </summary>
    public List<CharacterData> Characters { get; set; } = new();
    public long Silver { get; set; }
    public long XianYu { get; set; }

    /// <summary>The player's characters in party order.</summary>
    public IEnumerable<CharacterData> GetParty() => Characters;
}
