/*
 * Wraps the callback-based confirm modal in a task that completes once with the user's choice.
 */
using System.Threading.Tasks;
using DORSAREN.UI.OfficialKit;

/// <summary>异步二选一提示框：确认返回 true，取消或无法弹出返回 false。</summary>
public static class PopupNotice
{
    public static Task<bool> ShowChoiceAsync(string title, string message, string confirmText = "确 定")
    {
        // Continuations run asynchronously, so code after the await doesn't run inside the modal's
        // button callback.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var modal = OfficialModalHelper.ShowConfirm(title, message,
            () => tcs.TrySetResult(true),
            () => tcs.TrySetResult(false),
            confirmText);
        if (modal == null) tcs.TrySetResult(false);
        return tcs.Task;
    }
}
