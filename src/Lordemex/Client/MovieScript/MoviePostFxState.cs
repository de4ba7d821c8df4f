/*
 * Holds a serializable snapshot of the chapter card and top-level post-processing state, plus a
 * mutable chapter-card animation spec. The spec keeps its fade-in arguments as a raw string, which
 * ParseFadeInKwArgs turns into a key/value dictionary on demand.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Lordemex.Client.MovieScript;

/// <summary>📷 章节卡与顶层后处理可序列化快照（镜头体摄像缓存）。</summary>
public sealed record MoviePostFxStateSnapshot(
	int ActiveLvJingCoverId,
	bool IsWaterEffectActive,
	int WaterWavelength,
	int WaterAmplitude,
	int WaterInterval,
	bool IsNightEmuOpen,
	bool IsSceneDarkActive,
	bool IsDiscolorActive,
	uint DiscolorRgb24,
	float DiscolorAlpha,
	float TargetBlurIntensity,
	float CurrentBlurIntensity,
	bool IsChapterCardVisible,
	string ChapterTitle,
	string ChapterSubTitle,
	int ChapterStamp,
	double DiscolorRemainSec = 0,
	bool DiscolorGlobal = false,
	IReadOnlyList<MovieParticleShaderStateSnapshot> ParticleShaders = null);

/// <summary>📎 章节卡动画规格，附带淡入参数子串解析。</summary>
public sealed class OfficialChapterAniSpec
{
	public int Stamp { get; set; }

	public int OverallHue { get; set; }

	public int OverallSat { get; set; }

	public int? StampHue { get; set; }

	public int? StampSat { get; set; }

	public int? TitleColorRgb { get; set; }

	public int? SubTitleColorRgb { get; set; }

	public string Bck { get; set; } = string.Empty;

	public int BckAlpha { get; set; } = 255;

	public int BckZ { get; set; } = 255;

	public bool IsBckHdl { get; set; }

	public int BckDelayFrames { get; set; }

	public bool BlackBck { get; set; }

	public string FadeIn { get; set; } = string.Empty;

	public string FadeInKwArgs { get; set; } = string.Empty;

	/// <summary>📄 显式印章色相或空缺时复用总色相。</summary>
	public int EffectiveStampHue =>
		StampHue ?? OverallHue;

	/// <summary>📄 显式印章饱和或空缺时复用总饱和度。</summary>
	public int EffectiveStampSat =>
		StampSat ?? OverallSat;

	public string Title { get; set; } = string.Empty;

	public string SubTitle { get; set; } = string.Empty;

	/// <summary>
	/// Parses comma-separated "key:value" pairs with case-insensitive keys. For example, "Dur: 30,
	/// ease:in" gives Dur→"30" and ease→"in".
	/// </summary>
	public static Dictionary<string, string> ParseFadeInKwArgs(string raw)
	{
		var parsed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		// Null or blank input returns an empty dictionary, never null.
		if (string.IsNullOrWhiteSpace(raw))
		{
			return parsed;
		}

		foreach (var part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries))
		{
			string nonEmptyPart = part.Trim();
			if (string.IsNullOrEmpty(nonEmptyPart))
			{
				continue;
			}

			// Splits at the first colon only, so "t:1:2" gives t→"1:2".
			int colonIndex = nonEmptyPart.IndexOf(':');
			// Skips parts with no colon, an empty key (":5") or an empty value ("a:").
			if (colonIndex <= 0 || colonIndex >= nonEmptyPart.Length - 1)
			{
				continue;
			}

			string key = nonEmptyPart[..colonIndex].Trim();
			string value = nonEmptyPart[(colonIndex + 1)..].Trim();
			if (!string.IsNullOrEmpty(key))
			{
				// A repeated key overwrites the earlier value, ignoring case, so "a:1,A:2" leaves
				// "2".
				parsed[key] = value;
			}
		}

		return parsed;
	}
}
