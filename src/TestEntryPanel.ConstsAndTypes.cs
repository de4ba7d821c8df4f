/*
 * Defines the layout constants, lookup tables and per-tab state that the test entry panel is built
 * from, plus a small dropdown wrapper. The layout metrics are derived from the fixed panel size,
 * so changing one base value moves everything computed from it. DropdownField keeps parallel id
 * and label lists that only reach the visible OfficialDropdown when Commit runs or Selected is
 * set, so callers must Clear, AddItem and then Commit in that order. The string tables supply the
 * fixed choices offered by the role, item, pet and formation forms.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using DORSAREN.UI.OfficialKit;

/// <summary>
/// 测试入口面板。
/// 一组显式的本地试玩入口，按标签页分组。
/// </summary>
public partial class TestEntryPanel : BasePanel
{
    /// <summary>
    /// All three account-permission maps use ordinal comparison, so keys match only on an exact,
    /// case-sensitive character sequence.
    /// </summary>
    private readonly Dictionary<string, bool> _acctPermState =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, OfficialRichText> _acctPermStatusLabels =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, OfficialSelectButton> _acctPermChecks =
        new(StringComparer.Ordinal);

    private const float PanelWidth = 784f;
    private const float PanelHeight = 538f;
    private const float OuterPadX = 16f;
    private const float ChromeTopY = 38f;
    private const float FooterHintH = 24f;
    /// <summary>
    /// Space left under the title chrome, bottom padding and footer hint: 538 - 38 - 16 - 24 - 4 =
    /// 456.
    /// </summary>
    private static readonly float BodyHeight = PanelHeight - ChromeTopY - OuterPadX - FooterHintH - 4f;

    private const float LeftNavWidth = 136f;
    private static readonly float LeftNavBtnWidth = LeftNavWidth - 12f;
    /// <summary>
    /// The content column starts after the left padding, the nav column and an 8px gap: 16 + 136 +
    /// 8 = 160, which leaves a width of 784 - 160 - 16 = 608.
    /// </summary>
    private static readonly float ContentLeftX = OuterPadX + LeftNavWidth + 8f;
    private static readonly float ContentWidth = PanelWidth - ContentLeftX - OuterPadX;
    private const float InsetPad = 10f;
    private const float ScrollBarWidth = 14f;
    /// <summary>
    /// Subtracts the inset, the scrollbar and two small gaps from the content width: 608 - 10 - 14
    /// - 6 - 4 = 574.
    /// </summary>
    private static readonly float ScrollViewWidth = ContentWidth - InsetPad - ScrollBarWidth - 6f - 4f;
    /// <summary>
    /// Three buttons per row, with 12px kept for the gutters and the result floored to whole
    /// pixels: floor((574 - 12) / 3) = floor(187.33) = 187.
    /// </summary>
    private static readonly float GridBtnWidth = Mathf.Floor((ScrollViewWidth - 12f) / 3f);

    private const float ScrollTopNormal = InsetPad;
    private static readonly float DropdownPopupH = 190f;
    private static readonly float FormLabelWidth = 116f;
    private static readonly float FormFieldWidth = 190f;
    private static readonly float ActionBtnWidth = 156f;
    private static readonly float BadgeBtnWidth = 126f;
    private static readonly float CheckCellWidth = 100f;
    private static readonly float GrantModalWidth = 366f;
    private static readonly float GrantModalHeight = 264f;

    /// <summary>
    /// Records compare by value, so two entries with equal fields, including the same Launch
    /// delegate, are equal.
    /// </summary>
    private record TestEntry(
        string Tab,
        int Index,
        string Name,
        string Hotkey,
        string Desc,
        Action Launch
    );

    private readonly List<TestEntry> _entries = new List<TestEntry>();

    /// <summary>
    /// Starts on "quick", the key of the first TabDefs entry.
    /// </summary>
    private string _curTab = "quick";

    /// <summary>
    /// Each pair is an internal tab key followed by its displayed label.
    /// </summary>
    private static readonly (string, string)[] TabDefs = new[]
    {
        ("quick", "快捷功能"),
        ("activity", "活动管理"),
        ("panel", "面板入口"),
        ("role", "角色管理"),
        ("item", "道具管理"),
        ("pet", "召唤兽管理"),
        ("account_perm", "账号权限"),
        ("achievement_lab", "成就试玩"),
    };

    public TestEntryPanel()
    {
    }

    private sealed class DropdownField
    {
        public OfficialDropdown View { get; }

        public event Action? SelectedChanged;

        private readonly List<int> _ids = new List<int>();
        private readonly List<string> _labels = new List<string>();

        public DropdownField(Node parent, string name, float width, float height)
        {
            // With a parent, the dropdown is obtained through EnsureKitChild under that parent by
            // name. Without one, a detached instance is created from the same scene.
            View = parent != null
                ? OfficialSkinPresets.EnsureKitChild<OfficialDropdown>(
                    parent,
                    name,
                    "res://client/scripts/ui/official_kit/OfficialDropdown.tscn")
                : OfficialSkinPresets.InstantiateKit<OfficialDropdown>(
                    "res://client/scripts/ui/official_kit/OfficialDropdown.tscn",
                    name);
            ConfigureDropdownVisual(View, width, height);
            // The selection arguments are discarded. Subscribers then read Selected or
            // GetSelectedId themselves.
            View.OptionSelected += (_, _) => SelectedChanged?.Invoke();
        }

        public int ItemCount => _labels.Count;

        public int Selected
        {
            get => View.SelectedIndex;
            set
            {
                // With no staged labels, the view is emptied and set to no selection, whatever
                // value was passed.
                if (_labels.Count == 0)
                {
                    View.OptionLabels = Array.Empty<string>();
                    View.SelectedIndex = -1;
                    View.RefreshVisual();
                    return;
                }
                SyncOptionsToView();
                // An out-of-range index is clamped. With 3 items, 5 becomes 2 and -1 becomes 0.
                View.SelectedIndex = Mathf.Clamp(value, 0, _labels.Count - 1);
                View.RefreshVisual();
            }
        }

        /// <summary>
        /// Clears the staged lists as well as the view, so any earlier AddItem calls are dropped.
        /// </summary>
        public void Clear()
        {
            _ids.Clear();
            _labels.Clear();
            View.SetExpanded(false);
            View.OptionLabels = Array.Empty<string>();
            View.SelectedIndex = -1;
            View.RefreshVisual();
        }

        /// <summary>
        /// A null label is stored as an empty string. Appending to both lists together keeps an
        /// index into the labels valid as an index into the ids.
        /// </summary>
        public void AddItem(string text, int id = -1)
        {
            _labels.Add(text ?? "");
            _ids.Add(id);
        }

        /// <summary>
        /// Pushes the staged labels to the view. An initial index outside the range is clamped the
        /// same way Selected clamps it.
        /// </summary>
        public void Commit(int initialSelected = 0)
        {
            SyncOptionsToView();
            if (_labels.Count == 0)
                View.SelectedIndex = -1;
            else
                View.SelectedIndex = Mathf.Clamp(initialSelected, 0, _labels.Count - 1);
            View.RefreshVisual();
        }

        public int GetSelectedId()
        {
            var idx = View.SelectedIndex;
            // Returns -1 both when nothing is selected and when the selected item was added
            // without an id.
            return idx >= 0 && idx < _ids.Count ? _ids[idx] : -1;
        }

        /// <summary>
        /// With duplicate ids, this returns the first match. It returns -1 when the id is absent.
        /// </summary>
        public int IndexOfId(int id) => _ids.IndexOf(id);

        public string GetItemText(int idx) => idx >= 0 && idx < _labels.Count ? _labels[idx] : "";

        /// <summary>
        /// The array is reassigned only when the labels differ in length or content, so an
        /// unchanged list is not reassigned.
        /// </summary>
        private void SyncOptionsToView()
        {
            var opts = _labels.ToArray();
            if (View.OptionLabels == null
                || View.OptionLabels.Length != opts.Length
                || !View.OptionLabels.SequenceEqual(opts))
            {
                View.OptionLabels = opts;
            }
        }
    }

    /// <summary>
    /// Pairs of a numeric part id and its label. The array order is the listing order, which is not
    /// the id order, since ids 7 to 9 come last.
    /// </summary>
    private static readonly (int, string)[] EQ_PARTS = new[]
    {
        (1, "头盔"), (2, "项链"), (3, "武器"), (4, "衣服"),
        (5, "腰带"), (6, "鞋"),
        (10, "耳饰"), (11, "佩饰"), (12, "戒指"), (13, "手镯"),
        (14, "玉魄·阴"), (15, "玉魄·阳"),
        (7, "召唤兽护腕"), (8, "召唤兽项圈"), (9, "召唤兽铠甲"),
    };

    /// <summary>
    /// The formation list is copied into a separate array for each of the two keys that use it.
    /// </summary>
    private static readonly Dictionary<string, string[]> GEN_ENUM_FIELDS =
        new()
        {
            { "种类", new[] { "护腕", "项圈", "铠甲" } },
            // 阵法清单取自 AccountFormationHelper
            { "formation_name", Lordemex.SharedLogic.AccountFormationHelper.SpecialFormations.ToArray() },
            { "阵法类型", Lordemex.SharedLogic.AccountFormationHelper.SpecialFormations.ToArray() },
        };

    private readonly Dictionary<string, OfficialInput> _genEdits = new();
    private readonly Dictionary<string, System.Text.Json.JsonValueKind> _genKinds = new();
    private readonly Dictionary<string, DropdownField> _genDrops = new();

    private static readonly string[] AllModels =
    {
        "飞燕女", "英女侠", "巫蛮儿", "逍遥生", "剑侠客",
        "狐美人", "骨精灵", "杀破狼", "巨魔王", "虎头怪",
        "舞天姬", "玄彩娥", "羽灵神", "神天兵", "龙太子",
        "桃夭夭", "偃无师", "鬼潇潇", "影精灵",
    };

    private static readonly string[] SCHOOLS =
    {
        "大唐官府", "方寸山", "化生寺", "女儿村", "阴曹地府",
        "魔王寨", "狮驼岭", "盘丝洞", "天宫", "五庄观",
        "龙宫", "普陀山", "神木林", "凌波城", "无底洞",
        "花果山", "九黎城", "天机城", "女魃墓", "东海渊",
        "弥勒山",
    };

    private static readonly string[] LifeSkillNames =
    {
        "强身术", "冥想", "强壮", "神速", "暗器技巧",
        "中药医理", "烹饪技巧",
        "打造技巧", "裁缝技巧", "炼金术", "淬灵之术",
        "养生之道", "健身术",
    };

    /// <summary>
    /// Every name here also appears in LifeSkillNames.
    /// </summary>
    private static readonly string[] ForgeProfNames =
    {
        "打造技巧", "裁缝技巧", "炼金术", "淬灵之术",
    };

    private static readonly string[] YX_KINDS =
    {
        "攻击资质", "防御资质", "体力资质", "法力资质", "速度资质", "躲闪资质",
    };

    private static readonly string[] RY_KINDS =
    {
        "体质", "魔力", "力量", "耐力", "敏捷",
    };

    private readonly List<string> _petGrantNames = new();

    // ==================== 角色管理：技能解锁复选 ====================
    private readonly Dictionary<string, OfficialSelectButton> _roleLifeUnlockChecks =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, OfficialSelectButton> _roleCultUnlockChecks =
        new(StringComparer.Ordinal);

    private readonly List<int> _genIds = new();
    private readonly List<int> _eqStyleIds = new();
}
