/*
 * Describes one effect's visual settings as read by System.Text.Json, with each property bound to
 * a snake_case key. A key missing from an element keeps the default here, such as a white colour
 * and an offset of (2, -31).
 */
using System.Text.Json.Serialization;

namespace Lordemex.Client.Battle.Visual
{
	public class EffectVisualConfig
	{
		[JsonPropertyName("name")]
		public string Name { get; set; } = "";

		[JsonPropertyName("asset_path")]
		public string AssetPath { get; set; } = "";

		[JsonPropertyName("pack_name")]
		public string PackName { get; set; } = "";

		[JsonPropertyName("entry_uid")]
		public uint EntryUid { get; set; }

		[JsonPropertyName("float_text")]
		public string FloatText { get; set; } = "";

		[JsonPropertyName("color")]
		public string Color { get; set; } = "#FFFFFF";

		[JsonPropertyName("offset_x")]
		public int OffsetX { get; set; } = 2;

		[JsonPropertyName("offset_y")]
		public int OffsetY { get; set; } = -31;

		/// <summary>特效分类</summary>
		[JsonPropertyName("class")]
		public string Class { get; set; } = "";
	}
}
