/*
 * Swaps a character's wardrobe through an external bridge process, falling back to an in-process
 * swap when the bridge fails. SetOfficialWardrobe and RefreshOfficialWardrobe rebuild the outfit
 * entry and record the pending model and JSON, then start ApplyOfficialWardrobeAsync. That method
 * restarts the bridge, ensures its server, and runs a cancel, stage and commit sequence over HTTP
 * PUT. Two counters, _pendingSwapVersion and _displayedSwapVersion, act as cancellation tokens: a
 * swap captures one value and returns after an await once that value no longer matches. The other
 * members tick, clear, reshadow and reposition the component list, and resolve the movement
 * animation scale.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

public partial class CharacterEntity
{
    /// <summary>
    /// Forgets the last requested swap; ApplyOfficialWardrobeAsync calls this after a successful
    /// commit.
    /// </summary>
    private void ClearPendingSwapRetry()
    {
        _pendingSwapModel = "";
        _pendingSwapJson = null;
    }

    /// <summary>
    /// True only when all four values match the current model and the stored retry fields.
    /// </summary>
    private bool IsSameRetryTarget(string model, string canonical, int garmentScope, int mountScope)
    {
        return model == CharacterModel && canonical == _retryCanonical
            && garmentScope == _retryGarmentScope && mountScope == _retryMountScope;
    }

    private void RefreshComponentShadows()
    {
        // With component shadows disabled in settings, no component is touched.
        if (!SaveData.Instance.GameplaySettings.ComponentShadowsEnabled)
            return;
        foreach (var c in _components)
            c.RefreshShadow();
    }

    private void CancelPendingWardrobeLoad()
    {
        // Bumping the counter does not stop work already running; a swap that captured an older
        // value simply returns at its next version check.
        _pendingSwapVersion++;
    }

    private void CancelDisplayedWardrobeLoad()
    {
        _displayedSwapVersion++;
    }

    private void CancelWardrobeLoad()
    {
        CancelPendingWardrobeLoad();
        CancelDisplayedWardrobeLoad();
    }

    private void RefreshComponentScope()
    {
        foreach (var c in _components)
            c.RefreshOfficialWardrobeScope();
    }

    private void SetMoveSpeedScale(float scale)
    {
        ContentMoveSpeedScale = scale;
        SubscribedPetAnimEntry = null; // 倍率变化后强制重算动画速度
    }

    private float ResolveMoveAnimScale()
    {
        // 坐骑(PetsConfig)的 walkAnimSpeed 优先;没有坐骑时退回纯服装(OutfitsConfig)的 walkAnimScale。
        // 两者都不存在则 1.0。
        if (PetEntry != null) return PetEntry.WalkAnimSpeed ?? 1.0f;
        if (OutfitEntry != null) return OutfitEntry.WalkAnimScale ?? 1.0f;
        return 1.0f;
    }

    /// <summary>把 /characters/{id} 官方 JSON 规整成 wardrobe bridge 更新体。JSON 解析/结构异常原样抛出 -> 调用方降级。</summary>
    private static string NormalizeClientWardrobeJson(string rawJson)
    {
        using var doc = JsonDocument.Parse(rawJson);
        // The root is cloned because the JsonDocument is disposed when this method returns.
        var normalized = OfficialCommercialCatalog.NormalizeCharacterActions(doc.RootElement.Clone());
        using var ms = new MemoryStream();
        // Closing the writer's block before ms.ToArray flushes its buffered output into the
        // stream, so the returned string is complete.
        using (var writer = new Utf8JsonWriter(ms))
        {
            normalized.WriteTo(writer);
        }
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    private static bool IsOverworldLocomotionAction(string action)
    {
        return action == "idle" || action == "walk" || action == "run" || action == "fly";
    }

    private static int DirectionRingDistance(int fromDir, int toDir)
    {
        // Directions form a ring of eight. For example, from 1 to 7: |6| % 8 = 6, and min(6, 2) =
        // 2 steps.
        int distance = Mathf.Abs(toDir - fromDir) % 8;
        return Mathf.Min(distance, 8 - distance);
    }

    private void RefreshDegradedComponents()
    {
        RefreshComponentScope();
    }

    private void SetOfficialWardrobe(string model, string json)
    {
        // Differs from RefreshOfficialWardrobe only in passing true for bypassRetryBackoff to the
        // bridge restart.
        RebuildOutfitEntryFromOverride(model, json);
        _pendingSwapModel = model;
        _pendingSwapJson = json;
        ApplyOfficialWardrobeAsync(model, json, true);
    }

    private void RefreshOfficialWardrobe(string model, string json)
    {
        RebuildOutfitEntryFromOverride(model, json);
        _pendingSwapModel = model;
        _pendingSwapJson = json;
        ApplyOfficialWardrobeAsync(model, json, false);
    }

    private async void ApplyOfficialWardrobeAsync(string model, string json, bool bypassRetryBackoff)
    {
        // Captured before this call's own increment; it is sent as callerVersion on commit and
        // passed to the local fallback.
        int expectedVersion = _pendingSwapVersion;
        CancelPendingWardrobeLoad();
        int version = _pendingSwapVersion;
        // Later checks compare against the displayed counter, so a CancelDisplayedWardrobeLoad
        // during any await aborts this swap without starting the fallback.
        _displayedSwapVersion = version;
        ClientWardrobeChildren my = BridgeProcess != null ? new ClientWardrobeChildren(BridgeProcess) : null;
        // The bridge counts as missing when there is no process or it has already exited.
        bool bridgeMissing = my == null || my.Proc == null || my.Proc.HasExited;
        if (!bridgeMissing)
        {
            try
            {
                await my.RestartAsync(bypassRetryBackoff);
            }
            catch { bridgeMissing = true; my = null; /* 降级到本进程 */ }
        }
        if (!bridgeMissing)
        {
            // Every await is followed by this check, so a superseded swap returns silently instead
            // of applying stale data.
            if (version != _displayedSwapVersion)
                return;
            try
            {
                await my.EnsureServerAsync(true);
            }
            catch
            {
                bridgeMissing = true;
                my = null;
            }
            if (!bridgeMissing)
            {
                if (version != _displayedSwapVersion)
                    return;
                try
                {
                    JsonElement jsonDoc;
                    try
                    {
                        // A parse or normalization failure drops to the local path rather than
                        // sending bad JSON to the bridge.
                        jsonDoc = JsonDocument.Parse(json).RootElement.Clone();
                        json = my.NormalizeWardrobeJson(jsonDoc);
                    }
                    catch
                    {
                        bridgeMissing = true; my = null;
                    }
                    if (!bridgeMissing)
                    {
                     if (version != _displayedSwapVersion)
                         return;
                     // The cancel goes to the current CharacterModel, not the incoming model, and
                     // carries this call's version.
                     string cancelledPayload = Json.Stringify(new Godot.Collections.Dictionary<string, Variant>
                     {
                         { "version", version },
                         { "cancelled", true },
                         { "active", new Godot.Collections.Dictionary<string, Variant>() }
                     });
                     await my.HttpPutAsync($"/characters/{CharacterModel}/official/cancel", cancelledPayload);
                     if (version != _displayedSwapVersion)
                         return;
                     var r = await my.HttpPutAsync($"/characters/{model}/official/stage", json);
                     var result = r as Godot.Collections.Dictionary;
                     if (version != _displayedSwapVersion)
                         return;
                     // Stage must answer ok true, and its version string becomes the commit token.
                     // If stage or commit does not report ok, the method falls through with
                     // bridgeMissing still false, so no local fallback runs and the pending swap
                     // fields stay set.
                     if (result.ContainsKey("ok") && (result["ok"].AsBool()))
                     {
                         string version_str = result["version"].AsString();
                         var commit_r = await my.HttpPutAsync($"/characters/{model}/official/commit", JsonSafe.Stringify(new Godot.Collections.Dictionary<string, Variant>
                         {
                             { "token", version_str },
                             { "version", version },
                             { "callerVersion", expectedVersion },
                             { "generation", CurrentWardrobeGeneration }
                         }));
                         var commitResult = commit_r as Godot.Collections.Dictionary;
                         if (commitResult.ContainsKey("ok") && (commitResult["ok"].AsBool()))
                         {
                          if (version != _displayedSwapVersion)
                             return;
                         // On commit success the wardrobe is persisted and applied, the canonical
                         // flag recorded, and the pending retry cleared. The first frame of the
                         // current direction is redrawn only when not walking.
                         SaveData.Instance.ApplyOfficialWardrobe(model, json);
                         SetWardrobeConfig(json);
                         LastSwapRequestedWasCanonical = ResourceIdentity.IsCanonical(model);
                         ClearPendingSwapRetry();
                         if (!_walkMode) ShowFrame(currentDir, 0);
                         return;
                        }
                     }
                    }
                }
                catch
                {
                    bridgeMissing = true;
                    my = null;
                }
            }
        }
        // The fallback compares against the pending counter, so it runs only when no newer swap
        // has started since this one.
        if (bridgeMissing && version == _pendingSwapVersion)
        {
            // 降级：本进程 LocalSwapAsync
            await LocalSwapAsync(model, json, expectedVersion);
        }
    }

    private string ComponentAction()
    {
        // Walking uses MovingAnim; otherwise the pet action, defaulting to "idle".
        if (_walkMode) return MovingAnim;
        return ("" + (PetPlayAction ?? "idle"));
    }

    private bool TickComponents(float delta)
    {
        bool changed = false;
        // Every component is ticked with no short-circuit; the result is true if any one reports a
        // change.
        foreach (var c in _components)
        {
            changed |= c.Tick(delta);
        }
        return changed;
    }

    private void ClearComponents(bool clearTarget)
    {
        foreach (var c in _components)
        {
            c.StopPlayback();
            // Playback stops for all components; their content is cleared only when clearTarget is
            // set.
            if (clearTarget) c.Clear();
        }
    }

    private void UpdateComponentFlight()
    {
        // The fly cell set is built once per call and shared by all components.
        HashSet<int> liveFlyCells = FlyTravelCellSet(_flyPath);
        foreach (var comp in _components)
            comp.UpdateFlight(FlightPosition(Position), _currentMapId, Position, liveFlyCells, VisualInsetPx);
    }
}
