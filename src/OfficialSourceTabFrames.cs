/*
 * Pure helpers for tab buttons: a size merge rule and a state machine that maps an action to a new
 * state, selected flag and frame. Apply never changes the frame to one the asset cannot supply.
 */
using System;

// 按标志替换尺寸：1 只取请求宽度，2 只取请求高度，否则请求值为 0 时沿用当前值。
public static class OfficialSourceTabFrames
{
    /// <summary>
    /// Example: flag 0, current (100,40), requested (0,60) gives (100,60).
    /// </summary>
    public static (int W, int H) Resize(int flag, (int W, int H) current, (int W, int H) requested) =>
        flag == 1 ? (requested.W, current.H) :
        flag == 2 ? (current.W, requested.H) :
        (requested.W == 0 ? current.W : requested.W, requested.H == 0 ? current.H : requested.H);

    // 状态：0 普通/2 悬停/3 按下/4 禁用。
    // 帧：0 普通/1 按下/2 悬停/3 禁用/4 悬停已选；资产帧数不足时保留原帧。
    public static (int State, bool Selected, int Frame) Apply(int count, int state, bool selected,
        int previous, string action)
    {
        int frame = previous;
        // required is the minimum frame count the change needs; with count 3, Set(4,5) leaves the
        // frame unchanged.
        void Set(int value, int required) { if (count >= required) frame = value; }
        void Select(bool value)
        {
            // A disabled tab keeps its selection unchanged.
            if (state == 4) return;
            selected = value;
            if (value) Set(4, 5);
            else if (state == 2) Set(2, 3);
            else Set(0, 4);
        }
        switch (action)
        {
            case "enter":
            case "leave":
            {
                if (state == 4) break;
                int next = action == "enter" ? 2 : 0;
                if (next != state)
                {
                    state = next;
                    if (state == 2)
                    {
                        if (!selected) Set(2, 3);
                    }
                    else if (selected) Set(4, 5);
                    else Set(0, 4);
                }
                break;
            }
            case "down":
                // The pressed frame shows only for an unselected tab that is not already pressed
                // or disabled.
                if (state != 3 && state != 4 && !selected) Set(1, 2);
                if (state != 4) state = 3;
                break;
            case "up":
                // Release toggles selection; if the tab ends up unselected, the pointer is still
                // over it, so the hover frame is used.
                Select(!selected);
                if (!selected) Set(2, 3);
                break;
            case "select": Select(true); break;
            case "unselect": Select(false); break;
            case "disable": Set(3, 4);
                state = 4; break;
            // Enable resets to frame 0 and state 0 regardless of count, but keeps the selected
            // flag.
            case "enable": frame = 0; state = 0; break;
            default: throw new ArgumentException($"Untranslated source tab action: {action}");
        }
        return (state, selected, frame);
    }
}
