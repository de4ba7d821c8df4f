/*
 * Drives the cutscene overlay effects: a two-slot speaker chat panel on the curtain, a screen mask
 * and a map mask that fade tint and alpha, fullscreen Theora video, the curtain open/close
 * progress, and caption word helpers. The chat methods keep two CurtainSlotState entries plus an
 * active index, and SyncCurtainSlotVisuals pushes that state onto the portrait nodes. The mask and
 * curtain triggers set start, target, elapsed and duration fields and apply the current visual
 * once, so a fade can be interpolated from them. Video playback writes pack bytes to a cached .ogv
 * file for VideoStreamTheora, and a generation counter stops stale Finished callbacks from tearing
 * down a newer clip.
 */
using System;
using System.Text;

using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Godot;
using Lordemex.SharedLogic.MovieScript;
using DORSAREN.UI.OfficialKit;

public partial class MovieScriptOverlayLayer : CanvasLayer
{
    /// <summary>
    /// Shows one dialogue line, places its speaker in one of two portrait slots, and marks that
    /// slot active. The slot key is speakerKey when one is given; otherwise it is the speaker name
    /// plus the portrait's instance id, so the same name with a different texture object gets a
    /// different key.
    /// </summary>
    public void ShowCurtainChat(
        string speaker,
        string bodyText,
        Texture2D? portraitTex = null,
        bool portraitOnRight = false,
        string? speakerKey = null)
    {
        EnsureNodes();

        // A null speaker becomes empty. The trimmed name is what slots store and match on.
        string normSpeaker = (speaker ?? string.Empty).Trim();
        string portraitIdForKey = portraitTex != null ? portraitTex.GetInstanceId().ToString() : "none";
        // Example: speaker " Ann " with no speakerKey and no portrait gives "Ann|none". An empty
        // speaker with a texture whose id is 123 gives "anon|123".
        string slotKey = !string.IsNullOrWhiteSpace(speakerKey)
            ? speakerKey.Trim()
            : (!string.IsNullOrEmpty(normSpeaker) ? normSpeaker + "|" + portraitIdForKey : "anon|" + portraitIdForKey);

        // An existing slot is reused when its key matches, or when a non-empty name matches and
        // the portrait is the same object reference. The name rule lets a later call that adds a
        // speakerKey still find the slot created without one.
        int existingIdx = -1;
        for (int i = 0; i < _curtainSlots.Length; i++)
        {
            CurtainSlotState? slot = _curtainSlots[i];
            if (slot == null)
            {
                continue;
            }

            if (string.Equals(slot.Key, slotKey, StringComparison.Ordinal)
                || (!string.IsNullOrEmpty(normSpeaker)
                    && string.Equals(slot.Name, normSpeaker, StringComparison.Ordinal)
                    && ReferenceEquals(slot.Portrait, portraitTex)))
            {
                existingIdx = i;
                break;
            }
        }

        if (existingIdx >= 0)
        {
            // On reuse, key, name and portrait are overwritten, so the slot takes on the latest
            // key.
            _curtainSlots[existingIdx].Key = slotKey;
            _curtainSlots[existingIdx].Name = normSpeaker;
            _curtainSlots[existingIdx].Portrait = portraitTex;
            _curtainActiveSlotIndex = existingIdx;
        }
        else if (portraitOnRight && _curtainSlots[1] == null)
        {
            // A new speaker is placed in this order: the right slot if portraitOnRight is set and
            // it is free, else the left slot if free, else the right slot if free. With both slots
            // full, the right slot (index 1) is replaced and the left speaker stays.
            _curtainSlots[1] = new CurtainSlotState(slotKey, normSpeaker, portraitTex);
            _curtainActiveSlotIndex = 1;
        }
        else if (_curtainSlots[0] == null)
        {
            _curtainSlots[0] = new CurtainSlotState(slotKey, normSpeaker, portraitTex);
            _curtainActiveSlotIndex = 0;
        }
        else if (_curtainSlots[1] == null)
        {
            _curtainSlots[1] = new CurtainSlotState(slotKey, normSpeaker, portraitTex);
            _curtainActiveSlotIndex = 1;
        }
        else
        {
            // 官方UI-PC：1P 单槽覆盖；新角色替换当前槽
            _curtainSlots[1] = new CurtainSlotState(slotKey, normSpeaker, portraitTex);
            _curtainActiveSlotIndex = 1;
        }

        _curtainChatActive = true;
        _curtainChatSpeaker = normSpeaker;
        _curtainChatText = bodyText ?? string.Empty;
        _curtainChatHasPortrait = portraitTex != null;
        // The portrait side follows the slot actually chosen, not the argument. For example,
        // portraitOnRight=true with slot 1 taken and slot 0 free lands on the left and gives false
        // here.
        _curtainChatPortraitOnRight = _curtainActiveSlotIndex == 1;

        // Refreshing the portraits after the active index changes tints the new speaker white and
        // the other slot grey.
        SyncCurtainSlotVisuals();

        _curtainChatRoot.Visible = true;
        Vector2 vp = ResolveViewportSize();
        ApplyCurtainVisual(vp);
        LayoutCurtainChat(vp);

        // The second LayoutCurtainChat runs after the new body text is set, so layout sees the
        // current text. A reveal count of -1 shows the whole text at once.
        _curtainBodyText.SetText(_curtainChatText);
        _curtainBodyText.SetRevealChars(-1);
        LayoutCurtainChat(vp);
    }

    public bool RemoveCurtainChatSlot(string key)
    {
        // Removes the first slot whose key or name equals the trimmed argument. It returns false
        // for a blank key or no match, and true after a removal.
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        string norm = key.Trim();
        int removeIdx = -1;
        for (int i = 0; i < _curtainSlots.Length; i++)
        {
            CurtainSlotState? slot = _curtainSlots[i];
            if (slot == null)
            {
                continue;
            }

            if (string.Equals(slot.Key, norm, StringComparison.Ordinal)
                || string.Equals(slot.Name, norm, StringComparison.Ordinal))
            {
                removeIdx = i;
                break;
            }
        }

        if (removeIdx < 0)
        {
            return false;
        }

        // Removing the left slot shifts the right occupant into slot 0 so the left side is filled
        // first. Example: slots [A,B] with B active (1) become [B,null] with active 0. If A was
        // active and B exists, B becomes active at 0; with no B, the index becomes -1.
        if (removeIdx == 0)
        {
            _curtainSlots[0] = _curtainSlots[1];
            _curtainSlots[1] = null;
            if (_curtainActiveSlotIndex == 1)
            {
                _curtainActiveSlotIndex = 0;
            }
            else if (_curtainActiveSlotIndex == 0)
            {
                _curtainActiveSlotIndex = _curtainSlots[0] != null ? 0 : -1;
            }
        }
        else
        {
            // Removing the right slot keeps the left one. Activity moves to the left slot when the
            // removed slot was active, or to -1 if the left slot is empty.
            _curtainSlots[1] = null;
            if (_curtainActiveSlotIndex == 1)
            {
                _curtainActiveSlotIndex = _curtainSlots[0] != null ? 0 : -1;
            }
        }

        // Slot data is pushed to the portraits even while the chat is hidden, but they stay
        // invisible then because visibility also requires _curtainChatActive. Layout is redone
        // only while the chat is shown.
        SyncCurtainSlotVisuals();
        if (_curtainChatActive)
        {
            LayoutCurtainChat(ResolveViewportSize());
        }

        return true;
    }

    /// <summary>
    /// 槽位 Texture/Visible/Modulate 双写（与官方 Left/Right 双 UIPicSprite 一致）。
    /// </summary>
    private void SyncCurtainSlotVisuals()
    {
        // For each slot index, copies texture, visibility and tint to its portrait node, skipping
        // nodes that are missing or freed. A portrait shows only while the chat is active and its
        // slot has a texture. The active slot is white and others get this 0x8C8C8C grey, so with
        // an active index of -1 every portrait is grey.
        Color inactiveTint = OfficialKitAssets.Rgb(0x8C8C8C, 255);
        for (int i = 0; i < _curtainSlots.Length; i++)
        {
            ClassicImage? portrait = GetCurtainSlotPortrait(i);
            if (portrait == null || !GodotObject.IsInstanceValid(portrait))
            {
                continue;
            }

            CurtainSlotState? slot = _curtainSlots[i];
            portrait.Texture = slot?.Portrait;
            portrait.Visible = _curtainChatActive && slot != null && slot.Portrait != null;
            portrait.Modulate = i == _curtainActiveSlotIndex
                ? ClassicColorRules.WHITE
                : inactiveTint;
        }
    }

    /// <summary>官方 MovieScript Hide 收缩路径可选调用：清空双槽。</summary>
    public void ClearCurtainChatSlots()
    {
        // Empties both slots and resets the active index, then hides both nameplate backgrounds
        // and speaker labels. The chat-active flag and the chat root's visibility are left as they
        // were.
        _curtainSlots[0] = null;
        _curtainSlots[1] = null;
        _curtainActiveSlotIndex = -1;
        SyncCurtainSlotVisuals();

        for (int i = 0; i < 2; i++)
        {
            if (_curtainNameplateBgs[i] != null && GodotObject.IsInstanceValid(_curtainNameplateBgs[i]))
            {
                _curtainNameplateBgs[i]!.Visible = false;
            }

            if (_curtainSpeakerLabels[i] != null && GodotObject.IsInstanceValid(_curtainSpeakerLabels[i]))
            {
                _curtainSpeakerLabels[i]!.Visible = false;
            }
        }
    }

    public void HideCurtainChat(bool clearSlots = false)
    {
        // Resets the chat text state. Slot contents survive unless clearSlots is set, so a
        // following ShowCurtainChat for the same speaker returns to the same side.
        _curtainChatActive = false;
        _curtainChatSpeaker = string.Empty;
        _curtainChatText = string.Empty;
        _curtainChatHasPortrait = false;

        if (clearSlots)
        {
            _curtainSlots[0] = null;
            _curtainSlots[1] = null;
            _curtainActiveSlotIndex = -1;
        }

        // The root, both portrait nodes and both nameplates are hidden directly, each after a null
        // and freed-instance check, so this also works when those nodes were never created or
        // already freed.
        if (_curtainChatRoot != null && GodotObject.IsInstanceValid(_curtainChatRoot))
        {
            _curtainChatRoot.Visible = false;
        }

        if (_curtainPortrait != null && GodotObject.IsInstanceValid(_curtainPortrait))
        {
            _curtainPortrait.Visible = false;
        }

        if (_curtainPortraitRight != null && GodotObject.IsInstanceValid(_curtainPortraitRight))
        {
            _curtainPortraitRight.Visible = false;
        }

        for (int i = 0; i < 2; i++)
        {
            if (_curtainNameplateBgs[i] != null && GodotObject.IsInstanceValid(_curtainNameplateBgs[i]))
            {
                _curtainNameplateBgs[i]!.Visible = false;
            }

            if (_curtainSpeakerLabels[i] != null && GodotObject.IsInstanceValid(_curtainSpeakerLabels[i]))
            {
                _curtainSpeakerLabels[i]!.Visible = false;
            }
        }

        // Reapplies the curtain visual at the current viewport size once the chat parts are
        // hidden.
        ApplyCurtainVisual(ResolveViewportSize());
    }

    public void TriggerMask(bool fadeIn, int tintRgb = 0x000000, int targetAlphaByte = 0x100, float durationSec = 1.0f, bool isChange = false)
    {
        EnsureNodes();
        // Tint is clamped to 24-bit RGB. The default alpha byte 0x100 (256) is clamped down to
        // 255, and fadeIn=false targets alpha 0 regardless of the byte.
        int clampedRgb = Math.Clamp(tintRgb, 0x000000, 0xFFFFFF);
        float target = fadeIn ? Mathf.Clamp(targetAlphaByte, 0, 255) : 0.0f;
        // The fade starts from the current colour when isChange is set or the mask is already
        // visible (alpha above 0.5 on the 0–255 scale), so the tint blends from what is on screen.
        // Otherwise it starts from the new colour; for example, fading in red from a clear mask is
        // red at alpha 0 rather than black.
        _maskStartRgb = isChange || _maskCurrentAlpha > 0.5f ? _maskCurrentRgb : clampedRgb;
        _maskTargetRgb = clampedRgb;
        _maskStartAlpha = _maskCurrentAlpha;
        _maskTargetAlpha = target;
        _maskElapsed = 0.0;
        // Negative durations become 0. A duration of 1 ms or less applies the target alpha and
        // colour at once; a longer one resets the current colour to the start colour and sets
        // _maskActive with elapsed time at 0.
        _maskDuration = Math.Max(0.0f, durationSec);
        _maskActive = _maskDuration > 0.001f;
        if (!_maskActive)
        {
            _maskCurrentAlpha = _maskTargetAlpha;
            _maskCurrentRgb = _maskTargetRgb;
        }
        else
        {
            _maskCurrentRgb = _maskStartRgb;
        }
        // The applied tint mirrors the current colour before the visual is pushed.
        _maskTintRgb = _maskCurrentRgb;
        ApplyMaskVisual();
    }

    public void HideMask(bool includeMapMask = true)
    {
        EnsureNodes();
        // Stops any fade and snaps all alpha fields to 0. Colour fields are left as they are, and
        // the map mask is hidden too unless includeMapMask is false.
        _maskActive = false;
        _maskCurrentAlpha = 0.0f;
        _maskStartAlpha = 0.0f;
        _maskTargetAlpha = 0.0f;
        ApplyMaskVisual();
        if (includeMapMask)
        {
            HideMapMask();
        }
    }

    public void HideMapMask()
    {
        EnsureNodes();
        // Does the same as HideMask for the map-mask fields only.
        _mapMaskActive = false;
        _mapMaskCurrentAlpha = 0.0f;
        _mapMaskStartAlpha = 0.0f;
        _mapMaskTargetAlpha = 0.0f;
        ApplyMapMaskVisual();
    }

    public void AttachMapMaskParent(Node? parent)
    {
        // Reparents the map mask rect under a valid custom parent, or back under _stageRoot when
        // the parent is null or freed. _customMapMaskParent records the custom parent or null.
        EnsureNodes();
        if (_mapMaskRect == null || !GodotObject.IsInstanceValid(_mapMaskRect))
        {
            return;
        }

        Node target = parent != null && GodotObject.IsInstanceValid(parent) ? parent : _stageRoot;
        _customMapMaskParent = parent != null && GodotObject.IsInstanceValid(parent) ? parent : null;

        Node? current = _mapMaskRect.GetParent();
        // Reparenting happens only when the parent actually changes, so repeated calls keep the
        // child order. Back on the stage root it becomes child 0, which Godot draws before its
        // siblings.
        if (!ReferenceEquals(current, target))
        {
            current?.RemoveChild(_mapMaskRect);
            target.AddChild(_mapMaskRect);
            if (ReferenceEquals(target, _stageRoot))
            {
                _stageRoot.MoveChild(_mapMaskRect, 0);
            }
        }

        ApplyMapMaskVisual();
    }

    public void TriggerMapMask(bool show, int tintRgb = 0x000000, int targetAlphaByte = 0x100, float durationSec = 1.0f, bool isChange = false)
    {
        EnsureNodes();
        // Uses the same start-colour, clamp and instant-versus-timed rules as TriggerMask, applied
        // to the map-mask fields, with show in the role of fadeIn.
        int clampedRgb = Math.Clamp(tintRgb, 0x000000, 0xFFFFFF);
        float target = show ? Mathf.Clamp(targetAlphaByte, 0, 255) : 0.0f;
        _mapMaskStartRgb = isChange || _mapMaskCurrentAlpha > 0.5f ? _mapMaskCurrentRgb : clampedRgb;
        _mapMaskTargetRgb = clampedRgb;
        _mapMaskStartAlpha = _mapMaskCurrentAlpha;
        _mapMaskTargetAlpha = target;
        _mapMaskElapsed = 0.0;
        _mapMaskDuration = Math.Max(0.0f, durationSec);
        _mapMaskActive = _mapMaskDuration > 0.001f;
        if (!_mapMaskActive)
        {
            _mapMaskCurrentAlpha = _mapMaskTargetAlpha;
            _mapMaskCurrentRgb = _mapMaskTargetRgb;
        }
        else
        {
            _mapMaskCurrentRgb = _mapMaskStartRgb;
        }
        _mapMaskTintRgb = _mapMaskCurrentRgb;
        ApplyMapMaskVisual();
    }

    /// (OGV) 播放全屏过场视频 (`.ogv`)
    public bool PlayVideoClip(string wdfKey, bool isOnce, bool isCenter, bool disEnter, float speed = 1.0f)
    {
        EnsureNodes();
        // The key is trimmed and backslashes become slashes. A blank key returns false and changes
        // nothing.
        string normalized = (wdfKey ?? string.Empty).Trim().Replace('\\', '/');
        if (string.IsNullOrEmpty(normalized))
        {
            return false;
        }

        // Lookup order in the SkillFx pack: the key as given, then the KeyFromAssetPath form if it
        // differs. After that, for keys under the movie-video prefix that are not already in its
        // wzife subfolder, the same relative path inside wzife is tried.
        byte[]? raw = ResourcePackRegistry.Get(ResourcePackRegistry.SkillFx, normalized);
        if (raw == null)
        {
            string normalizedKey = ResourcePackRegistry.KeyFromAssetPath(normalized);
            if (!string.Equals(normalizedKey, normalized, StringComparison.Ordinal))
            {
                raw = ResourcePackRegistry.Get(ResourcePackRegistry.SkillFx, normalizedKey);
            }
        }

        if (raw == null
            && normalized.StartsWith("wdf/补充资源/电影视频/", StringComparison.Ordinal)
            && !normalized.StartsWith("wdf/补充资源/电影视频/wzife/", StringComparison.Ordinal))
        {
            string rel = normalized.Substring("wdf/补充资源/电影视频/".Length);
            raw = ResourcePackRegistry.Get(
                ResourcePackRegistry.SkillFx,
                "wdf/补充资源/电影视频/wzife/" + rel);
        }

        // Missing or empty bytes log a warning and return false, leaving any current video
        // playing.
        if (raw == null || raw.Length == 0)
        {
            GameLog.W("[MovieScript·Video] WDF 未命中 .ogv 字节，保留原视频状态 key=" + normalized);
            return false;
        }

        VideoStreamPlayer? player = null;
        try
        {
            // VideoStreamTheora reads from a file path, so the bytes are written to a cache file
            // named from the key and a content hash.
            string path = EnsureVideoCacheFile(normalized, raw);
            VideoStreamTheora theora = new VideoStreamTheora();
            theora.File = path;

            Vector2 screenSize = ResolveViewportSize();
            player = (VideoStreamPlayer)ClassDB.Instantiate("VideoStreamPlayer").AsGodotObject();
            // The new player stays named as pending until it has replaced the previous one.
            player.Name = "MovieVideoPlayerPending";
            player.Expand = true;
            player.Loop = !isOnce; // 对应官方 MaxDisplayN 限幕重播/限播1次
            player.MouseFilter = Control.MouseFilterEnum.Ignore;
            player.Stream = theora;

            // 官方 SpecialEffectM::PlayAVCrossScreen 音频直出；音量跟随官方电影系统音量。
            MusicManager? movieVolumeManager = MusicManager.Instance;
            // Music volume on its 0–100 scale maps to linear 0–1 and then to dB. For example, 50
            // gives 0.5, about -6 dB. Disabled music or a near-zero volume gives -80 dB, and with
            // no MusicManager instance the player keeps its default volume.
            if (movieVolumeManager != null)
            {
                float linear = movieVolumeManager.MusicEnabled
                    ? Mathf.Clamp(movieVolumeManager.GetMusicVolume() / 100f, 0f, 1f)
                    : 0f;
                player.VolumeDb = linear <= 0.0001f ? -80f : Mathf.LinearToDb(linear);
            }

            // The player box is sized to the viewport at start time.
            OfficialSkinPresets.ApplyBox(player, 0, 0, screenSize.X, screenSize.Y);

            _videoHost.AddChild(player);
            player.Play();

            // 首帧已成功交给 Godot 后再替换现有播放器，避免坏视频清掉上一段有效动画。
            StopVideoClip();
            player.Name = "MovieVideoPlayer";
            // StopVideoClip has already bumped _videoGeneration, and this run takes the next
            // value. Any later stop or play raises the counter again, so this Finished handler
            // then returns early.
            int runId = ++_videoGeneration;
            player.Finished += () => OnVideoPlayerFinished(runId, isOnce);

            _videoPlayer = player;
            // Clearing the local reference after handing the player to _videoPlayer keeps the
            // catch block from freeing the now-active player.
            player = null;
            HasActiveVideo = true;
            ActiveVideoKey = normalized;
            ActiveVideoDisEnter = disEnter;
            ActiveVideoIsCenter = isCenter;
            ActiveVideoIsOnce = isOnce;
            // A non-positive speed is recorded as 1.
            ActiveVideoSpeed = speed > 0f ? speed : 1f;
            ActiveVideoCachePath = path;
            GameLog.I($"[MovieScript·Video] 启动过场视频 key={normalized} once={isOnce} center={isCenter} disEnter={disEnter} bytes={raw.Length}");
            return true;
        }
        catch (Exception ex)
        {
            // On failure the half-built player is stopped, detached and freed. The earlier video
            // survives unless the exception came after StopVideoClip had run.
            if (player != null && GodotObject.IsInstanceValid(player))
            {
                try { player.Stop(); } catch { }
                player.Stream = null;
                player.GetParent()?.RemoveChild(player);
                player.QueueFree();
            }

            GameLog.W("[MovieScript·Video] 播放准备失败，保留原视频状态 key=" + normalized + ": " + ex.Message);
            return false;
        }
    }

    public void SetVideoPaused(bool paused)
    {
        // Does nothing when no live player exists.
        if (_videoPlayer != null && GodotObject.IsInstanceValid(_videoPlayer))
        {
            _videoPlayer.Paused = paused;
        }
    }

    /// (OGV) 结束并清理活动画面播放状态 (用于切换剧集执行完毕 或点击跳过播放)
    public void StopVideoClip()
    {
        // Raising the generation first invalidates Finished handlers bound to the current run. The
        // stream is cleared before the node is detached and queued for freeing, and every
        // ActiveVideo property returns to its default.
        _videoGeneration++;
        if (_videoPlayer != null)
        {
            if (GodotObject.IsInstanceValid(_videoPlayer))
            {
                try { _videoPlayer.Stop(); } catch { }
                _videoPlayer.Stream = null;
                _videoPlayer.GetParent()?.RemoveChild(_videoPlayer);
                _videoPlayer.QueueFree();
            }
            _videoPlayer = null;
        }
        HasActiveVideo = false;
        ActiveVideoKey = string.Empty;
        ActiveVideoDisEnter = false;
        ActiveVideoIsCenter = false;
        ActiveVideoIsOnce = false;
        ActiveVideoSpeed = 1f;
        ActiveVideoCachePath = null;
    }

    private void OnVideoPlayerFinished(int generation, bool isOnce)
    {
        // A handler from an older run is ignored. Looping clips restart on their own; only
        // once-clips are torn down here.
        if (generation != _videoGeneration)
        {
            return;
        }

        if (isOnce)
        {
            StopVideoClip();
        }
    }

    private static string EnsureVideoCacheFile(string normalizedKey, byte[] rawBytes)
    {
        // Writes the bytes into the cache directory under a deterministic name and returns the
        // absolute path. An existing file of the same length is reused without rewriting, since
        // its name already carries a content-hash prefix.
        string absoluteDirectory = ResolveVideoCacheDirectory();
        Directory.CreateDirectory(absoluteDirectory);

        string fileName = BuildDeterministicVideoFileName(normalizedKey, rawBytes);
        string absolutePath = Path.Combine(absoluteDirectory, fileName);
        if (File.Exists(absolutePath))
        {
            try
            {
                FileInfo existing = new FileInfo(absolutePath);
                if (existing.Length == rawBytes.Length)
                {
                    return absolutePath;
                }
            }
            catch
            {
                // fall through to rewrite
            }
        }

        // Writing to a unique temp file (the target plus "." plus 32 hex GUID digits plus ".tmp")
        // and then moving it over the target keeps a partially written file from ever sitting at
        // the final path.
        string tempPath = absolutePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(tempPath, rawBytes);
            File.Move(tempPath, absolutePath, true);
        }
        catch (IOException)
        {
            // 并发播放同一视频时，另一个调用可能已经完成替换。
            if (File.Exists(absolutePath))
            {
                // If the move fails but the target now exists with a matching length, that file is
                // returned; otherwise the IOException is rethrown to PlayVideoClip.
                FileInfo existing = new FileInfo(absolutePath);
                if (existing.Length == rawBytes.Length)
                {
                    return absolutePath;
                }
            }

            throw;
        }
        finally
        {
            try
            {
                // Any leftover temp file is removed whether the move succeeded or not. A failed
                // delete is ignored.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // best effort cleanup
            }
        }

        return absolutePath;
    }

    private static string ResolveVideoCacheDirectory()
    {
        try
        {
            string userCache = ProjectSettings.GlobalizePath("user://movie_video_cache/");
            if (!string.IsNullOrWhiteSpace(userCache))
            {
                return userCache;
            }
        }
        catch
        {
            // fall back to platform temp directory
        }

        return Path.Combine(Path.GetTempPath(), "dorsaren_movie_video_cache");
    }

    private static string BuildDeterministicVideoFileName(string normalizedKey, byte[] rawBytes)
    {
        // The name is the sanitised base name, cut to 40 characters, then the first 12 hex digits
        // of the key's SHA-256, then the first 8 hex digits of the bytes' SHA-256, all lowercase,
        // plus ".ogv". The same key and content always map to the same file, and changed content
        // under one key gets a new file.
        string keyHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalizedKey)))
            .Substring(0, 12)
            .ToLowerInvariant();
        string bytesHash = Convert.ToHexString(SHA256.HashData(rawBytes ?? Array.Empty<byte>()))
            .Substring(0, 8)
            .ToLowerInvariant();

        string baseName = Path.GetFileNameWithoutExtension(normalizedKey);
        StringBuilder safeName = new StringBuilder(baseName.Length);
        // Only ASCII letters, digits, '_' and '-' are kept; every other character becomes '_'. For
        // example, a four-character non-ASCII name becomes "____", and an empty base name becomes
        // "clip".
        foreach (char ch in baseName)
        {
            if ((ch >= 'a' && ch <= 'z')
                || (ch >= 'A' && ch <= 'Z')
                || (ch >= '0' && ch <= '9')
                || ch == '_'
                || ch == '-')
            {
                safeName.Append(ch);
            }
            else
            {
                safeName.Append('_');
            }
        }

        string visibleBaseName = safeName.Length > 0 ? safeName.ToString() : "clip";
        if (visibleBaseName.Length > 40)
        {
            visibleBaseName = visibleBaseName.Substring(0, 40);
        }

        return visibleBaseName + "_" + keyHash + "_" + bytesHash + ".ogv";
    }

    public void TriggerCurtain(bool showIn, float durationSec = 2.0f / 3.0f)
    {
        EnsureNodes();
        // Progress moves from its current value toward 1 (showIn) or 0, so reversing mid-animation
        // continues from where it is. The default duration is two thirds of a second, and 1 ms or
        // less snaps to the target.
        _curtainStartProgress = _curtainCurrentProgress;
        _curtainTargetProgress = showIn ? 1.0f : 0.0f;
        _curtainElapsed = 0.0;
        _curtainDuration = Math.Max(0.0f, durationSec);
        _curtainAnimating = _curtainDuration > 0.001f;
        if (!_curtainAnimating)
        {
            _curtainCurrentProgress = _curtainTargetProgress;
        }
        ApplyCurtainVisual(ResolveViewportSize());
    }

    /// <summary>官方 ScriptWord.SetFontColor：可解析出 RGB 时使用该颜色，否则回退 fallback，未给出时为 BLACK。</summary>
    public static Color ResolveOfficialWordColor(string? rawColor, Color? fallback = null)
    {
        // A parsed colour is always fully opaque (alpha 255).
        if (MovieScriptConstants.TryResolveOfficialWordColorRgb(rawColor, out int rgb24))
        {
            return OfficialKitAssets.Rgb(rgb24, 255);
        }

        return fallback ?? ClassicColorRules.BLACK;
    }

    /// <summary>官方 MovieTextGame.AdjustObjPos：AlignStyle 位 8 左对齐、4 右对齐、1 顶对齐、2 底对齐，未设置时居中。</summary>
    public static Vector2 ComputeOfficialAdjustObjPosition(Vector2 screenSize, Vector2 objSize, int alignStyle, float offsetX = 0f, float offsetY = 0f)
    {
        // The left bit wins over right when both are set, and top wins over bottom. Offsets are
        // added before rounding. Example: screen 800x600, object 200x100, align 10 (left|bottom)
        // gives (0,500); align 0 gives (300,250).
        float x;
        if ((alignStyle & 8) != 0)
        {
            x = 0f;
        }
        else if ((alignStyle & 4) != 0)
        {
            x = screenSize.X - objSize.X;
        }
        else
        {
            x = (screenSize.X - objSize.X) * 0.5f;
        }

        float y;
        if ((alignStyle & 1) != 0)
        {
            y = 0f;
        }
        else if ((alignStyle & 2) != 0)
        {
            y = screenSize.Y - objSize.Y;
        }
        else
        {
            y = (screenSize.Y - objSize.Y) * 0.5f;
        }

        return OfficialSkinPresets.Vec(
            MathF.Round(x + offsetX),
            MathF.Round(y + offsetY));
    }

    /// <summary>按单行文字量测选取对白字号档位，返回每行宽度与字号；无档位适配时取最后一档。</summary>
    public static (float lineWidthPx, int fontSizeP) MeasureOfficialAutoAdjust(string formattedText, bool isVertical)
    {
        // Each rule is a (width in characters, font size, characters per line) triple, and text is
        // always measured with font tier 5. The first rule whose one-line extent fits within
        // width*size+0.5 px wins and returns perLine*size. Example: rule (20,24,12) with text
        // measuring 400 px fits 480, giving (288,24). Empty text measures 0, so the first rule
        // fits.
        string oneLine = StripRichTagsToOneLine(formattedText);
        FontFile? textFont = ResolveOfficialWordFont(5).Item1;
        (int W, int H, int D)[] rules = isVertical ? OfficialVertWordSetting : OfficialHoriWordSetting;
        foreach ((int bckPixelWidth, int fontSizeP, int iPerLine) in rules)
        {
            if (MeasureOneLineExtentPx(textFont, oneLine, fontSizeP, isVertical) <= bckPixelWidth * fontSizeP + 0.5f)
            {
                return (iPerLine * fontSizeP, fontSizeP);
            }
        }

        (int W, int H, int D) tail = rules[rules.Length - 1];
        return (tail.D * tail.H, tail.H);
    }

    private static string StripRichTagsToOneLine(string formattedText)
    {
        // Drops CR and LF. "##" becomes a literal '#', "#r" is removed, "#c" or "#C" plus six hex
        // digits is removed whole, and '#' before any other letter removes both characters.
        // Example: "#cFF0000Hi#n##1" becomes "Hi#1". "#cZZ" becomes "ZZ", because the letter rule
        // removes "#c" when the hex check fails.
        if (string.IsNullOrEmpty(formattedText))
        {
            return string.Empty;
        }

        StringBuilder sb = new StringBuilder(formattedText.Length);
        for (int i = 0; i < formattedText.Length; i++)
        {
            char c = formattedText[i];
            if (c == '\r' || c == '\n')
            {
                continue;
            }

            if (c == '#' && i + 1 < formattedText.Length)
            {
                char n = formattedText[i + 1];
                if (n == '#')
                {
                    sb.Append('#');
                    i++;
                    continue;
                }

                if (n == 'r')
                {
                    i++;
                    continue;
                }

                if ((n == 'c' || n == 'C') && i + 7 < formattedText.Length
                    && IsHexRun(formattedText, i + 2, 6))
                {
                    i += 7;
                    continue;
                }

                if (char.IsLetter(n))
                {
                    i++;
                    continue;
                }
            }

            sb.Append(c);
        }

        return sb.ToString();
    }

    private static float MeasureOneLineExtentPx(FontFile? font, string plainOneLine, int fontSize, bool isVertical)
    {
        if (string.IsNullOrEmpty(plainOneLine))
        {
            return 0.0f;
        }

        if (!isVertical)
        {
            // Horizontal text uses the font's string width when a font exists and reports more
            // than 0.5 px. Font exceptions are swallowed, and the code falls back to the estimate
            // below.
            if (font != null)
            {
                try
                {
                    float w = font.GetStringSize(
                        plainOneLine,
                        HorizontalAlignment.Left,
                        -1f,
                        fontSize,
                        TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
                        TextServer.Direction.Auto,
                        TextServer.Orientation.Horizontal).X;
                    if (w > 0.5f)
                    {
                        return w;
                    }
                }
                catch
                {
                }
            }

            // The estimate counts ASCII runes at 0.55 of the font size and others at the full
            // size. Example: "Hi你" at size 20 is 11+11+20 = 42.
            float ew = 0.0f;
            foreach (Rune rn in plainOneLine.EnumerateRunes())
            {
                ew += rn.Value <= 127 ? fontSize * 0.55f : fontSize;
            }

            return ew;
        }

        // Vertical extent sums per-rune advances. Non-ASCII runes take the full font size; ASCII
        // runes use the measured width capped at the font size, or 0.55 of the size when measuring
        // fails.
        float h = 0.0f;
        foreach (Rune rn in plainOneLine.EnumerateRunes())
        {
            if (rn.Value <= 127)
            {
                float adv = fontSize * 0.55f;
                if (font != null)
                {
                    try
                    {
                        float m = font.GetStringSize(
                            rn.ToString(),
                            HorizontalAlignment.Left,
                            -1f,
                            fontSize,
                            TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
                            TextServer.Direction.Auto,
                            TextServer.Orientation.Horizontal).X;
                        if (m > 0.5f)
                        {
                            adv = Mathf.Min(fontSize, m);
                        }
                    }
                    catch
                    {
                    }
                }

                h += adv;
            }
            else
            {
                h += fontSize;
            }
        }

        return h;
    }

    public void ShowWord(string formattedText, Color defaultColor, int mappedFontSize, bool autoCenter, float x, float y, float fadeInSec, float holdSec, float fadeOutSec)
    {
        // Converts plain parameters into a horizontal, screen-space OfficialWordSpec with no
        // per-frame typing or hide frames. The fallback duration is holdSec but at least 0.2 s,
        // and the fade times are clamped to non-negative.
        if (string.IsNullOrWhiteSpace(formattedText))
        {
            return;
        }

        OfficialWordSpec spec = new OfficialWordSpec
        {
            FormattedText = formattedText,
            DefaultColor = defaultColor,
            FontSize = mappedFontSize,
            AutoCenter = autoCenter,
            X = x,
            Y = y,
            IsVertical = false,
            UseWorldCoords = false,
            PerFrames = 0,
            HideTimeFrames = 0,
            FallbackDurationSec = Math.Max(0.2, holdSec)
        };
        ShowWordOfficialCore(spec, Mathf.Max(0.0f, fadeInSec), Mathf.Max(0.0f, fadeOutSec));
    }

    public void ShowWordOfficial(OfficialWordSpec spec)
    {
        // Accepts a spec that has text or only a background image. A null spec, or one with both
        // blank, is ignored, and no extra fades are added.
        if (spec == null || (string.IsNullOrWhiteSpace(spec.FormattedText) && string.IsNullOrWhiteSpace(spec.Bck)))
        {
            return;
        }

        ShowWordOfficialCore(spec, 0f, 0f);
    }

    /// <summary>官方 MovieScript.MouseDown：处于打字机/淡入时补完当前字；已显示完则清除当前文字。返回 0 无文字，1 已补完，2 已清除。</summary>
    public int TryAdvanceActiveWordsByUser()
    {
        if (_words.Count == 0)
        {
            return 0;
        }

        // Only entries with a live display count. An entry is still in progress when fewer
        // characters are revealed than its total, or while fade-in time remains.
        bool anyTyping = false;
        foreach (WordEntry entry in _words)
        {
            if (entry.Display == null || !GodotObject.IsInstanceValid(entry.Display))
            {
                continue;
            }

            bool fadingIn = entry.FadeInSec > 0.001f && entry.ElapsedSec < entry.FadeInSec;
            if (entry.RevealedChars < entry.TotalChars || fadingIn)
            {
                anyTyping = true;
                break;
            }
        }

        // The first call finishes every live entry: it reveals all characters, jumps past the
        // fade-in, and forces full opacity on the entries and on a visible shared background. If
        // nothing is in progress, including when every display is freed, all words are cleared and
        // 2 is returned.
        if (anyTyping)
        {
            foreach (WordEntry entry in _words)
            {
                if (entry.Display == null || !GodotObject.IsInstanceValid(entry.Display))
                {
                    continue;
                }

                entry.RevealCompleted = true;
                entry.RevealedChars = entry.TotalChars;
                entry.Display.SetRevealChars(-1);
                if (entry.FadeInSec > 0.001f && entry.ElapsedSec < entry.FadeInSec)
                {
                    entry.ElapsedSec = entry.FadeInSec;
                }
                entry.Display.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 1.0f);
            }

            if (_wordBckImage != null && GodotObject.IsInstanceValid(_wordBckImage) && _wordBckImage.Visible)
            {
                _wordBckImage.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 1.0f);
            }

            LayoutAllWordEntries(ResolveViewportSize());
            return 1;
        }

        ClearActiveWordsImmediate();
        return 2;
    }

    public void ClearActiveWordsImmediate()
    {
        // Each live display is detached at once and then queued for freeing. The list is emptied
        // and the shared background hidden.
        for (int i = _words.Count - 1; i >= 0; i--)
        {
            WordEntry entry = _words[i];
            if (entry.Display != null && GodotObject.IsInstanceValid(entry.Display))
            {
                entry.Display.GetParent()?.RemoveChild(entry.Display);
                entry.Display.QueueFree();
            }
        }

        _words.Clear();
        HideSharedWordBck();
    }

    private void HideSharedWordBck()
    {
        // Besides hiding the image, clears the recorded background key and drops its texture
        // reference.
        _activeWordBckKey = string.Empty;
        if (_wordBckImage != null && GodotObject.IsInstanceValid(_wordBckImage))
        {
            _wordBckImage.Visible = false;
            _wordBckImage.Texture = null;
        }
    }

    private static Texture2D? TryLoadWordBckTexture(string bck, string bckPath, out string resolvedKey)
    {
        // Builds an ordered candidate key list, de-duplicated case-insensitively, then tries each
        // key against three sources in turn. The first texture found wins and its key goes to
        // resolvedKey. If none loads, resolvedKey becomes the normalised key when one exists and
        // null is returned.
        resolvedKey = string.Empty;
        if (string.IsNullOrWhiteSpace(bck))
        {
            return null;
        }

        string name = bck.Trim().Replace('\\', '/').TrimStart('/');
        string dir = (bckPath ?? string.Empty).Trim().Replace('\\', '/').Trim('/');
        string fileOnly = System.IO.Path.GetFileName(name);
        List<string> candidates = new List<string>(8);
        void AddCand(string? key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            foreach (string existing in candidates)
            {
                if (string.Equals(existing, key, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            candidates.Add(key);
        }

        // Candidate order: the normalised key, then the jinyuye1 or jinyuye2 constant, then with a
        // directory the movie-UI prefix, "wdf/" and the bare directory forms, then the same three
        // without a directory. Example: bck "a.png" with bckPath "x" adds "wdf/…/x/a.png",
        // "wdf/x/a.png", "x/a.png", then "wdf/…/a.png", "wdf/a.png", "a.png".
        string normBck = MovieScriptConstants.NormalizeWordBckAssetKey(bckPath, bck);
        AddCand(normBck);
        if (string.Equals(fileOnly, "jinyuye1.png", StringComparison.OrdinalIgnoreCase) || name.EndsWith("jinyuye1", StringComparison.OrdinalIgnoreCase))
        {
            AddCand(OfficialWordBckJinyuye1Key);
        }
        else if (string.Equals(fileOnly, "jinyuye2.png", StringComparison.OrdinalIgnoreCase) || name.EndsWith("jinyuye2", StringComparison.OrdinalIgnoreCase))
        {
            AddCand(OfficialWordBckJinyuye2Key);
        }
        if (!string.IsNullOrEmpty(dir))
        {
            AddCand("wdf/补充资源/电影UI/" + dir + "/" + name);
            AddCand("wdf/" + dir + "/" + name);
            AddCand(dir + "/" + name);
        }

        AddCand("wdf/补充资源/电影UI/" + name);
        AddCand("wdf/" + name);
        AddCand(name);

        foreach (string key in candidates)
        {
            if (OfficialUiTextureLoader.HasClassicPackAsset(key))
            {
                ImageTexture? classic = OfficialUiTextureLoader.LoadClassicTexture(key);
                if (classic != null)
                {
                    resolvedKey = key;
                    return classic;
                }
            }

            if (ResourcePackRegistry.Has(ResourcePackRegistry.SkillFx, key))
            {
                byte[]? raw = ResourcePackRegistry.Get(ResourcePackRegistry.SkillFx, key);
                ImageTexture? was = DecodeFirstWasFrameTexture(raw);
                if (was != null)
                {
                    resolvedKey = key;
                    return was;
                }
            }

            string res = key.StartsWith("res://", StringComparison.OrdinalIgnoreCase)
                ? key
                : "res://client/assets/" + key;
            if (ResourceLoader.Exists(res) || Godot.FileAccess.FileExists(res))
            {
                ImageTexture? rt = OfficialKitAssets.GetTexture(res);
                if (rt != null)
                {
                    resolvedKey = key;
                    return rt;
                }
            }
        }

        if (!string.IsNullOrEmpty(normBck))
        {
            resolvedKey = normBck;
        }

        return null;
    }
}
