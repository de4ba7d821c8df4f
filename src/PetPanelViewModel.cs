/*
 * Wraps static PetOpsClient calls to list, grant, activate and release pets. Each call returns a
 * tuple with a success flag and an error message instead of letting exceptions reach the view.
 * Grant, activate and release set IsBusy for their duration and clear it in finally, while listing
 * leaves IsBusy alone. The view model keeps no pet state of its own, so callers hold on to the
 * results.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORSAREN.Net;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Game;
using Godot;

/// <summary>
/// 灵兽面板 ViewModel
/// 丈：
///   此 VM 管 灵兽列表 / 获得 / 出战切换 / 放生
///   数据源：PetOpsClient
/// </summary>
public class PetPanelViewModel : ViewModelBase
{
    /// <summary>忙碌状态 · view 订阅 显 busy 样</summary>
    public ReactiveProperty<bool> IsBusy { get; } = new ReactiveProperty<bool>(false);

    /// <summary>
    /// No dependencies are taken; every operation goes through static PetOpsClient methods.
    /// </summary>
    public PetPanelViewModel()
    {
        GameLog.D("[PetPanelViewModel] ctor");
    }

    /// <summary>
    /// 宠物列表 · 调 PetOpsClient.ListPetsAsync
    /// charId ≤ 0 时返空列表
    /// </summary>
    public async Task<(bool ok, List<PetListItemDto> pets, string message)> TryListPetsAsync(
        long charId)
    {
        // A non-positive charId is answered locally with success and an empty list, so no request
        // is made for a missing character.
        if (charId <= 0)
        {
            GameLog.D("[PetPanelViewModel] TryListPetsAsync · 0 charId · 返空");
            return (true, new List<PetListItemDto>(), "");
        }

        try
        {
            GameLog.D($"[PetPanelViewModel] TryListPetsAsync charId={charId}");
            // 只取缩略
            var pets = await PetOpsClient.ListPetsAsync(charId, includeStorage: false);
            // A null response becomes an empty list, and the catch below also returns an empty
            // list, so callers can iterate pets without a null check.
            return (true, pets ?? new List<PetListItemDto>(), "");
        }
        catch (Exception e)
        {
            GameLog.E($"[PetPanelViewModel·TryListPets·EX] {e.GetType().Name} · {e.Message}");
            return (false, new List<PetListItemDto>(), e.Message);
        }
    }

    /// <summary>
    /// 获得宠物 · 调 PetOpsClient.GrantPetAsync · 返 newPetId
    /// setActive=true 则设为出战
    /// </summary>
    public async Task<(bool ok, long newPetId, string message)> TryGrantPetAsync(
        string name, long charId, string petKind,
        bool fullAptitude, bool fullSkills, bool fullGrowth, bool magicBuild, bool setActive,
        bool advanced = false)
    {
        try
        {
            // Set inside the try so the finally clears IsBusy whether the grant succeeds or
            // throws.
            IsBusy.Value = true;
            GameLog.D($"[PetPanelViewModel] TryGrantPetAsync name={name} char={charId} kind={petKind} aptitude={fullAptitude} skills={fullSkills} growth={fullGrowth} magic={magicBuild} advanced={advanced}");

            long newPetId = await PetOpsClient.GrantPetAsync(
                name, charId, petKind, fullAptitude, fullSkills, fullGrowth, magicBuild, setActive, advanced);
            return (true, newPetId, "");
        }
        catch (Exception e)
        {
            GameLog.E($"[PetPanelViewModel·TryGrantPet·EX] {e.GetType().Name} · {e.Message}");
            // On failure newPetId is 0 and the message carries the exception text.
            return (false, 0, e.Message);
        }
        finally { IsBusy.Value = false; }
    }

    /// <summary>
    /// 出战 / 休息切换 · 调 PetOpsClient.SetActivePetAsync
    /// toActive=true 出战 · false 休息
    /// </summary>
    public async Task<(bool ok, string message)> TrySetActivePetAsync(long petId, long charId, bool toActive)
    {
        try
        {
            IsBusy.Value = true;
            GameLog.D($"[PetPanelViewModel] TrySetActivePetAsync pet={petId} char={charId} → {(toActive ? "出战" : "休息")}");

            // toActive is passed straight through; both directions use this one call.
            await PetOpsClient.SetActivePetAsync(petId, charId, toActive);
            return (true, "");
        }
        catch (Exception e)
        {
            GameLog.E($"[PetPanelViewModel·TrySetActivePet·EX] {e.GetType().Name} · {e.Message}");
            return (false, e.Message);
        }
        finally { IsBusy.Value = false; }
    }

    /// <summary>
    /// 放生 · 调 PetOpsClient.ReleasePetAsync
    /// </summary>
    public async Task<(bool ok, string message)> TryReleasePetAsync(long petId)
    {
        try
        {
            IsBusy.Value = true;
            GameLog.D($"[PetPanelViewModel] TryReleasePetAsync pet={petId}");

            // No charId is sent for release; only the pet Id names the target.
            await PetOpsClient.ReleasePetAsync(petId);
            return (true, "");
        }
        catch (Exception e)
        {
            GameLog.E($"[PetPanelViewModel·TryReleasePet·EX] {e.GetType().Name} · {e.Message}");
            return (false, e.Message);
        }
        finally { IsBusy.Value = false; }
    }
}
