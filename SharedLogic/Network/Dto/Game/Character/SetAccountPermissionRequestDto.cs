/*
 * Carries an account id, a permission Key, an All flag and the Enabled value to set.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetAccountPermissionRequestDto
{
    public long TargetAccountId { get; set; }
    public string Key { get; set; } = "";
    public bool All { get; set; }
    public bool Enabled { get; set; }
}
