using System.Text;
using System.Text.Json;

/// <summary>
/// 通用物品 (非装备 · 如回血包) 的恢复说明 —— 与装备 effect_desc 形态完全对齐
/// (#G公式译文#W · 装备同款) · 复用 ItemEffectDesc 的 grade 占位译文 · 不另造样式。
/// PM 05-26 (C)：恢复数值无独立显示 config · 由服务端 计算公式.json 编译进 item json
/// (BuildPanelHp* / BuildBuffHp* · Python 解 arglist) · db item_def hp_formula/mp_formula/
/// hurt_formula 列是稀疏(不含 hp_recover) · 故客户端先试 formula · 再回落 recover 常量。
/// 商店 tooltip(含零钱包)与背包详情共用 · formula/数值缺失则返空(调用方跳该行)。
/// </summary>
public static class ItemHealDesc
{
    /// <summary>
    /// Rows appear only for values that are present. When nothing applies, the result is an empty
    /// string.
    /// </summary>
    public static string Build(Lordemex.SharedLogic.Character.Data.ItemData it)
    {
        var sb = new StringBuilder();
        Line(sb, "气血恢复", it.HpFormula, it.HpRecover);
        Line(sb, "魔法恢复", it.MpFormula, it.MpRecover);
        Line(sb, "伤势恢复", it.HurtFormula, it.HurtRecover);
        // PM 2026-05-27 · 口袋寿丹 pet_dan 元数据暴露 召唤兽寿命 · Lua 算法 上限 pet_life 5+grade*2 中毒 -2
        if (!string.IsNullOrEmpty(it.PetLifeFormula))
        {
            sb.Append("#G召唤兽寿命: ").Append(Translate(it.PetLifeFormula));
            // The poison note is appended only for a positive value.
            if (it.PetLifePoison > 0) sb.Append(" (中毒").Append(it.PetLifePoison).Append(')');
            sb.Append("#W\n");
        }
        // PM 2026-05-27 · 口袋愤怒丹 pet_anger_dan 元数据暴露 愤怒恢复 · 服务端装载时已 evaluate 算好 formula · 输出数字串 string (e.g. "40")
        if (!string.IsNullOrEmpty(it.RageFormula))
            sb.Append("#G愤怒恢复: ").Append(Translate(it.RageFormula)).Append("#W\n");
        return sb.ToString();
    }

    /// <summary>
    /// A non-empty formula takes precedence over the flat value, and the flat value is then
    /// ignored.
    /// </summary>
    private static void Line(StringBuilder sb, string label, string formula, JsonElement flat)
    {
        if (!string.IsNullOrEmpty(formula))
        {
            sb.Append("#G").Append(label).Append(": ").Append(Translate(formula)).Append("#W\n");
            return;
        }
        // The flat value is shown only when it is a JSON integer that fits in int and is above
        // zero. Missing values, decimals, zero and negatives yield no row.
        if (flat.ValueKind == JsonValueKind.Number && flat.TryGetInt32(out int v) && v > 0)
            sb.Append("#G").Append(label).Append(": ").Append(v).Append("#W\n");
    }

    /// <summary>
    /// Every occurrence is replaced. For example, "10+grade*2" becomes "10+品质×2".
    /// </summary>
    private static string Translate(string f) => f.Replace("grade", "品质").Replace("*", "×");
}
