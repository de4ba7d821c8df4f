/*
 * Present is zero, so a default value reads as present.
 */
namespace DORSAREN.Network;

/// <summary>物理文件存在性探测结果：只有 ConfirmedMissing 才可当作缺失处理。</summary>
public enum PhysicalFilePresenceProbeResult
{
    Present = 0,
    ConfirmedMissing,
    InaccessibleOrTransient,
}
