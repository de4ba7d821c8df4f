namespace Lordemex.SharedLogic.World;

/// <summary>地图环境特效的几何换算。</summary>
public static class WorldEnvironmentMath
{
    /// <summary>
    /// 排序层精灵：把节点 Y 下移 sortBiasPx（排序点落到特效底部附近），偏移量反向补偿，
    /// 画面位置不变（nodeY + offsetY == anchorY + pivotY）。
    /// </summary>
    public static (float nodeY, float offsetY) ComputeSortedSpriteAnchorAndOffsetY(float anchorY, float pivotY, int sortBiasPx)
    {
        float bias = Math.Max(0, sortBiasPx);
        return (anchorY + bias, pivotY - bias);
    }
}
