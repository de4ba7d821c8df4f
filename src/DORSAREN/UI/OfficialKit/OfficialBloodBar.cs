/*
 * Draws a stacked status bar under a Node2D from plain ColorRect children: a health row, then
 * optional mana, rage and stamina rows separated by 1px dividers, all wrapped in a 1px outline.
 * Values come in through the ratio properties or SetValues, and every setter ends in
 * RefreshLayout. RefreshLayout first makes sure every child rect exists, then positions each
 * visible row from the top down. The bar is centred horizontally on the node origin, and its
 * content starts at y = 0 and grows downward. Which rows appear depends on the static
 * BattleBarSettings flags, ForceShowAllRows, ShowRage and EnemyMode.
 */
using Godot;

namespace DORSAREN.UI.OfficialKit
{
    /// <summary>
    /// 官方标准血条
    /// - 宽度：默认 40px（可调，最小 20px）。
    /// - 内部无间隔自上而下排列：
    ///   1. 血量条：当前血量为红色；可承受上限为深灰；已损失部分为浅灰。
    ///   2. 蓝量条；
    ///   3. 怒气条（可由 ShowRage 关闭）；
    ///   4. 体力条。
    /// - 外轮廓：1px半透明淡白轮廓描边，多行由1px分割线分开。
    /// </summary>
    [GlobalClass]
    public partial class OfficialBloodBar : Node2D
    {
        #region 官方像素颜色常量

        private const float BAR_W = 40f;
        private const float BAR_H = 4f;
        /// <summary>
        /// The divider and the outline are each one pixel thick. ContentHeight, the divider rects
        /// and LayoutBorders all use these constants, so the row spacing and the frame follow them.
        /// </summary>
        private const float DIV_H = 1f;
        private const float BORDER = 1f;

        // 1. 血条主体颜色：红 (231, 76, 60)
        private static readonly Color COLOR_HP = OfficialKitAssets.Rgb(15158332, 255); 
        
        // 2. 可承受上限颜色：深灰 (77, 77, 77)
        private static readonly Color COLOR_HP_CAP_GRAY = OfficialKitAssets.Rgb(5066061, 255); 
        
        // 3. 已损失血量底色：浅灰 (160, 160, 160)
        private static readonly Color COLOR_HP_MAX_GRAY = OfficialKitAssets.Rgb(10526880, 255); 
        
        // 4. 蓝量条主体颜色：天蓝 (93, 173, 226)
        private static readonly Color COLOR_MP = OfficialKitAssets.Rgb(6139362, 255); 
        
        // 5. 怒气条主体颜色：橙 (255, 153, 50)
        private static readonly Color COLOR_RAGE = OfficialKitAssets.Rgb(16750898, 255); 
        
        // 6. 体力条主体颜色：淡黄白 (255, 255, 240)
        private static readonly Color COLOR_SP = OfficialKitAssets.Rgb(16777200, 255); 
        
        // 7. 条体背景（不透明度 217 略透明黑）
        private static readonly Color COLOR_BG = OfficialKitAssets.Rgb(0, 217); 
        
        // 8. 内部分割线颜色（纯白 70%不透明度）
        private static readonly Color COLOR_DIV = OfficialKitAssets.Rgb(16777215, 179); 
        
        // 9. 外轮廓1px色（淡白半透明 90%）
        private static readonly Color COLOR_OUTLINE = OfficialKitAssets.Rgb(16777215, 230);

        #endregion



        #region 尺寸与数值字段

        private float _barWidth = 40.0f;        // 条形总宽（40px）
        private float _barHeight = 4.0f;         // 单行条体基础高度（4px）

        private float _hpRatio = 1.0f;   // 当前实时血量进度比 (0~1)
        /// <summary>
        /// SetValues raises this to at least _hpRatio, but the HpCapRatio setter stores its value
        /// as given.
        /// </summary>
        private float _hpCapRatio = 1.0f; // 可承受上限比 (0~1)，>hpRatio 时显受伤灰色条
        private float _mpRatio = 1.0f;   // 蓝量 (0~1)
        private float _rageRatio = 0.0f;   // 怒气 (0~1)
        private float _spRatio = 0.0f;   // 体力 (0~1)
        private bool _showRage = true;           // 是否显示怒气行
        private bool _enemyMode = false;         // 精简模式（仅单行体力条）
        private bool _forceShowAllRows = false;  // 预览/截图用：忽略全局条显开关
        #endregion

        #region 对象节点字段引用

        /// <summary>
        /// When EnsureRect creates these three, they are added in this order, so the red rect draws
        /// over the dark grey, which draws over the light grey full-width base.
        /// </summary>
        private ColorRect _hpLost;    // 整行底条：浅灰（已损失部分）
        private ColorRect _hpCap;     // 可承受上限：深灰
        private ColorRect _hpCur;     // 当前血量：红
        private ColorRect _mpBg, _mpFill;       // 蓝量
        private ColorRect _rageBg, _rageFill;    // 怒气
        private ColorRect _spBg, _spFill;       // 体力
        private ColorRect _div0, _div1, _div2;  // 分割线
        
        // 轮廓
        private ColorRect _borderTop, _borderBottom, _borderLeft, _borderRight;
        #endregion

        #region 对外公开属性

        /// <summary>血量进度比（设置后自动刷新布局）</summary>
        public float HpRatio
        {
            get => _hpRatio;
            // Like every setter here, this stores the raw value without clamping. RefreshLayout
            // clamps to 0..1 only when sizing the rects.
            set { _hpRatio = value; RefreshLayout(); }
        }
        /// <summary>可承受上限比 (0~1)</summary>
        public float HpCapRatio
        {
            get => _hpCapRatio;
            set { _hpCapRatio = value; RefreshLayout(); }
        }
        /// <summary>蓝量 (0~1)</summary>
        public float MpRatio
        {
            get => _mpRatio;
            set { _mpRatio = value; RefreshLayout(); }
        }

        /// <summary>怒气比例 (0~1)</summary>
        public float RageRatio
        {
            get => _rageRatio;
            set { _rageRatio = value; RefreshLayout(); }
        }

        /// <summary>体力 (0~1)</summary>
        public float SpRatio
        {
            get => _spRatio;
            set { _spRatio = value; RefreshLayout(); }
        }
        /// <summary>怒气行开关</summary>
        public bool ShowRage
        {
            get => _showRage;
            set { _showRage = value; RefreshLayout(); }
        }
        /// <summary>开启后只显示单行体力条（精简模式）</summary>
        public bool EnemyMode
        {
            get => _enemyMode;
            set { _enemyMode = value; RefreshLayout(); }
        }
        /// <summary>条形总宽（最小 20px）</summary>
        public float BarWidth
        {
            get => _barWidth;
            // A value below 20 is raised to 20. For example, 10 becomes 20, and the layout then
            // spans -10 to +10 around the origin.
            set { _barWidth = Mathf.Max(20f, value); RefreshLayout(); }
        }
        /// <summary>单行条高度（最小 2px）</summary>
        public float BarHeight
        {
            get => _barHeight;
            set { _barHeight = Mathf.Max(2f, value); RefreshLayout(); }
        }

        /// <summary>预览/截图用：强制显示蓝量、怒气、体力行（忽略 BattleBarSettings）</summary>
        public bool ForceShowAllRows
        {
            get => _forceShowAllRows;
            set { _forceShowAllRows = value; RefreshLayout(); }
        }

        // 派生只读属性
        public bool HasWound => _hpCapRatio < 0.999f;
        /// <summary>
        /// Share of the bar lost to the wound cap. A cap ratio of 0.55 gives 1 - 0.55 = 0.45.
        /// </summary>
        public float WoundCutoffRatio => Mathf.Clamp(1.0f - _hpCapRatio, 0f, 1f);
        /// <summary>
        /// Lost health that sits below the cap. With hp 0.35 and cap 0.55 this gives 0.2, and the
        /// result is 0 whenever hp is at or above the cap.
        /// </summary>
        public float RecoverableLossRatio => Mathf.Clamp(_hpCapRatio - _hpRatio, 0f, 1f);
        /// <summary>
        /// Rects start at -HalfWidth, which keeps the bar centred on the node's origin.
        /// </summary>
        private float HalfWidth => _barWidth * 0.5f;

        /// <summary>
        /// The BattleBarSettings flags are read only while a layout runs, so a change to them shows
        /// after the next RefreshLayout call.
        /// </summary>
        private bool MpVisible => _forceShowAllRows || BattleBarSettings.ShowMpBar;
        /// <summary>
        /// Unlike the other rows, rage also needs ShowRage, even when ForceShowAllRows is on.
        /// </summary>
        private bool RageVisible => _showRage && (_forceShowAllRows || BattleBarSettings.ShowRageBar);
        private bool SpVisible => _forceShowAllRows || BattleBarSettings.ShowSpBar;

        /// <summary>
        /// The health row always counts, so the result is between 1 and 4.
        /// </summary>
        private int VisibleRows =>
            1 + (MpVisible ? 1 : 0) + (RageVisible ? 1 : 0) + (SpVisible ? 1 : 0);

        /// <summary>当前内容高度（行数*行高 + 行数-1）</summary>
        public float ContentHeight
        {
            get
            {
                // With all four rows at 4px high: 4*4 + 3*1 = 19.
                if (!_enemyMode)
                    return VisibleRows * _barHeight + (VisibleRows - 1) * DIV_H;
                // Enemy mode shows only the stamina row. If that row is switched off, the height
                // is 0, and RefreshLayout then hides everything.
                if (!SpVisible)
                    return 0f;
                return _barHeight;
            }
        }

        
        #endregion

        public override void _Ready()
        {
            RefreshLayout();
        }

        /// <summary>一次性设置尺寸并刷新布局</summary>
        public void ConfigureDimensions(float barWidth, float barHeight, bool forceShowAllRows = false)
        {
            // Writes the fields directly, applying the same minimums as the setters, so three
            // changes cost one relayout instead of three.
            _barWidth = Mathf.Max(20f, barWidth);
            _barHeight = Mathf.Max(2f, barHeight);
            _forceShowAllRows = forceShowAllRows;
            RefreshLayout();
        }

        /// <summary>
        /// 示例A：无创伤上限对比（上限等于最大血量）
        /// </summary>
        public void ApplyFullCapComparison(int hp = 3200, int maxHp = 4000, int mp = 1600, int maxMp = 2000, int rage = 90, int maxRage = 150, int sp = 78, int maxSp = 100)
        {
            _enemyMode = false;
            // Passing maxHp as the cap makes the cap ratio 1, so HasWound is false. The defaults
            // give a red health fill of 3200/4000 = 0.8.
            SetValues(hp, maxHp, mp, maxMp, rage, maxRage, sp, maxSp, maxHp);  // hpCap 等于 maxHp
        }

        /// <summary>
        /// 示例B：创伤上限对比（部分血量上限变灰）
        /// </summary>
        public void ApplyHeavyWoundComparison(int hp = 1400, int hpCap = 2200, int maxHp = 4000, int mp = 1100, int maxMp = 2000, int rage = 120, int maxRage = 150, int sp = 55, int maxSp = 100)
        {
            _enemyMode = false;
            // With the defaults, hp is 1400/4000 = 0.35 and the cap is 2200/4000 = 0.55. That
            // leaves a dark grey band from 0.35 to 0.55 and light grey above it.
            SetValues(hp, maxHp, mp, maxMp, rage, maxRage, sp, maxSp, hpCap);
        }

        /// <summary>一次性设置各条数据（hpCap 缺省为 maxHp）</summary>
        public void SetValues(int hp, int maxHp, int mp, int maxMp, int rage, int maxRage, int sp, int maxSp, int hpCap = -1)
        {
            // A maxHp of zero or less yields 0 instead of dividing by zero. The same guard applies
            // to each of the other ratios.
            _hpRatio = maxHp > 0 ? Mathf.Clamp((float)hp / maxHp, 0f, 1f) : 0f;
            int cap = hpCap < 0 ? maxHp : hpCap;    // 不填写则默认=maxHp（无创伤上限）
            _hpCapRatio = maxHp > 0 ? Mathf.Clamp((float)cap / maxHp, 0f, 1f) : 0f;
            // Keeps the cap from falling below current health. For example, hp 3000 with cap 2000
            // out of 4000 gives 0.75 for both ratios.
            if (_hpCapRatio < _hpRatio) _hpCapRatio = _hpRatio;
            _mpRatio = maxMp > 0 ? Mathf.Clamp((float)mp / maxMp, 0f, 1f) : 0f;
            _rageRatio = maxRage > 0 ? Mathf.Clamp((float)rage / maxRage, 0f, 1f) : 0f;
            _spRatio = maxSp > 0 ? Mathf.Clamp((float)sp / maxSp, 0f, 1f) : 0f;
            RefreshLayout();
        }

        /// <summary>按可见行自上而下重新布局</summary>
        public void RefreshLayout()
        {
            // Runs before anything else because HideAllNodes and the layout code dereference every
            // rect field.
            EnsureNodes();
            float totalH = ContentHeight;
            // Zero height happens only in enemy mode with stamina hidden, which makes the whole
            // bar disappear, outline included.
            if (totalH <= 0f)
            {
                HideAllNodes();
                return;
            }

            // In enemy mode only the stamina row is drawn, placed at y = 0, and the outline wraps
            // that single row.
            if (_enemyMode)
            {
                _hpLost.Visible = false; _hpCap.Visible = false; _hpCur.Visible = false;
                _mpBg.Visible = false; _mpFill.Visible = false;
                _rageBg.Visible = false; _rageFill.Visible = false;
                _div0.Visible = false; _div1.Visible = false; _div2.Visible = false;
                LayoutSimpleBar(_spBg, _spFill, 0f, _spRatio);
                LayoutBorders(_barHeight);
                return;
            }

            // y tracks the top of the next element. divIdx hands out the dividers in order, so the
            // visible rows always use the lowest-numbered ones.
            float y = 0f;
            int divIdx = 0;

            // HP 双色底
            SetRect(_hpLost, -HalfWidth, y, _barWidth, _barHeight, true);
            // Each ratio is clamped here because the setters can store values outside 0..1.
            float capRatio = Mathf.Clamp(_hpCapRatio, 0f, 1f);
            float hpRatio = Mathf.Clamp(_hpRatio, 0f, 1f);
            // A zero-width fill is hidden rather than sized. The base rect is always shown at full
            // width.
            SetRect(_hpCap, -HalfWidth, y, _barWidth * capRatio, _barHeight, capRatio > 0f);
            SetRect(_hpCur, -HalfWidth, y, _barWidth * hpRatio, _barHeight, hpRatio > 0f);
            y += _barHeight;

            if (MpVisible)
            {
                // Each optional row is preceded by a divider, so n visible rows use n-1 dividers,
                // matching ContentHeight.
                PlaceDivider(divIdx++, y); y += DIV_H;
                LayoutSimpleBar(_mpBg, _mpFill, y, _mpRatio); y += _barHeight;
            }
            else { _mpBg.Visible = false; _mpFill.Visible = false; }

            if (RageVisible)
            {
                PlaceDivider(divIdx++, y); y += DIV_H;
                LayoutSimpleBar(_rageBg, _rageFill, y, _rageRatio); y += _barHeight;
            }
            else { _rageBg.Visible = false; _rageFill.Visible = false; }

            if (SpVisible)
            {
                PlaceDivider(divIdx++, y); y += DIV_H;
                LayoutSimpleBar(_spBg, _spFill, y, _spRatio); y += _barHeight;
            }
            else { _spBg.Visible = false; _spFill.Visible = false; }

            // 隐藏多余分割线
            for (int i = divIdx; i < 3; i++)
                GetDivider(i).Visible = false;

            // totalH comes from ContentHeight, so the frame fits exactly the rows placed above.
            LayoutBorders(totalH);
        }

        private void EnsureNodes()
        {
            _hpLost = EnsureRect(_hpLost, "HpLost", COLOR_HP_MAX_GRAY);
            _hpCap = EnsureRect(_hpCap, "HpCap", COLOR_HP_CAP_GRAY);
            _hpCur = EnsureRect(_hpCur, "HpCur", COLOR_HP);
            _mpBg = EnsureRect(_mpBg, "MpBg", COLOR_BG);
            _mpFill = EnsureRect(_mpFill, "MpFill", COLOR_MP);
            _rageBg = EnsureRect(_rageBg, "RageBg", COLOR_BG);
            _rageFill = EnsureRect(_rageFill, "RageFill", COLOR_RAGE);
            _spBg = EnsureRect(_spBg, "SpBg", COLOR_BG);
            _spFill = EnsureRect(_spFill, "SpFill", COLOR_SP);
            _div0 = EnsureRect(_div0, "Div0", COLOR_DIV);
            _div1 = EnsureRect(_div1, "Div1", COLOR_DIV);
            _div2 = EnsureRect(_div2, "Div2", COLOR_DIV);
            _borderTop = EnsureRect(_borderTop, "BorderTop", COLOR_OUTLINE);
            _borderBottom = EnsureRect(_borderBottom, "BorderBottom", COLOR_OUTLINE);
            _borderLeft = EnsureRect(_borderLeft, "BorderLeft", COLOR_OUTLINE);
            _borderRight = EnsureRect(_borderRight, "BorderRight", COLOR_OUTLINE);
        }

        /// <summary>
        /// Looks for the rect in three places. It returns the cached rect if that is still a live
        /// object, or a child of that name from the scene, or else builds and adds a new rect.
        /// </summary>
        private ColorRect EnsureRect(ColorRect cached, string nodeName, Color color)
        {
            if (cached != null && GodotObject.IsInstanceValid(cached))
                return cached;

            var fromScene = GetNodeOrNull<ColorRect>(nodeName);
            if (fromScene != null)
            {
                fromScene.Color = color;
                // Scene-provided rects are recoloured to the palette here. Setting MouseFilter to
                // Ignore keeps the bar from catching mouse input.
                fromScene.MouseFilter = Control.MouseFilterEnum.Ignore;
                return fromScene;
            }

            var rect = new ColorRect
            {
                Name = nodeName,
                Color = color,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            AddChild(rect);
            return rect;
        }

        /// <summary>
        /// Hides every rect, including the four outline edges.
        /// </summary>
        private void HideAllNodes()
        {
            _hpLost.Visible = false; _hpCap.Visible = false; _hpCur.Visible = false;
            _mpBg.Visible = false; _mpFill.Visible = false;
            _rageBg.Visible = false; _rageFill.Visible = false;
            _spBg.Visible = false; _spFill.Visible = false;
            _div0.Visible = false; _div1.Visible = false; _div2.Visible = false;
            _borderTop.Visible = false; _borderBottom.Visible = false;
            _borderLeft.Visible = false; _borderRight.Visible = false;
        }

        /// <summary>
        /// Draws a row as a full-width background with a fill over it whose width is the clamped
        /// ratio times the bar width.
        /// </summary>
        private void LayoutSimpleBar(ColorRect bg, ColorRect fill, float y, float ratio)
        {
            SetRect(bg, -HalfWidth, y, _barWidth, _barHeight, true);
            float clamped = Mathf.Clamp(ratio, 0f, 1f);
            SetRect(fill, -HalfWidth, y, _barWidth * clamped, _barHeight, clamped > 0f);
        }

        private void PlaceDivider(int index, float y)
        {
            var div = GetDivider(index);
            SetRect(div, -HalfWidth, y, _barWidth, DIV_H, true);
        }

        /// <summary>
        /// Any index of 2 or higher maps to _div2. RefreshLayout never asks for more than three
        /// dividers.
        /// </summary>
        private ColorRect GetDivider(int index) => index switch
        {
            0 => _div0,
            1 => _div1,
            _ => _div2,
        };

        /// <summary>
        /// Draws the outline just outside the content. The top edge sits at y = -1 and the bottom
        /// edge at y = totalH.
        /// </summary>
        private void LayoutBorders(float totalH)
        {
            // For a 40px bar, left is -21 and the top and bottom edges are 42 wide, which covers
            // the corners. The side edges only span 0..totalH.
            float left = -HalfWidth - BORDER;
            SetRect(_borderTop, left, -BORDER, _barWidth + BORDER * 2f, BORDER, true);
            SetRect(_borderBottom, left, totalH, _barWidth + BORDER * 2f, BORDER, true);
            SetRect(_borderLeft, left, 0f, BORDER, totalH, true);
            SetRect(_borderRight, HalfWidth, 0f, BORDER, totalH, true);
        }

        private static void SetRect(ColorRect rect, float x, float y, float w, float h, bool visible)
        {
            rect.Visible = visible;
            // A hidden rect keeps its previous position and size.
            if (!visible) return;
            rect.Position = new Vector2(x, y);
            rect.Size = new Vector2(w, h);
        }
    }
}
