/*
 * Holds the pet storage screen's state: one storage page shown as a grid and the character's
 * carried pets shown as rows, plus page, status and carried-count labels. Slot and carry ids come
 * from the storage service, while names, levels and models come from a pet cache that
 * RefreshAllAsync fills. Navigation and refreshes end in Rebuild, which replaces both collections.
 * Withdraw and Store only submit to the service and clear or check state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Client.Services;
using DORSAREN.Net;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 召唤兽仓库 ViewModel
///   仓库页（GridSlots）/ 携带列表（CarriedRows）由 IPetStorageService 的快照与宠物列表缓存拼出；
///   存入 / 取出经 IPetStorageService 提交，结果经账本推送回来（面板 DependsOn 触发 RefreshAllAsync）。
/// </summary>
public class PetStorageViewModel : ViewModelBase
{
    /// <summary>仓库页上限（与扩页估价的页号上限一致）</summary>
    public const int MAX_STORAGE_PAGES = 50;

    /// <summary>
    /// A value of 0 means no character: refreshes skip fetching, Withdraw and Store refuse, and the
    /// carried list holds only padding rows.
    /// </summary>
    public ReactiveProperty<long> CharacterId { get; } = new(0L);
    /// <summary>当前仓库页 · 1 起</summary>
    public ReactiveProperty<int> CurrentPage { get; } = new(1);
    /// <summary>选中的仓库格（GridSlots 下标）· -1 未选</summary>
    public ReactiveProperty<int> SelectedSlot { get; } = new(-1);
    public ReactiveProperty<string> PageLabel { get; } = new("");
    public ReactiveProperty<string> StatusLabel { get; } = new("");
    public ReactiveProperty<string> CarriedTitle { get; } = new("");

    public ReactiveCollection<PetStorageSlotData> GridSlots { get; } = new();
    public ReactiveCollection<PetStorageCarriedRowData> CarriedRows { get; } = new();

    public int OwnedPageCount => _svc?.GetOwnedPageCount() ?? 0;
    public int MaxStoragePages => MAX_STORAGE_PAGES;

    private readonly IPetStorageService? _svc;
    /// <summary>宠物 id → 列表数据（含仓库宠）</summary>
    private readonly Dictionary<long, PetListItemDto> _pets = new();
    private long _lastLeaderId;
    /// <summary>
    /// Bumped at the start of each RefreshAllAsync, so an older refresh that finishes late discards
    /// its result.
    /// </summary>
    private int _refreshSeq;
    private bool _activated;

    public PetStorageViewModel(IPetStorageService? svc = null)
    {
        // The field stays nullable, and every use below guards against a null service.
        _svc = svc ?? ServiceLocator.Get<IPetStorageService>();
    }

    /// <summary>激活：同步主角并拉取一次数据。</summary>
    public void Activate()
    {
        if (_activated) return;
        _activated = true;
        SyncLeader();
        _ = RefreshAllAsync();
    }

    /// <summary>主角变了就跟随新主角；OpenForCharacter 指定的角色保留到主角再变。</summary>
    public void SyncLeader()
    {
        long leader = ClientStore.Instance?.Characters?.FirstOrDefault()?.Id ?? 0L;
        // Returns only when the leader is unchanged and a character is already set; for example,
        // leader 5 again with CharacterId 9 keeps 9.
        if (leader == _lastLeaderId && CharacterId.Value > 0) return;
        _lastLeaderId = leader;
        // A leader of 0 never replaces a chosen character: with CharacterId 9 it stays 9, but
        // _lastLeaderId becomes 0, so a later leader 5 does replace it.
        if (leader > 0 || CharacterId.Value <= 0) CharacterId.Value = leader;
    }

    /// <summary>拉宠物列表（含仓库宠）后重建两张列表；拉取失败时沿用旧缓存。</summary>
    public async Task RefreshAllAsync()
    {
        // Taken before the await, so any refresh started during the fetch raises _refreshSeq past
        // seq.
        int seq = ++_refreshSeq;
        long charId = CharacterId.Value;
        if (charId > 0)
        {
            var (ok, pets) = await PetOpsClient.TryListPetsAsync(charId, includeStorage: true);
            // A later refresh has started meanwhile; its result wins.
            if (seq != _refreshSeq) return;
            if (ok)
            {
                // Clearing first drops pets that are no longer listed, so the cache mirrors only
                // the latest successful fetch.
                _pets.Clear();
                foreach (var p in pets) _pets[p.Id] = p;
            }
        }
        Rebuild();
    }

    /// <summary>跳到已开通的第 page 页（1 起）。</summary>
    public void JumpTo(int page)
    {
        // With no owned pages the upper bound is still 1; with 3 owned pages, JumpTo(7) lands on
        // page 3.
        int max = Math.Max(1, OwnedPageCount);
        page = Math.Clamp(page, 1, max);
        if (page == CurrentPage.Value) return;
        CurrentPage.Value = page;
        SelectedSlot.Value = -1;
        Rebuild();
    }

    /// <summary>取出选中格的宠物到当前角色。</summary>
    public (bool ok, string msg) Withdraw()
    {
        if (_svc == null) return (false, "仓库服务未就绪");
        if (CharacterId.Value <= 0) return (false, "未识别角色");
        int slot = SelectedSlot.Value;
        if (slot < 0 || slot >= GridSlots.Count || GridSlots[slot].IsEmpty)
            return (false, "请先在左侧选择要取出的召唤兽");
        long petId = GridSlots[slot].PetId;
        _svc.Withdraw(CharacterId.Value, petId, CurrentPage.Value);
        SelectedSlot.Value = -1;
        return (true, "");
    }

    /// <summary>把当前角色携带的 petId 存入当前页。</summary>
    public (bool ok, string msg) Store(long petId)
    {
        if (_svc == null) return (false, "仓库服务未就绪");
        if (CharacterId.Value <= 0) return (false, "未识别角色");
        if (!_svc.GetCarried(CharacterId.Value).Contains(petId))
            return (false, "该召唤兽不在携带列表中");
        if (_svc.GetActive(CharacterId.Value) == petId)
            return (false, "参战中的召唤兽不能存入仓库");
        if (OwnedPageCount <= 0) return (false, "尚未开通召唤兽仓库");
        _svc.Store(CharacterId.Value, petId, CurrentPage.Value);
        return (true, "");
    }

    public PetListItemDto? GetPetAtSlot(int slotIdx)
    {
        if (slotIdx < 0 || slotIdx >= GridSlots.Count) return null;
        var s = GridSlots[slotIdx];
        return s.IsEmpty ? null : GetPetById(s.PetId);
    }

    public PetListItemDto? GetPetById(long petId)
        => petId > 0 && _pets.TryGetValue(petId, out var dto) ? dto : null;

    private void Rebuild()
    {
        int owned = OwnedPageCount;
        // Pulls the page back when fewer pages are now owned; with none owned, the page is left as
        // it is.
        if (owned > 0 && CurrentPage.Value > owned) CurrentPage.Value = owned;
        int page = CurrentPage.Value;

        var slots = new List<PetStorageSlotData>();
        // One slot per id from the service, in order; ids of 0 or below become empty slots, and no
        // service gives an empty grid.
        foreach (long id in _svc?.GetStoragePage(page) ?? Array.Empty<long>())
        {
            if (id <= 0) { slots.Add(PetStorageSlotData.Empty()); continue; }
            var p = GetPetById(id);
            // A pet missing from the cache shows as #id with level 0 and no model.
            slots.Add(new PetStorageSlotData(id, p?.Name ?? $"#{id}", p?.Level ?? 0, p?.Model ?? "", false,
                p?.IsMutated ?? false, p?.AuthCode ?? "", p?.IsAdvanced ?? false));
        }
        if (SelectedSlot.Value >= slots.Count) SelectedSlot.Value = -1;

        long charId = CharacterId.Value;
        var carried = charId > 0 && _svc != null ? _svc.GetCarried(charId) : Array.Empty<long>();
        long? active = charId > 0 ? _svc?.GetActive(charId) : null;
        var rows = new List<PetStorageCarriedRowData>();
        foreach (long id in carried)
        {
            var p = GetPetById(id);
            rows.Add(new PetStorageCarriedRowData
            {
                PetId = id,
                IsActive = active == id,
                Name = p?.Name ?? $"#{id}",
                Level = p?.Level ?? 0,
                Model = p?.Model ?? "",
            });
        }
        int limit = CarryLimit(charId);
        // Pads with empty rows up to the limit: 2 carried with a limit of 5 adds 3 rows, and more
        // carried than the limit adds none and trims nothing.
        for (int i = rows.Count; i < limit; i++) rows.Add(new PetStorageCarriedRowData { IsEmpty = true });

        int stored = slots.Count(s => !s.IsEmpty);
        PageLabel.Value = owned > 0 ? $"第 {page}/{owned} 页" : "未开通";
        StatusLabel.Value = $"本页 {stored} 只 · 仓库共 {_svc?.GetStoredCount() ?? 0} 只";
        CarriedTitle.Value = limit > 0 ? $"携带 {carried.Count}/{limit}" : $"携带 {carried.Count}";

        GridSlots.Reset(slots);
        CarriedRows.Reset(rows);
    }

    private static int CarryLimit(long charId)
    {
        var st = ClientStore.Instance?.PetStorage;
        if (st == null) return 0;
        // A per-character limit wins over the shared CarryLimit; no storage state gives 0, which
        // means no padding rows.
        if (st.CarryLimitByCharacter != null && st.CarryLimitByCharacter.TryGetValue(charId, out int n)) return n;
        return st.CarryLimit;
    }
}
