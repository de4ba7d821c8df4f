/*
 * Shows a modal that asks the player to confirm buying one market listing, either a pet or a stack
 * of items, and then submits the purchase. Both public Show overloads turn their input into a
 * private BuyTarget snapshot and pass it to ShowInternal, which replaces any earlier modal of this
 * type on the host and adds the new one. When the node enters the tree, _Ready builds every child
 * control once, then ApplyTargetData sizes the window and fills it from the snapshot. Stepper
 * changes recompute the price and balance text through RefreshDynamicPriceAndBalance. The buy path
 * awaits MarketClient.BuyAsync, and every close path funnels through CloseSelf, which the _closed
 * flag makes run once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using DORSAREN.Autoload;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;
using Godot;

namespace DORSAREN.UI.OfficialKit
{
public partial class OfficialBuyingConfirmModal : Godot.Control, IOfficialInteractiveControl
{
    /// <summary>
    /// Emitted only after the server reports success, with the same listing id and clamped quantity
    /// that were sent to BuyAsync, and before the onBuySuccess callback runs.
    /// </summary>
    [Signal]
    public delegate void ConfirmedEventHandler(long listingId, int quantity);

    /// <summary>
    /// Emitted by CloseCancelled before the onCancel callback, so signal listeners see the cancel
    /// first. It never fires after a successful purchase, because CloseSelf has already set
    /// _closed.
    /// </summary>
    [Signal]
    public delegate void CancelledEventHandler();

    /// <summary> 购买确认：无内层关闭按钮，须右键、右上角关闭或 Esc 关闭。 </summary>
    public bool BlocksRightClickClose => true;

    /// <summary>
    /// The window is 298 wide in all cases. Its height is 286, or 362 when the quantity stepper row
    /// is shown; the extra 76 makes room for the stepper and for the balance label moving down from
    /// y 226 to y 266.
    /// </summary>
    private const float ModalW = 298f;
    private const float BaseModalH = 286f;
    private const float StepperModalH = 362f;

    /// <summary>
    /// Title strip and close-button geometry, in window-local coordinates. The title label shares
    /// the title head's X and width so the caption stays centred over the head image.
    /// </summary>
    private const float TitleBgH = 28f;
    private const float TitleHeadX = 53f;
    private const float TitleHeadW = 192f;
    private const float TitleHeadH = 34f;
    private const float TitleLabelY = 5f;
    private const float TitleLabelH = 24f;
    private const float CloseX = 273f;
    private const float CloseY = 5f;
    private const float CloseSz = 20f;
    private const float SubTitleX = 15f;
    private const float SubTitleY = 35f;
    private const float SubTitleW = 268f;
    private const float SubTitleH = 22f;
    private const float ContentBgX = 15f;
    private const float ContentBgY = 62f;
    private const float ContentBgW = 267f;
    private const float ContentBgH = 162f;
    private const float ContentBg2X = 16f;
    private const float ContentBg2Y = 191f;
    private const float ContentBg2W = 265f;
    private const float ContentBg2H = 28f;

    /// <summary>
    /// The item frame (56 square) and the inner icon (50 square, inset by 3 on each side) share
    /// their box with the pet portrait nodes; which pair is visible depends on BuyTarget.IsPet.
    /// </summary>
    private const float IconFrameX = 119f;
    private const float IconFrameY = 72f;
    private const float IconFrameSz = 56f;
    private const float IconInnerX = 122f;
    private const float IconInnerY = 75f;
    private const float IconInnerSz = 50f;

    /// <summary>
    /// Stack-count label drawn over the top of the item icon; it is only visible for stackable
    /// items whose MaxQty is above 1.
    /// </summary>
    private const float NumX = 124f;
    private const float NumY = 76f;
    private const float NumW = 46f;
    private const float NumH = 22f;
    private const float TagW = 52f;
    private const float TagH = 60f;
    private const float LevelX = 180f;
    private const float LevelY = 89f;
    private const float LevelW = 94f;
    private const float LevelH = 22f;
    private const float NameX = 20f;
    private const float NameY = 130f;
    private const float NameW = 258f;
    private const float NameH = 20f;

    /// <summary>
    /// Summary text sits between the item name and the price strip and holds up to two lines, for
    /// example a short attribute list plus a click hint.
    /// </summary>
    private const float SummaryX = 20f;
    private const float SummaryY = 151f;
    private const float SummaryW = 258f;
    private const float SummaryH = 38f;

    /// <summary>
    /// Coin icon and price text sit inside the second content background, which starts at y 191 and
    /// is 28 tall.
    /// </summary>
    private const float CoinX = 46f;
    private const float CoinY = 194f;
    private const float CoinSz = 22f;
    private const float PriceX = 72f;
    private const float PriceY = 196f;
    private const float PriceW = 202f;
    private const float PriceH = 18f;

    /// <summary>
    /// Stepper row positions, used only when hasStepper is true in ApplyTargetData.
    /// </summary>
    private const float StepperLabelY = 234f;
    private const float StepperLabelW = 72f;
    private const float StepperX = 88f;
    private const float StepperY = 230f;
    private const float StepperW = 192f;
    private const float StepperH = 28f;
    private const float StepperInputW = 64f;

    /// <summary>
    /// The balance label has two Y positions: BalanceBaseY for pets and single items, and
    /// BalanceStepperY when the stepper row pushes it down.
    /// </summary>
    private const float BalanceX = 14f;
    private const float BalanceBaseY = 226f;
    private const float BalanceStepperY = 266f;
    private const float BalanceW = 270f;
    private const float BalanceH = 40f;

    /// <summary>
    /// The footer is anchored to the bottom of whichever height is chosen. For example, 362 − 38
    /// puts the buy button at y 324, and 286 − 38 puts it at y 248.
    /// </summary>
    private const float FooterOffsetFromBottom = 38f;
    private const float SpecialAccX = 15f;
    private const float SpecialAccW = 94f;
    private const float SpecialAccH = 22f;
    private const float BuyBtnX = 114f;
    private const float BuyBtnW = 94f;
    private const float BuyBtnH = 26f;

    /// <summary>
    /// Z index set on the modal root in ShowInternal so it draws above sibling HUD controls.
    /// </summary>
    private const int ModalZIndex = 900;

    /// <summary>
    /// Texture spec strings passed to OfficialSkinPresets.Frames. They are kept as constants
    /// because several are used in more than one place or picked at runtime (tag, coin icon).
    /// </summary>
    private const string TitleBgSpec =
        "res://client/assets/官服原始/96a7bf1788247dc52f81899dadc9667cd78a7f8a3bfe863a4635346e6905653d.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000187:2720";

    private const string TitleHeadSpec =
        "res://client/assets/官服原始/66602e5af30ce9c61856a94f930daf80e3ba7695bcd39f586415732f0de699ca.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000001C:2604";

    private const string ContentBg2Spec =
        "res://client/assets/官服原始/5b8287e5ad6bfc6b8b5b7d0791994b78358f27a8583e4d4cde7d5f895f944a15.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x000000E5:1200";

    private const string ItemBgSpec =
        "res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860";

    private const string HeadBgSpec =
        "res://client/assets/官服原始/81ffefb201178ee689b691149766cc394090903b51987e1180a19146e42ba05f.tp@官服原始_20261027_81:0x00001836:1944";

    private const string TagGongshiSpec =
        "res://client/assets/官服原始/d41419dcfaa1b35773cbc8921f0f5430f7529d50d8f5b8a22271c6d066f74390.tp@官服原始_20261027_d4:0x000001F3:2584";

    private const string IconJadeSpec =
        "res://client/assets/官服原始/d9abf8daedfc17ef6c3e9a1d892ba55f7cbc80ceb75bf6255f0ceda5c307c115.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x000000B2:1500";

    private const string Checkbox8FrameSpec =
        "res://client/assets/官服原始/16eee9f050a5e828a6f6815f8dcd94fb0100a0d149c7f023861545ef098b3bec.tp@官服原始_20261027_16:0x00001688:3988";

    /// <summary>
    /// Snapshot of the listing taken when Show is called. It is null only if the node is built some
    /// other way, and then ApplyTargetData and the handlers return early.
    /// </summary>
    private BuyTarget? _target;

    /// <summary>
    /// Selected stack count. It is clamped into 1..max(1, MaxQty) each time it is written and
    /// clamped again before use.
    /// </summary>
    private int _selectedQty = 1;
    /// <summary>
    /// Receives the listing id and quantity after a successful purchase. It is called after the
    /// Confirmed signal and before the modal frees itself.
    /// </summary>
    private Action<long, int>? _onBuySuccess;
    private Action? _onCancel;
    /// <summary>
    /// True while a BuyAsync request is in flight. It blocks re-entry from both the buy button and
    /// the Space key, and stops RefreshDynamicPriceAndBalance from re-enabling the button.
    /// </summary>
    private bool _submitting;
    /// <summary>
    /// Set once by CloseSelf. Because QueueFree only frees the node at the end of the frame, this
    /// flag is what stops later input or a late network reply from acting on a closing modal.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// References to the children built in BuildVisualTree; they are assigned once in _Ready and
    /// are only read afterwards.
    /// </summary>
    private ColorRect? _scrim;
    private Control? _window;
    private OfficialNineSlice? _imageBg;
    private OfficialNineSlice? _imageTitleBg;
    private OfficialNineSlice? _imageTitleHead;
    private OfficialRichText? _richLabelTitle;
    private OfficialButton? _buttonClose;
    private OfficialRichText? _richLabelSubTitle;
    private OfficialNineSlice? _imageContentBg;
    private OfficialNineSlice? _imageContentBg2;
    private OfficialNineSlice? _imageItemBg;
    private OfficialItemSlot? _imageIcon;
    private OfficialRichText? _richLabelNum;
    private OfficialNineSlice? _imageHeadBg;
    private TextureRect? _imageSummon;
    private OfficialNineSlice? _imageTag;
    private OfficialRichText? _richLabelLevel;
    private OfficialRichText? _richLabelEquipName;
    private OfficialRichText? _richLabelSummary;
    private OfficialNineSlice? _imageCoin;
    private OfficialRichText? _richLabelPrice;
    private OfficialRichText? _richLabelQtyTitle;
    private OfficialNumberStepper? _qtyStepper;
    private OfficialRichText? _richLabelBalance;
    private OfficialSelectButton? _selectSpecialAccount;
    private OfficialButton? _buttonBuy;

    /// <summary>
    /// Every instance currently inside a scene tree, kept up to date by _EnterTree and _ExitTree.
    /// AnyActiveModal reads it to tell other code that a buy confirmation is open.
    /// </summary>
    private static readonly HashSet<OfficialBuyingConfirmModal> LiveInstances = new();

    /// <summary>
    /// Builds a BuyTarget from a server listing DTO. Category 1 is treated as a pet, so MaxQty is
    /// forced to 1; other categories use ItemCount with a floor of 1. A null listing returns null
    /// and shows nothing.
    /// </summary>
    public static OfficialBuyingConfirmModal? Show(
        Node host,
        MarketListingDto listing,
        int initialQty = 1,
        Action<long, int>? onBuySuccess = null,
        Action? onCancel = null,
        bool isPublicity = false)
    {
        if (listing == null) return null;
        // For a pet listing whose own Level is 0 or less, the level comes from PetDetail when that
        // exists; for example Level 0 with PetDetail.Level 45 shows 45. Model also falls back to
        // PetDetail.Model and then to an empty string.
        var target = new BuyTarget
        {
            ListingId = listing.Id,
            IsPet = listing.Category == 1,
            DisplayName = listing.DisplayName ?? string.Empty,
            Level = (listing.Category == 1 && listing.PetDetail != null && listing.Level <= 0)
                ? listing.PetDetail.Level : listing.Level,
            Coin = listing.Coin,
            UnitPrice = listing.Price,
            ItemId = listing.ItemId,
            MaxQty = listing.Category == 1 ? 1 : Math.Max(1, listing.ItemCount),
            InstanceData = listing.InstanceData,
            Uid = listing.Uid,
            Model = string.IsNullOrEmpty(listing.Model) ? (listing.PetDetail?.Model ?? "") : listing.Model,
            PetDetail = listing.PetDetail,
            IsPublicity = isPublicity
        };
        // isPublicity flows into the snapshot and later switches the title, subtitle, button
        // caption and corner tag to their reservation variants.
        return ShowInternal(host, target, initialQty, onBuySuccess, onCancel);
    }

    /// <summary>
    /// Same conversion for a client-side MarketItem. Here the pet test uses MarketItemType.Pet and
    /// the stack size comes from Stack.
    /// </summary>
    public static OfficialBuyingConfirmModal? Show(
        Node host,
        MarketItem item,
        int initialQty = 1,
        Action<long, int>? onBuySuccess = null,
        Action? onCancel = null,
        bool isPublicity = false)
    {
        if (item == null) return null;
        // The enum is reduced to the int code the rest of the class checks: Yuanbao becomes 1 and
        // every other coin becomes 0. Coin 1 then selects the jade icon, the Xianyu wallet field
        // and the Xianyu price format.
        var target = new BuyTarget
        {
            ListingId = item.ListingId,
            IsPet = item.Type == MarketItemType.Pet,
            DisplayName = item.Name ?? string.Empty,
            Level = item.Level,
            Coin = item.Coin == MarketCoin.Yuanbao ? 1 : 0,
            UnitPrice = item.Price,
            ItemId = item.ItemId,
            MaxQty = item.Type == MarketItemType.Pet ? 1 : Math.Max(1, item.Stack),
            InstanceData = item.InstanceData,
            Uid = item.Uid,
            Model = string.IsNullOrEmpty(item.Model) ? (item.PetDetail?.Model ?? "") : item.Model,
            PetDetail = item.PetDetail,
            IsPublicity = isPublicity
        };
        return ShowInternal(host, target, initialQty, onBuySuccess, onCancel);
    }

    /// <summary>
    /// Shared tail of both Show overloads: it picks a valid parent, removes any previous modal
    /// there, and adds a new full-screen modal with the clamped starting quantity.
    /// </summary>
    private static OfficialBuyingConfirmModal? ShowInternal(Node host, BuyTarget target, int initialQty,
        Action<long, int>? onBuySuccess, Action? onCancel)
    {
        // An invalid or null host falls back to the HUD layer. If neither is usable the call logs
        // an error and returns null without creating anything.
        var parent = host != null && Godot.GodotObject.IsInstanceValid(host)
            ? host
            : UIManager.Instance?.HudLayer;
        if (parent == null || !Godot.GodotObject.IsInstanceValid(parent))
        {
            GameLog.E("[OfficialBuyingConfirmModal] 挂载父节点为空，购买确认弹窗跳过");
            return null;
        }

        // Only one buy confirmation per parent: an earlier one with the fixed node name is queued
        // for freeing. It is not cancelled, so its Cancelled signal and onCancel callback do not
        // fire.
        var existing = parent.GetNodeOrNull<OfficialBuyingConfirmModal>("OfficialBuyingConfirmModal");
        existing?.QueueFree();

        // The starting quantity is clamped here. With MaxQty 5, an initialQty of 0 becomes 1 and 9
        // becomes 5; with MaxQty 0 the upper bound max(1, 0) makes it 1.
        var modal = new OfficialBuyingConfirmModal
        {
            Name = "OfficialBuyingConfirmModal",
            _target = target,
            _onBuySuccess = onBuySuccess,
            _onCancel = onCancel,
            _selectedQty = Math.Clamp(initialQty, 1, Math.Max(1, target.MaxQty)),
            ZIndex = ModalZIndex,
            MouseFilter = MouseFilterEnum.Stop
        };

        // The root covers the whole game area so the scrim child can catch clicks outside the
        // window; the window itself is positioned later in ApplyTargetData.
        OfficialSkinPresets.ApplyBox(modal, 0f, 0f, UIManager.GAME_W, UIManager.GAME_H);
        parent.AddChild(modal);
        return modal;
    }

    /// <summary>
    /// Reports whether any tracked modal is both not closed and visible in the tree. Entries whose
    /// native object has already been freed are pruned first, so stale references never count.
    /// </summary>
    public static bool AnyActiveModal
    {
        get
        {
            LiveInstances.RemoveWhere(
                m => !Godot.GodotObject.IsInstanceValid(m));
            foreach (var m in LiveInstances)
            {
                if (!m._closed && m.IsVisibleInTree())
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Registers the instance in LiveInstances for AnyActiveModal. Re-entering the tree is harmless
    /// because the set ignores duplicates.
    /// </summary>
    public override void _EnterTree()
    {
        base._EnterTree();
        LiveInstances.Add(this);
    }

    /// <summary>
    /// Unregisters the instance before the base call, so AnyActiveModal stops seeing it as soon as
    /// it leaves the tree.
    /// </summary>
    public override void _ExitTree()
    {
        LiveInstances.Remove(this);
        base._ExitTree();
    }

    /// <summary>
    /// Building must come before ApplyTargetData, which only positions and fills nodes that already
    /// exist and returns early if the window or background is missing.
    /// </summary>
    public override void _Ready()
    {
        base._Ready();
        BuildVisualTree();
        ApplyTargetData();
    }

    /// <summary>
    /// Global input hook, so the keys work even when no control in the modal has focus. Space
    /// submits, Escape cancels, and a right click anywhere cancels.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        base._Input(@event);
        // After CloseSelf the node still receives input until it is freed at the end of the frame;
        // this guard makes those events do nothing.
        if (_closed || !IsVisibleInTree()) return;
        if (@event is InputEventKey { Pressed: true, Echo: false } key)
        {
            // Space is marked handled even when the purchase cannot start, so it never reaches
            // controls behind the modal. It only starts a purchase when the buy button is visible
            // and enabled and no request is pending.
            if (key.Keycode == Key.Space)
            {
                GetViewport()?.SetInputAsHandled();
                if (!_submitting && _buttonBuy != null && _buttonBuy.Visible && !_buttonBuy.IsDisabled)
                    OnBuyPressed();
                return;
            }

            // Escape goes through CloseCancelled, the same path as the close button and the scrim,
            // so onCancel and the Cancelled signal fire exactly once.
            if ((long)key.Keycode == (long)Godot.Key.Escape)
            {
                GetViewport()?.SetInputAsHandled();
                CloseCancelled();
                return;
            }
        }

        // Right-button presses are consumed here before GUI handling. This is the right-click
        // close described on BlocksRightClickClose.
        if (@event is InputEventMouseButton mb
            && mb.Pressed
            && mb.ButtonIndex == MouseButton.Right)
        {
            GetViewport()?.SetInputAsHandled();
            CloseCancelled();
        }
    }

    /// <summary>
    /// Creates every child once, in order. Later children draw above earlier ones, so the scrim
    /// comes first, then the window background, and the labels and buttons last.
    /// </summary>
    private void BuildVisualTree()
    {
        // Semi-transparent black overlay over the whole game area. Its Stop mouse filter keeps
        // clicks from reaching the game UI underneath.
        _scrim = ClassicPanelTemplate.ColorBox(ClassicColorRules.With(ClassicColorRules.BLACK, 0.55f));
        _scrim.Name = "Scrim";
        _scrim.MouseFilter = MouseFilterEnum.Stop;
        OfficialSkinPresets.ApplyBox(_scrim, 0f, 0f, UIManager.GAME_W, UIManager.GAME_H);
        // Clicks on the scrim, meaning outside the window, cancel the modal through
        // OnScrimGuiInput.
        _scrim.GuiInput += OnScrimGuiInput;
        AddChild(_scrim);

        // All visible parts are children of this window node, so ApplyTargetData can centre the
        // whole dialog by moving just this one box.
        _window = ClassicPanelTemplate.Node();
        _window.Name = "BuyingConfirmWindow";
        _window.MouseFilter = MouseFilterEnum.Stop;
        AddChild(_window);

        // The window background blocks input, so clicks inside the dialog's empty areas do not
        // fall through to the scrim and cancel it.
        _imageBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_window,
            "ImageBg", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _imageBg.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/659c653f72b0d32d8ecc29a8b1dbbbce7b57b9e787dd911a19a8e647b50db5fa.tp@官服原始_20261027_65:0x00000E47:2008");
        _imageBg.StretchFlag = 3;
        _imageBg.PatchMargins = OfficialSkinPresets.DialogShellPatch;
        _imageBg.TileCenter = true;
        _imageBg.BlockInput = true;
        _imageBg.MouseFilter = MouseFilterEnum.Stop;

        _imageTitleBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_window,
            "ImageTitleBg", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _imageTitleBg.FramePaths = OfficialSkinPresets.Frames(TitleBgSpec);
        _imageTitleBg.StretchFlag = 3;
        _imageTitleBg.PatchMargins = new Vector4I(36, 0, 37, 0);
        _imageTitleBg.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_imageTitleBg, 0f, 0f, ModalW, TitleBgH);

        _imageTitleHead = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_window,
            "ImageTitleHead", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _imageTitleHead.FramePaths = OfficialSkinPresets.Frames(TitleHeadSpec);
        _imageTitleHead.StretchFlag = 3;
        _imageTitleHead.PatchMargins = new Vector4I(55, 0, 55, 0);
        _imageTitleHead.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_imageTitleHead, TitleHeadX, 0f, TitleHeadW, TitleHeadH);

        _richLabelTitle = OfficialModalHelper.CreateRichLabel(_window,
            "RichLabelTitle", TitleHeadX, TitleLabelY, TitleHeadW, TitleLabelH,
            "购买确认", 16, 1, true, 0xFFFFFF, 1);
        _richLabelTitle.EdgeColorRgb = 0x4A1808;
        _richLabelTitle.EdgeLen = 1;
        _richLabelTitle.RefreshText();

        _buttonClose = OfficialSkinPresets.EnsureKitChild<OfficialButton>(_window,
            "ButtonClose", "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        _buttonClose.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/63ddf9904d43b07877ca85bdfcb7ff6692ca4b4410dd5cb3594b5e1ea35a1e3f.tp@官服原始_20261027_63:0x00001513:2068");
        _buttonClose.StretchFlag = 0;
        OfficialSkinPresets.ApplyBox(_buttonClose, CloseX, CloseY, CloseSz, CloseSz);
        // The close button cancels, as Escape and the scrim do; it never counts as a confirmation.
        _buttonClose.Activated += CloseCancelled;

        _richLabelSubTitle = OfficialModalHelper.CreateRichLabel(_window,
            "RichLabelSubTitle", SubTitleX, SubTitleY, SubTitleW, SubTitleH,
            "是否确认购买？", 16, 1, true, 0xF5EED8, 1);
        _richLabelSubTitle.EdgeColorRgb = 0x1A120B;
        _richLabelSubTitle.EdgeLen = 1;
        _richLabelSubTitle.RefreshText();

        _imageContentBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_window,
            "ImageContentBg", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _imageContentBg.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/489b58ebee7ba28960bf80f539dbf48d2703e478f8661d82569d2f076e758e42.tp@官服原始_20261027_48:0x00000ED6:1596");
        _imageContentBg.StretchFlag = 3;
        _imageContentBg.PatchMargins = OfficialSkinPresets.DialogContentPatch;
        _imageContentBg.TileCenter = true;
        _imageContentBg.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_imageContentBg, ContentBgX, ContentBgY, ContentBgW, ContentBgH);

        _imageContentBg2 = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_window,
            "ImageContentBg2", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _imageContentBg2.FramePaths = OfficialSkinPresets.Frames(ContentBg2Spec);
        _imageContentBg2.StretchFlag = 3;
        _imageContentBg2.PatchMargins = new Vector4I(42, 9, 46, 9);
        _imageContentBg2.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_imageContentBg2, ContentBg2X, ContentBg2Y, ContentBg2W, ContentBg2H);

        // Reservation tag in the content area's top-left corner. It starts hidden, and
        // ApplyTargetData shows it only for publicity listings.
        _imageTag = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_window,
            "ImageTag", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _imageTag.FramePaths = OfficialSkinPresets.Frames(TagGongshiSpec);
        _imageTag.StretchFlag = 0;
        _imageTag.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_imageTag, ContentBgX, ContentBgY, TagW, TagH);
        _imageTag.Visible = false;

        _imageItemBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_window,
            "ImageItemBg", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _imageItemBg.FramePaths = OfficialSkinPresets.Frames(ItemBgSpec);
        _imageItemBg.StretchFlag = 3;
        _imageItemBg.PatchMargins = new Vector4I(20, 20, 20, 20);
        _imageItemBg.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_imageItemBg, IconFrameX, IconFrameY, IconFrameSz, IconFrameSz);

        // The item icon is painted later by ItemCellRenderer with an empty background frame list,
        // because the separate ImageItemBg node draws the frame. Clicking it opens the item
        // tooltip.
        _imageIcon = OfficialSkinPresets.EnsureKitChild<OfficialItemSlot>(_window,
            "ImageIcon", "res://client/scripts/ui/official_kit/OfficialItemSlot.tscn");
        _imageIcon.AllowSelect = false;
        _imageIcon.BkFramePaths = Array.Empty<string>();
        OfficialSkinPresets.ApplyBox(_imageIcon, IconInnerX, IconInnerY, IconInnerSz, IconInnerSz);
        // SlotClicked leads to the tooltip handler, which returns early for pets, so the hidden
        // icon cannot open a tooltip for a pet listing.
        _imageIcon.SlotClicked += OnItemIconClicked;

        // Stack quantity overlay. It starts hidden, and RefreshDynamicPriceAndBalance sets its
        // text and visibility on each quantity change.
        _richLabelNum = OfficialModalHelper.CreateRichLabel(_window,
            "RichLabelNum", NumX, NumY, NumW, NumH, "",
            16, (int)HorizontalAlignment.Left, true, 0xFFFFFF, 1);
        _richLabelNum.EdgeColorRgb = 0x1A120B;
        _richLabelNum.EdgeLen = 1;
        _richLabelNum.MouseFilter = MouseFilterEnum.Ignore;
        _richLabelNum.Visible = false;

        // Pet frame drawn in the same box as the item frame. It takes mouse input with a hand
        // cursor so clicking the portrait opens pet details.
        _imageHeadBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_window,
            "ImageHeadBg", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _imageHeadBg.FramePaths = OfficialSkinPresets.Frames(HeadBgSpec);
        _imageHeadBg.StretchFlag = 0;
        _imageHeadBg.MouseFilter = MouseFilterEnum.Stop;
        _imageHeadBg.MouseDefaultCursorShape = CursorShape.PointingHand;
        OfficialSkinPresets.ApplyBox(_imageHeadBg, IconFrameX, IconFrameY, IconFrameSz, IconFrameSz);
        // Both the frame and the avatar image are wired to the same handler, so a click on either
        // part of the portrait opens the pet panel.
        _imageHeadBg.GuiInput += OnPetPortraitGuiInput;

        // The pet avatar keeps its aspect ratio inside the 50 square box. Its texture is assigned
        // in ApplyTargetData from the model and the advanced flag.
        _imageSummon = ClassicPanelTemplate.TexRect();
        _imageSummon.Name = "ImageSummon";
        _imageSummon.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        _imageSummon.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        _imageSummon.MouseFilter = MouseFilterEnum.Stop;
        _imageSummon.MouseDefaultCursorShape = CursorShape.PointingHand;
        OfficialSkinPresets.ApplyBox(_imageSummon, IconInnerX, IconInnerY, IconInnerSz, IconInnerSz);
        _imageSummon.GuiInput += OnPetPortraitGuiInput;
        _window.AddChild(_imageSummon);

        _richLabelLevel = OfficialModalHelper.CreateRichLabel(_window,
            "RichLabelLevel", LevelX, LevelY, LevelW, LevelH, "",
            16, (int)HorizontalAlignment.Left, true, 0x121423, 1);

        _richLabelEquipName = OfficialModalHelper.CreateRichLabel(_window,
            "RichLabelEquipName", NameX, NameY, NameW, NameH, "",
            16, (int)HorizontalAlignment.Center, true, 0x121423, 1);

        _richLabelSummary = OfficialModalHelper.CreateRichLabel(_window,
            "RichLabelSummary", SummaryX, SummaryY, SummaryW, SummaryH, "",
            16, (int)HorizontalAlignment.Center, false, 0x5C3A1E, 1);

        _imageCoin = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_window,
            "ImageCoin", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _imageCoin.StretchFlag = 0;
        _imageCoin.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_imageCoin, CoinX, CoinY, CoinSz, CoinSz);

        _richLabelPrice = OfficialModalHelper.CreateRichLabel(_window,
            "RichLabelPrice", PriceX, PriceY, PriceW, PriceH, "0",
            16, (int)HorizontalAlignment.Left, true, 0x121423, 1);

        _richLabelQtyTitle = OfficialModalHelper.CreateRichLabel(_window,
            "RichLabelQtyTitle", ContentBgX, StepperLabelY, StepperLabelW, StepperH,
            "购买数量：", 16, (int)HorizontalAlignment.Left, true, 0xF5EED8, 1);
        _richLabelQtyTitle.EdgeColorRgb = 0x1A120B;
        _richLabelQtyTitle.EdgeLen = 1;
        _richLabelQtyTitle.RefreshText();

        // Quantity stepper with a max button. Its range and starting value are set in
        // ApplyTargetData, and only when the stepper is shown.
        _qtyStepper = OfficialSkinPresets.EnsureKitChild<OfficialNumberStepper>(_window,
            "QuantityStepper", "res://client/scripts/ui/official_kit/OfficialNumberStepper.tscn");
        _qtyStepper.ShowMaxButton = true;
        _qtyStepper.UseArrowStyle = false;
        _qtyStepper.MaxButtonCaption = "最大";
        _qtyStepper.InputWidth = StepperInputW;
        _qtyStepper.ComponentHeight = StepperH;
        OfficialSkinPresets.ApplyBox(_qtyStepper, StepperX, StepperY, StepperW, StepperH);
        // Each value change clamps _selectedQty and recomputes the price and balance text.
        _qtyStepper.ValueChanged += OnQuantityStepperChanged;

        _richLabelBalance = OfficialModalHelper.CreateRichLabel(_window,
            "RichLabelBalance", BalanceX, BalanceBaseY, BalanceW, BalanceH, "",
            16, (int)HorizontalAlignment.Center, false, 0xF5EED8, 1);
        _richLabelBalance.EdgeColorRgb = 0x1A120B;
        _richLabelBalance.EdgeLen = 1;
        _richLabelBalance.RefreshText();

        // Checkbox shown in the footer. Selecting it only shows a notice toast; its state is never
        // passed to BuyAsync.
        _selectSpecialAccount = OfficialSkinPresets.EnsureKitChild<OfficialSelectButton>(_window,
            "SelectButtonSpecialAccount", "res://client/scripts/ui/official_kit/OfficialSelectButton.tscn");
        _selectSpecialAccount.IndicatorFrames = OfficialSkinPresets.Frames(Checkbox8FrameSpec);
        _selectSpecialAccount.CaptionText = "特殊账户";
        _selectSpecialAccount.FontSize = 16;
        _selectSpecialAccount.TextColorRgb = 0xF5EED8;
        _selectSpecialAccount.EdgeColorRgb = 0x1A120B;
        _selectSpecialAccount.EdgeLen = 1;
        // SelectionChanged is only checked for true; unchecking does nothing.
        _selectSpecialAccount.SelectionChanged += OnSpecialAccountToggled;

        _buttonBuy = OfficialSkinPresets.EnsureKitChild<OfficialButton>(_window,
            "ButtonBuy", "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        _buttonBuy.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084");
        _buttonBuy.StretchFlag = 3;
        _buttonBuy.PatchMargins = OfficialSkinPresets.RedButtonPatch;
        _buttonBuy.CaptionText = "购买";
        _buttonBuy.FontSize = 16;
        _buttonBuy.ColorRgb = 0xF5EED8;
        _buttonBuy.ColorEnterRgb = 0xFFD966;
        _buttonBuy.EdgeColorRgb = 0x4A1808;
        _buttonBuy.EdgeLen = 1;
        // Button activation and the Space key both lead into OnBuyPressed, which guards against
        // overlapping requests.
        _buttonBuy.Activated += OnBuyPressed;
    }

    /// <summary>
    /// Applies the snapshot to the built tree: it picks the layout height, centres the window, sets
    /// up the footer and captions, swaps the icon for the portrait when needed, and fills the text,
    /// then refreshes price and balance.
    /// </summary>
    private void ApplyTargetData()
    {
        // Returns early when there is no snapshot or the tree was not built, leaving the controls
        // as BuildVisualTree made them.
        if (_target == null || _window == null || _imageBg == null) return;

        // The stepper appears only for non-pet listings with more than one unit available. A stack
        // of exactly 1 uses the short layout with no quantity row.
        var hasStepper = !_target.IsPet && _target.MaxQty > 1;
        var modalH = hasStepper ? StepperModalH : BaseModalH;
        // The window is centred on the game area: x is (GAME_W − 298) / 2, and y is (GAME_H − 286
        // or 362) / 2.
        var wx = (UIManager.GAME_W - ModalW) * 0.5f;
        var wy = (UIManager.GAME_H - modalH) * 0.5f;
        OfficialSkinPresets.ApplyBox(_window, wx, wy, ModalW, modalH);
        OfficialSkinPresets.ApplyBox(_imageBg, 0f, 0f, ModalW, modalH);
        _imageBg.RefreshVisual();

        // Footer controls follow the chosen height. The special-account checkbox sits 2 below the
        // button top, which lines up its 22-high box with the 26-high button.
        var footerY = modalH - FooterOffsetFromBottom;
        if (_selectSpecialAccount != null)
            OfficialSkinPresets.ApplyBox(_selectSpecialAccount, SpecialAccX, footerY + 2f, SpecialAccW, SpecialAccH);
        if (_buttonBuy != null)
        {
            // The caption is set here and not in BuildVisualTree, because it depends on
            // IsPublicity. OnBuyPressed restores the same choice after a failure.
            _buttonBuy.SetCaption(_target.IsPublicity ? "预定" : "购买");
            OfficialSkinPresets.ApplyBox(_buttonBuy, BuyBtnX, footerY, BuyBtnW, BuyBtnH);
        }

        _richLabelTitle?.SetContent(_target.IsPublicity ? "预定确认" : "购买确认");
        _richLabelSubTitle?.SetContent(_target.IsPublicity ? "是否确认预定购买？" : "是否确认购买？");

        if (_imageTag != null)
            _imageTag.Visible = _target.IsPublicity;

        if (_richLabelQtyTitle != null)
            _richLabelQtyTitle.Visible = hasStepper;
        if (_qtyStepper != null)
        {
            _qtyStepper.Visible = hasStepper;
            if (hasStepper)
            {
                // The range is 1 to MaxQty, the step is 1, and the start is the already clamped
                // _selectedQty. The skin is then applied again so the stepper lays out with these
                // values.
                _qtyStepper.SetRange(1, _target.MaxQty, 1, _selectedQty);
                _qtyStepper.ApplySkinAndLayout();
            }
        }

        // Moves the balance label below the stepper row when it exists, so the two never overlap.
        if (_richLabelBalance != null)
            OfficialSkinPresets.ApplyBox(_richLabelBalance, BalanceX,
                hasStepper ? BalanceStepperY : BalanceBaseY, BalanceW, BalanceH);

        // Item frame and icon and pet frame and avatar share the same box, so exactly one of the
        // two pairs is made visible.
        var showIcon = !_target.IsPet;
        if (_imageItemBg != null) _imageItemBg.Visible = showIcon;
        if (_imageIcon != null) _imageIcon.Visible = showIcon;
        if (_imageHeadBg != null) _imageHeadBg.Visible = _target.IsPet;
        if (_imageSummon != null) _imageSummon.Visible = _target.IsPet;

        // Pets show an avatar chosen by model and advanced flag. Items are painted through
        // ItemCellRenderer from the template name and parsed instance data.
        if (_target.IsPet)
        {
            if (_imageSummon != null)
            {
                var advanced = _target.PetDetail?.IsAdvanced ?? false;
                // The avatar tier is picked from the 50-pixel inner box size, so the loaded
                // texture matches the displayed size.
                var tier = OfficialAvatarLoader.PickAvatarTierBySize((int)IconInnerSz);
                _imageSummon.Texture = OfficialAvatarLoader.LoadOfficialAvatar(
                    _target.Model, tier, advanced);
            }
            if (_richLabelNum != null)
                _richLabelNum.Visible = false;
        }
        else if (_imageIcon != null)
        {
            // The template name comes from game data when the item id resolves, and falls back to
            // the listing's display name otherwise.
            var tplName = ResolveTemplateName(_target.ItemId, _target.DisplayName);
            var parsedInst = ItemInstanceTooltip.ParseInstJson(_target.InstanceData);
            // Level text is filled only for positive levels, for example Level 30 gives the "30级"
            // form and Level 0 gives an empty string. The parsed instance, display name and uid go
            // into the cell so the painted slot reflects this exact item.
            var cell = new ItemCellInfo(true, tplName, "", "", "",
                _target.Level > 0 ? $"{_target.Level}级" : "", "", 0, 0, false, 0, false,
                ItemInstanceTooltip.Source.Template, "", null, null, 0, parsedInst,
                _target.DisplayName, false, null, 0u, false, null, 0u, _target.Uid,
                null, null, false, 0, null, false, null, false, false);
            ItemCellRenderer.PaintOfficialSlot(_imageIcon, cell, true);
        }

        if (_richLabelLevel != null)
        {
            // The level label is hidden when the level is 0 or below, so the column stays empty
            // rather than showing a bare suffix.
            var lvText = _target.Level > 0 ? $"{_target.Level}级" : "";
            _richLabelLevel.SetContent(lvText);
            _richLabelLevel.Visible = !string.IsNullOrEmpty(lvText);
        }
        _richLabelEquipName?.SetContent(_target.DisplayName);
        _richLabelSummary?.SetContent(BuildSummaryHint(_target));

        if (_imageCoin != null)
        {
            // The coin icon is chosen by the Coin code: 1 shows the jade icon, and any other value
            // shows the second spec.
            _imageCoin.FramePaths = OfficialSkinPresets.Frames(_target.Coin == 1
                ? IconJadeSpec
                :
                "res://client/assets/官服原始/ee41f84b132b5d0029e1cde90d0915e67dc914b04b13807f177f2f74b5a29aff.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x0000027A:1528");
            _imageCoin.RefreshVisual();
        }

        // The first price and balance fill also puts the buy button into its enabled state.
        RefreshDynamicPriceAndBalance();
    }

    /// <summary>
    /// Recomputes the total price, the stack overlay and the wallet balance line from the current
    /// quantity. It is called after layout and on every stepper change.
    /// </summary>
    private void RefreshDynamicPriceAndBalance()
    {
        if (_target == null) return;
        // Pets always count as quantity 1. Items clamp again, so a stale _selectedQty can never
        // produce a total outside the allowed range.
        var qty = _target.IsPet ? 1 : Math.Clamp(_selectedQty, 1, Math.Max(1, _target.MaxQty));
        var totalCost = _target.UnitPrice * qty;

        // The overlay shows the selected count, not the total stock; for example, choosing 3 of 10
        // shows 3.
        if (_richLabelNum != null)
        {
            var showNum = !_target.IsPet && _target.MaxQty > 1;
            _richLabelNum.Visible = showNum;
            if (showNum)
                _richLabelNum.SetContent(qty.ToString());
        }

        if (_richLabelPrice != null)
        {
            // For Coin 1 the whole string is coloured and, above 1 unit, includes the unit price
            // and count: unit price 1500 and qty 3 give the formatted 4500 total followed by the
            // Xianyu label and "(1500×3)" in the formatter's output form.
            if (_target.Coin == 1)
            {
                var unitSuffix = qty > 1
                    ? $" ({OfficialSkinPresets.FormatXyqCurrency(_target.UnitPrice)}×{qty})"
                    : "";
                var xyqText = OfficialSkinPresets.FormatXyqCurrency(totalCost);
                _richLabelPrice.SetContent(
                    $"{OfficialSkinPresets.WrapColor(0xFF, xyqText + " 仙玉" + unitSuffix)}");
            }
            else
            {
                // For the other coin the formatter's extra flags produce the silver style, and
                // only the "×qty" suffix is wrapped in a separate colour.
                var silverText = OfficialSkinPresets.FormatXyqCurrency(totalCost, true, true, true);
                var qtySuffix = qty > 1
                    ? $" ({OfficialSkinPresets.WrapColor(0x5C3A1E, $"×{qty}")})"
                    : "";
                _richLabelPrice.SetContent(silverText + qtySuffix);
            }
        }

        // The balance comes from the client wallet. When there is no store or wallet, the held
        // amount is 0 and the line shows the shortage hint.
        var wallet = ClientStore.Instance?.Wallet;
        long held;
        string coinName;
        if (_target.Coin == 1)
        {
            held = wallet?.Xianyu ?? 0;
            coinName = "仙玉";
        }
        else
        {
            held = wallet?.Silver ?? 0;
            coinName = "银两";
        }

        // Enough means the held amount is at least the total; for example, 4500 held against a
        // 4500 total counts as enough. A shortage only adds the red hint and does not change the
        // button state.
        var enough = held >= totalCost;
        var heldShort = OfficialSkinPresets.FormatXyqCurrency(held);
        var heldText = _target.Coin == 1
            ? OfficialSkinPresets.WrapColor(0xFFD966, heldShort + " " + coinName)
            : OfficialSkinPresets.FormatXyqCurrency(held, true, true);
        var unitPriceText = _target.Coin == 1
            ? OfficialSkinPresets.FormatXyqCurrency(_target.UnitPrice)
            : OfficialSkinPresets.FormatXyqCurrency(_target.UnitPrice, true, true);
        // For stackable listings an extra first line shows the unit price and the remaining stock,
        // MaxQty, above the held-amount line.
        var qtyLine = !_target.IsPet && _target.MaxQty > 1
            ? $"单价：{unitPriceText} | 余：{_target.MaxQty}\n"
            : "";
        var enoughHint = enough ? "" : " " + OfficialSkinPresets.WrapColor(0xF81D1D, "(不足)");
        _richLabelBalance?.SetContent($"{qtyLine}持有{coinName}：{heldText}{enoughHint}");

        // The button is re-enabled here only while no request is pending, so a stepper change
        // during submission cannot unlock it.
        if (_buttonBuy != null && !_submitting)
            _buttonBuy.SetDisabledState(false);
    }

    /// <summary>
    /// The stepper reports a long; it is cast to int and clamped into 1..max(1, MaxQty) before
    /// being stored.
    /// </summary>
    private void OnQuantityStepperChanged(long newVal)
    {
        if (_target == null) return;
        _selectedQty = Math.Clamp((int)newVal, 1, Math.Max(1, _target.MaxQty));
        RefreshDynamicPriceAndBalance();
    }

    /// <summary>
    /// Only selecting the box shows a notice toast; no purchase state changes either way.
    /// </summary>
    private void OnSpecialAccountToggled(bool selected)
    {
        if (selected)
        {
            ToastManager.Instance?.ShowToast(
                "提示", "当前版本统一使用背包银两/仙玉支付，特殊账户暂未独立接入", 2.0f, 0.4f, true);
        }
    }

    /// <summary>
    /// Shows the item tooltip anchored to the icon's global rect. The title is the listing name
    /// when it is non-empty, otherwise the template name.
    /// </summary>
    private void OnItemIconClicked()
    {
        if (_target == null || _target.IsPet || _imageIcon == null) return;
        var tplName = ResolveTemplateName(_target.ItemId, _target.DisplayName);
        var parsedInst = ItemInstanceTooltip.ParseInstJson(_target.InstanceData);
        // The second line combines the template name with the parsed instance data, using the same
        // inputs as the painted slot.
        var displayName = ItemInstanceTooltip.Compose(tplName, parsedInst);
        TooltipManager.Instance?.Show(
            ItemTooltipFactory.ItemContent(
                string.IsNullOrEmpty(_target.DisplayName) ? tplName : _target.DisplayName,
                displayName,
                null,
                null,
                tplName,
                _target.Uid),
            _imageIcon.GetGlobalRect());
    }

    /// <summary>
    /// Left press on the pet frame or avatar. The event is accepted so it does not also reach the
    /// scrim, and the pet panel opens in view mode when a full pet record exists.
    /// </summary>
    private void OnPetPortraitGuiInput(InputEvent @event)
    {
        if (_target == null || !_target.IsPet) return;
        if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            // Accepting the event first stops this left click from also being handled as a scrim
            // click, which would cancel the modal.
            AcceptEvent();
            if (_target.PetDetail != null)
            {
                // The panel is fetched or created by its window id and opened for viewing with the
                // snapshot's pet record and MarketClient.LeaderId().
                var panel = WindowManager.Instance?.GetOrCreatePanel<PetPanel>(PetPanel.WINDOW_ID);
                panel?.OpenForView(_target.PetDetail, MarketClient.LeaderId());
            }
            else
            {
                ToastManager.Instance?.ShowToast(
                    "提示", "该召唤兽暂无完整资质档案可预览", 2.0f, 0.4f, true);
            }
        }
    }

    /// <summary>
    /// Submits the purchase. The button is locked and relabelled, the call awaits BuyAsync, and
    /// then the modal either restores the button with a toast or syncs the wallet, notifies and
    /// closes.
    /// </summary>
    private async void OnBuyPressed()
    {
        // Re-entry guard: a second Space press or click while a request is pending, or after
        // closing, does nothing.
        if (_submitting || _closed || _target == null) return;
        _submitting = true;
        _buttonBuy?.SetDisabledState(true);
        _buttonBuy?.SetCaption("购买中...");

        // Quantity and listing id are captured before the await, so the values that are sent are
        // the same ones later reported to the signal and the callback.
        var qty = _target.IsPet ? 1 : Math.Clamp(_selectedQty, 1, Math.Max(1, _target.MaxQty));
        var listingId = _target.ListingId;
        // Control returns to the caller here; the modal may be cancelled or freed while the
        // request is pending.
        var resp = await MarketClient.BuyAsync(listingId, qty);
        // After the await the node may have been freed or closed by Escape or the scrim. In that
        // case the method stops before touching any UI, and no success signal fires.
        if (!Godot.GodotObject.IsInstanceValid(this) || _closed) return;

        _submitting = false;
        // A null response is treated as no reply: the button is unlocked, its caption restored,
        // and a toast shown, and the modal stays open for another try.
        if (resp == null)
        {
            _buttonBuy?.SetDisabledState(false);
            _buttonBuy?.SetCaption(_target.IsPublicity ? "预定" : "购买");
            ToastManager.Instance?.ShowToast("购买失败", "网络未响应或连接已断开", 2.0f, 0.4f, true);
            return;
        }

        // A server refusal also unlocks the button. The generic toast is shown only when the
        // response carries no reason text.
        if (!resp.Success)
        {
            _buttonBuy?.SetDisabledState(false);
            _buttonBuy?.SetCaption(_target.IsPublicity ? "预定" : "购买");
            if (string.IsNullOrEmpty(resp.Reason))
                ToastManager.Instance?.ShowToast("购买失败", "无法购买该商品", 2.0f, 0.4f, true);
            return;
        }

        // The wallet is updated from the silver and Xianyu totals in the response before the
        // signal fires, so listeners that read the wallet see the new balances.
        SyncWalletFromResponse(resp.Silver, resp.Xianyu);
        // Success order: Confirmed signal, then onBuySuccess, then CloseSelf. Because CloseSelf
        // sets _closed, no Cancelled signal can follow.
        EmitSignal(SignalName.Confirmed, listingId, qty);
        _onBuySuccess?.Invoke(listingId, qty);
        CloseSelf();
    }

    /// <summary>
    /// Any mouse press on the scrim is accepted so nothing behind receives it. Only left and right
    /// presses cancel; other buttons such as the wheel are swallowed without closing.
    /// </summary>
    private void OnScrimGuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton mb && mb.Pressed)
        {
            // The event is accepted before the button check, so even the buttons that do not close
            // still stop here.
            AcceptEvent();
            if (mb.ButtonIndex == MouseButton.Left || mb.ButtonIndex == MouseButton.Right)
                CloseCancelled();
        }
    }

    /// <summary>
    /// Shared cancel path for the close button, Escape, right click and the scrim. It fires the
    /// signal, then the callback, then frees the modal.
    /// </summary>
    private void CloseCancelled()
    {
        // Several cancel triggers can arrive in the same frame before QueueFree takes effect; this
        // guard keeps the cancel notifications to one.
        if (_closed) return;
        EmitSignal(SignalName.Cancelled);
        _onCancel?.Invoke();
        CloseSelf();
    }

    /// <summary>
    /// Final step of both the success and cancel paths. It hides any open tooltip, since the item
    /// tooltip may be anchored to this modal's icon, and queues the node for freeing.
    /// </summary>
    private void CloseSelf()
    {
        if (_closed) return;
        // Set before the freeing is queued, so input and the pending-await check see the modal as
        // closed right away.
        _closed = true;
        TooltipManager.Instance?.HideTooltip();
        QueueFree();
    }

    /// <summary>
    /// Pushes the server's silver and Xianyu totals into client state when they differ. Every other
    /// wallet field is copied from the current wallet, or set to 0 when there is none.
    /// </summary>
    private static void SyncWalletFromResponse(long silver, long xianyu)
    {
        var w = ClientStore.Instance?.Wallet;
        // The update is skipped when both balances already match, so state is only applied when a
        // value actually changed.
        if (w != null && w.Silver == silver && w.Xianyu == xianyu) return;
        // A full WalletDto is built because ApplyWallet takes the whole wallet. For example, with
        // silver 1000 → 550 and Xianyu unchanged, only Silver differs from the copied fields.
        StateApplier.ApplyWallet(new WalletDto
        {
            Id = w?.Id ?? 0,
            AccountId = w?.AccountId ?? 0,
            Silver = silver,
            Xianyu = xianyu,
            Yuanbao = w?.Yuanbao ?? 0,
            HunYu = w?.HunYu ?? 0,
            ActivityPoints = w?.ActivityPoints ?? 0,
            Stamina = w?.Stamina ?? 0,
            Vitality = w?.Vitality ?? 0,
            MaxStamina = w?.MaxStamina ?? 0,
            MaxVitality = w?.MaxVitality ?? 0,
            Contribution = w?.Contribution ?? 0,
            LastUpdatedAt = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Returns the game-data template name for a positive item id that resolves to a non-empty
    /// name; otherwise it returns the caller's fallback display name.
    /// </summary>
    private static string ResolveTemplateName(int itemId, string fallbackDisplay)
    {
        if (itemId > 0 && GameData.Instance != null
            && GameData.Instance.TryGetItemById(itemId, out var tpl)
            && !string.IsNullOrEmpty(tpl.Name))
            return tpl.Name;
        return fallbackDisplay;
    }

    /// <summary>
    /// Builds the one- or two-line summary under the name. Pets use their stats; items try the
    /// instance data, then the template grade or description, then a generic click hint.
    /// </summary>
    private static string BuildSummaryHint(BuyTarget t)
    {
        if (t.IsPet)
        {
            var pet = t.PetDetail;
            if (pet != null)
            {
                var skn = pet.Skills?.Count ?? 0;
                // The mutated prefix wins over the other prefix. For example, a mutated pet with 4
                // skills and growth 1.2345 gives the mutated tag, "4技能", its attack potential, and
                // growth shown as 1.23.
                var tag = pet.IsMutated ? "变异·" : (pet.IsLianYao ? "炼妖·" : "");
                return $"{tag}{skn}技能 攻{pet.AttackPotential} 成长{pet.Growth:F2}\n[点击头像看详情]";
            }
            return "[点击头像查看召唤兽详情]";
        }

        var parsedInst = ItemInstanceTooltip.ParseInstJson(t.InstanceData);
        // Instance data is read only when it parses to a JSON object; anything else falls through
        // to the template-based hints.
        if (parsedInst.HasValue && parsedInst.Value.ValueKind == JsonValueKind.Object)
        {
            var root = parsedInst.Value;
            // An identified flag that is explicitly false short-circuits to the unidentified hint.
            // A missing flag counts as identified.
            if (root.TryGetProperty("已鉴定", out var ok) && ok.ValueKind == JsonValueKind.False)
                return "未鉴定装备 [点击图标看详情]";

            // Attributes are collected in a fixed priority order, the seven numeric stats first,
            // then special skills, effects and score. Only the first three are shown.
            var attrs = new List<string>(4);
            AppendAttr(root, "Damage", "伤害", attrs);
            AppendAttr(root, "Hit", "命中", attrs);
            AppendAttr(root, "Defense", "防御", attrs);
            AppendAttr(root, "LingPower", "灵力", attrs);
            AppendAttr(root, "Hp", "气血", attrs);
            AppendAttr(root, "Speed", "速度", attrs);
            AppendAttr(root, "Mp", "魔法", attrs);

            // Special skills and effects accept only non-empty string array entries. Other element
            // kinds are skipped without error.
            if (root.TryGetProperty("SpecialSkills", out var sp)
                && sp.ValueKind == JsonValueKind.Array)
            {
                foreach (var s in sp.EnumerateArray())
                {
                    if (s.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(s.GetString()))
                        attrs.Add("特技:" + s.GetString());
                }
            }

            if (root.TryGetProperty("Effects", out var efs) && efs.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in efs.EnumerateArray())
                {
                    if (e.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(e.GetString()))
                        attrs.Add(e.GetString()!);
                }
            }

            // The score is appended last, so it appears only when fewer than three earlier entries
            // were found.
            if (root.TryGetProperty("装备评分", out var score) && score.ValueKind == JsonValueKind.Number)
                attrs.Add($"评分{score.GetInt32()}");

            if (attrs.Count > 0)
            {
                // Takes at most three entries. For example, Damage 120, Hp 0 and Speed 15 plus one
                // special skill give the Damage, Speed and skill entries joined by " · ", because
                // a zero Hp is never added.
                var n = Math.Min(3, attrs.Count);
                return string.Join(" · ", attrs.GetRange(0, n)) + "\n[点击图标看完整属性]";
            }
        }

        // Template fallback when the instance data yields nothing. A positive numeric grade wins;
        // otherwise a non-blank description is used.
        if (t.ItemId > 0 && GameData.Instance != null
            && GameData.Instance.TryGetItemById(t.ItemId, out var tpl))
        {
            if (tpl.Grade.ValueKind == JsonValueKind.Number && tpl.Grade.GetInt32() > 0)
                return $"品质 {tpl.Grade.GetInt32()} [点击图标看详情]";
            if (!string.IsNullOrWhiteSpace(tpl.Desc))
            {
                // Newlines become spaces and the result is trimmed. A 25-character description
                // becomes its first 20 characters followed by "...", while 20 or fewer are kept
                // whole.
                var cut = tpl.Desc!.Replace('\n', ' ').Trim();
                if (cut.Length > 20) cut = cut.Substring(0, 20) + "...";
                return cut;
            }
        }

        return "[点击图标查看道具详情]";
    }

    /// <summary>
    /// Adds "label+value" for a numeric property with a non-zero value. Missing, non-numeric and
    /// zero values add nothing, so a 0 stat never takes one of the three summary slots.
    /// </summary>
    private static void AppendAttr(JsonElement obj, string key, string label, List<string> dst)
    {
        if (obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number)
        {
            var n = v.GetInt32();
            if (n != 0) dst.Add($"{label}+{n}");
        }
    }

    /// <summary>
    /// Immutable-in-practice snapshot filled by the Show overloads, so the modal never reads the
    /// source DTO or item again after creation.
    /// </summary>
    private sealed class BuyTarget
    {
        public long ListingId;
        public bool IsPet;
        public string DisplayName = string.Empty;
        public int Level;
        /// <summary>
        /// Currency code: 1 selects the jade icon, Xianyu balance and Xianyu formatting; any other
        /// value uses the silver paths.
        /// </summary>
        public int Coin;
        public long UnitPrice;
        /// <summary>
        /// Upper bound for quantity selection, forced to 1 for pets. The stepper appears only when
        /// this is above 1 and the listing is not a pet.
        /// </summary>
        public int MaxQty = 1;
        public int ItemId;
        public string? InstanceData;
        public long Uid;
        public string Model = string.Empty;
        public PetListItemDto? PetDetail;
        public bool IsPublicity;
    }
}

}
