/*
 * Turns server-sent client hints into battle feedback on the client. Render only checks a
 * Dictionary hint for the animation, sound, effect and full-screen keys, and writes a debug log
 * line for each key it finds. RenderIntercept reads a JsonElement object and handles three parts
 * in order: it starts the protector's move toward the protected unit, spawns each listed spell
 * effect at an anchor position, and plays each listed sound. Neither method keeps state between
 * calls; besides its arguments, each uses only the shared BattleSoundManager instance.
 */
using System.Collections.Generic;
using System.Text.Json;
using Godot;

namespace Lordemex.Client.Battle.Visual;

/// <summary>客户端 ClientHint 渲染调度
///
/// - 全屏特效的真渲染由 BattleScene._HandleFullScreenSkill 负责 · 本类 Render 仅做日志
/// - 字段（HintJSON）：动画 / 音效 / 特效 / 全屏特效
/// - RenderIntercept 负责拦截组的位移、特效与音效
/// </summary>
public static class ClientHintRenderer
{
    /// <summary>总调度 · 客户端收到 ClientHint Dictionary 时仅做日志；
    /// 全屏特效渲染归 BattleScene._HandleFullScreenSkill</summary>
    public static void Render(Dictionary<string, object>? clientHint, Node? caster, Node? target, string subType)
    {
        // A null hint writes one log line with the sub type and ends the call.
        if (clientHint == null)
        {
            GameLog.D($"[ClientHintRenderer·SKIP] clientHint null · sub={subType}");
            return;
        }
        // 动画 part
        if (clientHint.TryGetValue("动画", out var animObj))
        {
            GameLog.D($"[ClientHintRenderer·动画] sub={subType} 动画字段就绪(完整接通归后续 IC)");
        }
        // 音效 part
        if (clientHint.TryGetValue("音效", out var audioObj))
        {
            GameLog.D($"[ClientHintRenderer·音效] sub={subType} 音效字段就绪(完整接通归后续 IC)");
        }
        // 特效 part
        if (clientHint.TryGetValue("特效", out var fxObj))
        {
            GameLog.D($"[ClientHintRenderer·特效] sub={subType} 特效字段就绪(完整接通归后续 IC)");
        }
        // 全屏特效 part（真渲染归 BattleScene._HandleFullScreenSkill）
        if (clientHint.TryGetValue("全屏特效", out var screenObj))
        {
            // A key whose value is null gives an empty name through the ?? fallback and is not
            // logged; any other value is logged by its ToString text.
            var effectName = screenObj?.ToString() ?? string.Empty;
            if (!string.IsNullOrEmpty(effectName))
            {
                GameLog.D($"[ClientHintRenderer·全屏特效] effect='{effectName}' · 真渲染归 BattleScene._HandleFullScreenSkill(已就位)");
            }
        }
    }
    /// <summary>拦截组 client_hint 渲染
    ///
    /// - 位移 part · 保护方按 JSON 步长 + 动作移向被保护方
    /// - 特效 part · foreach BattleEffectPlayer.SpawnSpellAt(scene, pos, name)
    /// - 音效 part · 公共=true → BattleSoundManager.PlayCommonSound · 否 → PlayActionSound(modelKey, name)
    ///
    /// 任一 part 缺失或格式不符 → 跳过</summary>
    public static void RenderIntercept(BattleScene scene, BattleUnitEntity? protectorEnt, BattleUnitEntity? targetEnt, object? interceptObj)
    {
        // All four inputs must be non-null. Any null is logged and returns before the JSON is
        // read.
        if (interceptObj == null || scene == null || protectorEnt == null || targetEnt == null)
        {
            GameLog.D($"[ClientHintRenderer·RenderIntercept·SKIP] 入参 null · interceptObj={(interceptObj == null ? "null" : "OK")} protector={protectorEnt?.UnitNumber} target={targetEnt?.UnitNumber}");
            return;
        }
        // Only a JsonElement of Object kind is handled; any other type only logs its type name.
        // The three parts are independent, so a missing or wrongly typed section skips just that
        // part.
        if (interceptObj is JsonElement obj && obj.ValueKind == JsonValueKind.Object)
        {
            // 位移
            if (obj.TryGetProperty("位移", out var shift) && shift.ValueKind == JsonValueKind.Object)
            {
                // The step defaults to 10 when the step key is missing or is not a number.
                var step = 10;
                if (shift.TryGetProperty("步长_像素帧", out var s) && s.ValueKind == JsonValueKind.Number)
                    step = s.GetInt32();
                // An empty action is still passed on; the log shows it as "<沿当前>".
                var action = string.Empty;
                if (shift.TryGetProperty("动作", out var a) && a.ValueKind == JsonValueKind.String)
                    action = a.GetString() ?? string.Empty;
                // The destination is the target's global position, read once at the moment of this
                // call.
                var destCenter = targetEnt.GlobalPosition;
                protectorEnt.开启保护(destCenter, step, action);
                GameLog.D($"[ClientHintRenderer·RenderIntercept·位移] 沿 JSON 步长={step} action='{(string.IsNullOrEmpty(action) ? "<沿当前>" : action)}' dest=({destCenter.X:F0},{destCenter.Y:F0})");
            }
            // 特效 · BattleEffectPlayer.SpawnSpellAt(scene, pos, name) · anchor 默认 self
            if (obj.TryGetProperty("特效", out var effects) && effects.ValueKind == JsonValueKind.Array)
            {
                foreach (var f in effects.EnumerateArray())
                {
                    // Entries that are not objects, and entries without a non-empty string name,
                    // are skipped.
                    if (f.ValueKind != JsonValueKind.Object) continue;
                    var fxName = f.TryGetProperty("名称", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : "";
                    if (string.IsNullOrEmpty(fxName)) continue;
                    // anchor · self(保护方脚下) · target(被保护目标脚下) · 默认 self
                    var anchor = f.TryGetProperty("锚点", out var an) && an.ValueKind == JsonValueKind.String ? an.GetString() ?? "self" : "self";
                    // Only the exact string "target" anchors at the target. Any other value,
                    // including a missing anchor, uses the protector's position.
                    var pos = anchor == "target" ? targetEnt.GlobalPosition : protectorEnt.GlobalPosition;
                    // 偏移 · 默认无偏置 · JSON 可单独指定 偏移_x / 偏移_y
                    if (f.TryGetProperty("偏移_y", out var offY) && offY.ValueKind == JsonValueKind.Number) pos.Y += offY.GetInt32();
                    if (f.TryGetProperty("偏移_x", out var offX) && offX.ValueKind == JsonValueKind.Number) pos.X += offX.GetInt32();
                    BattleEffectPlayer.SpawnSpellAt(scene, pos, fxName);
                    GameLog.D($"[ClientHintRenderer·RenderIntercept·特效] name='{fxName}' anchor={anchor} pos=({pos.X:F0},{pos.Y:F0})");
                }
            }
            // 音效 · 公共/角色区分
            if (obj.TryGetProperty("音效", out var sounds) && sounds.ValueKind == JsonValueKind.Array)
            {
                foreach (var s in sounds.EnumerateArray())
                {
                    if (s.ValueKind != JsonValueKind.Object) continue;
                    var sName = s.TryGetProperty("名称", out var sn) && sn.ValueKind == JsonValueKind.String ? sn.GetString() ?? "" : "";
                    // 公共 counts only when it is the JSON literal true. A string "true" or the
                    // number 1 selects the model sound instead.
                    var common = s.TryGetProperty("公共", out var scm) && scm.ValueKind == JsonValueKind.True;
                    if (string.IsNullOrEmpty(sName)) continue;
                    if (common)
                    {
                        // If no BattleSoundManager instance exists, the ?. operator skips
                        // playback, but the log line is still written.
                        BattleSoundManager.Instance?.PlayCommonSound(sName);
                        GameLog.D($"[ClientHintRenderer·RenderIntercept·音效·公共] name='{sName}'");
                    }
                    else
                    {
                        // A null ModelKey is passed as an empty string.
                        BattleSoundManager.Instance?.PlayActionSound(protectorEnt.ModelKey ?? string.Empty, sName);
                        GameLog.D($"[ClientHintRenderer·RenderIntercept·音效·模型] modelKey='{protectorEnt.ModelKey}' name='{sName}'");
                    }
                }
            }
        }
        else
        {
            GameLog.D($"[ClientHintRenderer·RenderIntercept·SKIP] interceptObj 非 JsonElement Object · type={interceptObj.GetType().Name}");
        }
    }
}
