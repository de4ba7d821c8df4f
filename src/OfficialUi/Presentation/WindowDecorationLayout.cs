/*
 * Computes where a window's title text, header bars and title plates go for a given window width,
 * from the measured text width, the style's title adjustments and title attribute flags, and logs
 * the result. A hidden title yields no parts; otherwise one of three layouts is built, then a
 * final pass hides title plates or headers that fall below the appearance's minimum widths.
 */
namespace OfficialUi.Presentation;

public sealed record PixelPoint(int X, int Y);
public sealed record DecorationPlacement(string Part,string AssetName,int X,int Y,int Width,bool Visible);
public sealed record TitleDecorationPlan(bool TextVisible,PixelPoint TextPosition,int TitleWidth,IReadOnlyList<DecorationPlacement> Parts,string? HiddenTitleBackgroundCandidate);

public static class WindowTitleLayout
{
    public static TitleDecorationPlan Compute(WindowAppearance appearance,int width,int requestedTitleWidth,int measuredTextWidth,OfficialTitleAttributes attributes)
    {
        var style=appearance.WindowStyle;var a=appearance.Title;
        // Centered and truncated toward zero: width 400 with text 81 wide gives x 159.
        var center=new PixelPoint((int)((width-measuredTextWidth)/2.0),a.TextY);
        if((attributes&OfficialTitleAttributes.Hidden)!=0)
            return new TitleDecorationPlan(false,center,0,Array.Empty<DecorationPlacement>(),"vstyle/image3/"+style+".tcp");
        // A non-positive request gives no plate; otherwise the cap applies after the minimum and
        // wins: request 100, offset 20, minimum 150, width 400, margin 30 gives
        // min(max(120,150),340) = 150.
        var titleWidth=requestedTitleWidth<=0?0:Math.Min(Math.Max(requestedTitleWidth+a.WidthOffset,a.MinimumWidth),width-a.OuterMargin*2);
        var titleAsset="vstyle/dialog/"+style+"标题.tcp";
        var headerAsset="vstyle/dialog/"+style+"标题栏.tcp";
        var parts=new List<DecorationPlacement>();
        // Double is tested before Short, so it wins when both are set; Full matters only in the
        // default branch.
        if((attributes&OfficialTitleAttributes.Double)!=0)
        {
            // With width 400 and plate 150, headers of width 155 start at 17 and 225, and plates
            // at 25 and 230.
            var side=(int)(width/2.0-45);
            parts.Add(new DecorationPlacement("header",headerAsset,17,3,side,true));
            parts.Add(new DecorationPlacement("header_extra",headerAsset,(int)(width/2.0+25),3,side,true));
            parts.Add(new DecorationPlacement("title",titleAsset,(int)(width/4.0-titleWidth/2.0),3,titleWidth,true));
            parts.Add(new DecorationPlacement("title_extra",titleAsset,(int)(width/4.0*3-titleWidth/2.0+5),3,titleWidth,true));
        }
        else if((attributes&OfficialTitleAttributes.Short)!=0)
        {
            parts.Add(new DecorationPlacement("header",headerAsset,(int)((width-titleWidth)/2.0),3,titleWidth,true));
        }
        else
        {
            // Plates narrower than 10 are placed but invisible; the sjf2024 styles widen a visible
            // plate to at least the text width plus 152, and the hiding pass and returned plan use
            // that widened width.
            var titleVisible=titleWidth>=10;var titleY=3;
            if(style is "yellow2021" or "yellow2021m")titleY=4;else if(style is "sjf2024" or "sjf2024_ht"){titleY=0;if(titleVisible)titleWidth=Math.Max(titleWidth,measuredTextWidth+152);}
            var headerWidth=width-((attributes&OfficialTitleAttributes.Full)!=0?a.FullHeaderInset:a.ShortHeaderInset);
            var x=5;var y=3;
            if(style is "yellow2021" or "yellow2021m")
            {
                x=8;var sideLimit=style=="yellow2021"?98:116;
                // When the header leaves at most 98 (or 116 for yellow2021m) beyond the plate, a
                // shorter top-bar asset replaces the default header.
                if(headerWidth-titleWidth<=sideLimit)headerAsset="newuniversal2021_yellow/yellow_title_顶条.tcp";
            }
            else if(style=="redblue2022")
            {if(headerWidth-titleWidth<=98)headerAsset="newuniversal2020/blue_title_二级顶条_无边角花纹_短.tcp";}
            else if(style is "sjf2024" or "sjf2024_ht"){x=0;y=0;}
            parts.Add(new DecorationPlacement("header",headerAsset,x,y,headerWidth,true));
            parts.Add(new DecorationPlacement("title",titleAsset,(int)((width-titleWidth)/2.0),titleY,titleWidth,titleVisible));
        }
        for(var i=0;i<parts.Count;i++)
        {
            var part=parts[i];
            // && binds tighter than ||, so title parts are tested against the plate minimum and
            // header parts against the window minimum; header_extra and title_extra are never
            // hidden here.
            if(part.Part=="title"&&titleWidth<appearance.MinimumTitlePlateWidth||part.Part=="header"&&width<appearance.MinimumWindowTitlebarWidth)parts[i]=part with {Visible=false};
        }
        Console.WriteLine($"[OfficialTitleLayout] global='{appearance.Selection.UiStyle}' style='{style}' host_width={width} requested_title={requestedTitleWidth} measured_text={measuredTextWidth} title_width={titleWidth} text=({center.X},{center.Y}) attributes={attributes}");
        return new TitleDecorationPlan(true,center,titleWidth,parts.AsReadOnly(),null);
    }
}
