/*
 * Holds InventoryPanel's cached state for bags, pets, mounts and wardrobe lookups, along with the
 * binding tables that map the horizontal layout's equipment images to server Part numbers. It also
 * handles mouse clicks on worn-equipment slots by routing them through the shared
 * EquipPickupController or the view model's unequip call.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using FileAccess = Godot.FileAccess;

public partial class InventoryPanel : DataBoundPanel, IPanelView<InventoryViewModel> {
    private record ItemData(string Icon, string Name, string Desc, string StackText = null, string LevelText = null, bool Filled = false, bool Disabled = false, string TypeText = null, string QualityText = null, bool IsQuestItem = false);

    private int _currentBag = 1;        // 背包1~4
    private Control[] _tabContents = new Control[3];
    /// <summary>
    /// The Part numbers 10 to 13 here are the same ones used by the first four
    /// HorizontalWornBindings entries.
    /// </summary>
    private static readonly (int part, string label)[] LINGSHI_PARTS = { (10, "耳饰"), (11, "佩饰"), (12, "戒指"), (13, "手镯") };
    private readonly Dictionary<string, string> _pendingPetUseRequestIds = new(StringComparer.Ordinal);

    // --- 水平布局宠物页 (SubAta1/SubAta2) 运行时缓存 ---
    private List<PetListItemDto> _petData = new();     // 缓存的宠物列表
    /// <summary>
    /// Four slots, one per entry of PET_SLOT_NAMES.
    /// </summary>
    private readonly OfficialItemSlot[] _petEquipSlots = new OfficialItemSlot[4];

    /// <summary>
    /// Static, so the recorded values are shared by every panel instance and persist across panel
    /// lifetimes.
    /// </summary>
    private static readonly Dictionary<(long? CharId, string Slot, long PetId), long> _petEquipAppliedVer = new();

    public InventoryPanel() { }

    private readonly List<Control> _officialWornOverlays = new();
    private readonly List<Control> _officialPetEquipOverlays = new();

    // 坐骑缓存
    private List<MountInfoDto> _mountList = new();
    private readonly List<Control> _mountListRows = new();
    private string _mountPreviewSig = "";
    private string _mountXiangruiTipTitle = "祥瑞槽";
    private string _mountXiangruiTipBody = "未穿戴祥瑞（点击查看可打开霓裳宝阁）";

    /// <summary>
    /// Both wardrobe caches are static and shared across instances; the string-keyed one compares
    /// keys ordinally.
    /// </summary>
    private static readonly Dictionary<int, OfficialWardrobeLibrary> _xiangruiLibCache = new();
    private static readonly Dictionary<string, XiangruiCachedInfo> _xiangruiInfoCache = new(StringComparer.Ordinal);

    /// 水平布局装备区 10 格 (ImageBck1~10 + ImageIcon1~10) 的绑定：
    /// (bck, icon, 服务端 Part, 兜底条目名)。
    private static readonly (string bck, string icon, int part, string fb)[] HorizontalWornBindings = {
        ("ImageBck7", "ImageIcon7", 12, "戒指"),
        ("ImageBck8", "ImageIcon8", 10, "耳饰"),
        ("ImageBck10", "ImageIcon10", 11, "佩饰"),
        ("ImageBck9", "ImageIcon9", 13, "手镯"),
        ("ImageBck1", "ImageIcon1", 1, "饰物"),
        ("ImageBck4", "ImageIcon4", 2, "项链"),
        ("ImageBck6", "ImageIcon6", 3, "武器"),
        ("ImageBck2", "ImageIcon2", 4, "衣服"),
        ("ImageBck5", "ImageIcon5", 5, "腰带"),
        ("ImageBck3", "ImageIcon3", 6, "鞋子"),
    };

    /// <summary>
    /// On a left click, a drop onto this part takes precedence when a pickup is active; otherwise
    /// an occupied slot is picked up by its JSON Name, or by an empty string if Name is missing or
    /// null.
    /// </summary>
    private void OnWornSlotMouse(InputEvent e, int part, System.Text.Json.JsonElement? worn) {
        var mouse = (InputEventMouseButton)e;
        var ctl = EquipPickupController.Instance;
        if (mouse.ButtonIndex == MouseButton.Left) {
            // 左键：拾起/落下
            if (ctl?.Active == true) ctl.OnTargetWornSlot(part);
            else if (worn.HasValue) ctl?.PickWorn(part, worn.Value.TryGetProperty("Name", out var n) ? n.GetString() ?? "" : "");
        } else if (mouse.ButtonIndex == MouseButton.Right) {
            // 右键：取消拿起 → 否则卸下
            if (ctl?.Active == true) { ctl.Cancel(); return; }
            if (!worn.HasValue) return;
            // A failure with an empty reason gives no feedback.
            var (ok, reason) = _vm.TryUnequip(part);
            if (!ok && !string.IsNullOrEmpty(reason))
                Feedback.Emit(FeedbackEvent.Fail, "行囊", reason);
        }
    }

    /// <summary>
    /// A mount counts as a valid ride only when its id equals the active ride id.
    /// </summary>
    private bool IsValidRideMount(MountInfoDto m) =>
        m.MountId == _mountActiveRideId.Value;

    /// <summary>
    /// The JSON file is read and parsed once, on first access, and then shared by all instances.
    /// </summary>
    private static readonly Lazy<JsonDocument> OfficialYupoProfile = new(() => JsonDocument.Parse(FileAccess.GetFileAsString("res://client/data/ui/native_classic.json")));

    private static readonly string[] PET_SLOT_NAMES = ["护腕", "项圈", "铠甲", "饰品"];
    /// <summary>
    /// Index-aligned with PET_SLOT_NAMES, so both arrays must keep the same order and length.
    /// </summary>
    private static readonly int[] PET_SLOT_SIL_PART = [3, 6, 4, 11];

}
