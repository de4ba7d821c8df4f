/*
 * Wraps the character service's stat-point allocation, allocation preview, level-up and rename
 * calls as methods that return an (Ok, Reason) pair instead of throwing. The service comes from
 * the constructor argument or the service locator. Each of the three changing calls raises IsBusy
 * for as long as it runs and clears it in finally, so the UI can block repeat clicks. Their
 * exceptions are logged and turned into a fixed failure reason. The preview call is passed
 * straight through, so its failures reach the caller.
 */
using System;
using System.Threading.Tasks;
using DORSAREN.Client.Services;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 角色状态 VM (2026-05-21): BP 加点 / 改名 / 升级.
/// </summary>
public class CharacterStatusViewModel : ViewModelBase
{
    private readonly ICharacterService _charSvc;
    private readonly ClientStore _store;

    /// <summary>busy 防双击</summary>
    public ReactiveProperty<bool> IsBusy { get; } = new(false);

    public CharacterStatusViewModel(
        ICharacterService charSvc = null,
        ClientStore store = null)
    {
        // The explicit argument wins, then the locator; if both give null, construction throws
        // InvalidOperationException, so no later call can meet a null service.
        _charSvc = charSvc
            ?? ServiceLocator.Get<ICharacterService>()
            ?? throw new InvalidOperationException("[CharacterStatusViewModel] ICharacterService 沿 ServiceLocator 0 注册");
        _store = store ?? ClientStore.Instance;
        GameLog.D($"[CharacterStatusViewModel] ctor · charSvc={_charSvc.GetType().Name}");
    }

    /// <summary>加点: 同时加 5 项</summary>
    public async Task<(bool Ok, string Reason)> TryAddAttrAsync(int con, int man, int str, int end, int agi)
    {
        // Only the total is checked: (2,0,1,0,0) gives 3 and goes to the service, while all zeros,
        // or values whose sum is zero or less, return success without any call.
        int sum = con + man + str + end + agi;
        if (sum <= 0) return (true, ""); // 无点可加, 视为静默成功
        try
        {
            IsBusy.Value = true;
            GameLog.D($"[CharacterStatusViewModel] TryAddAttrAsync · con={con} man={man} str={str} end={end} agi={agi} total={sum}");
            // The five values are forwarded unchanged and are not checked one by one.
            await _charSvc.AddAttrAsync(con, man, str, end, agi);
            return (true, "");
        }
        catch (Exception ex)
        {
            GameLog.E($"[CharacterStatusViewModel·TryAddAttr·EX] {ex.GetType().Name} · {ex.Message}");
            // The reason is fixed text; the exception's type and message reach only the log.
            return (false, "加点失败");
        }
        finally { IsBusy.Value = false; }
    }

    /// <summary>预览 BP 加点</summary>
    public Task<PreviewCharacterAttrResponseDto> TryPreviewAttrAsync(
        long characterId, int con, int man, int str, int end, int agi, long requestSeq)
    {
        // There is no busy flag and no catch here, so a failing service call faults the returned
        // task; requestSeq is forwarded unchanged.
        return _charSvc.PreviewAttrAsync(characterId, con, man, str, end, agi, requestSeq);
    }

    /// <summary>升级</summary>
    public async Task<(bool Ok, string Reason)> TryLevelUpAsync()
    {
        try
        {
            IsBusy.Value = true;
            GameLog.D("[CharacterStatusViewModel] TryLevelUpAsync");
            await _charSvc.LevelUpAsync();
            return (true, "");
        }
        catch (Exception ex)
        {
            GameLog.E($"[CharacterStatusViewModel·TryLevelUp·EX] {ex.GetType().Name} · {ex.Message}");
            return (false, "升级失败");
        }
        finally { IsBusy.Value = false; }
    }

    /// <summary>改名</summary>
    public async Task<(bool Ok, string Reason)> TryRenameAsync(string newName)
    {
        // A blank or whitespace-only name is rejected before IsBusy is touched; otherwise the name
        // is trimmed, so " abc " is sent as "abc".
        if (string.IsNullOrWhiteSpace(newName)) return (false, "名为空");
        try
        {
            IsBusy.Value = true;
            GameLog.D($"[CharacterStatusViewModel] TryRenameAsync newName={newName}");
            await _charSvc.RenameAsync(newName.Trim());
            return (true, "");
        }
        catch (Exception ex)
        {
            GameLog.E($"[CharacterStatusViewModel·TryRename·EX] {ex.GetType().Name} · {ex.Message}");
            return (false, "改名失败");
        }
        finally { IsBusy.Value = false; }
    }
}
