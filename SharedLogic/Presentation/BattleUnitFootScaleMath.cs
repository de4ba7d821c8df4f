namespace Lordemex.SharedLogic.Presentation;

public readonly record struct BattleUnitFootScaleResult(float PositionX, float PositionY, float ScaleX, float ScaleY);

/// <summary>Scaling a unit's drawn node about its foot point, so the foot stays where it stands.</summary>
public static class BattleUnitFootScaleMath
{
    /// <summary>
    /// The node's offset from the foot grows with the scale ratio: position (10, -40) at scale 1,
    /// scaled to 1.5 about foot (0, 0), moves to (15, -60). An axis whose old scale is 0 keeps its position.
    /// </summary>
    public static BattleUnitFootScaleResult ScaleAboutFoot(float positionX, float positionY, float scaleX, float scaleY,
        float newScaleX, float newScaleY, float footX, float footY)
    {
        float x = MathF.Abs(scaleX) > 1e-6f ? footX + (positionX - footX) * (newScaleX / scaleX) : positionX;
        float y = MathF.Abs(scaleY) > 1e-6f ? footY + (positionY - footY) * (newScaleY / scaleY) : positionY;
        return new BattleUnitFootScaleResult(x, y, newScaleX, newScaleY);
    }
}
