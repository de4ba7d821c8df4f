/*
 * Init-only display data for a two-choice modal: window texts, flags and two option records, each
 * with a key, titles, description and reward preview lines.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// 阴阳双册仪式抉择弹窗中的单个选项数据。
/// </summary>
public sealed class YinYangLedgerModalOptionData
{
    public string ChoiceKey { get; init; } = string.Empty;

    public string TitleZh { get; init; } = string.Empty;

    public string BadgeZh { get; init; } = string.Empty;

    public string DescriptionZh { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty array, so the list can be enumerated without a null check unless a
    /// caller sets null.
    /// </summary>
    public IReadOnlyList<string> RewardPreviewLines { get; init; } = Array.Empty<string>();
}

/// <summary>
/// 阴阳双册仪式抉择弹窗数据。
/// </summary>
public sealed class YinYangLedgerModalData
{
    public string EntryId { get; init; } = string.Empty;

    public string WindowTitleZh { get; init; } = "阴阳双册 · 仪式抉择";

    public string HeadlineZh { get; init; } = "阴 阳 双 册 · 择 一 结 案";

    public string SubtitleZh { get; init; } = string.Empty;

    public string StatusHeaderZh { get; init; } = string.Empty;

    public bool StatusHighlightGold { get; init; }

    public string FooterHintZh { get; init; } = "请于阳册官文与阴册朱批之间择一呈递；落印即成定案。";

    /// <summary>
    /// This flag and AllowClose default to false, so hiding and closing stay off unless the creator
    /// opts in.
    /// </summary>
    public bool AllowHideTemp { get; init; }

    public string HideTempCaptionZh { get; init; } = "暂先收起（清理行囊后点右侧徽章结案）";

    public bool AllowClose { get; init; }

    /// <summary>
    /// Setting YangOption in an initializer replaces this whole default object, so its ChoiceKey,
    /// title and badge must be supplied again; YinOption behaves the same way.
    /// </summary>
    public YinYangLedgerModalOptionData YangOption { get; init; } = new()
    {
        ChoiceKey = "yang",
        TitleZh = "阳册 · 官文实录",
        BadgeZh = "正统功德",
    };

    public YinYangLedgerModalOptionData YinOption { get; init; } = new()
    {
        ChoiceKey = "yin",
        TitleZh = "阴册 · 兰台朱批",
        BadgeZh = "鬼道秘辛",
    };
}
