using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Client.Services;
using DORSAREN.Data;
using DORSAREN.Net;
using DORSAREN.Settings;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.Contracts.Requests.Game;
using Lordemex.SharedLogic.Models;
using Lordemex.SharedLogic.Network.Dto.Game;
using static DORSAREN.Client.Services.ServiceLocator;

// First-commit version of TestEntryPanel.PetMgmt.cs's item search: it calls ICharacterService.SearchItemsAsync,
// GiftItemSource.GetForgePreview and UpdateStatus, which exist nowhere. The kept OnGenSearch calls RefreshGenList
// (TestEntryPanel.AccountOps.cs). Kept out of the build (see README).
public partial class TestEntryPanel
{
    private async void OnGenSearch()
    {
        var q = _genSearch?.GetValue()?.Trim() ?? "";
        GameLog.D($"[F2·通用道具生成器] 搜索: {q}");
        var resp = await ServiceLocator.Get<ICharacterService>().SearchItemsAsync(q);
        // Cleared only after the search returns, so the old list stays visible while the request
        // is in flight.
        _genDropdown.Clear(); _genIds.Clear();
        if (resp is not null && resp.Success && resp.Entries.Count > 0)
        {
            // 候选=可发道具
            foreach (var e in resp.Entries)
                if (GiftItemSource.GetForgePreview((int)e.Id) != null)
                {
                    _genDropdown.AddItem(e.Name); _genIds.Add((int)e.Id);
                }
            _genDropdown.Commit(0);
        }
        // With no candidates the previous field editors are left as they were.
        if (_genIds.Count > 0) OnGenSelect();    // 有结果 → 自动选首项(查字段表)
        UpdateStatus();
    }
}
