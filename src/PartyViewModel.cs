/*
 * Wraps the character service's party-member swap for a view: the call is awaited, IsBusy marks
 * its duration, and a failure is returned as a message instead of thrown.
 */
using System;
using System.Threading.Tasks;
using Godot;
using DORSAREN.Client.Services;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 编队 ViewModel
/// 丈：
///   此 VM 管「队员换位」
///   换位走 ICharacterService.SwapPartyMembersAsync
///   服务从 ServiceLocator 取（可由构造注入）
/// </summary>
public class PartyViewModel : ViewModelBase
{
    private readonly ICharacterService _charSvc;

    /// <summary>忙碌状态 · view 订阅 显 busy 样</summary>
    public ReactiveProperty<bool> IsBusy { get; } = new ReactiveProperty<bool>(false);

    /// <summary>
    /// The service may be injected; otherwise it comes from ServiceLocator, and construction throws
    /// if neither provides one.
    /// </summary>
    public PartyViewModel(ICharacterService charSvc = null)
    {
        _charSvc = charSvc ?? ServiceLocator.Get<ICharacterService>()
            ?? throw new InvalidOperationException(
                "[PartyViewModel] ICharacterService 沿 ServiceLocator 0 注册");

        GameLog.D($"[PartyViewModel] ctor · charSvc={_charSvc.GetType().Name}");
    }

    /// <summary>
    /// 队员换位 · 调 ICharacterService.SwapPartyMembersAsync
    /// 失败时返回异常消息
    /// </summary>
    public async Task<(bool ok, string message)> TrySwapPartyMembersAsync(
        long fromId, long toId)
    {
        try
        {
            // IsBusy is set inside the try so the finally always clears it, on success or on
            // exception.
            IsBusy.Value = true;
            GameLog.D($"[PartyViewModel] TrySwapPartyMembersAsync fromId={fromId} → toId={toId}");

            await _charSvc.SwapPartyMembersAsync(fromId, toId, null);
            return (true, "");
        }
        catch (Exception e)
        {
            GameLog.E($"[PartyViewModel·TrySwap·EX] {e.GetType().Name} · {e.Message}");
            // The exception's own message goes back to the caller for display.
            return (false, e.Message);
        }
        finally { IsBusy.Value = false; }
    }
}
