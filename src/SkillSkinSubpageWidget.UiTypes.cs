/*
 * Holds the nested row types and per-instance state for the widget's three sub-tabs: skill-skin
 * sets and skills, cast effects, and attack effects. Each row type pairs a data DTO with the nodes
 * that show it, such as a slot, a wear badge or a preview sprite. The lists, maps and selection
 * strings below are shared by the widget's other partial parts.
 */
using System;
using System.Collections.Generic;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.Client.Battle.Visual;
using DORSAREN.UI.OfficialKit;

/// <summary>
/// 技能/施法/攻击三子页 + 动态预览 + 装备。
/// </summary>
public sealed partial class SkillSkinSubpageWidget : Control, IOfficialInteractiveControl
{
    private enum SubTabMode
    {
        SkillSkin,
        CastEffect,
        AttackEffect,
    }

    /// <summary>
    /// Binds one skin set's id to its card container, slot and wear badge. SetId defaults to an
    /// empty string rather than null.
    /// </summary>
    private sealed class SetCardUi
    {
        public Control Container = null!;
        public OfficialItemSlot Slot = null!;
        public TextureRect WearBadge = null!;
        public string SetId = "";
    }

    private sealed class SkillSlotUi
    {
        public SkillSkinSkillDto Skill = null!;
        public Control Wrapper = null!;
        public ClassicSkillCell Cell = null!;
    }

    private sealed class PreviewLayerRuntime
    {
        public SkillSkinPreviewLayerDto Layer = null!;
        public WasAnimCache.Entry Entry = null!;
        public Sprite2D Sprite = null!;
    }

    private sealed class PeCardUi
    {
        public PerformEffectItemDto BaseItem = null!;
        public Control Container = null!;
        public OfficialItemSlot Slot = null!;
        public TextureRect WearBadge = null!;
    }

    /// <summary>
    /// ImgTick starts at 6 and DurationTicks at 1 until other code assigns them.
    /// </summary>
    private sealed class PePreviewLayerRuntime
    {
        public PerformEffectLayerDto Layer = null!;
        public WasAnimCache.Entry Entry = null!;
        public ClassicImage Sprite = null!;
        public int ImgTick = 6;
        public int DurationTicks = 1;
    }

    private static readonly string[] KnownVariantSuffixes =
    {
        "月白", "墨黑", "皎月", "夜阑", "仙玉", "金", "红", "紫", "蓝", "绿", "粉", "青",
    };


    // -------- 模型 / 装备数据 --------
    private readonly List<SetCardUi> _setCards = new();
    private readonly List<SkillSlotUi> _skillSlots = new();
    private readonly List<PreviewLayerRuntime> _previewLayers = new();
    private readonly List<PeCardUi> _peCards = new();
    private readonly List<PePreviewLayerRuntime> _pePreviewLayers = new();
    private readonly List<(int Sid, OfficialButton Button)> _peVariantButtons = new();
    /// <summary>
    /// The equipped, learned and icon collections use ordinal comparers, so keys match only on
    /// exact characters, with no culture or case folding.
    /// </summary>
    private readonly Dictionary<string, string> _equipped = new(StringComparer.Ordinal);
    private readonly HashSet<string> _learnedSkills = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _skillIcons = new(StringComparer.Ordinal);

    private string _selectedSetId = "";
    private string _selectedSkillId = "";



    /// <summary>
    /// Cast and attack items are kept in separate maps, so the same integer sid can appear in both
    /// without collision.
    /// </summary>
    private readonly Dictionary<int, PerformEffectItemDto> _castBySid = new();
    private readonly Dictionary<int, PerformEffectItemDto> _attackBySid = new();


    // -------- UI 节点 --------





    private int _previewDurationTicks = 1;
    private int _lastRenderedTick = -1;
    private string _activeSoundKey = "";
}
