/*
 * Declares the private records the action bar keeps for its slots: a one-axis motion record, a row
 * slot for the bar itself, a ghost slot for previews and a row slot for a table layout. Each slot
 * record pairs a fixed set of widget references with plain mutable fields holding strings,
 * positions and a bound UnitEntry. None of these classes has methods, so every read and write of
 * their fields happens in other parts of the partial class.
 */
using DORSAREN.UI.OfficialKit;
using Godot;

namespace Lordemex.Client.Battle.UI;

/// <summary>官方行动条（官方行列资源链）：</summary>
public partial class OfficialBattleActionBar : Control
{
	/// <summary>
	/// Every position is a single float, so one record tracks motion along one axis only. Elapsed,
	/// the three positions and IsAnimating start at zero and false, and Duration keeps its default
	/// unless something assigns it.
	/// </summary>
	private sealed class SlotMotionState
	{
		public float StartPos;
		public float CurrentPos;
		public float TargetPos;
		public float Duration = 0.5f; // 💡 0.5秒，平滑的滑动感
		public float Elapsed;
		public bool IsAnimating;
	}

	/// <summary>
	/// The widget properties are init-only, so they can be set only in the object initializer and
	/// stay fixed for the slot's lifetime. The Last* fields and BoundUnit are ordinary fields that
	/// can change at any time.
	/// </summary>
	private sealed class RowSlot
	{
		public OfficialNineSlice Root { get; init; }
		public OfficialItemSlot FocusBottomBar { get; init; }

		public OfficialNineSlice ItemWrap { get; init; }
		public OfficialNineSlice HeadBg { get; init; }
		public OfficialItemSlot HeadFace { get; init; }
		public OfficialNineSlice DeadMask { get; init; }
		public OfficialItemSlot SectPill { get; init; }
		public OfficialRichText SectLabel { get; init; }
		public OfficialNineSlice MeBadge { get; init; }
		public OfficialNineSlice HoverBorder { get; init; }
		public OfficialNineSlice HitBox { get; init; }
		public OfficialNineSlice HistoryWrap { get; init; }
		public OfficialNineSlice TargetRing { get; init; }
		public OfficialItemSlot TargetFace { get; init; }
		public OfficialFramePlayer TargetSpark { get; init; }
		public OfficialItemSlot Arrow { get; init; }
		public OfficialNineSlice CmdRing { get; init; }
		public OfficialItemSlot CmdIcon { get; init; }
		public OfficialFramePlayer CmdSpark { get; init; }
		public OfficialNineSlice CmdHitBox { get; init; }
		public OfficialNineSlice PreviewBorder { get; init; }
		public OfficialRichText RatioOrPreviewLabel { get; init; }

		public OfficialNineSlice SlotNumBg { get; init; }
		public OfficialRichText SlotNumLabel { get; init; }

		public string LastAvatarKey = string.Empty;
		public string LastFrameSpec = string.Empty;
		public string LastGlowSpec = string.Empty;
		public string LastActionSig = string.Empty;
		/// <summary>
		/// Declared as a nullable bool, so it starts as null. Null differs from both true and
		/// false, so a first comparison against either mode never matches.
		/// </summary>
		public bool? LastPillHorizMode;
		public string LastSchoolText = string.Empty;
		public string LastRatioPreviewText = string.Empty;

		public string LastSlotNumText = string.Empty;
		public UnitEntry BoundUnit;
	}

	/// <summary>
	/// Holds both a current position (CurPos) and a predicted position (PredPos), plus a cross-axis
	/// position, next to its own head, border, delta label and link widgets. LastArrowDir and
	/// LastLinkSpan start at zero.
	/// </summary>
	private sealed class PreviewGhostSlot
	{

		public OfficialNineSlice GhostRoot { get; init; }
		public OfficialNineSlice GhostHeadBg { get; init; }
		public OfficialItemSlot GhostHeadFace { get; init; }
		public OfficialNineSlice GhostPreviewBorder { get; init; }
		public OfficialRichText GhostDeltaLabel { get; init; }
		public OfficialItemSlot LinkLine { get; init; }
		public OfficialItemSlot LinkArrow { get; init; }

		public int UnitNumber;
		public string LastFrameSpec = string.Empty;
		public string LastAvatarKey = string.Empty;
		public string LastDeltaText = string.Empty;
		public float CurPos;
		public float PredPos;
		public float CrossAxisPos;
		public int LastArrowDir;
		public float LastLinkSpan;
	}

	/// <summary>
	/// Unlike RowSlot, this record has no hover, preview or spark widgets. Its speed, progress and
	/// count columns are rich-text labels, and its avatar and last-action columns are nine-slice
	/// containers.
	/// </summary>
	private sealed class TableRowSlot
	{
		public OfficialNineSlice Root { get; init; }
		public OfficialNineSlice ColAvatar { get; init; }
		public OfficialNineSlice AvatarBg { get; init; }
		public OfficialItemSlot AvatarFace { get; init; }
		public OfficialNineSlice SlotNumBg { get; init; }
		public OfficialRichText SlotNumLabel { get; init; }
		public OfficialRichText ColSpeed { get; init; }
		public OfficialRichText ColProgress { get; init; }
		public OfficialRichText ColActionCount { get; init; }
		public OfficialNineSlice ColLastAction { get; init; }
		public OfficialNineSlice CmdRing { get; init; }
		public OfficialItemSlot CmdIcon { get; init; }
		public OfficialItemSlot Arrow { get; init; }
		public OfficialNineSlice TargetRing { get; init; }
		public OfficialItemSlot TargetFace { get; init; }
		public OfficialNineSlice CmdHitBox { get; init; }
		public OfficialRichText EmptyActionLabel { get; init; }

		public string LastAvatarKey = string.Empty;
		public string LastAvatarFrameSpec = string.Empty;
		public string LastSlotNumText = string.Empty;
		public string LastSpeedMarkup = string.Empty;
		public string LastProgressMarkup = string.Empty;
		public string LastCountMarkup = string.Empty;
		public string LastActionSig = string.Empty;
		public UnitEntry BoundUnit;
	}
}
