using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// 战斗脚本运行期单个战斗单位的只读快照。
/// </summary>
public sealed record WarScriptUnitSnapshot(
    int UnitId,
    int ShapeId,
    string Name,
    bool IsAllied,
    int Place,
    bool IsAlive,
    bool IsDefending,
    int ProtectTargetId,
    string CurrentAction,
    int LastDamageTaken,
    string LastSpokenText,
    bool HasRealModel,
    string ResolvedModelKey,
    IReadOnlyCollection<string> ActiveStatuses);
