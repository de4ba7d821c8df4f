/*
 * Renders one overworld status effect as a square icon slot with a small bottom badge and a hover
 * tooltip. Setup must run first: it copies the definition's fields, builds the kit slot and the
 * badge label, and stores the remaining seconds together with the receipt timestamp. Each frame,
 * _Process recomputes the remaining time from the engine tick clock. It rewrites the badge only
 * when the displayed value changes, which _lastShownHour tracks. Hovering builds the tooltip by
 * filling the description's placeholders with the formatted remaining time or the stack count.
 */
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.OverworldStatus;

/// <summary>
/// 跑图态势状态 UI：32 px 图标格 + 左下时长/永久（§4.14 / §8.8）。
/// 表现契约：永久态显 "∞"；我方状态走秒（时长态）；储量态不显徽标；
/// 鼠标悬浮弹提示：名称/效果 + 剩余秒数(格式化)或储量。
/// </summary>
public partial class OverworldStatusSlot : Control
{
    int _remainAtReceipt;                 // 接收时刻剩余秒（永久态 = -1）
    /// <summary>
    /// Paired with _remainAtReceipt, this lets the remaining time be derived from the monotonic
    /// tick clock on demand instead of being counted down in a field.
    /// </summary>
    ulong _receiptMs;
    string _name = "";
    string _descTemplate = "";
    int _stacks = 1;
    bool _showBadge = true;
    int _lastShownHour = int.MinValue;    // 上次显示的“小时”；走秒刷新只在跨小时时改词（免每帧分配）
    OfficialItemSlot _slot;
    OfficialRichText _count;

    /// <param name="remainAtReceipt">接收时剩余秒；永久态传 -1。</param>
    /// <param name="receiptMs">接收时刻毫秒。</param>
    /// <param name="stacks">储量态持有量。</param>
    public void Setup(int size, IOverworldStatusDef def, int remainAtReceipt, ulong receiptMs, int stacks = 1)
    {
        _remainAtReceipt = remainAtReceipt;
        _receiptMs = receiptMs;
        _name = def.Name;
        _descTemplate = def.Description;
        _stacks = stacks;
        _showBadge = def.DurationModel == StatusDurationModel.Timed;   // §8.8：储量态不写倒计时

        CustomMinimumSize = OfficialSkinPresets.Vec(size, size);
        Size = OfficialSkinPresets.Vec(size, size);
        MouseFilter = MouseFilterEnum.Stop;

        // 复用官服格装饰（取技能栏底纹的一帧）+ 同一底纹/悬浮纹 tp 帧。
        _slot = OfficialSkinPresets.EnsureKitChild<OfficialItemSlot>(this, "StatusSlot", "res://client/scripts/ui/official_kit/OfficialItemSlot.tscn");
        _slot.AllowSelect = false;
        _slot.BkFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/dd74562ffbb98e92064c3e7598d224eab0bcc4f0805503c3e201ec522c4e38df.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000248:2836");
        _slot.BkStretchFlag = 3; // KEEP_ASPECT_CENTERED
        _slot.BkPatchMargins = OfficialSkinPresets.SkillSlotNormalPatch;
        _slot.HoverFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/0f786025b958b12198c4aabf17f68063e14db00e1fd03e9a4127c9bd44bcea94.tp@官服原始_20261027_0f:0x00000B40:2012");
        _slot.BkSize = OfficialSkinPresets.Vec(size, size);
        _slot.OverlaySize = OfficialSkinPresets.Vec(size, size);
        OfficialSkinPresets.ApplyBox(_slot, 0, 0, size, size);
        // ResolveIcon returns null for any reference that is not an "item:" id.
        _slot.SetRuntimeTexture(ResolveIcon(def.IconRef), 2f);
        _slot.SlotHovered += OnHover;
        _slot.SlotHoverExited += () => TooltipManager.Instance?.HideTooltip();

        // 左下时长徽标。
        float badgeH = 14f;
        const float badgeInset = 2f;
        // With size 32 the label sits at y = 32 - 14 - 2 = 16 and is 30 wide. Right alignment puts
        // the text 2 px from the slot's right edge.
        _count = OfficialModalHelper.CreateRichLabel(this, "CountText",
            0, System.Math.Max(0f, size - badgeH - badgeInset), System.Math.Max(16f, size - badgeInset),
            badgeH, "", 12, 2, true, 0xFFFFFF, (int)HorizontalAlignment.Right);
        // Runs once here so the badge is correct before the first _Process call.
        UpdateLabel();
    }

    public override void _Process(double delta) => UpdateLabel(); // 走秒刷新（§8.8：我方、随时钟走）

    /// <summary>
    /// Example: with 7200 stored and 1500 ms elapsed, the result is 7198.5. A permanent status (-1)
    /// always yields a negative value.
    /// </summary>
    double CurrentRemainSec() => _remainAtReceipt - (Time.GetTicksMsec() - _receiptMs) / 1000.0;

    void UpdateLabel()
    {
        if (_count == null) return;
        if (!_showBadge)
        {
            // 储量态：不显示徽标
            if (_lastShownHour != -998) { _lastShownHour = -998; _count.SetContent(""); }
            return;
        }
        if (_remainAtReceipt < 0) // 永久
        {
            if (_lastShownHour != -999) { _lastShownHour = -999; _count.SetContent("∞"); }
            return;
        }
        double r = CurrentRemainSec();
        if (r < 0) r = 0;
        // Example: 7199 s floors to hour 1, and anything under an hour shows "0".
        int hour = (int)System.Math.Floor(r / 3600.0);
        if (hour > 99) hour = 99; // 截断钳封顶：仅影响显示
        if (hour != _lastShownHour) { _lastShownHour = hour; _count.SetContent(hour.ToString()); }
    }

    void OnHover()
    {
        // A template without these placeholders passes through unchanged.
        string text = _descTemplate
            .Replace("{剩余时间}", FormatRemain(CurrentRemainSec()))
            .Replace("{储量}", _stacks.ToString());
        Rect2 anchor = new Rect2(GlobalPosition, Size);
        TooltipManager.Instance?.Show(ItemTooltipFactory.Info(_name, text, null, null), anchor);
    }

    /// <summary>剩余秒数→中文格式化（永久=永久，小时/分钟/秒）。</summary>
    static string FormatRemain(double sec)
    {
        if (sec < 0) return "永久";
        int s = (int)sec;
        // Example: 3725 s gives "1小时2分". Seconds are dropped once the time reaches an hour.
        if (s >= 3600) return $"{s / 3600}小时{(s % 3600) / 60}分";
        if (s >= 60) return $"{s / 60}分{s % 60}秒";
        return $"{s}秒";
    }

    /// <summary>IconRef 解析：item:&lt;itemId&gt; → 按道具 id 取图标；其余返回 null。</summary>
    static Texture2D ResolveIcon(string iconRef)
    {
        if (string.IsNullOrEmpty(iconRef)) return null;
        // "item:1203" loads the icon for item id 1203. A non-numeric suffix fails TryParse and
        // falls through to null.
        if (iconRef.StartsWith("item:") && int.TryParse(iconRef.Substring("item:".Length), out int iconItemId))
            return ItemIconLoader.LoadItemIconById(iconItemId, false);
        return null;
    }
}
