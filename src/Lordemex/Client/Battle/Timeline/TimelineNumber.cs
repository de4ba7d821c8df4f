/*
 * Draws a floating number near a battle unit from a timeline op, with one sprite per digit.
 * Preload decodes the same images that Spawn later fetches. Spawn places the node beside the unit
 * and samples tick 0. Each frame, _Process turns time since start into op-relative ticks at 60 per
 * second. Sample then moves the digits along keyframed y values, uses the flash images inside the
 * flash window, and frees the node when its life ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.Battle.Timeline;

public partial class TimelineNumber:Node2D
{
    private ulong _started;
    private int _at,_life,_flashFrom,_flashUntil;
    private readonly List<(Sprite2D Sprite,JsonElement Positions,int Image,Vector2 X,WasAnimCache.Entry Base,WasAnimCache.Entry Flash)> _digits=new();

    public static void Preload(TimelineOp op)
    {
        Images(op.Fields["asset_id"].GetString()!);
        bool flash=op.Fields["flash_from"].GetInt32()>=0;
        if(flash)Images(op.Fields["flash_asset_id"].GetString()!);
        foreach(var d in op.Fields["digits"].EnumerateArray())
            if(d.TryGetProperty("asset_id",out var id))
            {Images(id.GetString()!);if(flash)Images(d.GetProperty("flash_asset_id").GetString()!);}
    }
    /// <summary>
    /// Accepts only ids with the sha256: prefix and strips those 7 characters for the library
    /// lookup. Any failure, including its own checks, is rethrown as an ASSET_MISSING error that
    /// names the id.
    /// </summary>
    private static WasAnimCache.Entry Images(string id)
        {try{
            if(!id.StartsWith("sha256:",StringComparison.Ordinal))throw new InvalidOperationException("数字必须引用官服原件");
            var e=WasAnimCache.GetOrDecodeSkillFx(OfficialAssetLibrary.Describe(id[7..]).AssetPath,0,false);
            return e.IsValid?e:throw new InvalidOperationException("官服数字解码失败");
        }catch(Exception ex){throw new InvalidOperationException("[Timeline.ASSET_MISSING] id="+id,ex);}}

    public static TimelineNumber Spawn(BattleUnitEntity unit,TimelineOp op,ulong started,float standHeight=0)
    {
        var off=op.Fields["offset"];
        var n=new TimelineNumber{Name="TimelineNumber",Position=unit.Position+new Vector2(off.GetProperty("x").GetSingle(),
            off.GetProperty("y").GetSingle()-standHeight),ZAsRelative=false,ZIndex=4096,_started=started,_at=op.T,
            _life=op.Fields["life_ticks"].GetInt32(),
            _flashFrom=op.Fields["flash_from"].GetInt32(),_flashUntil=op.Fields["flash_until"].GetInt32()};
        var baseEntry=Images(op.Fields["asset_id"].GetString()!);
        // A negative flash_from turns flashing off, so the flash slot reuses the base images and
        // no flash asset is read.
        var flashEntry=n._flashFrom<0?baseEntry:Images(op.Fields["flash_asset_id"].GetString()!);
        unit.GetParent().AddChild(n);
        foreach(var d in op.Fields["digits"].EnumerateArray())
        {
            var s=new Sprite2D{Centered=false};n.AddChild(s);
            var b=baseEntry;var f=flashEntry;
            // A digit with its own asset_id overrides the op-wide images for that digit only.
            if(d.TryGetProperty("asset_id",out var id))
            {
                b=Images(id.GetString()!);
                f=n._flashFrom<0?b:Images(d.GetProperty("flash_asset_id").GetString()!);
            }
            n._digits.Add((s,d.GetProperty("positions"),d.GetProperty("image").GetInt32(),new Vector2(d.GetProperty("x").GetSingle(),0),b,f));
        }
        n.AddToGroup("timeline_numbers");n.Sample(0);
        GameLog.I($"[Timeline.NUMBER] asset={op.Fields["asset_id"].GetString()} digits={n._digits.Count} life={n._life}");
        return n;
    }
    /// <summary>
    /// For example, 0.5 s after start with the op at tick 10, this samples tick 20.
    /// </summary>
    public override void _Process(double delta)=>Sample((Time.GetTicksUsec()-_started)/1e6*60d-_at);
    public void Sample(double tick)
    {
        if(tick>=_life)
        {Visible=false;QueueFree();return;}
        // The flash window is half-open: flash_from is included and flash_until is excluded.
        bool flash=_flashFrom>=0&&tick>=_flashFrom&&tick<_flashUntil;
        foreach(var (sprite,positions,image,x,baseEntry,flashEntry) in _digits)
        {
            // 作者提供的逐帧 y 坐标，在各帧的 tick 之间线性插值。
            var rows=positions.EnumerateArray().ToArray();
            float y=rows[0].GetProperty("y").GetSingle();
            for(int i=1;i<rows.Length;i++)
            {
                double t0=rows[i-1].GetProperty("tick").GetDouble(),t1=rows[i].GetProperty("tick").GetDouble();
                // Before the first keyframe, y stays at row 0, and past the last keyframe it holds
                // the last y. Between ticks 0 and 10 with y 0 and -20, tick 5 gives -10.
                if(tick<=t0)break;
                y=Mathf.Lerp(rows[i-1].GetProperty("y").GetSingle(),rows[i].GetProperty("y").GetSingle(),(float)Math.Clamp((tick-t0)/(t1-t0),0,1));
                if(tick<t1)break;
            }
            var entry=flash?flashEntry:baseEntry;
            var frame=entry.Frames[image];
            sprite.Texture=entry.Textures[image];
            // 官服整张帧图和作者出图都以左上为 (0,0)；Offset 不能按精灵居中再处理。
            sprite.Position=x+new Vector2(0,y)-new Vector2(frame.X,frame.Y);
        }
    }
}
