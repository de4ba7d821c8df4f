using System;
using Godot;
using DORSAREN.Client.Battle;

/// <summary>
/// 战斗 算式 集合。作 战斗 专属 数学层 之 静态 方法。
///
/// 调用 点 沿 子模块 限定 ：BattleFormulas.[方法名]()，不再 重复 复写。
/// </summary>
public static class BattleFormulas
{
    /// <summary>
    /// 由 src 点 至 dst 点 之 弧度（Atan2）。
    /// 两点 X 相等 时 直接 返回 ±PI/2（dst 在 下 取 正，否则 取 负）。
    /// </summary>
    public static float 取两点弧度(Vector2 src, Vector2 dst)
    {
        // When X is equal, Atan2 is skipped: dst below src gives PI/2, otherwise -PI/2, so equal
        // points yield -PI/2.
        if (Mathf.IsEqualApprox(dst.X, src.X))
        {
            return dst.Y > src.Y ? (float)Math.PI / 2 : -(float)Math.PI / 2;
        }
        return Mathf.Atan2(dst.Y - src.Y, dst.X - src.X);
    }

    /// <summary>
    /// 由 src 点 至 dst 点 之 角度（度）。0~360度 归一。
    /// </summary>
    public static float 取两点角度(Vector2 src, Vector2 dst)
    {
        float angle = Mathf.RadToDeg(Mathf.Atan2(dst.Y - src.Y, dst.X - src.X));
        if (angle < 0)
        {
            angle += 360;
        }
        return angle;
    }

    /// <summary>
    /// 角度 化 四象限 之 方向 编号（0/1/2/3）。
    /// 角度 0 归 3（IsZeroApprox 判定）。
    /// </summary>
    public static int 角度算四方向(float 角)
    {
        int num = 0;
        // Each range's upper bound overlaps the next by one (e.g. 90 passes only the first test),
        // so whole-degree boundaries go to the lower direction.
        if (角 > 0 && 角 < 91)
        {
            num = 0;
        }
        else if (角 > 90 && 角 < 181)
        {
            num = 1;
        }
        else if (角 > 180 && 角 < 271)
        {
            num = 2;
        }
        else if (角 > 270 || Mathf.IsZeroApprox(角))
        {
            // Angles from the 0–360 angle function start at 0; zero lands here rather than in
            // direction 0.
            num = 3;
        }
        return num;
    }

    /// <summary>
    /// 弧度 化 受击 偏移坐标（沿 弧度 反方向 偏移 dist）。
    /// </summary>
    public static Vector2 弧度算挨打偏移坐标(float jd, float dist)
    {
        // Example: jd = 0, dist = 10 gives (-10, 0), pointing opposite the angle.
        return new Vector2(-1f * dist * Mathf.Cos(jd), -1f * dist * Mathf.Sin(jd));
    }

    /// <summary>
    /// 由 target 位置、攻击者位置、偏移量 算 近战攻击坐标（4方向 分派）。
    /// </summary>
    public static Vector2 两点算近战攻击坐标(Vector2 target, Vector2 attacker, Vector2 offset)
    {
        // Angle is measured from the target toward the attacker, so the direction says which side
        // of the target the attacker stands on.
        float angle = 取两点角度(target, attacker);
        // Flooring makes the angle whole before the quadrant test, so 90.7 becomes 90 and falls
        // into direction 0.
        int direction = 角度算四方向((float)Math.Floor(angle));
        switch (direction)
        {
            case 0:
                return new Vector2(target.X + offset.X, target.Y + offset.Y);
            case 1:
                return new Vector2(target.X - offset.X + 5f, target.Y + offset.Y);
            case 2:
                return new Vector2(target.X - offset.X, target.Y - offset.Y);
            case 3:
                // The fixed +5 on X in case 1 and -8 on Y here apply only in these two directions.
                return new Vector2(target.X + offset.X, target.Y - offset.Y - 8f);
            default:
                return new Vector2(target.X + offset.X, target.Y + offset.Y);
        }
    }

    /// <summary>
    /// 阵营简化 之 近战攻击坐标：沿 阵营判定取代 4象限分派算式。
    ///
    /// 判定：
    ///   - 我方 攻击者（传 false）→ 沿 右下偏移（X +, Y +）
    ///   - 敌方 攻击者（传 true）→ 沿 左上偏移（X -, Y -）
    /// </summary>
    public static Vector2 阵营简化攻击坐标(Vector2 target, Vector2 attacker, Vector2 offset, bool casterIsEnemy)
    {
        if (casterIsEnemy)
        {
            // 敌方 攻击者 沿 左上 偏移
            return new Vector2(target.X - offset.X, target.Y - offset.Y);
        }
        // 我方 攻击者 沿 右下 偏移
        return new Vector2(target.X + offset.X, target.Y + offset.Y);
    }

    /// <summary>
    /// 由 战斗模型名 经 BattleUnitConfigRegistry 查 攻击 偏移量。
    /// </summary>
    public static Vector2 取攻击坐标调整(string modelKey)
    {
        return BattleUnitConfigRegistry.ResolveAttackOffset(modelKey);
    }
}
