/*
 * Converts official tile coordinates to internal top-down grid rows, clamping at row zero.
 */
namespace Lordemex.SharedLogic.World;

/// <summary>官方坐标（20px 一格，Y 自地图底部向上）与内部寻路坐标（Y 自顶部向下）的换算。</summary>
public static class OfficialMapCoordinates
{
    public const int TilePx = 20;

    public static (int X, int Y) ToInternalGrid(int worldHeightPx, int officialX, int officialY)
    {
        // Example: height 400px, officialY 3 gives floor((400 - 60) / 20) - 1 = 16.
        int y = (int)Math.Floor((worldHeightPx - officialY * (double)TilePx) / TilePx) - 1;
        return (officialX, Math.Max(0, y));
    }
}
