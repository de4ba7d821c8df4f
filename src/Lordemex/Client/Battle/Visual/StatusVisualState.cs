/*
 * Runtime visual state for one status on a unit, pairing its effect player with turns, shield,
 * stacks and offset; 动画 starts as null! and must be assigned before use.
 */
using System.Collections.Generic;

namespace Lordemex.Client.Battle.Visual;

/// <summary>单位身上一个状态的运行时视觉状态。</summary>
public sealed class StatusVisualState
{
    public BattleEffectPlayer 动画 { get; set; } = null!;
    public float? 加速 { get; set; }
    public int 回合 { get; set; }
    public int 护盾值 { get; set; }
    public int 层数 { get; set; }
    public int 来源技能Id { get; set; }
    public List<(string, int)>? 护盾分量 { get; set; }
    public bool 永久 { get; set; }
    public Dictionary<string, string>? Fields { get; set; }
    public bool Cp { get; set; } = true;
    public Godot.Vector2 Py { get; set; } = Godot.Vector2.Zero;
}
