/*
 * Sets the formation by name through the character service, whose bool result becomes Ok. There
 * are three failure paths: a blank name is rejected without any call, a false result gives a fixed
 * reason, and an exception gives its own message. IsBusy is set only around the service call.
 */
using System;
using System.Threading.Tasks;
using DORSAREN.Client.Services;

/// <summary>
/// 阵法选择 VM (2026-05-23 T3.4d): 设阵法 + busy.
/// </summary>
public class FormationSelectViewModel : ViewModelBase
{
    private readonly ICharacterService _charSvc;

    public ReactiveProperty<bool> IsBusy { get; } = new(false);

    public FormationSelectViewModel(ICharacterService charSvc = null)
    {
        // Same resolution as the other view models: the argument first, then the locator,
        // otherwise an exception at construction.
        _charSvc = charSvc
            ?? ServiceLocator.Get<ICharacterService>()
            ?? throw new InvalidOperationException("[FormationSelectViewModel] ICharacterService 沿 ServiceLocator 0 注册");
        GameLog.D($"[FormationSelectViewModel] ctor · charSvc={_charSvc.GetType().Name}");
    }

    /// <summary>设阵法</summary>
    public async Task<(bool Ok, string Reason)> TrySetFormationAsync(string formation)
    {
        if (string.IsNullOrWhiteSpace(formation)) return (false, "阵法名空");
        try
        {
            IsBusy.Value = true;
            GameLog.D($"[FormationSelectViewModel] TrySetFormationAsync formation={formation}");
            // The name is sent as given, without trimming, so surrounding spaces reach the
            // service.
            bool ok = await _charSvc.SetFormationAsync(formation);
            return (ok, ok ? "" : "设阵法失败");
        }
        catch (Exception ex)
        {
            GameLog.E($"[FormationSelectViewModel·TrySetFormation·EX] {ex.GetType().Name} · {ex.Message}");
            return (false, ex.Message);
        }
        finally { IsBusy.Value = false; }
    }
}
