namespace Lordemex.SharedLogic.Network.Dto.Dialogue;

/// <summary>排队中传送请求的值快照（连接代次、权威顺序号、是否重载、目标场景与实例）。</summary>
public readonly record struct QueuedTeleportProbe(long ConnectionGen, long AuthorityOrderSeq, bool ReloadScene, int SceneId, long InstanceOwnerId);
