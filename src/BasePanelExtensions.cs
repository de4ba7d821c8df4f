using Godot;

/// <summary>
/// BasePanel 扩展方法
/// </summary>
public static class BasePanelExtensions
{
    /// <summary>
    /// 获取面板的关闭请求回调（模拟面板标签页使用）
    /// </summary>
    public static System.Action GetCloseRequestedAction(this BasePanel panel)
    {
        // 返回一个调用面板 OnCloseRequested 事件的 Action
        return () =>
        {
            // 调用面板的 OnCloseRequested 事件
            var method = panel.GetType().GetMethod("OnCloseRequested",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // Looked up by name at call time, so a rename of OnCloseRequested or a panel lacking
            // it silently does nothing instead of failing.
            method?.Invoke(panel, null);
        };
    }
}
