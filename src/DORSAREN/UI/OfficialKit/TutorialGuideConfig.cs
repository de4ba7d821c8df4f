using Godot;

namespace DORSAREN.UI.OfficialKit
{
    /// <summary>
    /// 引导配置
    /// </summary>
    public sealed class TutorialGuideConfig
    {
        /// <summary>
        /// 引导ID
        /// </summary>
        public string GuideId { get; init; } = string.Empty;

        /// <summary>
        /// 目标矩形
        /// </summary>
        public Rect2 TargetRect { get; init; }

        /// <summary>
        /// 气泡文案
        /// </summary>
        public string BubbleText { get; init; } = string.Empty;

        /// <summary>
        /// 是否显示遮罩
        /// </summary>
        public bool DimMask { get; init; }

        /// <summary>
        /// 聚焦样式
        /// </summary>
        public string FocusStyle { get; init; } = "focus_ring";

        /// <summary>
        /// 指针模式
        /// </summary>
        public string PointerMode { get; init; } = "arrow_down";

        /// <summary>
        /// 幼灵情绪
        /// </summary>
        public string SpiritMood { get; init; } = "normal";

        /// <summary>
        /// 是否允许跳过
        /// </summary>
        public bool AllowSkip { get; init; } = true;
    }
}
