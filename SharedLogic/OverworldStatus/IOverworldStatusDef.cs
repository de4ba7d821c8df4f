namespace Lordemex.SharedLogic.OverworldStatus;

/// <summary>跑图状态定义。Description 可含 {剩余时间} / {储量} 占位；IconRef 形如 item:&lt;道具id&gt;。</summary>
public interface IOverworldStatusDef
{
    string Name { get; }
    string Description { get; }
    string IconRef { get; }
    StatusDurationModel DurationModel { get; }
}
