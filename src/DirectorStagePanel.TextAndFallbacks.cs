/*
 * Supplies a panel's display-text helpers and its offline fallback content. It maps scene ids to
 * names, picks a badge label and colour for a narrative category, escapes and cleans display
 * strings, and keeps the panel inside the game area. `LoadOfflineFallbacks` fills `_narratives`
 * and `_movieScripts` only when each is empty. For narratives it appends `FallbackNarratives`
 * first, then the generated single-atom options. Those options are built in a fixed order:
 * hand-written entries, one per shader particle by ascending key, one per distinct particle id
 * from two catalog sources, then five closing entries.
 */
using DORSAREN.UI.OfficialKit;
using System.Collections.Generic;
using System.Linq;
using static DirectorF2NetClient;
using Godot;
using Lordemex.SharedLogic.MovieScript;
using Lordemex.SharedLogic.Network.Dto.Game;

public partial class DirectorStagePanel : BasePanel {
    /// <summary>
    /// Known map ids return a fixed display name, and several ids share the same name. Any other
    /// id, including 0, gets a formatted fallback that embeds the number, so 42 yields "场景 42".
    /// </summary>
    private static string ResolveStageMapNameZh(int mapId) {
        return mapId switch {
            1501 => "建邺城", 1001 => "长安城", 1003 => "桃源村", 1004 => "大唐官府", 1005 => "大唐境外",
            1040 => "西梁女国", 1070 => "长寿村", 1091 => "长寿郊外", 1092 => "傲来国", 1110 => "东海湾",
            1111 => "天宫", 1121 => "龙宫", 1140 => "花果山", 1146 => "大唐境外", 1156 => "无底洞",
            1173 => "大唐国境", 1174 => "子母河底", 1193 => "江南野外", 1208 => "西梁女国", 1242 => "须弥山",
            1251 => "龙凰秘境", 1259 => "蓬莱仙岛", 1506 => "东海湾", 1513 => "盘丝岭", 1514 => "花果山",
            1539 => "长安城", 1580 => "东海湾", 2129 => "东海湾", 2131 => "大唐官府",
            _ => $"场景 {mapId}",
        };
    }

    /// <summary>
    /// Checks run top to bottom and the first match wins. Three exact category names come first,
    /// then the blank case, then prefix rules. A category that matches nothing gets the same
    /// default badge as a blank one. The colour is returned as the integer literal given for each
    /// case.
    /// </summary>
    private static (string Name, int ColorSrgb) ResolveNarrativeCategoryBadge(string category, string origin) {
        // Ordinal comparison, so these exact names match only with identical characters, with no
        // culture or case folding.
        if (string.Equals(category, "官服单原子", System.StringComparison.Ordinal)) return ("官服单原子", 1603888);
        if (string.Equals(category, "官服常用组合", System.StringComparison.Ordinal)) return ("官服组合", 255);
        if (string.Equals(category, "官服新Demo(4组)", System.StringComparison.Ordinal)) return ("官服连播", 16711680);
        // Null, empty or whitespace categories return here, before any `StartsWith` call, which
        // would throw on a null string.
        if (string.IsNullOrWhiteSpace(category)) return ("演武体验", 255);
        if (category.StartsWith("★", System.StringComparison.Ordinal)) return ("暗黑视听", 16711680);
        // Only the "0." prefix looks at `origin`, and it compares case-insensitively. An origin
        // equal to `ModuleHuaji` in any letter case takes the second branch, and any other origin,
        // including null, takes the last.
        if (category.StartsWith("0.", System.StringComparison.Ordinal)) {
            if (string.Equals(origin, ModuleOfficial, System.StringComparison.OrdinalIgnoreCase)) {
                return ("官服剧情", 1603888);
            }
            if (string.Equals(origin, ModuleHuaji, System.StringComparison.OrdinalIgnoreCase)) {
                return ("画迹剧情", 10899968);
            }
            return ("自研微剧", 16711680);
        }
        // Prefixes "1." to "5." are tested after "0.". A category such as "1.x" matches only its
        // own rule, and "6." or "10." falls through to the default.
        if (category.StartsWith("1.", System.StringComparison.Ordinal)) return ("对白分支", 10899968);
        if (category.StartsWith("2.", System.StringComparison.Ordinal)) return ("镜头视听", 10899968);
        if (category.StartsWith("3.", System.StringComparison.Ordinal)) return ("八向调度", 10899968);
        if (category.StartsWith("4.", System.StringComparison.Ordinal)) return ("探案双册", 255);
        if (category.StartsWith("5.", System.StringComparison.Ordinal)) return ("规则战斗", 16711680);
        return ("演武体验", 255);
    }

    /// <summary>
    /// Null becomes an empty string, and every '#' is doubled, so "a#b" becomes "a##b".
    /// </summary>
    private static string EscapeMarkup(string text) => (text ?? string.Empty).Replace("#", "##", System.StringComparison.Ordinal);

    /// <summary>
    /// Null or empty input returns an empty string without touching `Replace`.
    /// </summary>
    private static string SanitizeDisplayText(string raw) {
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        // The two check-mark glyphs are removed before `Trim`, so spacing they leave at either end
        // is also stripped: "☑ 任务 " becomes "任务".
        return raw
            .Replace("☑", string.Empty, System.StringComparison.Ordinal)
            .Replace("✅", string.Empty, System.StringComparison.Ordinal)
            .Trim();
    }

    /// <summary>
    /// Keeps the panel's top-left corner within the game area so the whole panel stays visible
    /// where it fits.
    /// </summary>
    private void ClampToGameArea() {
        // `Max(0, …)` keeps the upper bound from going negative when the panel is wider than the
        // game area, so such a panel is pinned at X = 0. With a game width of 1280 and a panel
        // width of 300, X = 1000 is clamped to 980.
        float clampedX = Godot.Mathf.Clamp(Position.X, 0, System.MathF.Max(0, UIManager.GAME_W - Size.X));
        float clampedY = Godot.Mathf.Clamp(Position.Y, 0, System.MathF.Max(0, UIManager.GAME_H - Size.Y));
        Position = OfficialSkinPresets.Vec(clampedX, clampedY);
    }

    /// <summary>
    /// Builds one narrative option. `category` is written to both `Chapter` and `Category`. Map id
    /// and coordinates default to 0 and `SubGroup` to empty when omitted.
    /// </summary>
    private static DirectorF2NarrativeSceneOptionDto CapOpt(
        string sceneKey, string titleZh, string category, string origin, string descZh,
        int mapId = 0, int x = 0, int y = 0, string subGroup = "") => new()
    {
        SceneKey = sceneKey, TitleZh = titleZh, Chapter = category, Category = category, SubGroup = subGroup,
        Origin = origin, DescZh = descZh, MapId = mapId, X = x, Y = y,
    };

    /// <summary>
    /// Builds a movie script summary whose `ScriptId` is derived from the numeric id, so 12 gives
    /// "movie_12". The source origin is always `ModuleOfficial`.
    /// </summary>
    private static F2MovieScriptSummaryDto MovieOpt(
        int officialId, string name, string sourceFormat, int sceneId, int durationMs, int eventCount, string description)
    {
        return new F2MovieScriptSummaryDto
        {
            ScriptId = $"movie_{officialId}",
            OfficialId = officialId,
            Name = name,
            SourceFormat = sourceFormat,
            SourceOrigin = ModuleOfficial,
            InitialSceneId = sceneId,
            Scenes = new[] { sceneId },
            TotalDurationMs = durationMs,
            EventCount = eventCount,
            Description = description,
        };
    }

    /// <summary>
    /// Appends to `target` without clearing it, so the atoms land after whatever `target` already
    /// holds. Nothing is added to `target` until the whole list has been built.
    /// </summary>
    private static void AppendFineOfficialAtomFallbacks(List<DirectorF2NarrativeSceneOptionDto> target) {
        // Hand-written atoms. Each one sets `SubGroup` to its group label, and most place the
        // scene at map 1001, (220, 118).
        var atoms = new List<DirectorF2NarrativeSceneOptionDto>
        {
            CapOpt("official_fine_cam_script_lifecycle", "剧本起止与空拍节拍", "官服单原子", ModuleOfficial, "单独验证官服剧场起止边界与空拍节拍占位指令，演练剧场入场、空拍等待与干净退场复原。", 1001, 220, 118, "镜头切景"),
            CapOpt("official_fine_cam_chapter_ani", "章回开篇插卡显隐", "官服单原子", ModuleOfficial, "单独演练官服章回开篇卡的弹出展示、副标题排版与定时收起退场。", 1001, 220, 118, "镜头切景"),
            CapOpt("official_fine_cam_map_name", "地图地名横幅淡入淡出", "官服单原子", ModuleOfficial, "单独演练官服场景切换或入镜时顶部地名横幅的淡入驻留与淡出收隐。", 1001, 220, 118, "镜头切景"),
            CapOpt("official_fine_cam_move_to_back", "镜头平稳推镜与原位回退", "官服单原子", ModuleOfficial, "单独演练镜头向指定坐标平稳推进并在中段按原路径准确回退至起拍点。", 1001, 220, 118, "镜头切景"),
            CapOpt("official_fine_cam_follow_npc", "镜头实时跟拍与停止跟拍", "官服单原子", ModuleOfficial, "生成移动角色并开启镜头锁定跟拍，随角色折返行进后平稳解除跟拍。", 1001, 220, 118, "镜头切景"),
            CapOpt("official_fine_cam_scale_to", "镜头平滑缩放变焦与复原", "官服单原子", ModuleOfficial, "单独演练官服剧场镜头缩放比例平滑放大至一点三五倍，再平稳恢复原始景别。", 1001, 220, 118, "镜头切景"),
            CapOpt("official_fine_cam_jump_to_back", "跨图切景闪回与原图回退", "官服单原子", ModuleOfficial, "演练剧场内从长安城跨地图闪回至建邺城东门片场，驻留片刻后再精确回退原图原坐标。", 1001, 220, 118, "镜头切景"),
            CapOpt("official_fine_cam_vibration", "镜头物理衰减震屏", "官服单原子", ModuleOfficial, "单独演练按物理时间衰减的高频镜头震屏，并验证结束时坐标归零无偏移。", 1001, 220, 118, "镜头切景"),
            CapOpt("official_fine_dlg_curtain", "电影上下固定黑边幕帘", "官服单原子", ModuleOfficial, "单独演练官服上六十下百二像素纯黑电影黑边落幕与平稳收幕。", 1001, 220, 118, "幕帘对白"),
            CapOpt("official_fine_dlg_word", "居中鎏金题词字幕", "官服单原子", ModuleOfficial, "单独演练剧场居中题词旁白文字淡入、驻留时长控制与淡出退场。", 1001, 220, 118, "幕帘对白"),
            CapOpt("official_fine_dlg_chat", "下方半身立绘对白条", "官服单原子", ModuleOfficial, "单独演练电影黑边状态下下方半身立绘对白框、姓名铭牌与台词排版。", 1001, 220, 118, "幕帘对白"),
            CapOpt("official_fine_dlg_npc_bubble", "角色头顶冒泡叠推", "官服单原子", ModuleOfficial, "连续触发同角色两条头顶气泡，验证电影模式下旧气泡顺次上推而不互相遮挡。", 1001, 220, 118, "幕帘对白"),
            CapOpt("official_fine_dlg_mask", "全屏渐变黑幕遮罩", "官服单原子", ModuleOfficial, "单独演练全屏渐变黑幕遮罩的平滑拉黑驻留与渐亮揭幕。", 1001, 220, 118, "幕帘对白"),
            CapOpt("official_fine_dlg_map_mask", "地图遮挡建筑显隐切换", "官服单原子", ModuleOfficial, "单独演练大地图建筑前景遮挡层的临时隐去与恢复显示，便于特写调度不穿帮。", 1001, 220, 118, "幕帘对白"),
            CapOpt("official_fine_act_char_move_del", "普通角色建角移动与退场", "官服单原子", ModuleOfficial, "单独演练通用角色建角登场、八向折线移动及指令退场清理。", 1001, 220, 118, "演员调度"),
            CapOpt("official_fine_act_player_lineup", "主角五人小队同屏排阵", "官服单原子", ModuleOfficial, "单独演练主角小队五人阵位生成与统一朝向排阵效果。", 1001, 220, 118, "演员调度"),
            CapOpt("official_fine_act_group_npc", "群演方阵生成与齐步推进", "官服单原子", ModuleOfficial, "单独演练官服多造型群演编队生成、位置防穿墙采样与齐步推进。", 1001, 220, 118, "演员调度"),
            CapOpt("official_fine_act_greyto", "演员平滑灰化与色彩还原", "官服单原子", ModuleOfficial, "单独演练演员人物材质由全彩平滑渐变灰化，再恢复至正常全彩状态。", 1001, 220, 118, "演员调度"),
            CapOpt("official_fine_act_alpha", "演员半透明渐隐与重现", "官服单原子", ModuleOfficial, "单独演练演员透明度过渡为半透幽影状态，再平滑恢复至完全不透明。", 1001, 220, 118, "演员调度"),
            CapOpt("official_fine_act_fly_on_off", "演员凌空起飞与平稳降落", "官服单原子", ModuleOfficial, "单独演练演员开启腾空飞行高度位移、空中穿行以及平稳落地归位。", 1001, 220, 118, "演员调度"),
            CapOpt("official_fine_act_color_dir", "演员实时染色与八向转身", "官服单原子", ModuleOfficial, "单独演练演员运行期染色切换及多朝向八方向依次转身表现。", 1001, 220, 118, "演员调度"),
            CapOpt("official_fine_act_player_change", "主角变身造型与原貌复原", "官服单原子", ModuleOfficial, "单独演练主角临时切换为其他角色造型展示，再精准还原为玩家自身当前外观。", 1001, 220, 118, "演员调度"),
            CapOpt("official_fine_act_emote", "演员常规动作与表情演播", "官服单原子", ModuleOfficial, "单独演练演员顺次演绎招呼、拱手行礼与施法抬手等官服常规动作表情。", 1001, 220, 118, "演员调度"),
            CapOpt("official_fine_act_emote13_carry", "双人背负随行与朝向同步", "官服单原子", ModuleOfficial, "单独演练两位演员建立背负互动后随行移动、自动同步坐标与朝向。", 1001, 220, 118, "演员调度"),
            CapOpt("official_fine_act_field_avatar", "高阶特性 · 七槽锦衣外观", "官服单原子", ModuleOfficial, "单独验证七槽锦衣外观字段空位保序解析与实时穿戴渲染效果。", 1001, 220, 118, "演员调度"),
            CapOpt("official_fine_act_field_ridedesc", "高阶特性 · 坐骑多层外观", "官服单原子", ModuleOfficial, "单独演练剧场演员挂载坐骑外观并在地图内奔跑行进的多层同步表现。", 1001, 220, 118, "演员调度"),
            CapOpt("official_fine_act_field_xuanka", "高阶特性 · 炫卡外观标识", "官服单原子", ModuleOfficial, "单独验证演员挂载官服炫卡外观标识时的形象覆盖与舞台动作表现。", 1001, 220, 118, "演员调度"),
            CapOpt("official_fine_act_field_nscolor", "高阶特性 · 多段染色波段", "官服单原子", ModuleOfficial, "单独演练建角阶段同时传入多段染色波段参数后的官服人物着色表现。", 1001, 220, 118, "演员调度"),
            CapOpt("official_fine_act_field_blocktype", "高阶特性 · 动态寻路占格", "官服单原子", ModuleOfficial, "在路径中点部署带动态占格属性的演员，另一角色自动寻路绕行，退场时幂等释放占格。", 1001, 220, 118, "演员调度"),
            CapOpt("official_fine_act_weapon_5632", "神兵临时武器层 5632 同步", "官服单原子", ModuleOfficial, "为主角挂载官服 5632 临时神兵武器层随八向行走实时对齐，演毕干净卸除还原。", 1001, 220, 118, "演员调度"),
            CapOpt("official_fine_fx_effect", "官服地图法术光效", "官服单原子", ModuleOfficial, "单独在长安城舞台触发官服标准法术特效播放，验证法术表寻源与自动释放。", 1001, 220, 118, "特效播片"),
            CapOpt("official_fine_fx_custom_effect", "自定义贴图光效播发与停播", "官服单原子", ModuleOfficial, "单独演练指定资源路径的自定义地图光效播发，并在终拍按标识精准停播。", 1001, 220, 118, "特效播片"),
            CapOpt("official_fine_fx_animation", "官服贴片动画播发", "官服单原子", ModuleOfficial, "单独演练官服贴片动画在舞台指定坐标按帧速播放并定时结束。", 1001, 220, 118, "特效播片"),
            CapOpt("official_fine_fx_addon", "官服叠层特效播发", "官服单原子", ModuleOfficial, "单独演练官服地图叠层特效的渐显播放与演毕自动清理。", 1001, 220, 118, "特效播片"),
            CapOpt("official_fine_fx_animation2_ogv", "全屏高清过场视频播片", "官服单原子", ModuleOfficial, "单独演练全屏过场视频通道播放《归墟蜃影》，并在终拍停止播片干净退场。", 1506, 94, 54, "特效播片"),
            CapOpt("official_fine_fx_zoomquilt", "无限层级画中画连续缩放", "官服单原子", ModuleOfficial, "单独演练官服无限层级画中画连续缩放转场并在终拍彻底停止释放叠加层。", 1001, 220, 118, "特效播片"),
            CapOpt("official_fine_fx_mouse", "剧场虚拟光标移动与点击", "官服单原子", ModuleOfficial, "单独演练官服剧场虚拟指针的显身、轨迹移动、模拟点击光环与隐退。", 1001, 220, 118, "特效播片"),
            CapOpt("official_fine_aud_music", "背景音轨切歌与静音复原", "官服单原子", ModuleOfficial, "单独演练官服危机背景音轨切入、执行静音截断并切回建邺城场景原声。", 1501, 150, 80, "音轨后期"),
            CapOpt("official_fine_aud_sound", "环境与动作独立音效播发", "官服单原子", ModuleOfficial, "单独演练官服独立环境音效触发与音量控制，验证音频句柄实时解码。", 1501, 150, 80, "音轨后期"),
            CapOpt("official_fine_post_night_emu", "昼夜光影模拟开启与关闭", "官服单原子", ModuleOfficial, "单独演练官服昼夜光影模拟开关切换夜幕氛围并恢复日间亮度。", 1001, 220, 118, "音轨后期"),
            CapOpt("official_fine_post_scene_dark", "场景压暗通道开关", "官服单原子", ModuleOfficial, "单独演练官服场景环境压暗通道开启与取消恢复。", 1001, 220, 118, "音轨后期"),
            CapOpt("official_fine_post_scene_lvjing", "场景滤镜蒙版叠加与移除", "官服单原子", ModuleOfficial, "单独演练官服场景色彩滤镜蒙版的叠加与干净移除。", 1001, 220, 118, "音轨后期"),
            CapOpt("official_fine_post_scene_discolor", "场景局部抽色过渡与复原", "官服单原子", ModuleOfficial, "单独演练大地图景物层的抽色去饱和效果以及结束后还原饱和色彩。", 1001, 220, 118, "音轨后期"),
            CapOpt("official_fine_post_global_discolor", "全屏全局抽色过渡与复原", "官服单原子", ModuleOfficial, "单独演练全屏范围去饱和抽色效果并在终拍平滑还原全彩画面。", 1001, 220, 118, "音轨后期"),
            CapOpt("official_fine_post_blur", "景深模糊过渡与平滑取消", "官服单原子", ModuleOfficial, "单独演练全屏景深模糊渐入以及通过取消模糊指令平滑恢复清晰锐度。", 1001, 220, 118, "音轨后期"),
            CapOpt("official_fine_post_water_effect", "水面波纹倒影后期特效", "官服单原子", ModuleOfficial, "在长寿郊外水畔单独演练官服水波波纹振荡参数并在终拍停止水波特效。", 1091, 180, 151, "音轨后期"),
        };
        // Sorting by key gives a stable, ascending order regardless of how the catalog dictionary
        // enumerates. Each shader gets a scene key "official_fine_shader_{id}" and a title that
        // uses the spec's `ZhName`.
        foreach (var kv in Lordemex.SharedLogic.MovieScript.OfficialParticleCatalog.ShaderParticles.OrderBy(k => k.Key)) {
            int id = kv.Key;
            var spec = kv.Value;
            atoms.Add(CapOpt($"official_fine_shader_{id}", $"光影着色器 · {spec.ZhName}({id})", "官服单原子", ModuleOfficial, $"单独播放官服全屏光影着色器「{spec.ZhName}」（编号 {id}），持续四点二秒后自动复原原画光影。", 1001, 220, 118, "光影着色器"));
        }
        // Local display names for particle ids. Any catalog id not listed here still gets an
        // entry, labelled with a generic name plus its number.
        var particleNames = new Dictionary<int, string> {
            [10001] = "细雨", [10002] = "大雨", [10003] = "小雪", [10004] = "暴雪", [10005] = "全屏闪电",
            [10006] = "乌云压境", [10007] = "薄雾弥漫", [10008] = "妖气升腾", [10009] = "雨霁彩虹", [10010] = "流萤飞舞",
            [10011] = "沙尘暴", [10012] = "落花纷飞", [10013] = "黑雾笼罩", [10014] = "桃花飞舞", [10022] = "落叶轻扬",
            [10023] = "落叶漫卷", [10025] = "狂沙走石", [10027] = "骤雪纷扬", [10030] = "飞行云雾", [10033] = "高空流云",
            [10042] = "天罡长生强", [10044] = "天罡云雾强", [10045] = "天罡云雾弱", [10046] = "天罡底部烈焰", [10047] = "天罡左部烈焰",
            [10048] = "天罡右部烈焰", [10049] = "天罡顶部烈焰", [10050] = "天罡底部魔焰", [10051] = "天罡左部魔焰", [10052] = "天罡右部魔焰",
            [10053] = "天罡顶部魔焰", [10057] = "天罡飞沙强", [10059] = "天罡暴雪强", [10060] = "天罡微雪弱", [10061] = "天罡雷暴强",
            [50001] = "火焰焚身随行", [50002] = "黑烟随行", [50003] = "红烟随行", [50004] = "白烟随行"
        };
        // Union of the particle types from the TCP sets and the keys of `SamillerResMap`.
        // `Distinct` keeps an id that appears in both sources only once, and the result is
        // ascending. The query is lazy and is enumerated once, by the loop below.
        var particleCatalogIds = Lordemex.SharedLogic.MovieScript.OfficialParticleCatalog.OfficialTcpParticleSets.Select(s => s.ParType)
            .Concat(Lordemex.SharedLogic.MovieScript.OfficialParticleCatalog.SamillerResMap.Keys)
            .Distinct()
            .OrderBy(id => id);
        foreach (int particleId in particleCatalogIds) {
            // An id with a local name uses it, so 10001 uses its listed name. An id without one,
            // such as 10099, falls back to "天象粒子 10099".
            string zh = particleNames.TryGetValue(particleId, out var n) ? n : $"天象粒子 {particleId}";
            // `&&` short-circuits, so `parSpec` is read only when `TryGet` succeeded. An id that
            // `TryGet` cannot find is treated as non-follow and gets the ambient title and
            // description.
            bool isFollow = Lordemex.SharedLogic.MovieScript.OfficialParticleCatalog.TryGet(particleId, out var parSpec) && parSpec.IsFollow;
            string pTitle = isFollow ? $"跟随粒子 · {zh}({particleId})" : $"官服粒子 · {zh}({particleId})";
            string pDesc = isFollow
                ? $"单独演练官服随行粒子「{zh}」（编号 {particleId}），随角色往返行走展示拖尾效果并在终拍停播清理。"
                : $"单独播放官服环境粒子「{zh}」（编号 {particleId}），实景检验纹理与象限布局并在终拍停播清理。";
            // Scene keys take the form "official_fine_par_{id}", so they are unique per id because
            // the ids were made distinct above.
            atoms.Add(CapOpt($"official_fine_par_{particleId}", pTitle, "官服单原子", ModuleOfficial, pDesc, 1001, 220, 118, "官服粒子"));
        }
        // These five are added last, after all generated shader and particle entries. The last two
        // carry map id 0 and coordinates (0, 0), the `CapOpt` defaults passed explicitly.
        atoms.AddRange(new[] {
            CapOpt("official_fine_war_hide_cg", "开场遮罩与视频关闭钩子", "官服单原子", ModuleOfficial, "先开启渐变黑幕遮罩，再触发官服开篇关闭遮罩钩子一键收起开场黑幕与过场视频。", 1001, 220, 118, "战演与交互"),
            CapOpt("official_fine_war_pause_dlgnpc", "开篇中段独占阻塞对白钩子", "官服单原子", ModuleOfficial, "演练剧场演至中段挂起时间轴并等待外部独占对白交互完成后继续推进。", 1001, 220, 118, "战演与交互"),
            CapOpt("official_fine_war_script_10000", "盘丝岭战中演出交接", "官服单原子", ModuleOfficial, "单独演练母剧挂起快照并切入盘丝岭一万号战中剧本播放，结束后按原游标续演。", 1001, 220, 118, "战演与交互"),
            CapOpt("official_fine_war_qte", "官服战中卸势格挡交互", "官服单原子", ModuleOfficial, "一比一复刻官服战中卸势：一点二秒物理游标滑轨、命中与完美判定窗、空格键与按钮触发及盾牌反震反馈。", 0, 0, 0, "战演与交互"),
            CapOpt("official_fine_war_bubble_game", "官服限时十连戳泡泡交互", "官服单原子", ModuleOfficial, "一比一复刻官服戳泡泡小游戏：五秒物理倒计时内有效连点目标水泡十次，严格校验时限边界与互斥结算。", 0, 0, 0, "战演与交互"),
        });
        target.AddRange(atoms);
    }

    /// <summary>
    /// Each list is filled only if empty, and each is checked independently, so one can keep data
    /// loaded elsewhere while the other receives fallbacks.
    /// </summary>
    private void LoadOfflineFallbacks() {
        // The hand-written atoms alone make `_narratives` non-empty after the first fill, so a
        // repeated call adds no duplicates.
        if (_narratives.Count == 0) {
            _narratives.AddRange(FallbackNarratives);
            // Runs after `FallbackNarratives`, so the generated atoms follow the static fallback
            // narratives in list order.
            AppendFineOfficialAtomFallbacks(_narratives);
        }

        // Fallback movie scripts go through `SortMovieScripts` before being added, rather than
        // being added in their declared order.
        if (_movieScripts.Count == 0) _movieScripts.AddRange(SortMovieScripts(FallbackMovieScripts));
    }
}
