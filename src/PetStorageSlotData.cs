/// <summary>
/// 宠物仓格子数据 · Panel 驱动 UI 层
///
/// 字段：
///   PetId        — 宠物 ID（0=空格）
///   Name         — 宠物名
///   Level        — 等级
///   Model        — 资源名
///   IsEmpty      — 空格标记（true = 格空）
///   IsMutated    — 异兽标记
///   AuthCode     — 口令（空 = 无）
///   IsAdvanced   — 进阶标记
/// </summary>
public sealed record PetStorageSlotData(
    long PetId,
    string Name,
    int Level,
    string Model,
    bool IsEmpty,
    bool IsMutated = false,
    string AuthCode = "",
    bool IsAdvanced = false)
{
    /// <summary>空格工厂</summary>
    public static PetStorageSlotData Empty() => new(0, "", 0, "", true);
}
