/*
 * Applies an outfit, given as a model plus selection JSON, to the character's layered component
 * rendering. ApplyOfficialWardrobeAsync first compares the request with the target and displayed
 * outfit. Outfits that need no assembly go straight to the default body. Otherwise it fetches the
 * map actions, stages the required front slices off-screen and commits them on the main thread
 * through ActivatePreparedPlayback. After a commit, EnsureMapDirectionsPrepared starts
 * PrepareComponentDirections, which fills the remaining action/direction slices in batches. The
 * version counters and cancellation tokens are shared state: an async continuation that finds its
 * version or token stale returns without touching the display.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Network;
using DORSAREN.UI.Wardrobe;
using Environment = System.Environment;
public partial class CharacterEntity : CharacterBody2D
{
 async void ApplyOfficialWardrobeAsync(string model, string json, bool bypassRetryBackoff = false)
 {
  // The scheduled-retry flag is read once at entry, so the retry branch below reflects how this
  // call was invoked.
  bool invokingScheduledRetry=_invokingScheduledSwapRetry;json=NormalizeClientWardrobeJson(json);
  // Before the body root exists, the request is only remembered in the initial-wardrobe fields and
  // nothing is rendered.
  if(_bodyRoot is null)
  {
   _initialWardrobeModel=model;_initialWardrobeJson=json;return;
  }
  // The canonical form lets two textually different JSON strings that canonicalize the same count
  // as one outfit in every comparison below.
  string canonical=OfficialComponentRuntime.CanonicalizeOutfitJson(json);
  // Both view scopes form part of the outfit's identity, so a scope change makes an otherwise
  // identical request count as new.
  int curGarmentScope=ClientConfig.GetGarmentViewScope(),curMountScope=ClientConfig.GetMountViewScope();
  // A direct call for a different target drops any scheduled retry. A direct call for the same
  // target is deferred while a load is pending or before the retry time, with only its JSON
  // stored, unless bypassRetryBackoff is set. A scheduled retry instead sets the retry time to
  // long.MaxValue, which holds back same-target direct calls until the retry outcome clears or
  // reschedules it.
  if(!invokingScheduledRetry)
  {
   if(!IsSameRetryTarget(model,canonical,curGarmentScope,curMountScope))ClearPendingSwapRetry();
   else if(!bypassRetryBackoff && (_pendingWardrobeCts is not null || Environment.TickCount64<_retryPendingAtTicks)){_retryPendingJson=json;return;}
   else _retryPendingAtTicks=0;
  }
  else _retryPendingAtTicks=long.MaxValue;
  // The request already is the target, so nothing is loaded. With bypassRetryBackoff and the same
  // outfit on screen, any degraded slices are refreshed.
  if(_targetComponentModel==model && (_targetComponentJson==json || _targetComponentCanonical==canonical) && _targetGarmentScope==curGarmentScope && _targetMountScope==curMountScope)
  {
   _targetComponentJson=json;
   if(_pendingWardrobeCts is null)ClearPendingSwapRetry();
   if(bypassRetryBackoff && _preparedDegradedSlices.Count>0 && HasComponents && _componentModel==model && (_componentJson==json||_componentCanonical==canonical) && _componentGarmentScope==curGarmentScope && _componentMountScope==curMountScope)RefreshDegradedComponents();
   return;
  }
  // An outfit needing no assembly cancels loads and bumps _componentVersion, which makes in-flight
  // preparation stale. It then shows the default body and weapon roots, loading base layers only
  // when none exist, and restarts at frame 0.
  if(!OfficialWardrobeAnimation.RequiresAssembly(json,model))
  {
   CancelWardrobeLoad();
   int version=++_componentVersion;
   ClearComponents(true);
   _componentModel=model;_componentJson=json;_componentCanonical=canonical;_componentGarmentScope=curGarmentScope;_componentMountScope=curMountScope;
   _targetComponentModel=model;_targetComponentJson=json;_targetComponentCanonical=canonical;_targetGarmentScope=curGarmentScope;_targetMountScope=curMountScope;
   _bodyRoot.Visible=true;_weaponRoot.Visible=true;
   if(_idleLayers.Count==0&&_walkLayers.Count==0)LoadWas();
   _currentFrame=0;_frameTimer=0;SyncAnimToMoving();ShowFrame(_currentDir,_currentFrame);
   GameLog.I($"[WardrobeMap] model={model} default=true worker_bypassed=true version={version}");return;
  }
  // The outfit is already displayed, so any pending load is cancelled and the target re-pointed. A
  // bypass call refreshes degraded slices; otherwise full direction prewarm is resumed when it is
  // not lazy and not already running.
  if(_componentModel==model && (_componentJson==json||_componentCanonical==canonical) && _componentPlayback is not null && _componentGarmentScope==curGarmentScope && _componentMountScope==curMountScope)
  {
   CancelPendingWardrobeLoad();ClearPendingSwapRetry();_targetComponentModel=model;_targetComponentJson=json;_targetComponentCanonical=canonical;_targetGarmentScope=curGarmentScope;_targetMountScope=curMountScope;
   if(bypassRetryBackoff && _preparedDegradedSlices.Count>0 && HasComponents)RefreshDegradedComponents();
   else if(!_lazyDirectionPrewarm && !_preparingAllMapDirections && _componentMapActions.Length>0 && _componentSelection is not null){if(_wardrobeLoadCts is null)ResetWardrobeLoadToken();EnsureMapDirectionsPrepared(model,new Dictionary<string,string>(_componentSelection,StringComparer.Ordinal),_componentMapActions,_componentVersion,_componentLoadToken);}
   return;
  }
  // A fresh pending token and version are taken. Any older call's checks after its awaits then see
  // a mismatch and return. The target is set before awaiting so repeated identical requests hit
  // the early return above. The finally block releases the owned token source.
  var pendingCt=ResetPendingWardrobeToken(out var ownedPendingCts);
  int pendingVersion=++_pendingComponentVersion;
  _targetComponentModel=model;_targetComponentJson=json;_targetComponentCanonical=canonical;_targetGarmentScope=curGarmentScope;_targetMountScope=curMountScope;
  try
  {
   // A null JSON becomes an empty selection. This snapshot is passed to every later staging and
   // prewarm call.
   var selectionSnapshot=JsonSerializer.Deserialize<Dictionary<string,string>>(json??"{}");
   var actions=await OfficialComponentRuntime.ActionsAsync(model,selectionSnapshot,"map",CosmeticOwner,false,CosmeticOwner,pendingCt);
   // Each await is followed by this triple check (instance alive, token not cancelled, version
   // current) before any state is touched.
   if(!IsInstanceValid(this)||pendingCt.IsCancellationRequested||pendingVersion!=_pendingComponentVersion)return;
   bool hasFlight=actions.Any(action=>action.Id=="fly_stand");
   // Stage the complete front bundle before making it visible; the commit happens on the main thread.
   var stagedPrepared=new Dictionary<(string,int),WasReader.ComponentPlayback>(4);var stagedDegraded=new HashSet<(string,int)>();
   // The round cap is at least 3, else total directions plus one. For example, two actions with 8
   // directions each allow 17 rounds. A round ends the loop when no slices are required, all of
   // them are staged, or it staged nothing new. A false result from staging aborts the whole
   // apply.
   for(int maxRounds=Math.Max(3,actions.Sum(a=>a.Directions.Length)+1),round=0;round<maxRounds;round++)
   {
    var roundSlices=BuildRequiredFrontSlices(actions,hasFlight);
    if(roundSlices.Length==0)break;
    if(roundSlices.All(slice=>stagedPrepared.ContainsKey((slice.Action,slice.Dir))))break;
    int beforeCount=stagedPrepared.Count;
    if(!await StageFrontSlicesAsync(model,selectionSnapshot,roundSlices,stagedPrepared,stagedDegraded,pendingVersion,pendingCt))return;
    if(stagedPrepared.Count==beforeCount)break;
   }
   if(!IsInstanceValid(this)||pendingCt.IsCancellationRequested||pendingVersion!=_pendingComponentVersion)return;
   var missing=BuildRequiredFrontSlices(actions,hasFlight);
   var activeInfo=ResolveRequiredSlice(actions);
   // degradedRequired means some required slice did not stage. activePresentationIssue means the
   // action to display exists but its slice is not staged.
   bool degradedRequired=missing.Any(slice=>!stagedPrepared.ContainsKey((slice.Action,slice.Dir)));
   bool activePresentationIssue=activeInfo.Item3 is not null && !stagedPrepared.ContainsKey((activeInfo.Action,activeInfo.Direction));
   // A resource failure is not a garment layout change: stage the missing slices once more.
   if(degradedRequired || activePresentationIssue)
   {
    var degradedMissing=missing.ToList();
    // The active slice is appended when missing from the list, so the second staging pass covers
    // what must be shown.
    if(activePresentationIssue && !degradedMissing.Any(slice=>slice.Action==activeInfo.Action && slice.Dir==activeInfo.Direction))degradedMissing.Add((activeInfo.Action!,activeInfo.Direction,true));
    if(!await StageFrontSlicesAsync(model,selectionSnapshot,degradedMissing.ToArray(),stagedPrepared,stagedDegraded,pendingVersion,pendingCt))return;
    if(!IsInstanceValid(this)||pendingCt.IsCancellationRequested||pendingVersion!=_pendingComponentVersion)return;
    // Re-resolved because movement, flight and facing are read live and may have changed during
    // the await.
    activeInfo=ResolveRequiredSlice(actions);
   }
   // Without a staged active slice, a displayed outfit of the same model is kept and the target is
   // reset to it. The failed request therefore no longer matches the target check above. With
   // nothing displayed, the throw routes to the failure handling in the catch.
   if(activeInfo.Item3 is null || !stagedPrepared.TryGetValue((activeInfo.Action,activeInfo.Direction),out var preparedPlayback))
   {
    // An already-visible cloth body is not wiped for a background resource failure.
    if(_componentPlayback is not null && _componentSelection is not null && _componentModel==model)
    {
     _targetComponentModel=_componentModel;_targetComponentJson=_componentJson;_targetComponentCanonical=_componentCanonical;_targetGarmentScope=_componentGarmentScope;_targetMountScope=_componentMountScope;ClearPendingSwapRetry();
     GameLog.W($"[WardrobeMap] commit_aborted_keep_current model={model} action={activeInfo.Action} direction={activeInfo.Direction}");
     return;
    }
    throw new InvalidOperationException($"required_slice_not_ready:{model}:{activeInfo.Action}:{activeInfo.Direction}");
   }
   // The new load token and version make any prewarm started for the previous outfit stop at its
   // next check.
   var preparationToken=ResetWardrobeLoadToken();
   int version=++_componentVersion;
   // Swapping clothes must not restart the action nor reset the body to a generic frame.
   bool preserveLoadedPlayback=_componentModel==model;
   var previousPlayback=preserveLoadedPlayback?_componentPlayback:null;
   var previousLoadedAction=preserveLoadedPlayback?_componentLoadedAction:null;

   // Old shadow and view sprites are detached and queued for freeing before their maps are
   // cleared.
   foreach(var shadow in _componentShadows.Values){shadow.GetParent()?.RemoveChild(shadow);shadow.QueueFree();}
   _componentShadows.Clear();_componentShadowStates.Clear();
   foreach(var view in _componentViews.Values){view.Sprite.GetParent()?.RemoveChild(view.Sprite);view.Sprite.QueueFree();}
   _componentViews.Clear();_wardrobeSprite=null;_componentBodyFrame=null;_componentFeet.Clear();
   _preparingAllMapDirections=false;_switchingWardrobe=false;
   _componentModel=model;_componentJson=json;_componentCanonical=canonical;_componentSelection=selectionSnapshot;_componentGarmentScope=curGarmentScope;_componentMountScope=curMountScope;_componentMapActions=actions;_componentHasFlight=hasFlight;
   // Prepared caches are rebuilt solely from this load's staged slices. Degraded ones get a retry
   // time of now plus SliceRetryBackoffMs.
   _preparedComponents.Clear();_preparedDegradedSlices.Clear();_loadingSlices.Clear();_sliceRetryAfterTicks.Clear();
   foreach(var prepared in stagedPrepared)_preparedComponents[prepared.Key]=prepared.Value;
   long retryAfter=Environment.TickCount64+SliceRetryBackoffMs;
   foreach(var degradedSlice in stagedDegraded){_preparedDegradedSlices.Add(degradedSlice);_sliceRetryAfterTicks[degradedSlice]=retryAfter;}
   var next=preparedPlayback.ContinueFrom(previousLoadedAction==activeInfo.Action?previousPlayback:null);
   ActivatePreparedPlayback(activeInfo.Action,activeInfo.Direction,version,next);
   // A zero-delta tick builds the first frame now, so the body frame below is populated for the
   // name label. The label is fed the frame offset negated.
   TickComponents(0);
   var liveBodyFrame=_componentBodyFrame;
   if(liveBodyFrame is not null)RefreshNameLabelPosition(new WasReader.FrameData{X=-liveBodyFrame.X,Y=-liveBodyFrame.Y,Width=liveBodyFrame.Width,Height=liveBodyFrame.Height});
   ClearPendingSwapRetry();
   GameLog.I($"[WardrobeMap] component_ready model={_componentModel} action={activeInfo.Action} direction={activeInfo.Direction} reads={OfficialComponentRuntime.Sources.ReadCount} decoded={OfficialComponentRuntime.Sources.DecodeCount}");
   // Non-lazy mode immediately prewarms every other direction, using a copied selection under
   // ordinal comparison.
   if(!_lazyDirectionPrewarm)EnsureMapDirectionsPrepared(model,new Dictionary<string,string>(selectionSnapshot,StringComparer.Ordinal),actions,version,preparationToken);
  } 
  catch(OperationCanceledException){} 
  catch(Exception ex)
  {
   // Only the call that is still current changes state. The error is logged regardless.
   if(IsInstanceValid(this)&&!pendingCt.IsCancellationRequested&&pendingVersion==_pendingComponentVersion)
   {
    _switchingWardrobe=false;
    bool resourceFailure=OfficialComponentRuntime.IsResourceDownloadFailure(ex);
    // A transient error counts only while fewer than 4 attempts have been made. From the fifth
    // failure on it is handled as final.
    bool transient=IsTransientWardrobeSwapError(ex)&&_retryPendingAttempt<4;
    // The download-fallback notice goes out only for a final resource failure on the cosmetic
    // owner.
    if(resourceFailure&&!transient&&CosmeticOwner)OfficialComponentRuntime.NotifyResourceDownloadFallback(ex.Message);
    if(_componentPlayback is not null && _componentSelection is not null && _componentModel==model)
    {
     _targetComponentModel=_componentModel;_targetComponentJson=_componentJson;_targetComponentCanonical=_componentCanonical;_targetGarmentScope=_componentGarmentScope;_targetMountScope=_componentMountScope;
    }
    else
    {
    // With no same-model outfit on screen, the default body is shown. A final resource failure
    // records "{}" as the outfit; any other failure records null, which matches no later request.
    CancelDisplayedWardrobeLoad();_componentVersion++;ClearComponents(true);
    _componentModel=model;_componentJson=resourceFailure&&!transient?"{}":null;_componentCanonical=_componentJson is null?null:OfficialComponentRuntime.CanonicalizeOutfitJson(_componentJson);_componentGarmentScope=curGarmentScope;_componentMountScope=curMountScope;_targetComponentModel=model;_targetComponentJson=_componentJson;_targetComponentCanonical=_componentCanonical;_targetGarmentScope=curGarmentScope;_targetMountScope=curMountScope;
    _bodyRoot.Visible=true;_weaponRoot.Visible=true;if(!_body.HasLayers)LoadWas();
    }
    if(transient)
    {
     // The delay index is clamped to the last table entry, and an official CDN timeout waits at
     // least 5500 ms.
     long delay=WardrobeSwapRetryDelaysMs[Math.Min(_retryPendingAttempt,WardrobeSwapRetryDelaysMs.Length-1)];
     if(HasOfficialCdnTimeout(ex)) delay=Math.Max(delay,5500);
     _retryPendingModel=model;_retryPendingJson=json;_retryPendingCanonical=canonical;_retryPendingGarmentScope=curGarmentScope;_retryPendingMountScope=curMountScope;_retryPendingAttempt++;_retryPendingAtTicks=Environment.TickCount64+delay;
     GameLog.W($"[WardrobeMap] schedule_retry model={model} attempt={_retryPendingAttempt}/{4} delay_ms={delay} reason={ex.Message}");
    }
    else ClearPendingSwapRetry();
   }
   GameLog.E("[WardrobeMap] descriptor failed model="+model+" reason="+ex.Message);
  }
  finally{ReleasePendingWardrobeToken(ownedPendingCts);}
 }
 /// <summary>
 /// The "fly_" prefix is applied only when flying and the outfit offers flight; for example, flying
 /// while moving gives "fly_walk".
 /// </summary>
 string ComponentAction()=>(_flying&&_componentHasFlight?"fly_":"")+(_moving?"walk":"stand");
 // The slice for the current action and facing, read after the awaits: the flight/move action if offered, else the first action with directions; the facing is kept when that action has it. Choice is null when no action has directions.
 (string Action,int Direction,OfficialWardrobeLibrary.ActionChoice? Choice) ResolveRequiredSlice(OfficialWardrobeLibrary.ActionChoice[] actions)
 {
  bool hasFlight=actions.Any(action=>action.Id=="fly_stand");
  string desired=(_flying&&hasFlight?"fly_":"")+(_moving?"walk":"stand");
  var choice=actions.FirstOrDefault(action=>action.Id==desired&&action.Directions.Length!=0)??actions.FirstOrDefault(action=>action.Directions.Length!=0);
  if(choice is null)return (desired,_currentDir,null);
  // For example, facing 3 with offered directions [0,2,4,6] falls back to 0.
  return (choice.Id,choice.Directions.Contains(_currentDir)?_currentDir:choice.Directions[0],choice);
 }
 /// <summary>
 /// The flag is set before starting so overlapping requests are skipped. It is cleared in
 /// PrepareComponentDirections' finally only while the version is unchanged.
 /// </summary>
 void EnsureMapDirectionsPrepared(string model,Dictionary<string,string> selection,OfficialWardrobeLibrary.ActionChoice[] actions,int version,CancellationToken ct)
 {
  if(_lazyDirectionPrewarm||_preparingAllMapDirections||actions is null||actions.Length==0||ct.IsCancellationRequested||version!=_componentVersion)return;
  _preparingAllMapDirections=true;
  PrepareComponentDirections(model,selection,actions,version,ct);
 }
 /// <summary>
 /// Being async void, it catches every exception itself; cancellation is silent and other errors
 /// are logged.
 /// </summary>
 async void PrepareComponentDirections(string model,Dictionary<string,string> selection,OfficialWardrobeLibrary.ActionChoice[] actions,int version,CancellationToken ct)
 {
  try{
   string priorityAction=ComponentAction();
   string pairAction=(_flying&&_componentHasFlight?"fly_":"")+(_moving?"stand":"walk");
   int focusDir=_currentDir;
   // The ordering is current action, then its walk/stand pair, then locomotion actions, then the
   // rest. OrderBy is stable, so ties keep their input order.
   var orderedActions=actions.OrderBy(a=>a.Id==priorityAction?0:a.Id==pairAction?1:IsOverworldLocomotionAction(a.Id)?2:3).ToArray();
   // Within each action, directions nearest the current facing on the ring come first. Absent and
   // degraded slices are both included.
   var missingSlices=orderedActions.SelectMany(action=>action.Directions
    .OrderBy(dir=>DirectionRingDistance(focusDir,dir))
    .Select(direction=>(action:action.Id,direction,front:true)))
    .Where(slice=>!_preparedComponents.ContainsKey((slice.action,slice.direction))||_preparedDegradedSlices.Contains((slice.action,slice.direction)))
    .ToArray();
   if(missingSlices.Length==0)return;
   // Batches limit the number of concurrently prepared bundles.
   for(int offset=0;offset<missingSlices.Length;offset+=4)
   {
    if(!IsInstanceValid(this)||ct.IsCancellationRequested||version!=_componentVersion||_lazyDirectionPrewarm)return;
    // The last batch may be short; for example, 10 slices run as 4, 4 and 2.
    int batchSize=Math.Min(4,missingSlices.Length-offset);
    var batch=new (string Action,int Direction,bool Front)[batchSize];
    Array.Copy(missingSlices,offset,batch,0,batchSize);
    // The list is filtered again because earlier batches or an apply may have filled slices
    // meanwhile.
    var neededBatch=batch.Where(s=>!_preparedComponents.ContainsKey((s.Action,s.Direction))||_preparedDegradedSlices.Contains((s.Action,s.Direction))).ToArray();
    if(neededBatch.Length==0)continue;
    var descriptors=await OfficialComponentRuntime.DescribeBundleAsync(model,selection,"map",neededBatch,CosmeticOwner,false,false,ct);
    if(!IsInstanceValid(this)||ct.IsCancellationRequested||version!=_componentVersion||_lazyDirectionPrewarm)return;
    // Source ids are de-duplicated across the whole batch, so each source is prepared once and
    // shared by the slices that use it.
    var preparedBySha=await OfficialComponentRuntime.PrepareSourcesByShaAsync(descriptors.Values.SelectMany(d=>d.GetProperty("Sources").EnumerateArray()).Select(s=>s.GetProperty("Id").GetString()).Where(sha=>!string.IsNullOrEmpty(sha)).Distinct(StringComparer.Ordinal).ToArray(),false,ct);
    if(!IsInstanceValid(this)||ct.IsCancellationRequested||version!=_componentVersion||_lazyDirectionPrewarm)return;
    foreach(var slice in neededBatch)
    {
     if(!IsInstanceValid(this)||ct.IsCancellationRequested||version!=_componentVersion||_lazyDirectionPrewarm)return;
     var sliceKey=(slice.Action,slice.Direction);
     // Only resolve genuinely absent or degraded slices.
     if(_preparedComponents.ContainsKey(sliceKey)&&!_preparedDegradedSlices.Contains(sliceKey))continue;
     if(!descriptors.TryGetValue(slice,out var descriptor))continue;
     // A slice with temporarily unavailable parts is never cached as the complete
     // direction; it stays retryable until every part can be loaded.
     bool degraded=OfficialComponentRuntime.HasTransientUnavailableParts(descriptor);
     // An existing playback that is still degraded is kept; only its retry time is pushed back.
     if(_preparedComponents.ContainsKey(sliceKey)&&degraded)
     {
      _sliceRetryAfterTicks[sliceKey]=Environment.TickCount64+SliceRetryBackoffMs;
      continue;
     }
     // Each slice's sources are mapped to the clips prepared above for the batch.
     var sources=descriptor.GetProperty("Sources");var clipsBySha=sources.EnumerateArray().Select(s=>s.GetProperty("Id").GetString()).Where(sha=>!string.IsNullOrEmpty(sha)).Distinct(StringComparer.Ordinal).ToDictionary(sha=>sha,sha=>preparedBySha[sha],StringComparer.Ordinal);
     var playback=new WasReader.ComponentPlayback(descriptor,OfficialComponentRuntime.Sources,null,clipsBySha);
     if(IsOverworldLocomotionAction(slice.Action))
     {
      // Locomotion slices prewarm all frames on the thread pool. After the await, the same
      // staleness and already-prepared checks repeat before any textures are kept.
      var textures=await Task.Run(()=>playback.PrewarmAllFrames(ct,48),ct);
      if(!IsInstanceValid(this)||ct.IsCancellationRequested||version!=_componentVersion||_lazyDirectionPrewarm)return;
      if(_preparedComponents.ContainsKey(sliceKey)&&!_preparedDegradedSlices.Contains(sliceKey))continue;
      if(_preparedComponents.ContainsKey(sliceKey)&&degraded)
      {
       _sliceRetryAfterTicks[sliceKey]=Environment.TickCount64+SliceRetryBackoffMs;
       continue;
      }
      foreach(var texture in textures)OfficialComponentTextures.Keep(texture);
     }
     else
     {
      // Other actions keep only the non-empty textures of their first frame.
      foreach(var part in playback.Sample(0))if(part.Frame.Width>0&&part.Frame.Height>0)OfficialComponentTextures.Keep(part.Frame);
     }
     _preparedComponents[sliceKey]=playback;
     // Keep the incomplete direction retryable, but do not mistake the warm cache for a valid result.
     if(degraded)
     {
      _preparedDegradedSlices.Add(sliceKey);
      _sliceRetryAfterTicks[sliceKey]=Environment.TickCount64+SliceRetryBackoffMs;
     }
     else
     {
      _preparedDegradedSlices.Remove(sliceKey);
      _sliceRetryAfterTicks.Remove(sliceKey);
      // When the now-complete slice is the one on screen, it is swapped in while continuing the
      // current playback's timing.
      if(_componentPlayback is not null&&_componentLoadedAction==slice.Action&&_componentLoadedDirection==slice.Direction)
      {
       var current=playback.ContinueFrom(_componentPlayback);
       ActivatePreparedPlayback(slice.Action,slice.Direction,version,current);
       TickComponents(0);
      }
     }
     // Yielding one process frame per slice spreads the work across frames while inside the tree.
     if(IsInsideTree()){await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);if(!IsInstanceValid(this)||ct.IsCancellationRequested||version!=_componentVersion||_lazyDirectionPrewarm)return;}
    }
   }
  }catch(OperationCanceledException){}catch(Exception ex){GameLog.E("[WardrobeMap] prepare directions reason="+ex.Message);}
  finally{if(IsInstanceValid(this)&&version==_componentVersion)_preparingAllMapDirections=false;}
 }
 /// <summary>
 /// Commits a playback as both current and loaded and stores it in the prepared cache. The default
 /// body root is hidden, and the weapon root is shown only when the playback uses the equipped
 /// weapon. The weapon root is moved to the last child so it draws above the components. Map
 /// effects are reloaded only when the version changes, so switching direction within one outfit
 /// keeps them.
 /// </summary>
 void ActivatePreparedPlayback(string action,int direction,int version,WasReader.ComponentPlayback next)
 {
  // Sampling frame 0 first gives the playback a current frame before the head-top cache is primed
  // from it.
  next.Sample(0);
  _componentPlayback=next;_componentAction=action;_componentDirection=direction;
  _componentLoadedAction=action;_componentLoadedDirection=direction;
  _preparedComponents[(action,direction)]=next;
  PrimeComponentBubbleHeadTopCache(action,next);
  if(!_preparedDegradedSlices.Contains((action,direction)))_sliceRetryAfterTicks.Remove((action,direction));
  _bodyRoot.Visible=false;
  _weaponRoot.Visible=next.UsesEquippedWeapon;
  MoveChild(_weaponRoot,GetChildCount()-1);
  if(_mapEffectsVersion!=version)
  {
   ClearMapEffects();
   _mapEffectsVersion=version;
   if(next.TryGetMapEffects(out var lowLayers,out var highLayers))LoadMapEffectsAsync(lowLayers,highLayers,version);
  }
 }
}
