/*
 * Shows achievement-unlock banners near the top of the screen, one at a time, from a queue. Each
 * banner fades in, holds for a time set by its tier, fades out, and then starts the next. Banners
 * come from three sources: server unlock pushes, preview pushes, and an event-bus signal used as a
 * fallback. Each source builds a BannerEntry and passes it to Enqueue, and a map keyed by
 * (reincarnation sequence, achievement id) drops repeats. BuildBanner creates the widget tree once
 * in _Ready, and ApplyTierPresentation rewrites its icon, peach and texts before each showing. An
 * account change or session reset clears the queue, the dedup map and the running tween.
 */
using System.Collections.Generic;
using Godot;
using DORSAREN.Autoload;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>官服 ctrl_tips_achievement_0 成就提示横幅（354×111 + textClip 84,18 246×76 + 功名桃 + 标题/描述）。</summary>
public partial class AchievementToastOverlay : Control
{
    /// <summary>
    /// Once the queue holds this many entries, Enqueue stops appending and calls
    /// CoalesceQueueForIncoming to compact the queue.
    /// </summary>
    private const int MaxQueuedBanners = 12;
    /// <summary>
    /// The dedup map is cleared wholesale at this size, not trimmed, so all older keys are
    /// forgotten at once.
    /// </summary>
    private const int MaxDedupRecords = 256;
    /// <summary>
    /// Both limits count UTF-16 chars. TruncateText keeps maxChars-1 of them plus an ellipsis, so a
    /// title is at most 11 visible chars followed by "…".
    /// </summary>
    private const int MaxTitleChars = 12;
    private const int MaxFlavorChars = 26;
    /// <summary>
    /// Size of the banner box. Its x is rounded to (GAME_W - 354) / 2 so the banner is centred
    /// horizontally, and its y is fixed at 49.
    /// </summary>
    private const float ToastScrollW = 354f;
    private const float ToastScrollH = 111f;
    private const float ScrollVfxX = 0f;
    private const float ScrollVfxY = 9f;
    private const float ScrollVfxW = 354f;
    private const float ScrollVfxH = 93f;
    /// <summary>
    /// The firework box is centred on the shell and spills past it: (499 - 354) / 2 = 72.5 on each
    /// side and (227 - 111) / 2 = 58 above and below, which is why X and Y are negative.
    /// </summary>
    private const float FireworkVfxX = -72.5f;
    private const float FireworkVfxY = -58f;
    private const float FireworkVfxW = 499f;
    private const float FireworkVfxH = 227f;
    /// <summary>
    /// The icon slot is a 50×50 square inside the shell, and the category texture is inset by 2 px
    /// within it.
    /// </summary>
    private const float IconFrameX = 24f;
    private const float IconFrameY = 30f;
    private const float IconFrameSz = 50f;
    private const float IconInnerPad = 2f;
    /// <summary>
    /// The title, peach and flavor text are positioned relative to this clip's origin, not the
    /// shell's.
    /// </summary>
    private const float TextClipX = 84f;
    private const float TextClipY = 18f;
    private const float TextClipW = 246f;
    private const float TextClipH = 76f;
    /// <summary>
    /// The peach sits to the right of the title: the title box ends at x = 218 and the peach starts
    /// at x = 222.
    /// </summary>
    private const float PeachX = 222f;
    private const float PeachY = 0f;
    private const float PeachW = 21f;
    private const float PeachH = 24f;
    private const float TitleY = 2f;
    private const float TitleW = 218f;
    private const float FlavorY = 28f;
    private const float FlavorH = 46f;
    private const float FADE_IN_SEC = 0.22f;
    private const float FADE_OUT_SEC = 0.45f;
    /// <summary>
    /// A banner's total on-screen time is fade-in + hold + fade-out. For example, a normal banner
    /// takes 0.22 + 2.8 + 0.45 = 3.47 s. The FAST_ values replace these when FastPreviewCadence is
    /// set.
    /// </summary>
    private const float NORMAL_HOLD_SEC = 2.8f;
    private const float HIGHLIGHT_HOLD_SEC = 3.6f;
    private const float LEGENDARY_HOLD_SEC = 4.6f;
    private const float FAST_NORMAL_HOLD_SEC = 1.1f;
    private const float FAST_HIGHLIGHT_HOLD_SEC = 1.4f;
    private const float FAST_LEGENDARY_HOLD_SEC = 1.8f;
    /// <summary>
    /// Minimum gap between achievement sounds. Banners that start closer together than this show
    /// without a sound.
    /// </summary>
    private const double SFX_COOLDOWN_SEC = 0.35;

    private OfficialNineSlice _shell;
    private OfficialItemSlot _iconSlot;
    private OfficialScrollList _textClip;
    private OfficialNineSlice _peachIcon;
    private OfficialRichText _titleText;
    private OfficialRichText _flavorText;
    private OfficialFramePlayer _scrollVfx;
    private OfficialFramePlayer _fireworkVfx;
    /// <summary>
    /// Fade sequence of the banner now on screen. It is killed before the next banner starts and
    /// when playback is cleared.
    /// </summary>
    private Tween _activeTween;
    /// <summary>
    /// Starting at -10 means the first banner always passes the sound cooldown check.
    /// </summary>
    private double _lastSfxSec = -10;
    /// <summary>
    /// Account whose banners are queued. A null value means no account is bound yet, which
    /// SyncAccountBoundary treats as "nothing to clear".
    /// </summary>
    private long? _boundAccountId;

    private readonly Queue<BannerEntry> _queue = new();
    /// <summary>
    /// Maps (reincarnation, id) to the time in seconds when a push for it was last enqueued. The
    /// event-bus path reads it but never writes it.
    /// </summary>
    private readonly Dictionary<(int Reincarnation, string Id), double> _seenNetKeys = new();
    /// <summary>
    /// True while a banner's tween chain is running. Enqueue calls ShowNext only when this is
    /// false, so arriving banners wait for the chain's callback.
    /// </summary>
    private bool _showing;

    /// <summary>
    /// The property is static, so setting it switches the hold times for every instance at once.
    /// </summary>
    public static bool FastPreviewCadence { get; set; }

    /// <summary>
    /// Normalised banner data. All three entry paths pass ToastTier through NormalizeTier, and the
    /// coalesced summary entry uses a literal "highlight", so the field is always one of the three
    /// known tiers.
    /// </summary>
    private readonly record struct BannerEntry(
        string AchievementId,
        string CategoryId,
        string Title,
        string Description,
        string FlavorDesc,
        int Points,
        int StarDifficulty,
        string ToastTier,
        bool IsMilestone,
        int ReincarnationSeq,
        bool IsPreview);

    /// <summary>
    /// Stretches the overlay over the full parent rect and ignores the mouse, so input passes
    /// through to what lies below. The widgets are built before any handler is subscribed, so a
    /// handler never finds _shell missing.
    /// </summary>
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        AnchorLeft = 0f;
        AnchorTop = 0f;
        AnchorRight = 1f;
        AnchorBottom = 1f;
        SetMeta("world_input_surface", true);

        BuildBanner();
        _boundAccountId = ClientStore.Instance?.AccountId;
        AchievementNetClient.EnsurePushHandlersRegistered();
        AchievementNetClient.UnlockedPushed += OnNetAchievementUnlocked;
        AchievementNetClient.PreviewUnlockedPushed += OnPreviewAchievementUnlocked;
        AchievementNetClient.SessionReset += OnSessionReset;
        // The event-bus handlers are attached only if the bus already exists when the node becomes
        // ready. There is no later retry.
        if (UIEventBus.Instance != null)
        {
            UIEventBus.Instance.AchievementUnlocked += OnEventBusAchievementUnlocked;
            UIEventBus.Instance.GameSessionStarted += OnGameSessionStarted;
        }
    }

    /// <summary>
    /// The static AchievementNetClient events hold delegates to this node, so they must be detached
    /// here. Clearing afterwards kills the tween and hides the banner.
    /// </summary>
    public override void _ExitTree()
    {
        AchievementNetClient.UnlockedPushed -= OnNetAchievementUnlocked;
        AchievementNetClient.PreviewUnlockedPushed -= OnPreviewAchievementUnlocked;
        AchievementNetClient.SessionReset -= OnSessionReset;
        if (UIEventBus.Instance != null)
        {
            UIEventBus.Instance.AchievementUnlocked -= OnEventBusAchievementUnlocked;
            UIEventBus.Instance.GameSessionStarted -= OnGameSessionStarted;
        }
        ClearPlaybackAndQueue();
        base._ExitTree();
    }

    /// <summary>复位到水平居中的基准坐标。</summary>
    public void RepositionForViewport()
    {
        // Does nothing before BuildBanner has run or after the shell is freed. It is called before
        // every showing, so a changed GAME_W is picked up.
        if (_shell == null || !GodotObject.IsInstanceValid(_shell))
            return;
        float x = Mathf.Round((UIManager.GAME_W - ToastScrollW) * 0.5f);
        float y = 49f;
        OfficialSkinPresets.ApplyBox(
            _shell,
            x,
            y,
            ToastScrollW,
            ToastScrollH);
    }

    /// <summary>
    /// Builds the banner's widget tree under this node: the shell, the icon slot, the text clip
    /// with title, peach and flavor text, and the two VFX players. The shell starts hidden; only
    /// ShowNext makes it visible.
    /// </summary>
    private void BuildBanner()
    {
        float x = Mathf.Round((UIManager.GAME_W - ToastScrollW) * 0.5f);
        float y = 49f;

        _shell = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "AchievementToastShell", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _shell.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/28cb8e48fe686610d1e5b6d8fabacf76e36ccf0d780837a8ec1bc46670811206.sp@官服原始_20261027_28:0x000012BE:29744");
        _shell.StretchFlag = 0;
        _shell.PatchMargins = Vector4I.Zero;
        _shell.AlphaByte = 255;
        _shell.BlockInput = false;
        _shell.MouseFilter = MouseFilterEnum.Ignore;
        _shell.ClipContents = false;
        _shell.SetMeta("world_input_surface", true);
        _shell.Visible = false;
        OfficialSkinPresets.ApplyBox(_shell, x, y, ToastScrollW, ToastScrollH);
        _shell.RefreshVisual();

        _iconSlot = OfficialSkinPresets.EnsureKitChild<OfficialItemSlot>(_shell, "AchievementIcon", "res://client/scripts/ui/official_kit/OfficialItemSlot.tscn");
        OfficialSkinPresets.ApplyBox(_iconSlot, IconFrameX, IconFrameY, IconFrameSz, IconFrameSz);
        _iconSlot.BkFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/d632b1c4987e5b5076cd4fad62e138906dc198da4db21abfadfe5a5e8277ac37.rp@官服原始_20261027_d6:0x0000049C:459");
        _iconSlot.BkStretchFlag = 0;
        _iconSlot.BkPatchMargins = Vector4I.Zero;
        _iconSlot.IconFramePaths = System.Array.Empty<string>();
        _iconSlot.HoverFramePaths = System.Array.Empty<string>();
        _iconSlot.SelectedFramePaths = System.Array.Empty<string>();
        _iconSlot.AllowSelect = false;
        _iconSlot.MouseFilter = MouseFilterEnum.Ignore;
        _iconSlot.RefreshVisual();
        // Gives the icon slot the "story" category icon until the first banner sets its own.
        ApplyCategorySlotIcon("story");

        _textClip = OfficialSkinPresets.EnsureKitChild<OfficialScrollList>(_shell, "ToastTextClip", "res://client/scripts/ui/official_kit/OfficialScrollList.tscn");
        OfficialSkinPresets.ApplyBox(_textClip, TextClipX, TextClipY, TextClipW, TextClipH);
        _textClip.ClipViewport = true;
        // The content height is set equal to the clip height, so the text area never scrolls.
        _textClip.PrecomputedContentHeight = TextClipH;
        _textClip.MouseFilter = MouseFilterEnum.Ignore;
        if (_textClip.ContentRoot != null)
        {
            _textClip.ContentRoot.MouseFilter = MouseFilterEnum.Ignore;
        }
        // If the scroll list has no ContentRoot, the texts are parented to the list itself.
        Node clipRoot = _textClip.ContentRoot ?? (Node)_textClip;

        _titleText = OfficialModalHelper.CreateRichLabel(
            clipRoot,
            "ToastTitle",
            0f,
            TitleY,
            TitleW,
            24f,
            string.Empty,
            16,
            0,
            true,
            0x202336,
            0);
        _titleText.MouseFilter = MouseFilterEnum.Ignore;

        _peachIcon = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(clipRoot, "ToastPeachIcon", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _peachIcon.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/b6530de3e5cb88e77333bfc278d01e8c365db82d90cf734261f9a7ed379b07d5.sp@官服原始_20261027_b6:0x000007CB:1200");
        _peachIcon.StretchFlag = 0;
        _peachIcon.PatchMargins = Vector4I.Zero;
        _peachIcon.AlphaByte = 255;
        _peachIcon.BlockInput = false;
        _peachIcon.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_peachIcon, PeachX, PeachY, PeachW, PeachH);
        _peachIcon.RefreshVisual();

        // Unlike the title, the flavor text is instantiated and added by hand. It is multi-line
        // with 3 px line spacing in a 246×46 box starting 28 px down the clip.
        _flavorText = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", "ToastFlavor");
        OfficialSkinPresets.ApplyBox(_flavorText, 0f, FlavorY, TextClipW, FlavorH);
        _flavorText.FontSize = 16;
        _flavorText.SingleLine = false;
        _flavorText.BoundHeight = 0f;
        _flavorText.LineSpace = 3;
        _flavorText.AlignMode = 0;
        _flavorText.DefaultColorRgb = 0x5C3A1E;
        _flavorText.EdgeColorRgb = 0x1A120B;
        _flavorText.EdgeLen = 0;
        _flavorText.Interactive = false;
        _flavorText.MouseFilter = MouseFilterEnum.Ignore;
        clipRoot.AddChild(_flavorText);

        // Runs after every text child exists, so the clip measures its final children.
        _textClip.SyncStaticChildrenVisibility();
        _textClip.RefreshScrollMetrics();

        _scrollVfx = OfficialSkinPresets.EnsureKitChild<OfficialFramePlayer>(_shell, "ScrollVfxPlayer", "res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn");
        _scrollVfx.MouseFilter = MouseFilterEnum.Ignore;
        _scrollVfx.Loop = false;
        _scrollVfx.AutoHideOnFinish = true;
        _scrollVfx.FitToBox = true;
        _scrollVfx.Fps = 12f;
        _scrollVfx.PlayerSize = OfficialSkinPresets.Vec(ScrollVfxW, ScrollVfxH);
        _scrollVfx.AnimSpec = "res://client/assets/官服原始/2bdf7c1f3003c8831d09c89bf2ed7cdefff9d01ae4d84be04b92d66e35e17312.sp@官服原始_20261027_2b:0x00001494:153692";
        OfficialSkinPresets.ApplyBox(_scrollVfx, ScrollVfxX, ScrollVfxY, ScrollVfxW, ScrollVfxH);
        // Both players are stopped and hidden until ShowNext calls PlayOnce on them.
        // AutoHideOnFinish hides them again when they end.
        _scrollVfx.Stop(true);

        _fireworkVfx = OfficialSkinPresets.EnsureKitChild<OfficialFramePlayer>(_shell, "FireworkVfxPlayer", "res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn");
        _fireworkVfx.MouseFilter = MouseFilterEnum.Ignore;
        _fireworkVfx.Loop = false;
        _fireworkVfx.AutoHideOnFinish = true;
        _fireworkVfx.FitToBox = true;
        _fireworkVfx.Fps = 12f;
        _fireworkVfx.PlayerSize = OfficialSkinPresets.Vec(FireworkVfxW, FireworkVfxH);
        _fireworkVfx.AnimSpec = "res://client/assets/官服原始/612abcd5e8135c7dd5a7228a62e54178b021b488fefd0d68ca0f75a00de95a1c.sp@官服原始_20261027_61:0x00000443:389340";
        OfficialSkinPresets.ApplyBox(_fireworkVfx, FireworkVfxX, FireworkVfxY, FireworkVfxW, FireworkVfxH);
        _fireworkVfx.Stop(true);
    }

    /// <summary>
    /// Handles a server unlock push. A key already seen is dropped for good when its reincarnation
    /// is above 0, but only within 1.2 s when it is 0. For example, seq 0 pushed at 5.0 s and again
    /// at 5.5 s shows once; a third push at 7.0 s shows again. The account check runs first, so a
    /// switch clears the map before the lookup.
    /// </summary>
    private void OnNetAchievementUnlocked(AchievementUnlockedPushDto dto)
    {
        if (dto == null || string.IsNullOrWhiteSpace(dto.AchievementId))
            return;
        SyncAccountBoundary();
        var key = (dto.ReincarnationSeq, dto.AchievementId);
        double nowSec = Time.GetTicksMsec() / 1000.0;
        if (_seenNetKeys.TryGetValue(key, out var lastShown) && (dto.ReincarnationSeq > 0 || nowSec - lastShown < 1.2))
            return;
        RecordSeenKey(key, nowSec);
        Enqueue(FromPushDto(dto, isPreview: false));
    }

    /// <summary>
    /// Preview pushes skip the local map and never write to it. They rely only on the net client's
    /// 0.8 s recent-push window.
    /// </summary>
    private void OnPreviewAchievementUnlocked(AchievementUnlockedPushDto dto)
    {
        if (dto == null || string.IsNullOrWhiteSpace(dto.AchievementId))
            return;
        SyncAccountBoundary();
        if (AchievementNetClient.WasRecentlyPushed(dto.ReincarnationSeq, dto.AchievementId, 0.8))
            return;
        Enqueue(FromPushDto(dto, isPreview: true));
    }

    /// <summary>
    /// Fallback path driven by the event bus, taken only when the net client allows it. It is
    /// suppressed for 4 s after a push wrote the same key. Since it records no key of its own,
    /// repeated bus signals are not deduplicated against each other.
    /// </summary>
    private void OnEventBusAchievementUnlocked(string id, string name)
    {
        if (string.IsNullOrWhiteSpace(id))
            return;
        SyncAccountBoundary();
        if (!AchievementNetClient.ShouldHandleFallbackSignalToast(id))
            return;
        int reincarnation = AchievementNetClient.CachedSync?.ReincarnationSeq ?? 0;
        var key = (reincarnation, id);
        double now = Time.GetTicksMsec() / 1000.0;
        if (_seenNetKeys.TryGetValue(key, out var seen) && now - seen < 4.0)
            return;

        // Looks the id up case-insensitively in the cached sync snapshot. If it is not found, the
        // banner uses category "story", a title from the name or else the id, 1 star and 0 points.
        // NormalizeTier turns that combination into "legendary".
        AchievementItemDto item = null;
        var snap = AchievementNetClient.CachedSync?.Items;
        if (snap != null && snap.Count > 0)
        {
            foreach (var x in snap)
            {
                if (string.Equals(x.AchievementId, id, System.StringComparison.OrdinalIgnoreCase))
                {
                    item = x;
                    break;
                }
            }
        }

        Enqueue(new BannerEntry(
            id,
            item?.CategoryId ?? "story",
            !string.IsNullOrWhiteSpace(name) ? name : (item?.Title ?? id),
            item?.Description ?? string.Empty,
            item?.FlavorDesc ?? string.Empty,
            item?.Points ?? 0,
            item?.StarDifficulty ?? 1,
            NormalizeTier(item?.ToastTier, false, item?.StarDifficulty ?? 1, item?.Points ?? 0),
            false,
            reincarnation,
            false));
    }

    /// <summary>
    /// Clears when the account differs from the bound one, including a change from none to some.
    /// Unlike SyncAccountBoundary, it also stores a null account.
    /// </summary>
    private void OnGameSessionStarted()
    {
        long? current = ClientStore.Instance?.AccountId;
        if (_boundAccountId != current)
            ClearPlaybackAndQueue();
        _boundAccountId = current;
    }

    private void OnSessionReset()
    {
        ClearPlaybackAndQueue();
        _boundAccountId = null;
    }

    /// <summary>
    /// Clears only if an account was bound and the current one differs. A null current account
    /// never replaces the binding. For example, bound 7 and current 9 clears and binds 9; bound 7
    /// and current null clears but stays bound to 7, so every later call clears again until 7
    /// returns.
    /// </summary>
    private void SyncAccountBoundary()
    {
        long? current = ClientStore.Instance?.AccountId;
        if (_boundAccountId.HasValue && _boundAccountId != current)
            ClearPlaybackAndQueue();
        if (current.HasValue)
            _boundAccountId = current;
    }

    /// <summary>
    /// Fills blank category, title and texts with fallbacks and clamps stars to 1..5 for display.
    /// The tier is computed from the raw, unclamped stars.
    /// </summary>
    private static BannerEntry FromPushDto(AchievementUnlockedPushDto dto, bool isPreview)
    {
        string tier = NormalizeTier(dto.ToastTier, dto.IsMilestone, dto.StarDifficulty, dto.Points);
        return new BannerEntry(
            dto.AchievementId,
            string.IsNullOrWhiteSpace(dto.CategoryId) ? "story" : dto.CategoryId,
            string.IsNullOrWhiteSpace(dto.Title) ? dto.AchievementId : dto.Title,
            dto.Description ?? string.Empty,
            dto.FlavorDesc ?? string.Empty,
            dto.Points,
            System.Math.Clamp(dto.StarDifficulty, 1, 5),
            tier,
            dto.IsMilestone,
            dto.ReincarnationSeq,
            isPreview);
    }

    /// <summary>
    /// A valid explicit tier is kept, ignoring case and surrounding whitespace. Otherwise the rules
    /// apply in order: 1 star, 0 points gives legendary (zero points counts); 3 stars, 1 point
    /// gives highlight; 1 star, 1 point gives normal; any milestone gives legendary.
    /// </summary>
    private static string NormalizeTier(string rawTier, bool isMilestone, int stars, int points)
    {
        string tier = (rawTier ?? string.Empty).Trim().ToLowerInvariant();
        if (tier == "legendary" || tier == "highlight" || tier == "normal")
            return tier;
        if (isMilestone || stars >= 5 || points == 0)
            return "legendary";
        if (stars >= 2 || points >= 2)
            return "highlight";
        return "normal";
    }

    /// <summary>
    /// Once full, the whole map is emptied before the new key is stored, so old repeats can show
    /// again.
    /// </summary>
    private void RecordSeenKey((int Reincarnation, string Id) key, double now)
    {
        if (_seenNetKeys.Count >= MaxDedupRecords)
            _seenNetKeys.Clear();
        _seenNetKeys[key] = now;
    }

    /// <summary>
    /// Below the limit the entry is simply appended. Either way, playback starts immediately if
    /// nothing is showing.
    /// </summary>
    private void Enqueue(BannerEntry entry)
    {
        if (_queue.Count >= MaxQueuedBanners)
            CoalesceQueueForIncoming(entry);
        else
            _queue.Enqueue(entry);
        if (!_showing)
            ShowNext();
    }

    /// <summary>
    /// The first four queued entries survive whatever their tier, and later entries survive unless
    /// they are normal. Normals past the first four collapse into one "highlight" summary entry.
    /// For example, 12 queued normals become 4 survivors plus a summary of 8, and the incoming
    /// banner is then appended (5 &lt; 12). With 12 non-normal entries, an incoming normal is
    /// dropped and an incoming higher tier makes 13.
    /// </summary>
    private void CoalesceQueueForIncoming(BannerEntry incoming)
    {
        var survivors = new List<BannerEntry>(_queue.Count);
        var normalStash = new List<BannerEntry>();
        while (_queue.Count > 0)
        {
            var item = _queue.Dequeue();
            if (item.ToastTier == "normal" && survivors.Count >= 4)
                normalStash.Add(item);
            else
                survivors.Add(item);
        }

        foreach (var item in survivors)
            _queue.Enqueue(item);

        if (normalStash.Count > 0)
        {
            // The tick-based id keeps summary entries distinct. They never pass through the dedup
            // map.
            _queue.Enqueue(new BannerEntry(
                $"__coalesced_{Time.GetTicksMsec()}",
                "glory",
                $"连获{normalStash.Count}项功名",
                "已同步录入《三界功名簿》",
                string.Empty,
                0,
                2,
                "highlight",
                false,
                incoming.ReincarnationSeq,
                incoming.IsPreview));
        }

        if (_queue.Count < MaxQueuedBanners || incoming.ToastTier != "normal")
            _queue.Enqueue(incoming);
    }

    /// <summary>
    /// Called by Enqueue and by the previous banner's tween callback, which forms the playback
    /// loop. The account check may empty the queue, in which case this reaches the empty branch,
    /// hides everything and lets the next Enqueue restart the loop.
    /// </summary>
    private void ShowNext()
    {
        if (_shell == null || !GodotObject.IsInstanceValid(_shell))
            return;
        SyncAccountBoundary();
        if (_queue.Count == 0)
        {
            _showing = false;
            _shell.Visible = false;
            _scrollVfx?.Stop(true);
            _fireworkVfx?.Stop(true);
            return;
        }

        _showing = true;
        var entry = _queue.Dequeue();
        // Re-centres the shell before each banner, so a changed GAME_W is picked up.
        RepositionForViewport();

        ApplyTierPresentation(entry);

        double nowAudio = Time.GetTicksMsec() / 1000.0;
        if (nowAudio - _lastSfxSec >= SFX_COOLDOWN_SEC)
        {
            _lastSfxSec = nowAudio;
            SfxManager.Instance?.PlayOfficialEvent("ui_new/ui_new/ui_hud_achievement");
        }

        // Prevents an older fade chain from fading this banner out early or calling ShowNext a
        // second time.
        if (_activeTween != null && GodotObject.IsInstanceValid(_activeTween))
            _activeTween.Kill();

        // Any tier other than legendary or highlight gets the normal hold time.
        float holdSec = FastPreviewCadence
            ? entry.ToastTier switch
            {
                "legendary" => FAST_LEGENDARY_HOLD_SEC,
                "highlight" => FAST_HIGHLIGHT_HOLD_SEC,
                _ => FAST_NORMAL_HOLD_SEC,
            }
            : entry.ToastTier switch
            {
                "legendary" => LEGENDARY_HOLD_SEC,
                "highlight" => HIGHLIGHT_HOLD_SEC,
                _ => NORMAL_HOLD_SEC,
            };

        _shell.Visible = true;
        // Starts fully transparent so the tween's first step can fade alpha from 0 to 1.
        _shell.Modulate = OfficialKitAssets.Rgb(0xFFFFFF, 0);
        _scrollVfx?.PlayOnce("res://client/assets/官服原始/2bdf7c1f3003c8831d09c89bf2ed7cdefff9d01ae4d84be04b92d66e35e17312.sp@官服原始_20261027_2b:0x00001494:153692");
        // Fireworks play for highlight, legendary or milestone banners. Otherwise a firework still
        // running from the previous banner is stopped.
        if (entry.ToastTier is "highlight" or "legendary" || entry.IsMilestone)
            _fireworkVfx?.PlayOnce("res://client/assets/官服原始/612abcd5e8135c7dd5a7228a62e54178b021b488fefd0d68ca0f75a00de95a1c.sp@官服原始_20261027_61:0x00000443:389340");
        else
            _fireworkVfx?.Stop(true);
        _activeTween = CreateTween();
        _activeTween.TweenProperty(_shell, "modulate:a", 1f, FADE_IN_SEC);
        _activeTween.TweenInterval(holdSec);
        _activeTween.TweenProperty(_shell, "modulate:a", 0f, FADE_OUT_SEC);
        // When the fade-out ends, the callback advances to the next entry or hides the banner.
        _activeTween.TweenCallback(Callable.From(ShowNext));
    }

    /// <summary>
    /// Reapplies the fixed shell and slot skins, then sets the per-entry category icon, peach art,
    /// title and flavor text. Finally it re-syncs the clip so the new content is measured.
    /// </summary>
    private void ApplyTierPresentation(BannerEntry entry)
    {
        if (_shell == null || _iconSlot == null)
            return;

        _shell.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/28cb8e48fe686610d1e5b6d8fabacf76e36ccf0d780837a8ec1bc46670811206.sp@官服原始_20261027_28:0x000012BE:29744");
        _shell.StretchFlag = 0;
        _shell.PatchMargins = Vector4I.Zero;
        _shell.AlphaByte = 255;
        _shell.RefreshVisual();

        _iconSlot.BkFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/d632b1c4987e5b5076cd4fad62e138906dc198da4db21abfadfe5a5e8277ac37.rp@官服原始_20261027_d6:0x0000049C:459");
        _iconSlot.BkStretchFlag = 0;
        _iconSlot.BkPatchMargins = Vector4I.Zero;
        _iconSlot.RefreshVisual();

        ApplyCategorySlotIcon(entry.CategoryId);
        _iconSlot.MouseFilter = MouseFilterEnum.Ignore;

        if (_peachIcon != null)
        {
            _peachIcon.Visible = true;
            _peachIcon.FramePaths = OfficialSkinPresets.Frames(ResolvePointPeachSpec(entry.Points));
            _peachIcon.StretchFlag = 0;
            _peachIcon.PatchMargins = Vector4I.Zero;
            _peachIcon.RefreshVisual();
        }

        if (_titleText != null)
        {
            OfficialSkinPresets.ApplyBox(_titleText, 0f, TitleY, TitleW, 24f);
            _titleText.DefaultColorRgb = 0x202336;
            _titleText.EdgeLen = 0;
            // The milestone prefix counts toward the 12-char limit, leaving the title 7 chars plus
            // "…" when the total is too long.
            string titlePrefix = entry.IsMilestone ? "里程碑·" : "";
            _titleText.SetContent(TruncateText(titlePrefix + entry.Title, MaxTitleChars));
        }

        if (_flavorText != null)
        {
            // The flavor text is chosen in order: flavor, then description, then a fixed line.
            string detail = !string.IsNullOrWhiteSpace(entry.FlavorDesc)
                ? entry.FlavorDesc
                : (!string.IsNullOrWhiteSpace(entry.Description)
                    ? entry.Description
                    : "已收录入《三界功名簿》");
            // Preview detail is cut to 22 chars before the 4-char suffix is added, so it stays
            // within the 26-char limit used for normal banners.
            string text = entry.IsPreview
                ? TruncateText(detail, 22) + "(试玩)"
                : TruncateText(detail, MaxFlavorChars);
            OfficialSkinPresets.ApplyBox(_flavorText, 0f, FlavorY, TextClipW, FlavorH);
            _flavorText.DefaultColorRgb = 0x5C3A1E;
            _flavorText.EdgeLen = 0;
            _flavorText.SetContent(text);
        }

        if (_textClip != null)
        {
            _textClip.SyncStaticChildrenVisibility();
            _textClip.RefreshScrollMetrics();
        }
    }

    /// <summary>
    /// Uses only the first frame of the category asset. If the asset yields no frames, the slot
    /// gets a null texture.
    /// </summary>
    private void ApplyCategorySlotIcon(string categoryId)
    {
        if (_iconSlot == null)
            return;
        var frames = OfficialKitAssets.GetFrames(OfficialSkinPresets.Frames(ResolveCategoryIconSpec(categoryId)));
        _iconSlot.SetRuntimeTexture(frames.Length > 0 ? frames[0] : null, IconInnerPad);
    }

    /// <summary>
    /// Also empties the dedup map, so keys seen under a previous account no longer suppress
    /// banners.
    /// </summary>
    private void ClearPlaybackAndQueue()
    {
        _queue.Clear();
        _seenNetKeys.Clear();
        _showing = false;
        if (_activeTween != null && GodotObject.IsInstanceValid(_activeTween))
            _activeTween.Kill();
        _activeTween = null;
        _scrollVfx?.Stop(true);
        _fireworkVfx?.Stop(true);
        if (_shell != null && GodotObject.IsInstanceValid(_shell))
            _shell.Visible = false;
    }

    /// <summary>
    /// Trims before measuring, and a limit of 1 or less returns the text uncut. For example,
    /// "abcdef" with a limit of 4 becomes "abc…".
    /// </summary>
    private static string TruncateText(string raw, int maxChars)
    {
        string text = (raw ?? string.Empty).Trim();
        if (text.Length <= maxChars || maxChars <= 1)
            return text;
        return text.Substring(0, maxChars - 1) + "…";
    }

    /// <summary>
    /// Lowercases the id and tests the categories in order; the first match wins, so an id that
    /// matches two groups gets the earlier icon. Unknown ids fall back to the story icon.
    /// </summary>
    private static string ResolveCategoryIconSpec(string categoryId)
    {
        string id = (categoryId ?? string.Empty).Trim().ToLowerInvariant();
        if (id == "story" || id.Contains("主线"))
            return "res://client/assets/官服原始/bb9fee8942e83ed67f834c1ed6dd1044f10edd2eaa5f6fcfa66599ab506296c7.sp@官服原始_20261027_bb:0x00000F26:2164";
        if (id == "sect" || id == "role" || id == "menpai" || id.Contains("门派") || id.Contains("角色"))
            return "res://client/assets/官服原始/f9ffe88b5b75561bd6d7c0d589f7b3195db62fbba5e043331ac790441a2fc12f.sp@官服原始_20261027_f9:0x000018DE:2488";
        if (id == "battle" || id == "dungeon" || id == "fuben" || id == "combat" || id.Contains("副本") || id.Contains("挑战"))
            return "res://client/assets/官服原始/a9d2400c27e8b592048b9bf2ea94d0c11c1073a4a81100afa8e40274d652f258.sp@官服原始_20261027_a9:0x000013C3:2728";
        if (id == "growth" || id == "equip" || id == "gear" || id == "develop" || id == "craft" || id.Contains("装备") || id.Contains("法宝"))
            return "res://client/assets/官服原始/7fe23b3fd00c7c5f9a6d4d5bbe8b71a3a573eb9abc4a38f731e420918f226983.sp@官服原始_20261027_7f:0x00001520:2580";
        if (id == "pet" || id == "summon" || id.Contains("召唤兽"))
            return "res://client/assets/官服原始/7e5b3c1c016f833ae63e989fc3eb0d95ac77b4da1f4c7ec93f6e6669226324ca.sp@官服原始_20261027_7e:0x0000087B:3040";
        if (id == "social" || id == "daily" || id.Contains("日常"))
            return "res://client/assets/官服原始/638c0bceda4fde36edb1ec147c9ac839cf51bc81a979da8dfb7092e81edd7d0a.sp@官服原始_20261027_63:0x00000D5A:1588";
        if (id == "explore" || id == "collection" || id == "adventure" || id.Contains("探索") || id.Contains("图鉴"))
            return "res://client/assets/官服原始/55463877949e805ce168499bd7918184ebe797b99fb1c0b13a44d00900268b2d.sp@官服原始_20261027_55:0x0000067E:2056";
        if (id == "glory" || id == "fun" || id == "honor" || id == "landmark" || id == "treasure" || id.Contains("荣耀") || id.Contains("趣味"))
            return "res://client/assets/官服原始/6e017ba716d7083727f0bfa8d299845d19e306506b148ddae0980176e246deb3.sp@官服原始_20261027_6e:0x00000022:3296";
        return "res://client/assets/官服原始/bb9fee8942e83ed67f834c1ed6dd1044f10edd2eaa5f6fcfa66599ab506296c7.sp@官服原始_20261027_bb:0x00000F26:2164";
    }

    /// <summary>
    /// Zero or negative points share one asset, 1 to 4 points each have their own, and anything 5
    /// or above shares the last. The 1-point asset is the one BuildBanner shows initially.
    /// </summary>
    private static string ResolvePointPeachSpec(int points)
    {
        return points switch
        {
            <= 0 => "res://client/assets/官服原始/7fbc8c1af4bbace77b8ca544c6fd4a44e978e3e5310583c2d840a93e94781db4.sp@官服原始_20261027_7f:0x0000117D:1128",
            1 => "res://client/assets/官服原始/b6530de3e5cb88e77333bfc278d01e8c365db82d90cf734261f9a7ed379b07d5.sp@官服原始_20261027_b6:0x000007CB:1200",
            2 => "res://client/assets/官服原始/f4d5abc61e179ed513eec1cde94e8913022fd148a75033e4ed46c2774cf497ab.sp@官服原始_20261027_f4:0x0000141D:1204",
            3 => "res://client/assets/官服原始/eb573cefac5df6020026672e6ca637ecba6857a81c1f954a0e733d74186ba270.sp@官服原始_20261027_eb:0x00000829:1200",
            4 => "res://client/assets/官服原始/10a15368a7f9ee4fad5d641d66c523c4ae101e2b2e5e8925f0401b4a5d9ea21a.sp@官服原始_20261027_10:0x00000F2C:1200",
            _ => "res://client/assets/官服原始/01aa1bb458ca7b0c2ecf01d8f921f755be6271f9117ba20108f031b3666b8b20.sp@官服原始_20261027_01:0x00001019:1200",
        };
    }
}
