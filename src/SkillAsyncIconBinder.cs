/*
 * Passes a skill cell, with its optional icon key, dimmed flag and load callback, unchanged to
 * OfficialSkillIconLoader.BindSkillCell and returns that call's result.
 */
using System.Runtime.CompilerServices;
using Godot;

// 技能图标绑定：包 OfficialSkillIconLoader.BindSkillCell。
public static class SkillAsyncIconBinder
{
    internal static ClassicSkillCell Attach(ClassicSkillCell cell, string iconKey = null,
        bool dimmed = false, System.Action<Texture2D> onLoaded = null)
        => OfficialSkillIconLoader.BindSkillCell(cell, iconKey, dimmed, onLoaded);
}
