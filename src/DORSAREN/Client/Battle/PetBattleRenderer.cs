/*
 * Turns a summoned pet's load info into a battle entity and works out where it spawns. BuildEntity
 * fills identity and position fields and offsets the hit position by side, while
 * ResolveSpawnPosition maps the pet's 1-based slot onto the side's five formation points.
 */
using System;
using Godot;

namespace DORSAREN.Client.Battle;

/// <summary>
/// RC14：pet 战斗 Renderer · 把已召出的 pet（PetLoadInfo）渲染为 BattleUnitEntity。
/// </summary>
public static class PetBattleRenderer
{
    public static BattleUnitEntity BuildEntity(PetLoadInfo info, int unitNumber, Vector2 position, bool isEnemy)
    {
        GameLog.D($"[PetBattleRenderer·BuildEntity] BEGIN · pet 名称='{info.名称}' 模型='{info.模型}' 认证码='{info.认证码}' position={position} isEnemy={isEnemy}");

        // InstanceId falls back to 认证码 when InstanceId is empty; weapon keys are always empty for
        // pets, and HomePosition starts equal to the spawn position.
        var entity = new BattleUnitEntity
        {
            UnitName = info.名称,
            UnitNumber = unitNumber,
            InstanceId = !string.IsNullOrEmpty(info.InstanceId) ? info.InstanceId : info.认证码,
            IsEnemy = isEnemy,
            IsPet = true,
            ModelKey = info.模型,
            DataModel = info.模型,
            WeaponKey = string.Empty,
            SecondaryWeaponKey = string.Empty,
            Position = position,
            HomePosition = position,
            FormationSlot = info.位置,
            Name = new StringName($"Pet_{unitNumber}_{info.名称}"),
        };
        // RC14：挨打坐标 offset（敌方 +60+28 / 己方 -60-28 · 沿原案 _shiBu.pet_zb）
        entity.挨打坐标 = isEnemy
            ? position + new Vector2(60, 28)
            : position - new Vector2(60, 28);

        GameLog.D($"[PetBattleRenderer·BuildEntity] DONE · UnitName='{entity.UnitName}' UnitNumber={entity.UnitNumber} " +
                  $"InstanceId='{entity.InstanceId}' IsPet={entity.IsPet} ModelKey='{entity.ModelKey}' " +
                  $"Position={entity.Position} HomePosition={entity.HomePosition} 挨打坐标={entity.挨打坐标}");
        return entity;
    }

    /// <summary>
    /// Maps 位置 to a 0..4 index: 1..5 give 0..4, 6..10 subtract 5 (7 gives 1), 0 or below gives 0,
    /// and larger values clamp to 4 (12 gives 11, then 6, then 4). An index beyond the formation
    /// array yields Vector2.Zero.
    /// </summary>
    public static Vector2 ResolveSpawnPosition(PetLoadInfo info, BattleFormation.FormationData formation, bool isEnemy)
    {
        // RC14：pet 召出位置 = 队形位置（_位置 字段 1-5 · 已换算索引）
        int slotIdx = Math.Max(0, info.位置 - 1);
        if (slotIdx >= 5) slotIdx -= 5;
        slotIdx = Math.Clamp(slotIdx, 0, 4);

        // RC14：formation 数组真实 index 0..4（≠ 文档 1-5 · 沿用 BattleScene 主路径）
        Vector2 pos = isEnemy
            ? (slotIdx < formation.Enemy.Length ? formation.Enemy[slotIdx] : Vector2.Zero)
            : (slotIdx < formation.Ally.Length ? formation.Ally[slotIdx] : Vector2.Zero);

        GameLog.D($"[PetBattleRenderer·ResolveSpawnPosition] info.位置={info.位置} slot={slotIdx} isEnemy={isEnemy} → {pos}");
        return pos;
    }
}
