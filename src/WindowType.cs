/// <summary>
/// Window ids by name, for WindowManager and UIManager calls that take an int id.
/// </summary>
public static class WindowType
{
    public const int ShopPanel = global::ShopPanel.WINDOW_ID;
    public const int OfficialMall = OfficialMallPanel.WINDOW_ID;
}
