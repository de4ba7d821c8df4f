/*
 * Drives an external source-textured scrollbar for one list, while the list's own vertical bar
 * holds the real scroll value. The constructor resolves nodes from the view, inserts a
 * ClassicScrollBar under the thumb host and subscribes handlers. Button presses and drags write
 * the native value, native changes are mirrored back silently, and SyncRange keeps range, size and
 * visibility aligned. Dispose undoes the subscriptions and node changes.
 */
using System;
using System.Text.Json.Nodes;
using Godot;
/// <summary>Composes root-owned external controls around an unchanged source scroller.
/// Attach one source-derived external scrollbar to a child ScrollList.
/// 官方内联和外移绑定一致改写源滑块和源滚轮；这里只是宿主组合保留范围。
/// </summary>
public sealed class OfficialExternalScrollBinding : IDisposable
{
    private readonly ScrollContainer list;
    private readonly Control host;
    private readonly Control thumbHost;
    private readonly ClassicScrollBar widget;
    private readonly ScrollBar native;
    private readonly ScrollBar visual;
    private readonly Button up;
    private readonly Button down;
    private readonly double interval;
    private readonly double sourceBase;
    private readonly bool dragEnabled;
    private readonly bool baseFromListHeight;
    private readonly bool sourceThumbOnly;
    private readonly int originalThumbIndex;
    private bool disposed;
    /// <summary>Construct the external source-asset scrollbar for one official list.
    /// 每个binding拥有自己的子滑块和本地绘制滑块；释放时只撤销自己添加的节点。
    /// </summary>
    public OfficialExternalScrollBinding(OfficialPrefabView view,string prefab,JsonObject definition)
    {
        // Each node key is the prefab name, a dot and the definition entry, and a missing
        // definition entry throws here.
        list=(ScrollContainer)view.Fields[prefab + "." + definition["list"].GetValue<string>()];
        host=view.Fields[prefab + "." + definition["host"].GetValue<string>()]; thumbHost=view.Fields[prefab + "." + definition["thumb"].GetValue<string>()];
        up=(Button)view.Fields[prefab + "." + definition["up"].GetValue<string>()]; down=(Button)view.Fields[prefab + "." + definition["down"].GetValue<string>()];
        interval=definition["interval"].GetValue<double>(); sourceBase=definition["base"].GetValue<double>(); dragEnabled=definition["drag_enabled"].GetValue<bool>();
        // Only these two flags are optional, and both default to false.
        baseFromListHeight=definition["base_from_list_height"]?.GetValue<bool>()??false;
        sourceThumbOnly=definition["source_thumb_only"]?.GetValue<bool>()??false;
        native=list.GetVScrollBar();
        originalThumbIndex=thumbHost.GetIndex();
        // Moves the thumb host just before the earlier of the two buttons so it draws beneath
        // them, and the old index is kept for Dispose.
        host.MoveChild(thumbHost,Math.Min(up.GetIndex(),down.GetIndex()));
        widget=new ClassicScrollBar{Name="OfficialExternalScrollbar",Size=thumbHost.Size,ZIndex=-1};
        thumbHost.AddChild(widget);
        // The widget's first child is the bar that shows and drags the thumb.
        visual=widget.GetChild<ScrollBar>(0);
        var officialAsset=OfficialUiCatalog.Load("res://client/data/ui/official_prefab_assets.json").RootElement.GetProperty("assets").GetProperty(definition["asset"].GetValue<string>());
        var source=ClassicAssetLoader.LoadWas(officialAsset.GetProperty("resource").GetString());
        var code=officialAsset.GetProperty("margins_lrtb");
        widget.ApplySourceThumb(source.Frames[0,0],new Vector4I(code[0].GetInt32(),code[1].GetInt32(),code[2].GetInt32(),code[3].GetInt32()));
        // Without drag, the visual bar ignores the mouse and only mirrors the native value.
        visual.MouseFilter=dragEnabled ? Control.MouseFilterEnum.Stop : Control.MouseFilterEnum.Ignore;
        visual.Step=1;
        up.Pressed+=Up;
        down.Pressed+=Down;
        native.Changed+=SyncRange;
        native.ValueChanged+=SyncValue;
        visual.ValueChanged+=WriteValue;
        list.VisibilityChanged+=SyncRange;
        list.Resized+=SyncRange;
        thumbHost.Resized+=Resize;
        // Runs once so that range and visibility are right before any signal fires.
        SyncRange();
        GameLog.D($"[ExternalScroll] bound={definition["host"]} list={definition["list"]} interval={interval} base={sourceBase} drag={dragEnabled}");
    }
    private void Up()
    {
        // Buttons step the native bar by the configured interval, and its ValueChanged then
        // updates the visual bar.
        native.Value-=interval;
    }
    private void Down()
    {
        native.Value+=interval;
    }
    private void WriteValue(double value)
    {
        native.Value=value;
    }
    private void SyncValue(double value)
    {
        // Setting the value without a signal keeps this from firing WriteValue and looping back
        // into the native bar.
        visual.SetValueNoSignal(value);
    }
    private void Resize()
    {
        widget.Size=thumbHost.Size;
    }
    private void SyncRange()
    {
        // The visual MaxValue is max plus base and its page is base, so its scrollable span equals
        // the native one. Example: native max 500, page 200 and base 100 give max 300 and a visual
        // range of 400 with page 100, so the thumb is a quarter of the track.
        double max=Math.Max(0,native.MaxValue-native.Page); double baseSize=baseFromListHeight?list.Size.Y:sourceBase;
        if(baseFromListHeight){host.Size=new Vector2(host.Size.X,list.Size.Y);thumbHost.Size=new Vector2(thumbHost.Size.X,list.Size.Y);}
        visual.MaxValue=max+baseSize;
        visual.Page=baseSize;
        SyncValue(native.Value);
        // In source-thumb-only mode only the widget hides, and the host and buttons stay shown.
        if(sourceThumbOnly){widget.Visible=list.Visible&&max>0;return;}
        host.Visible=list.Visible&&max>0;
    }
    public void Dispose()
    {
        // A second call returns at once.
        if(disposed)return;
        disposed=true;
        up.Pressed-=Up;
        down.Pressed-=Down;
        native.Changed-=SyncRange;
        native.ValueChanged-=SyncValue;
        visual.ValueChanged-=WriteValue;
        list.VisibilityChanged-=SyncRange;
        list.Resized-=SyncRange;
        thumbHost.Resized-=Resize;
        thumbHost.RemoveChild(widget);
        widget.QueueFree();
        // Restores the index the thumb host had before construction.
        host.MoveChild(thumbHost,originalThumbIndex);
    }
}
