/*
 * Turns the equipment item at a page/slot position into a target template and sub-class through
 * the character service, and reports an (Ok, Reason) pair. IsBusy is raised for the length of the
 * call and cleared in finally. On failure, the exception's own message becomes the reason.
 */
using System;
using System.Threading.Tasks;
using DORSAREN.Client.Services;

/// <summary>
/// 装备炉 VM (2026-05-23 T3.4d): 转常 (ConvertEquip).
/// </summary>
public class ForgeViewModel : ViewModelBase
{
    private readonly ICharacterService _charSvc;

    public ReactiveProperty<bool> IsBusy { get; } = new(false);

    public ForgeViewModel(ICharacterService charSvc = null)
    {
        // Construction fails with InvalidOperationException when neither the argument nor the
        // locator supplies the service.
        _charSvc = charSvc
            ?? ServiceLocator.Get<ICharacterService>()
            ?? throw new InvalidOperationException("[ForgeViewModel] ICharacterService 沿 ServiceLocator 0 注册");
        GameLog.D($"[ForgeViewModel] ctor · charSvc={_charSvc.GetType().Name}");
    }

    /// <summary>转常 (page/slot → target_id/sub_class)</summary>
    public async Task<(bool Ok, string Reason)> TryConvertEquipAsync(int page, int slot, int targetId, int subClass)
    {
        try
        {
            IsBusy.Value = true;
            GameLog.D($"[ForgeViewModel] TryConvertEquipAsync page={page} slot={slot} → tpl={targetId} sub={subClass}");
            // All four values are forwarded without range checks; the service decides whether they
            // are valid.
            await _charSvc.ConvertEquipAsync(page, slot, targetId, subClass);
            return (true, "");
        }
        catch (Exception ex)
        {
            GameLog.E($"[ForgeViewModel·TryConvertEquip·EX] {ex.GetType().Name} · {ex.Message}");
            return (false, ex.Message);
        }
        finally { IsBusy.Value = false; }
    }
}
