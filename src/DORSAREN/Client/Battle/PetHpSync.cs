/*
 * Pushes pet health changes from load info and HP updates onto a battle entity. ApplyInitial sets
 * the starting values only for pet entities; ApplyHpUpdate turns the new HP into a damage or heal
 * amount and calls ApplyDeath once, on the drop to zero.
 */
namespace DORSAREN.Client.Battle;

/// <summary>
/// pet 气血同步 · 初始气血 / 气血变化（掉血、加血）/ 死亡。
/// </summary>
public static class PetHpSync
{
    public static void ApplyInitial(BattleUnitEntity entity, PetLoadInfo info)
    {
        if (entity is null || info == null)
        {
            GameLog.D($"[PetHpSync·ApplyInitial] WARN · entity={entity?.UnitName ?? "null"} info={info?.认证码 ?? "null"} · 跳");
            return;
        }
        if (!entity.IsPet)
        {
            GameLog.D("[PetHpSync·ApplyInitial] WARN · entity=" + entity.UnitName + " IsPet=false · 非 pet · 跳");
            return;
        }

        GameLog.D($"[PetHpSync·ApplyInitial] BEGIN · entity={entity.UnitName} 认证码='{info.认证码}' hp={info.气血}/{info.最大气血} mp={info.魔法}/{info.最大魔法} 愤怒={info.愤怒}");
        // Skipped for null arguments and for entities with IsPet false, but ApplyHpUpdate has no
        // IsPet check.
        entity.设置初始气血(info.气血, info.最大气血);
        GameLog.D($"[PetHpSync·ApplyInitial] DONE · entity={entity.UnitName} 气血={entity.气血}/{entity.最大气血}");
    }

    public static void ApplyHpUpdate(BattleUnitEntity entity, int currentHp, int maxHp)
    {
        if (entity is null)
        {
            GameLog.D("[PetHpSync·ApplyHpUpdate] WARN · entity null · 跳");
            return;
        }

        int oldHp = entity.气血;
        int oldMaxHp = entity.最大气血;
        int delta = currentHp - oldHp;
        GameLog.D($"[PetHpSync·ApplyHpUpdate] entity={entity.UnitName} hp {oldHp}→{currentHp} maxHp {oldMaxHp}→{maxHp} delta={delta}");

        // The difference picks the call and is passed as a positive amount: 30 to 0 gives
        // 设置掉血(30), and an unchanged value calls neither.
        if (delta < 0)
            entity.设置掉血(-delta);
        else if (delta > 0)
            entity.设置加血(delta);

        // Fires only on the transition from alive to dead, so repeated updates at 0 or below don't
        // repeat the death step.
        if (currentHp <= 0 && oldHp > 0)
            ApplyDeath(entity);
    }

    /// <summary>
    /// Logs the death and does nothing else; it returns quietly on a null entity.
    /// </summary>
    public static void ApplyDeath(BattleUnitEntity entity)
    {
        if (entity is null)
            return;
        GameLog.D($"[PetHpSync·ApplyDeath] entity={entity.UnitName} 气血={entity.气血} · 死亡 · 视觉沿 BattleUnitEntity._Process 死亡处理 切倒地动画");
    }
}
