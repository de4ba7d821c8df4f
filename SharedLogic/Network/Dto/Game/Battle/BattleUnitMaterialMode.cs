namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>The unit shader's <c>material_mode</c> uniform (4 is the grey mode MovieActorNode sets).</summary>
public enum BattleUnitMaterialMode
{
    None = 0,
    Tint = 1,
    Flash = 2,
    Pulse = 3,
    Grey = 4,
}
