/// <summary>Window ids that some callers name through an enum instead of the panel's WINDOW_ID.</summary>
public enum WindowID
{
    BattleSandboxPanel = global::BattleSandboxPanel.WINDOW_ID,
}

public enum UIWindowId
{
    GongfaPanel = global::SkillPanel.WINDOW_ID,
}
