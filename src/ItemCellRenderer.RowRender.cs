/*
 * Builds and paints item cells for a Godot inventory and equipment UI. Slot nodes come from
 * CreateItemSlot or CreateGrid5x4 (or the older Panel-based builders). Each content change then
 * goes through PaintOfficialSlot or Paint, which clear the previous hover wiring and hand off to
 * AttachHoverAndContent to add the icon, badges, state marks, overlays and tooltip handlers.
 * Per-slot state lives in node metadata: the connected Callables, a generation counter and the
 * painted item Uid. Repaints use the Callables to disconnect stale handlers. The asynchronous
 * equipment-score lookup uses the counter and Uid to drop results that arrive after the slot's
 * content or hover state has changed.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

public static class ItemCellRenderer
{
    /// <summary>
    /// Returns true only when the instance is a JSON object whose DurabilityMax is a number above
    /// zero and whose current Durability is at or below zero. Non-objects, a missing or non-numeric
    /// max, and a max of zero or less all return false.
    /// </summary>
    private static bool IsBrokenEquip(System.Text.Json.JsonElement? inst)
    {
        if (inst is not { ValueKind: System.Text.Json.JsonValueKind.Object } o) return false;
        // 锚在 DurabilityMax>0 上(实测全装备实例 max>0):无 max 的非装备 Instance(如碎片/种族受限石)
        // 若任凭 cur=0 判红会误报"破损";装备+零耐久(cur==0 而 max>0)=破损=图标红。
        if (!o.TryGetProperty("DurabilityMax", out var mx) || mx.ValueKind != System.Text.Json.JsonValueKind.Number ||
            !mx.TryGetDouble(out var m) || m <= 0) return false;
        // When Durability is missing or not numeric, the ternary compares m instead, and m is
        // already known to be above zero, so the result is false. For example, {DurabilityMax:100,
        // Durability:0} gives 0 <= 0, which is true. {DurabilityMax:100} alone gives 100 <= 0,
        // which is false.
        return (o.TryGetProperty("Durability", out var cu) && cu.ValueKind == System.Text.Json.JsonValueKind.Number
                && cu.TryGetDouble(out var c) ? c : m) <= 0;
    }

    /// <summary>
    /// Walks from the node itself up through its parents and returns the name of the first
    /// BasePanel found. With no BasePanel it falls back to the direct parent's name, or "unknown"
    /// when the node or its parent is null. The result is used only as the key for the one-time
    /// degraded-tooltip warning.
    /// </summary>
    private static string FindOwnerPanelName(Control node)
    {
        for (Node cur = node; cur is not null; cur = cur.GetParent())
            if (cur is BasePanel panel) return panel.Name;
        return node?.GetParent()?.Name ?? (StringName)"unknown";
    }

    /// <summary>
    /// Texture spec strings are handed unchanged to OfficialKitAssets.GetTexture or
    /// OfficialSkinPresets.Frames and are treated here as opaque keys.
    /// </summary>
    private const string GridBgSpec = "res://client/assets/官服原始/21b279f7f235a4a8eee9cdf56f376d289a1633967f0604c599016500b00b6d23.sp@官服原始_20261027_21:0x000010F6:10563";

    private const string ItemBgSpec = "res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860";

    /// <summary>
    /// Holds the same value as ItemBgSpec. CellBackground picks between the two by role, so editing
    /// one constant does not change the other.
    /// </summary>
    private const string EquipBgSpec = "res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860";

    /// <summary>
    /// Supplies the hover frame in CreateItemSlot and FocusTex. AddOverlay also recognises this
    /// exact string and places such an overlay with the slot-frame box instead of stretching it
    /// over the cell.
    /// </summary>
    private const string HoverSpec = "res://client/assets/官服原始/554237a691891210c05fd706c1f77f8920b54d54e8f349331b3bdb7844091fde.tp@官服原始_20261027_55:0x00000623:2320";

    private static readonly Vector2 OverlayOffset = OfficialSkinPresets.ItemSlotOverlayOffset50;

    /// <summary>
    /// Supplies the selected frame. Like HoverSpec, AddOverlay matches it by ordinal string
    /// comparison.
    /// </summary>
    private const string ConfirmSpec = "res://client/assets/官服原始/75736b5a8ea838d3749ea1bf3fc7d27901e94e70ff02d5810c6992c167243aeb.tp@官服原始_20261027_75:0x00000B11:2432";

    private const string OfficialBottomStripSpec = "res://client/assets/官服原始/3c0561a2c5cdb3c93e454a048f3df8505e184d544a64cc8c96b4979c0ba46f64.tp@官服原始_20261027_3c:0x00000078:1552";

    /// <summary>
    /// These keys store the hover Callables connected to MouseEntered and MouseExited, so
    /// ClearHoverHandlers can find and disconnect them on the next paint.
    /// </summary>
    private const string META_ENTER = "_ic_enter", META_EXIT = "_ic_exit";
    /// <summary>
    /// A per-slot counter bumped on every hover enter, hover exit and handler clear. A pending
    /// score request is applied only if the counter still equals the value it started with.
    /// </summary>
    private const string META_SCORE_GEN = "_equip_score_gen";
    /// <summary>
    /// Holds the Uid of the item last painted into the slot. AppendEquipScoreAsync compares it
    /// against the Uid its request was made for.
    /// </summary>
    private const string META_SCORE_UID = "_equip_score_uid";
    /// <summary>
    /// CreateItemSlot sets this to true the first time it configures a slot and never changes it
    /// afterwards.
    /// </summary>
    private const string META_SLOT_CONFIGURED = "_ic_slot_configured";
    /// <summary>
    /// These keys store the GuiInput Callables so ReplaceGuiInput can swap them out on a later
    /// configuration call.
    /// </summary>
    private const string META_GUI_INPUT = "_ic_gui_input", META_CLICK_INPUT = "_ic_click_input";

    /// <summary>
    /// Disconnects the Callable stored under the key (if it is still connected) and forgets it.
    /// When cb is non-null, it then connects cb to GuiInput and stores it under the same key.
    /// Passing null only clears. Every Callable.From lambda is a new object, so without the stored
    /// copy the old handler could not be found, and each reconfiguration would stack another
    /// handler.
    /// </summary>
    private static void ReplaceGuiInput(Control slot, string key, Callable? cb)
    {
        if (slot.HasMeta(key))
        {
            var old = slot.GetMeta(key).As<Callable>();
            // Checks IsConnected first because Godot reports an error when asked to disconnect a
            // Callable that is not connected.
            if (slot.IsConnected(Control.SignalName.GuiInput, old))
                slot.Disconnect(Control.SignalName.GuiInput, old);
            slot.RemoveMeta(key);
        }
        if (cb is null) return;
        slot.Connect(Control.SignalName.GuiInput, cb.Value);
        slot.SetMeta(key, cb.Value);
    }

    /// <summary>
    /// The tint used for Selection == 2. Selection 1 keeps the white modulate.
    /// </summary>
    private static readonly Color C_SEL2 = ClassicColorRules.QUAL_RARE;

    /// <summary>
    /// Panel names that have already produced the degraded-tooltip warning. HashSet.Add returns
    /// false for a repeat, so each panel name logs at most once per process.
    /// </summary>
    private static readonly HashSet<string> _tipDegradedWarned = new HashSet<string>();

    /// <summary>
    /// Maps role names to texture specs. The Yupo*Tex methods build these keys as "yupo_" +
    /// "yang"/"yin" + a suffix, so a renamed key must still match that pattern. Otherwise YupoFrame
    /// returns null.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> YupoSpecs =
        new System.Collections.Generic.Dictionary<string, string>
        {
            ["yupo_base"] = "res://client/assets/官服原始/5e02201eafd9b09d5dc5b285b5b940adf8da89eb7e273e2b8e9306b7d05d019a.tp@官服原始_20261027_5e:0x00000032:2824",
            ["yupo_yang_empty"] = "res://client/assets/官服原始/2b711134f10cc2384bf2cd366292a33e6af056e6e26dcb28526f130ed97ab4a3.tp@官服原始_20261027_2b:0x00000A8E:1664",
            ["yupo_yin_empty"] = "res://client/assets/官服原始/65235d1bba6259956823d8ce989627b5d5ab4166ded38fe412e08bfe7d79d282.tp@官服原始_20261027_65:0x00000354:1668",
            ["yupo_yang_slot"] = "res://client/assets/官服原始/c6f5004c7e21874eb18a6bbbd8d0ef4cb26203ec39861b0e5bbd20c7e37ff7c3.tp@官服原始_20261027_c6:0x00001763:1616",
            ["yupo_yin_slot"] = "res://client/assets/官服原始/71675e224a61a8976e5b8aa93370aec62c0f8e78103b1b7ddd9184c0362c66f3.tp@官服原始_20261027_71:0x000009AB:1584",
            ["yupo_yang_hover"] = "res://client/assets/官服原始/6c02fe3b0bf08dcfa81285245cba7d26bb1e0d32a974f7fd6d2ee933df93e0b4.tp@官服原始_20261027_6c:0x00000048:2484",
            ["yupo_yin_hover"] = "res://client/assets/官服原始/0552f9023a5bfc6dc236f0e7ab6c6843127f2ce73ec13237b7d836d6fe4e3db3.tp@官服原始_20261027_05:0x000007E1:2548",
            ["yupo_yang_icon"] = "res://client/assets/官服原始/2fe08ef2cac0dc4ca7e3b73a0ae385cf4c31a9290b1007524b29728d01287f0e.tp@官服原始_20261027_2f:0x000014AF:2724",
            ["yupo_yin_icon"] = "res://client/assets/官服原始/3c0e9eeb86eb1af1a49390e7337699f08b14f310bce6218dbb3cbda7b8b32060.tp@官服原始_20261027_3c:0x00000151:2648",
            ["yupo_yang_center"] = "res://client/assets/官服原始/feda73173dee6703dd020fed2695a6b823fb584f974ace2255706e695e8e708d.tp@官服原始_20261027_fe:0x00001448:1908",
            ["yupo_yin_center"] = "res://client/assets/官服原始/9c979e6327cec31925582ba585e20c444192334bb79a49975e4530bdfebd8275.tp@官服原始_20261027_9c:0x00000E3E:1832"
        };

    /// <summary>
    /// Default slot side length in pixels. CreateItemSlot uses it when config.Size is zero or
    /// negative.
    /// </summary>
    public const int SLOT_SZ = 50;

    /// <summary>
    /// Keyed by equipment part number. ex and ey are negated to give the silhouette's position
    /// inside the slot, and sw and sh give its size. For example, part 1 is drawn at (11, 5) with
    /// size 32x39. Parts missing from the table (such as 7, 8 and 9) get no silhouette.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, (string src, int ex, int ey, int sw, int sh)> EquipSilhouettes =
        new System.Collections.Generic.Dictionary<int, (string src, int ex, int ey, int sw, int sh)>
        {
            [1] = ("res://client/assets/官服原始/2e423dc2aa7b06acf7c5f5353f53d25378c4a60943ecb3fe7a5d1d2b4f6b54fc.tp@官服原始_20261027_2e:0x00000631:800", -11, -5, 32, 39),
            [2] = ("res://client/assets/官服原始/38e51221f81af02174dbb383f44f41fe3ea041f0f02b060706db4ce452a024e4.sp@官服原始_20261027_38:0x00001553:2311", -6, -6, 37, 40),
            [3] = ("res://client/assets/官服原始/424d75eb72c959e57fefd8ead3df8cf701835b72608e7053cb1ccede84109046.tp@官服原始_20261027_42:0x0000075C:592", -6, -6, 38, 38),
            [4] = ("res://client/assets/官服原始/71808a06a92f339950cb8d112b86259d8716601b9f48ecb2f6d8dedc09d21a22.tp@官服原始_20261027_71:0x00000BF8:812", -5, -7, 40, 37),
            [5] = ("res://client/assets/官服原始/c5de945ae2a261b80618ebac3b8cdfa4dd9f08305de4b81577dc92b4073061f5.tp@官服原始_20261027_c5:0x00001466:640", -6, -10, 38, 31),
            [6] = ("res://client/assets/官服原始/d1a59e4c7f3362ef0141c5283bccc8fdc9054714dc9d2eb7c75f07155a2c46e6.tp@官服原始_20261027_d1:0x00000F54:704", -9, -8, 31, 33),
            [10] = ("res://client/assets/官服原始/17a36160192a70e97a27c94c189a94711b0235cd62b5195f2b4a34a695b10150.tp@官服原始_20261027_17:0x00000F85:512", -12, -8, 27, 33),
            [11] = ("res://client/assets/官服原始/4baee644436b135070a18494188295df9cf39526b7c48f222f89289204dd718c.tp@官服原始_20261027_4b:0x0000103C:624", -7, -5, 37, 39),
            [12] = ("res://client/assets/官服原始/414600d65d7187165e5ed78f35ca876ccd9149bfe6fe3594fca60277acfdbb9c.tp@官服原始_20261027_41:0x0000064F:928", -9, -8, 34, 35),
            [13] = ("res://client/assets/官服原始/3cbf6def6988c28bb8888db147b71c823e556683b538d2350b95fdf73d3e1a4a.tp@官服原始_20261027_3c:0x0000121C:976", -6, -7, 38, 37)
        };

    /// <summary>
    /// The grid panel's minimum size and its layout dimensions. Both grid builders hardcode 20
    /// cells and 5 per row instead of reading GRID5_COLS and GRID5_ROWS.
    /// </summary>
    public const int GRID5_W = 256, GRID5_H = 209, GRID5_COLS = 5, GRID5_ROWS = 4;

    /// <summary>
    /// Builds a new stretched nine-patch StyleBoxTexture on each call. Margins come from
    /// ItemSlotNormalPatch as X = left, Y = top, Z = right, W = bottom. Any role other than
    /// "equipment_background" uses ItemBgSpec.
    /// </summary>
    private static StyleBoxTexture CellBackground(string role)
    {
        var tex = OfficialKitAssets.GetTexture(role == "equipment_background" ? EquipBgSpec : ItemBgSpec);
        var patch = OfficialSkinPresets.ItemSlotNormalPatch;
        var box = new StyleBoxTexture
        {
            Texture = tex,
            TextureMarginLeft = patch.X,
            TextureMarginTop = patch.Y,
            TextureMarginRight = patch.Z,
            TextureMarginBottom = patch.W,
            AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.Stretch,
            AxisStretchVertical = StyleBoxTexture.AxisStretchMode.Stretch
        };
        // Zero expand margins keep the drawn background inside the slot rectangle instead of
        // bleeding into neighbouring cells.
        box.ExpandMarginLeft = box.ExpandMarginRight = 0f;
        box.ExpandMarginTop = box.ExpandMarginBottom = 0f;
        return box;
    }

    /// <summary>
    /// Applies the equipment background, records the part in metadata and removes any earlier
    /// silhouette. For an empty slot with a known part, it then adds the part's silhouette. The
    /// removal runs before the early return, so a slot that has just been filled does not keep a
    /// stale silhouette.
    /// </summary>
    public static void ApplyWornBg(Panel slot, int part, bool empty)
    {
        ClassicPanelTemplate.ApplyStylebox(slot, CellBackground("equipment_background"), "panel");
        slot.SetMeta("native_equipment_part", part);
        var old = slot.GetNodeOrNull<TextureRect>("NativeEquipmentSilhouette");
        if (old is not null)
        {
            // The old node is detached before QueueFree so its name is free at once. If it stayed
            // attached until the end of the frame, Godot would rename the new
            // "NativeEquipmentSilhouette", and later GetNodeOrNull lookups would miss it.
            slot.RemoveChild(old);
            old.QueueFree();
        }
        if (!empty || !EquipSilhouettes.TryGetValue(part, out var sil)) return;
        var tex = OfficialKitAssets.GetTexture(sil.src);
        if (tex is null) return;
        var img = ClassicImage.Of(tex, false);
        img.Name = "NativeEquipmentSilhouette";
        img.Position = new Vector2(-sil.ex, -sil.ey);
        img.Size = new Vector2(sil.sw, sil.sh);
        slot.AddChild(img);
        // Moving the image to index 0 draws it beneath every other child of the slot.
        slot.MoveChild(img, 0);
    }

    public static ImageTexture YupoBaseTex() => YupoFrame("yupo_base");

    /// <summary>
    /// Frame 3 selects the slot art, and any other frame value selects the icon art. For example,
    /// yang = false with frame = 3 gives "yupo_yin_slot".
    /// </summary>
    public static ImageTexture YupoButtonTex(bool yang, int frame) =>
        YupoFrame("yupo_" + (yang ? "yang" : "yin") + (frame == 3 ? "_slot" : "_icon"));

    public static ImageTexture YupoGlowTex(bool yang) =>
        YupoFrame("yupo_" + (yang ? "yang" : "yin") + "_hover");

    /// <summary>
    /// worn selects the center art, and not worn selects the empty art. For example, yang = true
    /// and worn = false gives "yupo_yang_empty".
    /// </summary>
    public static ImageTexture YupoCenterTex(bool yang, bool worn) =>
        YupoFrame("yupo_" + (yang ? "yang" : "yin") + (worn ? "_center" : "_empty"));

    /// <summary>
    /// Returns null for an unknown role instead of throwing, so callers must tolerate a missing
    /// texture.
    /// </summary>
    private static ImageTexture YupoFrame(string role)
    {
        if (!YupoSpecs.TryGetValue(role, out var spec)) return null;
        return OfficialKitAssets.GetTexture(spec);
    }

    public static ImageTexture FocusTex() => OfficialKitAssets.GetTexture(HoverSpec);

    public static ImageTexture ConfirmTex() => OfficialKitAssets.GetTexture(ConfirmSpec);

    public static Texture2D OfficialBottomStripTex() => OfficialKitAssets.GetTexture(OfficialBottomStripSpec);

    /// <summary>
    /// Increments the slot's counter, starting at 1 when absent, so the first bump yields 1 and the
    /// next yields 2. A null slot returns 0 and stores nothing.
    /// </summary>
    private static long BumpEquipScoreGen(Control slot)
    {
        if (slot is null) return 0;
        long gen = slot.HasMeta(META_SCORE_GEN) ? slot.GetMeta(META_SCORE_GEN).AsInt64() + 1 : 1;
        slot.SetMeta(META_SCORE_GEN, gen);
        return gen;
    }

    /// <summary>
    /// Returns 0 for a null slot or a slot that has never been bumped. This matches the value
    /// BumpEquipScoreGen returns for null.
    /// </summary>
    private static long GetEquipScoreGen(Control slot)
    {
        if (slot is null || !slot.HasMeta(META_SCORE_GEN)) return 0;
        return slot.GetMeta(META_SCORE_GEN).AsInt64();
    }

    /// <summary>
    /// Bumps the generation first, so any score request still running for the previous content is
    /// discarded. It then disconnects and forgets the stored enter and exit Callables. This must
    /// run before new handlers are connected; otherwise the old closures, which capture the
    /// previous item, would keep firing.
    /// </summary>
    private static void ClearHoverHandlers(Control slot)
    {
        BumpEquipScoreGen(slot);
        if (slot.HasMeta(META_ENTER))
        {
            var enter = slot.GetMeta(META_ENTER).As<Callable>();
            if (slot.IsConnected(Control.SignalName.MouseEntered, enter))
                slot.Disconnect(Control.SignalName.MouseEntered, enter);
            slot.RemoveMeta(META_ENTER);
        }
        if (slot.HasMeta(META_EXIT))
        {
            var exit = slot.GetMeta(META_EXIT).As<Callable>();
            if (slot.IsConnected(Control.SignalName.MouseExited, exit))
                slot.Disconnect(Control.SignalName.MouseExited, exit);
            slot.RemoveMeta(META_EXIT);
        }
    }

    /// <summary>
    /// Reuses existingSlot, or otherwise obtains a slot through EnsureKitChild when both parent and
    /// name are given, falling back to InstantiateKit with the name or "ItemSlot". Size, backdrop
    /// and frame setup run only when no existingSlot was passed; for an existing slot only
    /// TransparentBackdrop is re-applied. Selection, group, mouse filter, input handlers and
    /// RefreshVisual are applied on every call.
    /// </summary>
    public static OfficialItemSlot CreateItemSlot(Control parent, string name, ItemSlotConfig config = default, OfficialItemSlot existingSlot = null)
    {
        // A Size of zero or less falls back to SLOT_SZ, so the default config produces a 50x50
        // slot.
        int size = config.Size > 0 ? config.Size : SLOT_SZ;
        var box = OfficialSkinPresets.Vec(size, size);
        var slot = existingSlot;
        if (slot is null)
        {
            slot = parent is not null && !string.IsNullOrEmpty(name)
                ? OfficialSkinPresets.EnsureKitChild<OfficialItemSlot>(parent, name, "res://client/scripts/ui/official_kit/OfficialItemSlot.tscn")
                : OfficialSkinPresets.InstantiateKit<OfficialItemSlot>("res://client/scripts/ui/official_kit/OfficialItemSlot.tscn", name ?? "ItemSlot");
            // Adds the slot to the parent only when it has no parent yet, because Godot rejects
            // AddChild for a node that is already parented.
            if (parent is not null && slot.GetParent() is null)
                parent.AddChild(slot);
        }

        // This tests existingSlot rather than slot, so a slot obtained through EnsureKitChild
        // still gets its geometry and frames reset on this call.
        if (existingSlot is null)
        {
            slot.CustomMinimumSize = box;
            if (config.Position.HasValue)
                OfficialSkinPresets.ApplyBox(slot, config.Position.Value.X, config.Position.Value.Y, size, size);
            else
                slot.Size = box;

            // A transparent backdrop clears the background frames and zeroes their size, so only
            // the content and the hover and selected frames draw.
            if (config.TransparentBackdrop)
            {
                slot.BkFramePaths = Array.Empty<string>();
                slot.BkSize = Vector2.Zero;
            }
            else
            {
                slot.BkFramePaths = OfficialSkinPresets.Frames(ItemBgSpec);
                slot.BkStretchFlag = 3;
                slot.BkPatchMargins = OfficialSkinPresets.ItemSlotNormalPatch;
                slot.BkSize = box;
            }

            // ResolveItemOverlayBox supplies the offset and size that let the hover and selected
            // frames be placed relative to the slot box.
            var (selOffset, overlaySize) = OfficialSkinPresets.ResolveItemOverlayBox(box);
            slot.HoverFramePaths = OfficialSkinPresets.Frames(HoverSpec);
            // With HideSelectedFrame set, no selected frame paths are assigned, so selecting the
            // slot shows nothing extra.
            slot.SelectedFramePaths = !config.HideSelectedFrame ? OfficialSkinPresets.Frames(ConfirmSpec) : Array.Empty<string>();
            slot.SelOffset = selOffset;
            slot.OverlaySize = overlaySize;
        }
        else if (config.TransparentBackdrop)
        {
            slot.BkFramePaths = Array.Empty<string>();
            slot.BkSize = Vector2.Zero;
        }

        slot.AllowSelect = config.AllowSelect;
        // An empty or null SlotGroup leaves the slot's current group unchanged instead of clearing
        // it.
        if (!string.IsNullOrEmpty(config.SlotGroup))
            slot.SlotGroup = config.SlotGroup;
        slot.MouseFilter = config.MouseFilter;
        // This tag tells Paint that the slot came from here: Paint then skips its own hover frame
        // and the text fallback for panels carrying it.
        slot.SetMeta("official_item_grid", true);

        // Empties the rich-text label on every configuration, so text from earlier content does
        // not survive.
        var richLabel = slot.GetNodeOrNull<OfficialRichText>("RichLabelCnt");
        if (richLabel is not null)
            richLabel.SetContent(string.Empty);

        // Each call replaces the input handlers connected by the previous call on this slot.
        ReplaceGuiInput(slot, META_GUI_INPUT, config.OnGuiInput != null
            ? Callable.From<InputEvent>(ev => config.OnGuiInput(ev))
            : null);

        // Clears the click handler unconditionally, so a reconfiguration without click callbacks
        // removes the handler from the previous call.
        ReplaceGuiInput(slot, META_CLICK_INPUT, null);
        if (config.OnLeftClick != null || config.OnRightClick != null)
        {
            ReplaceGuiInput(slot, META_CLICK_INPUT, Callable.From<InputEvent>(ev =>
            {
                // Reacts only to presses, so a single click does not fire twice on release.
                if (ev is not InputEventMouseButton mb || !mb.Pressed) return;
                // Left click is checked first and returns after handling. AcceptEvent marks the
                // event handled so it does not propagate further. A button with no matching
                // callback is left unaccepted.
                if (mb.ButtonIndex == MouseButton.Left && config.OnLeftClick != null)
                {
                    slot.AcceptEvent();
                    config.OnLeftClick();
                    return;
                }
                if (mb.ButtonIndex == MouseButton.Right && config.OnRightClick != null)
                {
                    slot.AcceptEvent();
                    config.OnRightClick();
                }
            }));
        }

        // The marker is written only if it is absent, so it records that the slot has been
        // configured at least once.
        if (!slot.HasMeta(META_SLOT_CONFIGURED))
            slot.SetMeta(META_SLOT_CONFIGURED, true);
        slot.RefreshVisual();
        return slot;
    }

    /// <summary>
    /// Builds a transparent panel holding the grid background image and 20 OfficialItemSlots. The
    /// slots are laid out 5 per row at a 51-pixel pitch (a 50-pixel slot plus a 1-pixel gap), each
    /// created through CreateItemSlot with no input callbacks.
    /// </summary>
    public static (Panel, OfficialItemSlot[]) CreateGrid5x4(Control parent)
    {
        var grid = ClassicPanelTemplate.PanelNode();
        grid.CustomMinimumSize = new Vector2(GRID5_W, GRID5_H);
        grid.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        grid.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
        ClassicPanelTemplate.ApplyStylebox(grid, new StyleBoxEmpty(), "panel");

        var bgTex = OfficialKitAssets.GetTexture(GridBgSpec);
        var bg = ClassicImage.Of(bgTex, false);
        // The background sits 2 pixels lower than the panel origin. It is sized to its texture
        // only when the texture loads.
        bg.Position = new Vector2(0f, 2f);
        if (bgTex is not null)
            bg.Size = bgTex.GetSize();
        grid.AddChild(bg);
        parent.AddChild(grid);

        var slots = new OfficialItemSlot[20];
        int step = 51;
        for (int i = 0; i < slots.Length; i++)
        {
            // i % 5 picks the column and i / 5 the row. For example, i = 7 gives (1 + 2*51, 1 +
            // 1*51) = (103, 52). The last slot, i = 19, sits at (205, 154) and ends at (255, 204),
            // inside the 256x209 panel.
            var pos = new Vector2(1 + i % 5 * step, 1 + i / 5 * step);
            var slot = CreateItemSlot(grid, $"GridSlot_{i}",
                new ItemSlotConfig(SLOT_SZ, true, false, "", Control.MouseFilterEnum.Stop, pos, false, null, null, null), null);
            // This tag is written in addition to the official_item_grid tag that CreateItemSlot
            // already sets.
            slot.SetMeta("native_item_grid", true);
            slots[i] = slot;
        }
        GameLog.I($"[NativeClassicGrid] slots={slots.Length} first={slots[0].Position} background={bg.Position} canvas={bg.Size}");
        return (grid, slots);
    }

    [Obsolete("业务代码请使用 ItemCellRenderer.CreateGrid5x4 + PaintOfficialSlot")]
    public static (Panel, Panel[]) BuildGrid5x4(Control parent)
    {
        var grid = ClassicPanelTemplate.PanelNode();
        grid.CustomMinimumSize = new Vector2(GRID5_W, GRID5_H);
        grid.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        grid.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
        ClassicPanelTemplate.ApplyStylebox(grid, new StyleBoxEmpty(), "panel");

        var bgTex = OfficialKitAssets.GetTexture(GridBgSpec);
        var bg = ClassicImage.Of(bgTex, false);
        bg.Position = new Vector2(0f, 2f);
        if (bgTex is not null)
            bg.Size = bgTex.GetSize();
        grid.AddChild(bg);
        parent.AddChild(grid);

        var cells = new Panel[20];
        int step = 51;
        for (int i = 0; i < cells.Length; i++)
        {
            var cell = ClassicPanelTemplate.PanelNode();
            cell.MouseFilter = Control.MouseFilterEnum.Stop;
            cell.Position = new Vector2(1 + i % 5 * step, 1 + i / 5 * step);
            cell.Size = new Vector2(50f, 50f);
            cell.SetMeta("native_item_grid", true);
            ClassicPanelTemplate.ApplyStylebox(cell, new StyleBoxEmpty(), "panel");
            grid.AddChild(cell);
            cells[i] = cell;
        }
        GameLog.I($"[NativeClassicGrid] cells={cells.Length} first={cells[0].Position} background={bg.Position} canvas={bg.Size}");
        return (grid, cells);
    }

    [Obsolete("业务代码请使用 ItemCellRenderer.CreateItemSlot + PaintOfficialSlot")]
    public static void Paint(Panel slot, ItemCellInfo d, bool attachTooltip = true, bool transparentBg = false)
    {
        // Every child is removed, including any node other code placed under this panel. Anything
        // that must survive a repaint cannot live here.
        foreach (var child in slot.GetChildren())
        {
            slot.RemoveChild(child);
            child.QueueFree();
        }
        ClearHoverHandlers(slot);
        slot.CustomMinimumSize = new Vector2(50f, 50f);
        slot.MouseFilter = Control.MouseFilterEnum.Stop;

        // A hidden item is treated like an empty cell: the silhouette may show, and no icon is
        // drawn. A tooltip appears only when a custom tooltip factory is supplied.
        bool showItem = d.Filled && !d.Hidden;
        if (d.WornPart > 0)
            ApplyWornBg(slot, d.WornPart, !showItem);
        else if (transparentBg)
            ClassicPanelTemplate.ApplyStylebox(slot, new StyleBoxEmpty(), "panel");
        else
            ClassicPanelTemplate.ApplyStylebox(slot, CellBackground("item_background"), "panel");

        var focusTex = FocusTex();
        // The panel counts as inside an official slot only when its direct parent is an
        // OfficialItemSlot. Selection is then shown through that slot's SelectedMark and
        // IsSelected instead of a local texture.
        var official = slot.GetParent() as OfficialItemSlot;
        bool inOfficial = official is not null;
        var (overlayPos, overlaySize) = OfficialSkinPresets.ResolveItemOverlayBox(new Vector2(50f, 50f));
        TextureRect focus = null;
        TextureRect selected = null;

        // The hover frame is skipped only when the panel is both inside an official slot and
        // tagged official_item_grid, because that slot draws its own hover mark. A null FocusTex
        // also leaves no frame.
        var hoverTex = inOfficial && slot.HasMeta("official_item_grid") ? null : focusTex;
        if (hoverTex is not null)
        {
            focus = ClassicPanelTemplate.TexRect();
            focus.Texture = hoverTex;
            focus.MouseFilter = Control.MouseFilterEnum.Ignore;
            focus.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            focus.StretchMode = TextureRect.StretchModeEnum.Scale;
            focus.Visible = false;
            focus.Position = overlayPos;
            focus.Size = overlaySize;
            focus.SetMeta("native_classic_role", "hover");
            slot.AddChild(focus);
        }

        var confirmTex = ConfirmTex();
        // Selection 1 and 2 both mark the cell selected; 2 additionally uses the C_SEL2 tint.
        if (d.Selection == 1 || d.Selection == 2)
        {
            if (inOfficial)
            {
                var mark = official.GetNodeOrNull<TextureRect>("SelectedMark");
                if (mark is not null)
                    mark.Modulate = d.Selection == 2 ? C_SEL2 : ClassicColorRules.WHITE;
                // IsSelected is forced only when the slot does not manage selection itself. With
                // AllowSelect set, clicks on the slot keep control of it.
                if (!official.AllowSelect)
                    official.IsSelected = true;
            }
            else if (confirmTex is not null)
            {
                selected = ClassicPanelTemplate.TexRect();
                selected.Texture = confirmTex;
                selected.MouseFilter = Control.MouseFilterEnum.Ignore;
                selected.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
                selected.StretchMode = TextureRect.StretchModeEnum.Scale;
                if (d.Selection == 2)
                    selected.Modulate = C_SEL2;
                selected.Position = overlayPos;
                selected.Size = overlaySize;
                selected.SetMeta("native_classic_role", "selected");
                slot.AddChild(selected);
            }
        }
        else if (inOfficial && d.Selection == 0 && !official.AllowSelect)
        {
            official.IsSelected = false;
            var mark = official.GetNodeOrNull<TextureRect>("SelectedMark");
            if (mark is not null)
                mark.Modulate = ClassicColorRules.WHITE;
        }

        // Text fallback is allowed only for panels not tagged official_item_grid. The focus frame,
        // which may be null, is passed so the enter and exit handlers can toggle its visibility.
        AttachHoverAndContent(slot, slot, d, showItem, attachTooltip, focus, !slot.HasMeta("official_item_grid"));
        // Moving the frames to the end draws them above the icon, badges and overlays just added.
        // selected is moved after focus, so it ends up topmost.
        if (focus is not null)
            slot.MoveChild(focus, slot.GetChildCount() - 1);
        if (selected is not null)
            slot.MoveChild(selected, slot.GetChildCount() - 1);
    }

    /// <summary>
    /// Repaints an OfficialItemSlot without deleting its built-in children. It hides Icon, shows
    /// the ImageEquip art only when empty, and reuses or creates a CellExtras container that it
    /// empties. It then adds a silhouette if needed, syncs selection, and passes CellExtras as the
    /// visual host with no focus frame and no text fallback.
    /// </summary>
    public static void PaintOfficialSlot(OfficialItemSlot slot, ItemCellInfo d, bool attachTooltip = true)
    {
        if (slot is null) return;
        ClearHoverHandlers(slot);
        var icon = slot.GetNodeOrNull<TextureRect>("Icon");
        if (icon is not null)
            icon.Visible = false;

        bool showItem = d.Filled && !d.Hidden;
        foreach (var child in slot.GetChildren())
        {
            // Children whose names start with "ImageEquip" are the slot's own empty-state art, so
            // they are visible exactly when no item is shown.
            if (child is CanvasItem item && child.Name.ToString().StartsWith("ImageEquip", StringComparison.Ordinal))
                item.Visible = !showItem;
        }

        var extras = slot.GetNodeOrNull<Control>("CellExtras");
        if (extras is null)
        {
            extras = ClassicPanelTemplate.Node();
            extras.Name = "CellExtras";
            extras.MouseFilter = Control.MouseFilterEnum.Ignore;
            extras.Position = Vector2.Zero;
            // A slot with no size yet falls back to 50x50, so the overlay and icon math below
            // still have a cell size to work with.
            extras.Size = slot.Size != Vector2.Zero ? slot.Size : new Vector2(50f, 50f);
            slot.AddChild(extras);
            // Moving CellExtras to HoverMark's index puts it just before HoverMark in draw order,
            // so the slot's hover mark draws over the painted content.
            var hoverMark = slot.GetNodeOrNull<Control>("HoverMark");
            if (hoverMark is not null)
                slot.MoveChild(extras, hoverMark.GetIndex());
        }
        else
        {
            extras.Size = slot.Size != Vector2.Zero ? slot.Size : new Vector2(50f, 50f);
            // Detaching each old child before QueueFree removes the previous icon, badges and
            // overlays from CellExtras at once, instead of at the end of the frame.
            foreach (var child in extras.GetChildren())
            {
                extras.RemoveChild(child);
                child.QueueFree();
            }
        }

        // A silhouette is added only for an empty worn slot whose part is in the table and which
        // has no ImageEquip child. The slot's own equipment art takes precedence.
        if (d.WornPart > 0 && !showItem && EquipSilhouettes.TryGetValue(d.WornPart, out var sil))
        {
            bool hasEquipImage = false;
            foreach (var child in slot.GetChildren())
            {
                if (child.Name.ToString().StartsWith("ImageEquip", StringComparison.Ordinal))
                {
                    hasEquipImage = true;
                    break;
                }
            }
            if (!hasEquipImage)
            {
                var tex = OfficialKitAssets.GetTexture(sil.src);
                if (tex is not null)
                {
                    var img = ClassicImage.Of(tex, false);
                    img.Name = "NativeEquipmentSilhouette";
                    img.Position = new Vector2(-sil.ex, -sil.ey);
                    img.Size = new Vector2(sil.sw, sil.sh);
                    extras.AddChild(img);
                }
            }
        }

        // Unlike Paint, IsSelected is set here even when AllowSelect is true. It is cleared for
        // Selection 0 only when AllowSelect is false.
        if (d.Selection == 1 || d.Selection == 2)
        {
            slot.IsSelected = true;
            var mark = slot.GetNodeOrNull<TextureRect>("SelectedMark");
            if (mark is not null)
                mark.Modulate = d.Selection == 2 ? C_SEL2 : ClassicColorRules.WHITE;
        }
        else if (d.Selection == 0 && !slot.AllowSelect)
        {
            slot.IsSelected = false;
        }

        AttachHoverAndContent(slot, extras, d, showItem, attachTooltip, null, false);
    }

    /// <summary>
    /// hitSlot receives the hover signals and metadata, and visualHost receives the content nodes.
    /// In order, it records the Uid, decides whether a tooltip is wanted, resolves the instance,
    /// broken state and lock flags, and wires enter and exit. It then adds the icon, broken tint,
    /// disabled mark, badges, lock, overlay, black mask and cover; each later child draws over the
    /// earlier ones.
    /// </summary>
    private static void AttachHoverAndContent(Control hitSlot, Control visualHost, ItemCellInfo d, bool showItem, bool attachTooltip, TextureRect focus, bool allowTextFallback)
    {
        // An explicit spec wins. Otherwise a WDF file and hash are both needed to load the
        // texture, and a zero hash or empty WDF name yields null, which AddOverlay ignores.
        static Texture2D ResolveSlotOverlay(string spec, string wdf, uint hash)
        {
            if (!string.IsNullOrEmpty(spec))
                return OfficialKitAssets.GetTexture(spec);
            if (hash == 0u || string.IsNullOrEmpty(wdf))
                return null;
            return OfficialUiTextureLoader.LoadByWdfHash(wdf, hash, 0, 0);
        }

        // Frame-like overlays are placed with ResolveItemOverlayBox so they sit like the hover
        // frame, and all other overlays fill the host. Frame-like means the confirm or hover spec,
        // or a spec-less square texture 60 or 64 pixels wide on a host at most 56 pixels wide. A
        // spec-less 64x64 texture is frame-like on a 50-pixel host but fills a 60-pixel one.
        void AddOverlay(Texture2D tex, string spec)
        {
            if (tex is null) return;
            var rect = ClassicPanelTemplate.TexRect();
            rect.Texture = tex;
            rect.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            rect.StretchMode = TextureRect.StretchModeEnum.Scale;
            rect.MouseFilter = Control.MouseFilterEnum.Ignore;
            // A host without a laid-out size is treated as 50x50.
            var hostSize = visualHost.Size.X > 0f && visualHost.Size.Y > 0f ? visualHost.Size : new Vector2(50f, 50f);
            bool slotFrame = string.Equals(spec, ConfirmSpec, StringComparison.Ordinal)
                || string.Equals(spec, HoverSpec, StringComparison.Ordinal)
                || (string.IsNullOrEmpty(spec)
                    && (tex.GetWidth() == 60 || tex.GetWidth() == 64)
                    && tex.GetWidth() == tex.GetHeight()
                    && hostSize.X <= 56f);
            if (slotFrame)
            {
                var (pos, size) = OfficialSkinPresets.ResolveItemOverlayBox(hostSize);
                rect.Position = pos;
                rect.Size = size;
            }
            else
            {
                rect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            }
            visualHost.AddChild(rect);
        }

        hitSlot?.SetMeta(META_SCORE_UID, d.Uid);
        bool customTip = attachTooltip && d.CustomTooltipFactory != null;
        // & and && bind tighter than ||, so this reads customTip || ((showItem & attachTooltip) &&
        // Name is non-empty). An empty cell with a custom factory still wants a tooltip; a shown
        // item with no name and no factory does not.
        bool wantTip = customTip || showItem & attachTooltip && !string.IsNullOrEmpty(d.Name);

        // A standard tooltip with neither source nor instance can only show template text. This is
        // logged once per owning panel.
        if (wantTip && !customTip && d.TooltipSource == default && !d.TooltipInstance.HasValue)
        {
            string panelName = FindOwnerPanelName(hitSlot);
            if (_tipDegradedWarned.Add(panelName))
                GameLog.W("[TOOLTIP-DEGRADED] 面板'" + panelName + "' Paint 未传 TooltipSource/TooltipInstance · tooltip 只显模板(个性化字段不显) · 真实例道具=漏传 · 纯模板视图=声明 Source.Template(沿 bug#8/战斗道具栏教训)");
        }

        // An explicit TooltipInstance takes priority. Otherwise the instance is looked up from
        // source, page and slot, which may give no value.
        var inst = d.TooltipInstance ?? ItemInstanceTooltip.InstanceBySlot(d.TooltipSource, d.Page, d.Slot);
        // The broken state is evaluated only for shown items, so a hidden or empty cell never gets
        // the red treatment.
        bool broken = showItem && IsBrokenEquip(inst);
        var (isBound, isLocked) = ItemInstanceTooltip.ResolveLockFlags(d.TooltipSource, d.Page, d.Slot, d.TooltipInstance, d.Bound, d.Locked);

        // Handlers are connected only when there is a focus frame or a tooltip. Otherwise no meta
        // is stored, and the next ClearHoverHandlers has nothing to disconnect.
        if (focus is not null | wantTip)
        {
            // These locals fix the values the enter closure uses, so the tooltip reflects what was
            // painted on this call.
            int page = d.Page;
            int sl = d.Slot;
            string nm = d.Name;
            string fbDesc = d.FallbackDesc ?? "";
            var tipSrc = d.TooltipSource;
            var tipInst = d.TooltipInstance;
            string qual = d.QualityText;
            string footer = d.FooterDesc ?? "";
            var customTipFactory = d.CustomTooltipFactory;
            bool preferFbDesc = d.PreferFallbackDesc;

            var enter = Callable.From(() =>
            {
                // The generation returned here travels with the score request. A later exit or
                // repaint bumps it, which invalidates the reply.
                long gen = BumpEquipScoreGen(hitSlot);
                if (focus is not null)
                    focus.Visible = true;
                if (d.Uid != 0)
                    GameLog.D($"[评分诊断·ce] 触发 uid={d.Uid} nm='{d.Name}' 鼠标={hitSlot.GetGlobalMousePosition()}");
                if (!wantTip) return;

                // A custom factory replaces the standard tooltip. A Control is shown directly and
                // TooltipContent goes through Show; any other result, including null, shows
                // nothing. No score line is requested on this path.
                if (customTipFactory != null)
                {
                    var custom = customTipFactory();
                    if (custom is Control control)
                    {
                        TooltipManager.Instance?.ShowTooltip(control, hitSlot.GetGlobalRect());
                        return;
                    }
                    if (custom is ItemTooltipFactory.TooltipContent content)
                        TooltipManager.Instance?.Show(content, hitSlot.GetGlobalRect());
                    return;
                }

                // Brief text precedence: compose from the instance; then the fallback text when it
                // is preferred and non-empty; then the template compose when the source is unset
                // or Template; otherwise resolve by source, page and slot. An empty result from
                // any branch falls back to fbDesc.
                string brief;
                if (tipInst.HasValue)
                    brief = ItemInstanceTooltip.Compose(nm, tipInst);
                else if (preferFbDesc && !string.IsNullOrEmpty(fbDesc))
                    brief = fbDesc;
                else if (tipSrc == default || tipSrc == ItemInstanceTooltip.Source.Template)
                    brief = ItemInstanceTooltip.Compose(nm, default(JsonElement?));
                else
                    brief = ItemInstanceTooltip.Resolve(tipSrc, page, sl, fbDesc);
                if (string.IsNullOrEmpty(brief))
                    brief = fbDesc;

                string extended = ItemInstanceTooltip.ComposeExtended(nm);
                string title = string.IsNullOrEmpty(d.DisplayName) ? nm : d.DisplayName;
                TooltipManager.Instance?.ShowItemTooltip(title, brief, footer, extended, hitSlot.GetGlobalRect(), qual, nm, d.Uid, broken, isBound, isLocked);

                // Bag, Storage and Worn map directly. Any other source, including Template and
                // unset, requests a score as "Worn" only when an instance was supplied; otherwise
                // the empty string skips the request.
                string scoreSrc = tipSrc switch
                {
                    ItemInstanceTooltip.Source.Bag => "Bag",
                    ItemInstanceTooltip.Source.Storage => "Storage",
                    ItemInstanceTooltip.Source.Worn => "Worn",
                    _ => tipInst.HasValue ? "Worn" : ""
                };
                if (scoreSrc.Length > 0)
                    _ = AppendEquipScoreAsync(scoreSrc, page, sl, title, brief, footer, extended, hitSlot, qual, nm, d.Uid, broken, isBound, isLocked, null, true, gen, d.Uid);
            });

            var exit = Callable.From(() =>
            {
                // Bumping on exit drops any score reply that lands after the pointer leaves, even
                // when the request does not require the mouse inside.
                BumpEquipScoreGen(hitSlot);
                if (focus is not null)
                    focus.Visible = false;
                if (wantTip)
                    TooltipManager.Instance?.HideTooltip();
            });

            // Storing the Callables under META_ENTER and META_EXIT is what lets ClearHoverHandlers
            // disconnect them on the next paint.
            hitSlot.Connect(Control.SignalName.MouseEntered, enter);
            hitSlot.Connect(Control.SignalName.MouseExited, exit);
            hitSlot.SetMeta(META_ENTER, enter);
            hitSlot.SetMeta(META_EXIT, exit);

            // A repaint under a stationary cursor produces no MouseEntered, so enter is called
            // directly. When no tooltip is wanted, enter returns early, and HideTooltip removes
            // any tooltip left over from the previous content.
            if (hitSlot.IsVisibleInTree() && hitSlot.GetGlobalRect().HasPoint(hitSlot.GetGlobalMousePosition()))
            {
                if (d.Uid != 0)
                    GameLog.D($"[评分诊断·autofire] Paint时鼠标在格→ce() uid={d.Uid}");
                enter.Call();
                if (!wantTip)
                    TooltipManager.Instance?.HideTooltip();
            }
        }

        if (showItem)
        {
            float cellW = visualHost.Size.X > 0f ? visualHost.Size.X : 50f;
            float cellH = visualHost.Size.Y > 0f ? visualHost.Size.Y : 50f;
            // A cell counts as small when either side is under 50 pixels. Small cells get a
            // 2-pixel inset on every side.
            bool small = cellW < 50f || cellH < 50f;
            // Icon precedence is IconOverride first, then lookup by name, then lookup by id when
            // ItemId is positive.
            Texture2D iconTex = d.IconOverride
                ?? ItemIconLoader.LoadItemIcon(d.Name, false)
                ?? (d.ItemId > 0 ? ItemIconLoader.LoadItemIconById(d.ItemId, false) : null);

            if (iconTex is not null)
            {
                var iconRect = ClassicPanelTemplate.TexRect();
                iconRect.Texture = iconTex;
                iconRect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                // Small cells shrink the icon area by 2 pixels per side. For normal cells the
                // -1/2/-1/2 offsets keep the size but shift the icon 1 pixel left and 2 pixels
                // down.
                if (small)
                {
                    iconRect.OffsetLeft = 2f;
                    iconRect.OffsetTop = 2f;
                    iconRect.OffsetRight = -2f;
                    iconRect.OffsetBottom = -2f;
                }
                else
                {
                    iconRect.OffsetLeft = -1f;
                    iconRect.OffsetTop = 2f;
                    iconRect.OffsetRight = -1f;
                    iconRect.OffsetBottom = 2f;
                }
                iconRect.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
                var texSize = iconTex.GetSize();
                // Icons larger than the cell minus 4 in either dimension are scaled down with
                // their aspect ratio kept. Smaller icons draw at native size, centred. In a
                // 50-pixel cell, a 48x48 icon is scaled (48 > 46) and a 40x40 icon is not.
                iconRect.StretchMode = texSize.X > cellW - 4f || texSize.Y > cellH - 4f
                    ? TextureRect.StretchModeEnum.KeepAspectCentered
                    : TextureRect.StretchModeEnum.KeepCentered;
                iconRect.MouseFilter = Control.MouseFilterEnum.Ignore;
                visualHost.AddChild(iconRect);
                if (!string.IsNullOrEmpty(d.HoverSkillName))
                    SkillHoverIcon.Attach(hitSlot, iconRect, d.HoverSkillName);
            }
            else if (allowTextFallback)
            {
                // The text fallback shows only the first character of the name, or nothing when
                // the name is empty.
                var label = ClassicText.Body(string.IsNullOrEmpty(d.Name) ? "" : d.Name.Substring(0, 1), 24, HorizontalAlignment.Center, 0);
                label.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                label.VerticalAlignment = VerticalAlignment.Center;
                visualHost.AddChild(label);
            }

            // A half-transparent red copy of the icon, with the same layout, is drawn over it so
            // only the icon's own pixels turn red. Without an icon, a translucent red mask covers
            // the whole cell.
            if (broken)
            {
                if (iconTex is not null)
                {
                    var redIcon = ClassicPanelTemplate.TexRect();
                    redIcon.Texture = iconTex;
                    redIcon.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                    if (small)
                    {
                        redIcon.OffsetLeft = 2f;
                        redIcon.OffsetTop = 2f;
                        redIcon.OffsetRight = -2f;
                        redIcon.OffsetBottom = -2f;
                    }
                    else
                    {
                        redIcon.OffsetLeft = -1f;
                        redIcon.OffsetTop = 2f;
                        redIcon.OffsetRight = -1f;
                        redIcon.OffsetBottom = 2f;
                    }
                    redIcon.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
                    var texSize = iconTex.GetSize();
                    redIcon.StretchMode = texSize.X > cellW - 4f || texSize.Y > cellH - 4f
                        ? TextureRect.StretchModeEnum.KeepAspectCentered
                        : TextureRect.StretchModeEnum.KeepCentered;
                    redIcon.SelfModulate = ClassicColorRules.With(ClassicColorRules.RED, 0.5f);
                    redIcon.MouseFilter = Control.MouseFilterEnum.Ignore;
                    visualHost.AddChild(redIcon);
                }
                else
                {
                    var tint = ClassicPanelTemplate.MakeTintMask(ClassicColorRules.With(ClassicColorRules.RED, 0.35f));
                    tint.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                    visualHost.AddChild(tint);
                }
            }

            // The disabled mark is centred and capped at the cell size minus 16, but never below
            // 8. In a 50x50 cell a 40x40 texture is limited to 34x34, placed at (8, 8).
            if (d.Disabled)
            {
                var disabledTex = OfficialKitAssets.GetTexture("res://client/assets/官服原始/c92af97068655afd752cdf7e731e2989110002d4e94a2a2c2d76193f54bd10f6.sp@官服原始_20261027_c9:0x0000040C:1828");
                if (disabledTex is not null)
                {
                    var texSize = disabledTex.GetSize();
                    float pad = 16f;
                    float maxW = Mathf.Max(8f, cellW - pad);
                    float maxH = Mathf.Max(8f, cellH - pad);
                    float markW = Mathf.Min(texSize.X, maxW);
                    float markH = Mathf.Min(texSize.Y, maxH);
                    var mark = ClassicPanelTemplate.TexRect();
                    mark.Texture = disabledTex;
                    mark.MouseFilter = Control.MouseFilterEnum.Ignore;
                    mark.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
                    mark.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
                    mark.Position = OfficialSkinPresets.Vec((cellW - markW) * 0.5f, (cellH - markH) * 0.5f);
                    mark.Size = OfficialSkinPresets.Vec(markW, markH);
                    visualHost.AddChild(mark);
                }
            }

            // The instance is resolved again with the same precedence as above, so the badges use
            // the same data the tooltip does.
            var badgeInst = d.TooltipInstance ?? ItemInstanceTooltip.InstanceBySlot(d.TooltipSource, d.Page, d.Slot);
            var badges = ItemBadgeKit.ResolveEffectiveBadges(d.Name, d.ItemId, badgeInst, d.WornPart, d.StackText, d.TypeText, d.LevelText, d.QualityText, d.IsQuestItem, d.IsStackableOverride, d.IsStockBadge);
            ItemBadgeKit.Apply(visualHost, badges);

            if (d.Locked)
            {
                var lockTex = OfficialKitAssets.GetTexture("res://client/assets/官服原始/8402c5950a04da5166e821047cea6213d16796d5ac7e71f9f629dbeef525b2c0.sp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000003:1271");
                if (lockTex is not null)
                {
                    // Lock size is cellW * 0.24, clamped to 10..12 and rounded: 50 gives 12 and 40
                    // gives 10. It sits 2 pixels in from the top-right corner, so x = 36 in a
                    // 50-pixel cell. It moves down to y = 15 when a quest mark or top-right text
                    // already occupies that corner.
                    float lockSize = Mathf.Round(Mathf.Clamp(cellW * 0.24f, 10f, 12f));
                    bool topRightTaken = badges.IsQuestItem || !string.IsNullOrEmpty(badges.TopRightText);
                    float lockX = cellW - lockSize - 2f;
                    float lockY = topRightTaken ? 15f : 2f;
                    var lockIcon = ClassicPanelTemplate.TexRect();
                    lockIcon.Name = "ItemFreezeLockIcon";
                    lockIcon.Texture = lockTex;
                    lockIcon.MouseFilter = Control.MouseFilterEnum.Ignore;
                    lockIcon.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
                    lockIcon.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
                    lockIcon.Position = OfficialSkinPresets.Vec(lockX, lockY);
                    lockIcon.Size = OfficialSkinPresets.Vec(lockSize, lockSize);
                    visualHost.AddChild(lockIcon);
                }
            }
        }

        // These layers are added even for empty cells. The cover is added after the optional 50%
        // black mask, so it stays undimmed while the overlay beneath is darkened.
        AddOverlay(ResolveSlotOverlay(d.OverlaySpec, d.OverlayWdf, d.OverlayHash), d.OverlaySpec);
        if (d.BlackMask)
        {
            var mask = ClassicPanelTemplate.ColorBox(ClassicColorRules.With(ClassicColorRules.BLACK, 0.5f));
            mask.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            mask.MouseFilter = Control.MouseFilterEnum.Ignore;
            visualHost.AddChild(mask);
        }
        AddOverlay(ResolveSlotOverlay(d.CoverSpec, d.CoverWdf, d.CoverHash), d.CoverSpec);
    }

    /// <summary>
    /// Only frame numbers 1 to 3 are accepted, and all three apply the same equipment background.
    /// Null slots, other numbers and controls that are not Panels are left unchanged.
    /// </summary>
    public static void ApplyPetEquipFrame(Control slot, int frameNo)
    {
        if (slot is null || frameNo < 1 || frameNo > 3) return;
        if (slot is Panel panel)
            ClassicPanelTemplate.ApplyStylebox(panel, CellBackground("equipment_background"), "panel");
    }

    /// <summary>
    /// Queries the score through the injected queryAsync, or ItemTooltipScoreClient when none is
    /// given. The reply is applied only when it succeeded with a positive score and the cell is
    /// still valid and visible in the tree. The generation must be unchanged, the stored Uid must
    /// match, and when required the mouse must still be inside the cell. It then re-shows the full
    /// tooltip with the score line above the brief text.
    /// </summary>
    internal static async Task AppendEquipScoreAsync(string src, int page, int slotIdx, string title, string baseBrief, string footer, string extended, Control cell, string qual, string nm, long uid = 0, bool brokenIcon = false, bool isBound = false, bool isLocked = false, Func<string, int, int, long, Task<ItemTooltipScoreResponseDto>> queryAsync = null, bool requireMouseInside = true, long? expectedGen = null, long? expectedUid = null)
    {
        // Both tokens are captured before the await. Without an expected generation, the current
        // counter is used, so any bump during the query cancels the update.
        long genToken = expectedGen ?? GetEquipScoreGen(cell);
        long uidToken = expectedUid ?? uid;

        var resp = queryAsync != null
            ? await queryAsync(src, page, slotIdx, uid)
            : await ItemTooltipScoreClient.QueryAsync(src, page, slotIdx, uid);

        GameLog.D($"[评分诊断·async] uid={uid} nm='{nm}' resp={(resp is null ? "null" : $"OK={resp.Success},分={resp.Score},色='{resp.ScoreColor}'")}");
        if (resp is null || !resp.Success || resp.Score <= 0)
        {
            GameLog.D($"[评分诊断·async] uid={uid} 返:resp无效/分≤0");
            return;
        }
        if (cell is null || !GodotObject.IsInstanceValid(cell) || !cell.IsVisibleInTree())
        {
            GameLog.D($"[评分诊断·async] uid={uid} 返:cell失效/不在树(null={cell is null})");
            return;
        }
        if (GetEquipScoreGen(cell) != genToken)
        {
            GameLog.D($"[评分诊断·async] uid={uid} 返:代次已变更 expected={genToken} actual={GetEquipScoreGen(cell)}");
            return;
        }
        // A cell with no stored Uid skips this check, and only a differing stored value rejects
        // the reply.
        if (cell.HasMeta(META_SCORE_UID) && cell.GetMeta(META_SCORE_UID).AsInt64() != uidToken)
        {
            GameLog.D($"[评分诊断·async] uid={uid} 返:格子Uid已变更 expected={uidToken} actual={cell.GetMeta(META_SCORE_UID).AsInt64()}");
            return;
        }
        if (requireMouseInside && !cell.GetGlobalRect().HasPoint(cell.GetGlobalMousePosition()))
        {
            GameLog.D($"[评分诊断·async] uid={uid} 返:鼠标不在格 rect={cell.GetGlobalRect()} 鼠标={cell.GetGlobalMousePosition()}");
            return;
        }

        // An empty color falls back to "W". Only "Colorful" and "Rainbow" also get the closing
        // "#D" marker. A score of 1520 with color "G" becomes "#G", the score label, then 1520.
        string color = string.IsNullOrEmpty(resp.ScoreColor) ? "W" : resp.ScoreColor;
        string scoreLine = color == "Colorful" || color == "Rainbow"
            ? $"#{color}【装备评分】{resp.Score}#D"
            : $"#{color}【装备评分】{resp.Score}";
        GameLog.D($"[评分诊断·async] uid={uid} ★调ShowItemTooltip追加评分行='{scoreLine}'(画了但可能被基础重渲冲掉)");
        // TooltipManager receives the complete tooltip again, with the score line prepended to the
        // brief, rather than only an added line.
        TooltipManager.Instance?.ShowItemTooltip(title, scoreLine + "\n" + baseBrief, footer, extended, cell.GetGlobalRect(), qual, nm, uid, brokenIcon, isBound, isLocked);
    }
}
