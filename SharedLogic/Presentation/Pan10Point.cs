namespace Lordemex.SharedLogic.Presentation;

public readonly record struct Pan10Point(float X, float Y)
{
    public double DistanceTo(Pan10Point other)
    {
        double dx = other.X - X, dy = other.Y - Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}

/// <summary>One key of a keyframed move: timeline tick and position.</summary>
public readonly record struct Pan10MoveKeyframe(int Tick, float X, float Y);
