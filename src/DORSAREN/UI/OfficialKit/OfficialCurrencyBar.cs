/*
 * Draws a fixed-layout currency bar as a Godot control, made of a background strip, an icon, the
 * amount text and an optional plus button. The exported properties only store values and trigger a
 * full RefreshCurrencyBar once _Ready has run and no refresh is already in progress. _Ready
 * creates or finds the four children through EnsureChildren before it allows any refresh.
 * SetCurrency always ends with a full refresh, while SetAmount also reapplies the text styling. A
 * press on the plus button is forwarded as the PlusPressed signal.
 */
using System;
using Godot;

namespace DORSAREN.UI.OfficialKit;

[GlobalClass]
[ScriptPath("res://client/scripts/ui/official_kit/OfficialCurrencyBar.cs")]
public partial class OfficialCurrencyBar : Control
{
    /// <summary>
    /// A null value is stored as an empty string, and an ordinally equal value returns early.
    /// Values assigned before _Ready are kept and drawn by the first refresh.
    /// </summary>
    [Export] public string CurrencyIconSpec { get => _currencyIconSpec; set { var nv=value??string.Empty; if(string.Equals(_currencyIconSpec,nv,StringComparison.Ordinal)) return; _currencyIconSpec=nv; if(_readyDone&&!_inRefresh) RefreshCurrencyBar(); } }
    [Export] public long Amount { get => _amount; set { if(_amount==value) return; _amount=value; if(_readyDone&&!_inRefresh) RefreshCurrencyBar(); } }
    [Export] public bool ShowPlusButton { get => _showPlusButton; set { if(_showPlusButton==value) return; _showPlusButton=value; if(_readyDone&&!_inRefresh) RefreshCurrencyBar(); } }
    [Export] public bool UseTieredColor { get => _useTieredColor; set { if(_useTieredColor==value) return; _useTieredColor=value; if(_readyDone&&!_inRefresh) RefreshCurrencyBar(); } }
    [Export] public bool UseThousandsSeparator { get => _useThousandsSeparator; set { if(_useThousandsSeparator==value) return; _useThousandsSeparator=value; if(_readyDone&&!_inRefresh) RefreshCurrencyBar(); } }
    /// <summary>
    /// Sizes are compared with IsEqualApprox, so a float difference within tolerance does not
    /// trigger a relayout.
    /// </summary>
    [Export] public float BarWidth { get => _barWidth; set { if(Mathf.IsEqualApprox(_barWidth,value)) return; _barWidth=value; if(_readyDone&&!_inRefresh) RefreshCurrencyBar(); } }
    [Export] public float BarHeight { get => _barHeight; set { if(Mathf.IsEqualApprox(_barHeight,value)) return; _barHeight=value; if(_readyDone&&!_inRefresh) RefreshCurrencyBar(); } }
    [Signal] public delegate void PlusPressedEventHandler();
    /// <summary>
    /// The child references stay null until EnsureChildren runs. _inRefresh blocks property setters
    /// from re-entering RefreshCurrencyBar while a refresh is running.
    /// </summary>
    private string _currencyIconSpec="res://client/assets/官服原始/17a2beb96322854c031d53b5aadc2f1572ed9348985577a8b9a959daacb9485c.tp@官服原始_20261027_17:0x00000F74:1636";private long _amount;private bool _showPlusButton=true;private bool _useTieredColor=true;private bool _useThousandsSeparator=true;private float _barWidth=152.0f;private float _barHeight=24.0f;private OfficialNineSlice? _bgBar,_iconNode;private OfficialRichText? _amountText;private OfficialButton? _plusBtn;private bool _readyDone,_inRefresh;
    /// <summary>
    /// EnsureChildren must run before _readyDone is set, because RefreshCurrencyBar dereferences
    /// the child fields without null checks.
    /// </summary>
    public override void _Ready(){MouseFilter=MouseFilterEnum.Ignore;EnsureChildren();_readyDone=true;RefreshCurrencyBar();}
    /// <summary>
    /// A blank iconSpec keeps the current icon, and a null showPlus keeps the current button
    /// visibility. The final call refreshes even when no setter saw a change.
    /// </summary>
    public void SetCurrency(string iconSpec,long amount,bool? showPlus=null){if(!string.IsNullOrWhiteSpace(iconSpec))CurrencyIconSpec=iconSpec;Amount=amount;if(showPlus.HasValue)ShowPlusButton=showPlus.Value;if(_readyDone)RefreshCurrencyBar();}
    /// <summary>
    /// When the value changes after _Ready, the Amount setter already runs a full refresh. The text
    /// styling is then applied once more here.
    /// </summary>
    public void SetAmount(long amount){Amount=amount;if(_readyDone&&_amountText!=null)ApplyCurrencyTextVisual();}
    /// <summary>
    /// The tiered look starts at 10000. For example, 9999 gives an edge length of 0 and passes true
    /// as the last argument, while 10000 gives an edge length of 1 and passes false.
    /// </summary>
    private void ApplyCurrencyTextVisual(){if(_amountText==null)return;var tiered=UseTieredColor&&Amount>=10000;_amountText.EdgeColorRgb=1708555;_amountText.EdgeLen=tiered?1:0;_amountText.SetContent(OfficialSkinPresets.FormatXyqCurrency(Amount,UseThousandsSeparator,UseTieredColor,!tiered));}
    private void EnsureChildren(){_bgBar=OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this,"BgBar","res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");_iconNode=OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this,"CurrencyIcon","res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");_amountText=OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this,"AmountText","res://client/scripts/ui/official_kit/OfficialRichText.tscn");_plusBtn=OfficialSkinPresets.EnsureKitChild<OfficialButton>(this,"PlusBtn","res://client/scripts/ui/official_kit/OfficialButton.tscn");_plusBtn.Activated+=()=>EmitSignal(SignalName.PlusPressed);}
    /// <summary>
    /// Width is clamped to at least 84 and height to at least 20. The background starts at x=8 so
    /// the icon can overlap its left end. A missing texture falls back to 22×22, which is centred
    /// at y=1 in a 24-high bar. With the default width of 152, the 18-pixel button sits at x=131,
    /// y=3, and reserves 22 pixels on the right.
    /// </summary>
    public void RefreshCurrencyBar(){if(!_readyDone||_inRefresh)return;_inRefresh=true;try{var barW=Math.Max(84,BarWidth);var barH=Math.Max(20,BarHeight);_bgBar!.FramePaths=OfficialSkinPresets.Frames("res://client/assets/官服原始/f8c2a7656a94db7f7ec48a9929780fa665161ec8756f45461c5561146387abd2.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x000000D0:1328");_bgBar.StretchFlag=3;_bgBar.PatchMargins=OfficialSkinPresets.LightSilverSlotBarPatch;OfficialSkinPresets.ApplyBox(_bgBar,8,0,barW-8,barH);_bgBar.RefreshVisual();_iconNode!.FramePaths=OfficialSkinPresets.Frames(CurrencyIconSpec);_iconNode.StretchFlag=0;var icon=OfficialKitAssets.GetTexture(CurrencyIconSpec);var iw=icon?.GetWidth()??22.0f;var ih=icon?.GetHeight()??22.0f;OfficialSkinPresets.ApplyBox(_iconNode,0,(barH-ih)*0.5f,iw,ih);_iconNode.RefreshVisual();var rightPad=0.0f;_plusBtn!.Visible=ShowPlusButton;if(ShowPlusButton){const float plusSz=18;rightPad=plusSz+4;_plusBtn.StretchFlag=0;OfficialSkinPresets.ApplyBox(_plusBtn,barW-plusSz-3,(barH-plusSz)*0.5f,plusSz,plusSz);_plusBtn.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/8f0b94676e2175d1eeee11ecdbde65abd8b420518700255dc54af054425bd07e.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x0000006F:1412"));}
// Text starts at the larger of 26 and icon width plus 4. With the defaults its width is
// 152−26−22−6=98, and it never drops below 32. The finally block clears _inRefresh even if a step
// throws.
var textX=Math.Max(26,iw+4);var textW=Math.Max(32,barW-textX-rightPad-6);_amountText!.FontSize=16;_amountText.SingleLine=true;_amountText.AlignMode=2;_amountText.DefaultColorRgb=1184803;_amountText.BoundHeight=barH;_amountText.VerticalBoundAlign=1;OfficialSkinPresets.ApplyBox(_amountText,textX,0,textW,barH);ApplyCurrencyTextVisual();var total=OfficialSkinPresets.Vec(barW,barH);CustomMinimumSize=total;Size=total;}finally{_inRefresh=false;}}
}
