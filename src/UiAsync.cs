using System;
using Godot;

// UI 异步处理器的统一包装：
//   ① 入口禁用按钮（防连点）；
//   ② await 包 try/catch，失败记日志并给出反馈；
//   ③ finally 恢复按钮。
// 适用：信号/Godot 事件等不接受返回值的异步处理器。
public static class UiAsync
{
    /// <summary>包装 <c>async Task</c> 给 Godot 信号用：入口禁用按钮 / action 抛错兜底吞掉 / finally 恢复按钮。
    /// <code>btn.Pressed += () => UiAsync.Guard(btn, () => OnXxxAsync(), "操作名");</code>
    /// 对有返回值才需拿结果的 Task 方法不适用——那种在内部自行 try/catch。</summary>
    public static async void Guard(BaseButton btn, Func<System.Threading.Tasks.Task> action, string failCtx = "操作")
    {
        if (btn != null)
        {
            // A button that is already disabled means an earlier run is still in flight, so this
            // click is dropped and the action never starts.
            if (btn.Disabled) return;            // 入口禁用防连点（已禁用的直接不进）
            btn.Disabled = true;
        }
        try
        {
            // This is async void, so an exception escaping here would go to the synchronization
            // context instead of a caller, and the catch below keeps it in.
            await action();
        }
        catch (Exception ex)                     // 兜底，不让异常透出
        {
            GameLog.E($"[UiAsync] {failCtx} 失败 · {ex.GetType().Name}: {ex.Message}");
            Feedback.Emit(FeedbackEvent.Fail, failCtx, "操作失败,请重试");
        }
        finally
        {
            // The button may be freed while awaiting, so it is checked before re-enabling.
            if (btn != null && GodotObject.IsInstanceValid(btn)) btn.Disabled = false;
        }
    }
}
