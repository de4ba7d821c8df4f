/*
 * Opening the retired reward-draw panel attaches an empty node, logs a warning and, in a deferred
 * call, raises Finished without showing any UI. The panel and submit arguments are ignored, and
 * Dismiss frees the node.
 */
using System;
using System.Threading.Tasks;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Content;

namespace Lordemex.Client.ContentPlay;

/// <summary>旧 14 槽抽奖面板入口。方案 B 不再使用它抽奖。</summary>
public partial class ContentRewardDrawPanel : Node
{
    public bool IsOpen { get; private set; }

    public event Action Finished;

    public static ContentRewardDrawPanel Open(Node parent, ContentPanelShowDto panel, Func<ContentPanelSubmitDto, Task<ContentPanelSubmitRespDto>> submit)
    {
        var node = new ContentRewardDrawPanel { Name = "ContentRewardDrawPanel", IsOpen = true };
        parent.AddChild(node);
        GameLog.W("[ContentRewardDrawPanel] 旧 14 槽抽奖面板已停用，请通过 ContentPlayer 桥接 16 格 Scheme B 转盘");
        node.CallDeferred(MethodName.NotifyRetired);
        return node;
    }

    private void NotifyRetired()
    {
        // Makes Finished fire at most once, and not at all after Dismiss has cleared IsOpen.
        if (!IsOpen) return;
        IsOpen = false;
        Finished?.Invoke();
    }

    public void Dismiss()
    {
        IsOpen = false;
        if (IsInstanceValid(this) && !IsQueuedForDeletion()) QueueFree();
    }
}
