/*
 * Computes the spot where an attacking battle unit stands to strike a target. 取攻击位置 reads the
 * weapon type from the text after the first dash in the attacker's ModelKey. It takes the model
 * name from DataModel, or from ModelKey when DataModel is null. 攻击坐标调整 turns model and weapon into
 * a base offset: a fixed per-model (x, y) pair, multiplied by a weapon scale and floored. That
 * offset and both units' positions then go to BattleFormulas.两点算近战攻击坐标 for the final point.
 */
using System;
using Godot;

/// <summary>
/// 攻击方摆位：对齐后端 <c>AIBase.attackPosition</c> / <c>两点算近战攻击坐标</c> 管线
/// （基础偏移 * scale，再交给 <c>两点算近战攻击坐标</c>）。
/// </summary>
public static class BattleAttackPosition
{
    /// <summary>
    /// 对齐后端 <c>AIBase.attackPosition</c>：
    /// 先用 <c>攻击坐标调整</c> 得基础偏移，再调 <c>两点算近战攻击坐标</c>。
    /// </summary>
    public static Vector2 取攻击位置(BattleUnitEntity 攻击方, BattleUnitEntity 挨打方)
    {
        // A null DataModel falls back to ModelKey, then to an empty string; the empty string
        // reaches the default offset. A non-null empty DataModel is used as is and also reaches
        // the default.
        var model = 攻击方.DataModel ?? 攻击方.ModelKey ?? "";
        // The weapon suffix always comes from ModelKey, even when DataModel supplies the model
        // name.
        var wpType = ExtractWeaponSuffix(攻击方.ModelKey);
        var (cx, cy) = 攻击坐标调整(model, wpType);
        var basePos = new Vector2(cx, cy);
        // The target's position is passed before the attacker's, and the scaled offset is passed
        // last.
        return BattleFormulas.两点算近战攻击坐标(挨打方.Position, 攻击方.Position, basePos);
    }

    /// <summary>从 ModelKey 提取武器后缀，如 "27009-剑" → "剑"。</summary>
    private static string ExtractWeaponSuffix(string modelKey)
    {
        if (string.IsNullOrEmpty(modelKey)) return "";
        var dash = modelKey.IndexOf('-');
        // Only the first dash splits the key: "27009-剑" gives "剑" and "a-b-c" gives "b-c". A key
        // with no dash or a trailing dash gives "", which selects the 1.15 scale.
        return dash >= 0 ? modelKey[(dash + 1)..] : "";
    }

    /// <summary>
    /// 对齐后端 <c>AIBase.攻击坐标调整</c>。
    /// 按武器类型乘缩放系数（无武器 1.15，枪/棍 1.35，剑/刀 1.25，扇/魔棒/法杖 1.15，弓弩 1.5，爪刺/双短剑 1.1，默认 1.2），
    /// 再按模型返基础偏移。
    /// </summary>
    public static (int x, int y) 攻击坐标调整(string 模型, string zl)
    {
        // 武器缩放系数
        float scale = 1f;
        // An empty weapon shares the 1.15 scale with the fan and wand group. Any non-empty suffix
        // that is not listed falls through to 1.2.
        if (string.IsNullOrEmpty(zl)) scale = 1.15f;
        else if (zl == "枪" || zl == "棍") scale = 1.35f;
        else if (zl == "剑" || zl == "刀") scale = 1.25f;
        else if (zl == "扇" || zl == "魔棒" || zl == "法杖") scale = 1.15f;
        else if (zl == "弓弩" || zl == "弓弩1") scale = 1.5f;
        else if (zl == "爪刺" || zl == "双短剑") scale = 1.1f;
        else scale = 1.2f;

        // The model checks run top to bottom and return on the first match. The y base is always
        // half of the x base. Example: 蛤蟆精 with 剑 gives 30*1.25=37.5 and 15*1.25=18.75, so the
        // result is (37, 18).
        if (模型 == "蛤蟆精") return (Floor(30 * scale), Floor(15 * scale));
        if (模型 == "兔子怪" || 模型 == "进阶蝴蝶仙子" || 模型 == "风伯" || 模型 == "镜妖" || 模型 == "进阶芙蓉仙子" || 模型 == "净瓶女娲" || 模型 == "进阶画魂") return (Floor(40 * scale), Floor(20 * scale));
        if (模型 == "巨蛙" || 模型 == "强盗" || 模型 == "浣熊" || 模型 == "进阶凤凰" || 模型 == "进阶鲛人" || 模型 == "进阶蛟龙" || 模型 == "鼠先锋" || 模型 == "阴阳伞" || 模型 == "机关鸟" || 模型 == "机关人" || 模型 == "进阶律法女娲" || 模型 == "进阶吸血鬼" || 模型 == "进阶龙龟" || 模型 == "蝎子精" || 模型 == "进阶狂豹人形" || 模型 == "进阶蝎子精" || 模型 == "进阶曼珠沙华" || 模型 == "进阶金身罗汉" || 模型 == "进阶毗舍童子" || 模型 == "大大王") return (Floor(60 * scale), Floor(30 * scale));
        // Example: a model in this group with 枪 gives 70*1.35=94.5 and 35*1.35=47.25, so the
        // result is (94, 47).
        if (模型 == "野猪" || 模型 == "大海龟" || 模型 == "树怪" || 模型 == "赌徒" || 模型 == "大蝙蝠" || 模型 == "护卫" || 模型 == "章鱼" || 模型 == "骷髅怪" || 模型 == "狐狸精" || 模型 == "老虎" || 模型 == "野鬼" || 模型 == "蜘蛛精" || 模型 == "黑熊精" || 模型 == "龟丞相" || 模型 == "马面" || 模型 == "黑山老妖" || 模型 == "进阶古代瑞兽" || 模型 == "进阶雷鸟人" || 模型 == "碧水夜叉" || 模型 == "进阶天将" || 模型 == "进阶地狱战神" || 模型 == "进阶风伯" || 模型 == "如意仙子" || 模型 == "犀牛将军人形" || 模型 == "犀牛将军兽形" || 模型 == "进阶锦毛貂精" || 模型 == "进阶犀牛将军兽形" || 模型 == "进阶野猪精" || 模型 == "画魂" || 模型 == "吸血鬼" || 模型 == "踏云兽" || 模型 == "葫芦宝贝" || 模型 == "幽萤娃娃" || 模型 == "灵鹤" || 模型 == "机关兽" || 模型 == "进阶灵符女娲" || 模型 == "进阶踏云兽" || 模型 == "进阶灵鹤" || 模型 == "进阶机关鸟" || 模型 == "进阶葫芦宝贝" || 模型 == "进阶机关兽" || 模型 == "猫灵兽形" || 模型 == "狂豹人形" || 模型 == "狂豹兽形" || 模型 == "蜃气妖" || 模型 == "曼珠沙华" || 模型 == "修罗傀儡鬼" || 模型 == "修罗傀儡妖" || 模型 == "毗舍童子" || 模型 == "进阶混沌兽" || 模型 == "进阶长眉灵猴" || 模型 == "进阶巨力神猿" || 模型 == "进阶蔓藤妖花" || 模型 == "进阶修罗傀儡妖" || 模型 == "进阶般若天女" || 模型 == "超级麒麟" || 模型 == "超级白泽" || 模型 == "超级灵鹿" || 模型 == "超级大象" || 模型 == "超级神虎" || 模型 == "超级海豚" || 模型 == "超级人参娃娃" || 模型 == "超级腾蛇" || 模型 == "超级土地公公" || 模型 == "超级六耳猕猴" || 模型 == "镇元大仙" || 模型 == "地涌夫人" || 模型 == "空度禅师" || 模型 == "牛魔王" || 模型 == "龙马") return (Floor(70 * scale), Floor(35 * scale));
        if (模型 == "山贼" || 模型 == "羊头怪" || 模型 == "狼" || 模型 == "蟹将" || 模型 == "雷鸟人" || 模型 == "天兵" || 模型 == "地狱战神" || 模型 == "凤凰" || 模型 == "进阶天兵" || 模型 == "进阶碧水夜叉" || 模型 == "星灵仙子" || 模型 == "进阶巡游天神" || 模型 == "进阶百足将军" || 模型 == "琴仙" || 模型 == "金铙僧" || 模型 == "进阶炎魔神" || 模型 == "进阶大力金刚" || 模型 == "进阶机关人" || 模型 == "进阶夜罗刹" || 模型 == "进阶琴仙" || 模型 == "长眉灵猴" || 模型 == "持国巡守" || 模型 == "进阶蜃气妖" || 模型 == "进阶持国巡守" || 模型 == "进阶灵灯侍者" || 模型 == "超级孔雀" || 模型 == "超级灵狐" || 模型 == "超级青鸾" || 模型 == "超级神鸡" || 模型 == "超级神蛇" || 模型 == "东海龙王") return (Floor(80 * scale), Floor(40 * scale));
        if (模型 == "古代瑞兽" || 模型 == "蝴蝶仙子" || 模型 == "芙蓉仙子" || 模型 == "百足将军" || 模型 == "进阶阴阳伞" || 模型 == "炎魔神" || 模型 == "龙龟" || 模型 == "鬼将" || 模型 == "进阶巴蛇" || 模型 == "进阶噬天虎" || 模型 == "进阶连弩车" || 模型 == "进阶金铙僧" || 模型 == "巨力神猿" || 模型 == "金身罗汉" || 模型 == "真陀护法" || 模型 == "增长巡守" || 模型 == "灵灯侍者" || 模型 == "般若天女" || 模型 == "进阶狂豹兽形" || 模型 == "进阶修罗傀儡鬼" || 模型 == "进阶增长巡守" || 模型 == "超级神龙" || 模型 == "超级赤焰兽" || 模型 == "超级大熊猫" || 模型 == "超级泡泡" || 模型 == "超级神牛" || 模型 == "超级小白龙" || 模型 == "超级玉兔" || 模型 == "超级神马" || 模型 == "超级筋斗云" || 模型 == "超级神猪") return (Floor(90 * scale), Floor(45 * scale));
        if (模型 == "进阶犀牛将军人形" || 模型 == "进阶真陀护法" || 模型 == "超级神猴" || 模型 == "超级神羊" || 模型 == "巫奎虎") return (Floor(100 * scale), Floor(50 * scale));
        if (模型 == "牛妖" || 模型 == "巡游天神" || 模型 == "飞天") return (Floor(110 * scale), Floor(55 * scale));
        if (模型 == "大力金刚" || 模型 == "连弩车" || 模型 == "二郎神") return (Floor(130 * scale), Floor(65 * scale));
        if (模型 == "进阶蚩尤" || 模型 == "沙僧") return (Floor(140 * scale), Floor(70 * scale));
        if (模型 == "超级神鼠") return (Floor(200 * scale), Floor(100 * scale));

        // 默认（空、其它未收录）
        return (Floor(50 * scale), Floor(25 * scale));
    }

    /// <summary>
    /// Every product here is positive, so flooring gives the same result as truncating toward zero.
    /// </summary>
    private static int Floor(float v) => (int)Mathf.Floor(v);
}
