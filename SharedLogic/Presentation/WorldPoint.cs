namespace Lordemex.SharedLogic.Presentation;

public readonly record struct WorldPoint(float X, float Y)
{
    public double DistanceTo(WorldPoint other)
    {
        double dx = other.X - X, dy = other.Y - Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}

/// <summary>One key of a keyframed move: timeline tick and position.</summary>
public readonly record struct MoveKeyframe(int Tick, float X, float Y);
