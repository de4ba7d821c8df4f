/*
 * Draws a floating damage number as one sprite per digit, using layout, timing and keyframe data
 * parsed from server-provided JSON. Preload fills a static cache once. Spawn hands that cache to a
 * new node at the unit and lays out the digit sprites. _Process then moves each digit along the
 * keyframe curve, with a delay per digit, until the lifetime ends and the node frees itself.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Globalization;using System.Text.Json;using Godot; namespace Lordemex.Client.Battle.Visual;
/// <summary>官服伤害数字：按下发的官服资源与关键帧曲线，在单位头顶逐位生成跳动的伤害数字。</summary>
public partial class OfficialDamageNumber : Node2D
{
    private sealed record Key(int Frame,float Y);private sealed record Data(int Fps,int Life,int Delay,int Wait,int HalfWidth,int Spacing,int OffsetY,Key[] Keys,WasAnimCache.Entry Image,string SourceSha);
    private static Data? _cached;private Data? _data;private double _frame;private readonly List<(Sprite2D Sprite,Vector2 Origin)> _digits=new();
    /// <summary>
    /// Does nothing once a cache exists. With no JSON it returns and leaves the cache null, so a
    /// later call tries again. A digit image that fails to decode throws instead.
    /// </summary>
    public static void Preload() { if(_cached!=null){return;}var json=BattleVisualCache.Common?.DamageNumberJson;if(string.IsNullOrWhiteSpace(json)){return;}using var doc=JsonDocument.Parse(json);var root=doc.RootElement;var image=root.GetProperty("image");var sha=image.GetProperty("sha256").GetString()??"";var path=string.IsNullOrEmpty(sha)?"":(OfficialAssetLibrary.Describe(sha).AssetPath is {Length:>0} p?p:"client/assets/官服原始/"+sha+".sp");var entry=string.IsNullOrEmpty(path)?null:WasAnimCache.GetOrDecodeSkillFx(path);if(entry==null||!entry.IsValid){throw new System.IO.InvalidDataException("官服数字原件解码失败："+sha);}_cached=new(root.GetProperty("axis_fps").GetInt32(),root.GetProperty("life_frames").GetInt32(),root.GetProperty("digit_delay_frames").GetInt32(),root.GetProperty("wait_frames").GetInt32(),root.GetProperty("half_width").GetInt32(),root.GetProperty("digit_spacing").GetInt32(),root.GetProperty("offset_y").GetInt32(),root.GetProperty("keyframes").EnumerateArray().Select(k=>new Key(k.GetProperty("frame").GetInt32(),k.GetProperty("y").GetSingle())).ToArray(),entry,sha);GameLog.I($"[OfficialNumber.LOAD] sha256={_cached.SourceSha} fps={_cached.Fps} life={_cached.Life} stagger={_cached.Delay} offset_y={_cached.OffsetY}");}
    public static OfficialDamageNumber Spawn(BattleUnitEntity unit,int amount) {
        Preload();var node=new OfficialDamageNumber{_data=_cached,Position=unit.Position,ZAsRelative=false,ZIndex=4096};unit.GetParent().AddChild(node);if(node._data==null){GameLog.W("[OfficialNumber.SPAWN] 跳过伤害数字绘制：Common.DamageNumberJson 尚未下发");node.QueueFree();return node;}var digits=amount.ToString(CultureInfo.InvariantCulture);node.AddToGroup("official_damage_numbers");
        // Digits are spaced by Spacing and shifted left by the digit count times HalfWidth; for
        // example, Spacing 10, HalfWidth 5 and three digits give offsets -15, -5 and 5. Positions
        // are snapped to whole pixels in world space, made local by subtracting the unit position,
        // and then shifted by the frame's own offset.
        for(int i=0;i<digits.Length;i++){int index=Math.Clamp(digits[i]-'0',0,node._data.Image.Frames.Length-1);var frame=node._data.Image.Frames[index];float left=(node._data.Spacing*i)-(digits.Length*node._data.HalfWidth);var origin=new Vector2((int)(unit.Position.X+left),(int)(unit.Position.Y+node._data.OffsetY))-unit.Position-new Vector2(frame.X,frame.Y);var sprite=new Sprite2D{Centered=false,Texture=node._data.Image.Textures[index],Position=origin};node.AddChild(sprite);node._digits.Add((sprite,origin));}
        GameLog.I($"[OfficialNumber.SPAWN] unit={unit.UnitNumber} amount={amount} digits={digits.Length} source={node._data.SourceSha} life_frames={node._data.Life} origin={node.Position}");return node;
    }
    public override void _Process(double delta) {
        // Frames advance at the data's Fps scaled by the battle speed multiplier. Digit i starts
        // moving after Wait plus i times Delay frames; for example, Wait 2 and Delay 3 start the
        // second digit at frame 5.
        if(_data==null){QueueFree();return;}_frame+=delta*_data.Fps*BattleScene.全局速度倍率;if(_frame>=_data.Life){Visible=false;QueueFree();GameLog.I($"[OfficialNumber.END] frame={_frame:F3} life={_data.Life}");return;}for(int i=0;i<_digits.Count;i++){var (sprite,origin)=_digits[i];var local=Math.Max(0,_frame-_data.Wait-(i*_data.Delay));sprite.Position=origin+new Vector2(0,OffsetAt(local));}
    }
    private float OffsetAt(double frame) {
        // Interpolates linearly between neighbouring keys, which are expected in ascending frame
        // order. For example, keys (0,0) and (10,-20) give -10 at frame 5, and frames past the
        // last key hold its Y.
        if(_data==null||_data.Keys.Length==0){return 0;}for(int i=1;i<_data.Keys.Length;i++){var a=_data.Keys[i-1];var b=_data.Keys[i];if(frame<=b.Frame){return Mathf.Lerp(a.Y,b.Y,(float)((frame-a.Frame)/(b.Frame-a.Frame)));}}return _data.Keys[^1].Y;
    }
}
