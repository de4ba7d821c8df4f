/*
 * Sets up, once for the whole type, the static values a two-column director test panel reads:
 * fixed pixel geometry for the popup, a module tab list, a set of rare-trigger override switches,
 * and default narrative-scene and movie-script catalogs. Each layout value after the first few is
 * computed from values assigned above it, so the order of these assignments matters. Narrative
 * entries are built by CapOpt from an id, title, group label, module key, description, three
 * numbers and a trailing tag. Movie entries are built by MovieOpt from a numeric id, name, source
 * format, three numbers and a description. The last movie entry is written out by hand instead,
 * with a string id, a null official id and an explicit one-scene list.
 */
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 导演舞台测试台的纯 UI 面板：版式尺寸、模块选项卡、稀有触发开关与服务端缺省时的兜底演出目录。
/// </summary>
public partial class DirectorStagePanel : BasePanel
{
	/// <summary>
	/// A static constructor runs at most once, before the first instance is created or any static
	/// member is read. Every field assigned here is static, so all panels share one copy of the
	/// geometry and one copy of each array. A change made to these arrays at run time is therefore
	/// seen by every panel.
	/// </summary>
	static DirectorStagePanel()
	{
		#region --- 弹窗尺寸 ---
		// Panel width anchors the right edge of the right column, because RightPanelW subtracts
		// OuterPadX and RightPanelX from it. Widening the panel widens only the right column,
		// while the left column stays at 144.
		PANEL_W = 816f;
		// PanelH reaches the layout only through FooterY, which in turn sets BodyH. Raising it
		// from 544 grows the body by the same amount, while the top bar and footer keep their
		// heights.
		PanelH = 544f;
		#endregion

		#region --- 左右双栏版式 ---
		// OuterPadX is used twice: as the left offset inside RightPanelX and as the right margin
		// inside RightPanelW. That keeps both outer margins equal at 16.
		OuterPadX = 16f;
		// This is the gap between the footer's bottom edge and the panel's bottom edge.
		BottomPadY = 10f;
		// The top bar starts at 39, not 0, leaving a strip above it. BodyY is measured from this
		// value, so moving the bar moves the body's top edge with it.
		TopBarY = 39f;
		TopBarH = 28f;
		// With TopBarY 39 and TopBarH 28, BodyY = 39 + 28 + 8 = 75.
		BodyY = TopBarY + TopBarH + 8f; // 单一 8px 间距
		FooterH = 28f;
		// The footer is pinned to the bottom: 544 - 10 - 28 = 506. It spans 506 to 534, leaving
		// the 10 px bottom pad below it.
		FooterY = PanelH - BottomPadY - FooterH;
		// The body fills the space above the footer minus another 8 px gap: 506 - 8 - 75 = 423, so
		// it ends at 498. BodyY and FooterY must be assigned before this line. Since BodyH works
		// out to PanelH - 121 (39 + 28 + 8 + 8 + 28 + 10), any PanelH below 121 makes it negative.
		BodyH = FooterY - 8f - BodyY;
		// The left column width is a fixed constant. Unlike the right column, it does not follow
		// PANEL_W.
		LeftPanelW = 144f;
		// The right column starts after the left margin, the left column and a 12 px gutter: 16 +
		// 144 + 12 = 172.
		RightPanelX = OuterPadX + LeftPanelW + 12f;
		// 816 - 16 - 172 = 628, so the right column ends at 800, mirroring the 16 px left margin.
		// This depends on RightPanelX being set on the line above.
		RightPanelW = PANEL_W - OuterPadX - RightPanelX;
		#endregion

		// 顺序相同的并行数组：ModuleKeys[i] 是模块稳定键，ModuleNames[i] 是对应的中文名称。
		ModuleKeys = new[] { ModuleOfficial, ModuleHuaji, ModuleProject, ModuleTools };
		// Adding, removing or reordering a module means editing both arrays at the same index,
		// because nothing in this constructor checks that their lengths or order match. Each
		// fallback narrative below passes one of these keys as its fifth argument, and every one
		// of them uses ModuleOfficial, ModuleHuaji or ModuleProject. ModuleTools tags no fallback
		// narrative, and the hand-built movie script at the end is tagged ModuleProject. The
		// RareOverrideSwitches tuples that follow put the switch key first and its display text
		// second.
		ModuleNames = new[] { "官服原生", "画迹迁移", "项目自建", "导演工具" };

		// 稀有触发的单次覆盖开关：(开关键, 显示说明)。
		RareOverrideSwitches = new (string, string)[]
		{
			("force_protected_child", "下次封妖/捉鬼必出【5%被保护幼童】（单次触发后自动复位）"),
			("force_wheel_jackpot", "下次16格满环转盘必中【头奖高兽决】（单次触发后自动复位）"),
			("force_spawn_derivative", "下次满轮结算必刷【天降宝箱与奇遇】（单次触发后自动复位）"),
			("force_high_luck_equip", "下次装备鉴定必出【高气运特技蓝字】（单次触发后自动复位）"),
		};

		// 服务端未下发叙事场景目录时的兜底列表。
		FallbackNarratives = new DirectorF2NarrativeSceneOptionDto[]
		{
			CapOpt("official_atom_stage_scene_cam", "切景推镜、章回卡与地图名横幅", "官服单原子", ModuleOfficial, "一次演练官服剧场起止、地图镜头平稳移镜、章回入场卡、地图名三秒淡入淡出横幅与空拍节拍。", 1001, 220, 118, "合集速览"),
			CapOpt("official_atom_curtain_word_chat", "电影黑边幕帘、居中题词与对白气泡", "官服单原子", ModuleOfficial, "展示官服上下固定比例黑边幕帘、居中题词与色码字幕、下方对白框及角色头顶冒泡叠推。", 1001, 220, 118, "合集速览"),
			CapOpt("official_atom_mask_vibration", "全屏黑幕遮罩、地图遮罩与镜头震屏", "官服单原子", ModuleOfficial, "演练官服全屏黑幕渐隐渐显、地图景物遮罩切换与物理时间驱动的镜头高频震颤及对称复原。", 1001, 220, 118, "合集速览"),
			CapOpt("official_atom_actors_lineup_group", "主角排阵、人物灰化透明与群演齐步", "官服单原子", ModuleOfficial, "同场演示主角小队排阵、角色八向移动、人物平滑灰化与半透明显隐，以及群演成队生成与齐步推进。", 1001, 220, 118, "合集速览"),
			CapOpt("official_atom_audio_bgm_sfx", "官服音轨切歌、环境音效与静音复原", "官服单原子", ModuleOfficial, "验证官服原声危机配乐切换、雷鸣音效触发、静音截断与切回场景原声的无损复原链路。", 1501, 150, 80, "合集速览"),
			CapOpt("official_atom_magic_addon_anim", "法术特效、贴片叠层与虚拟光标点击", "官服单原子", ModuleOfficial, "依次演示官服地图法术光效、自定义特效、贴片动画、叠层特效与官服电影虚拟光标移动点击。", 1001, 220, 118, "合集速览"),
			CapOpt("official_atom_video_zoomquilt", "过场视频贴片与无限层级缩放", "官服单原子", ModuleOfficial, "演练官服无限层级画中画缩放与高层贴片播片通道，演毕自动释放所有全屏叠加层。", 1001, 220, 118, "合集速览"),
			CapOpt("official_atom_postfx_classic", "昼夜光影、景深模糊、抽色与水波倒影", "官服单原子", ModuleOfficial, "串联展示官服昼夜模拟、场景压暗、滤镜蒙版、局部与全局抽色、景深模糊还原以及水波倒影后期。", 1091, 180, 151, "合集速览"),
			CapOpt("official_atom_particle_thunder_rainbow", "官服粒子 · 雷电闪光与双象限彩虹", "官服单原子", ModuleOfficial, "实机检阅官服闪电全屏脉冲、天罡强雷循环帧、按类型精准停播以及双象限彩虹定寿命演出。", 1001, 220, 118, "合集速览"),
			CapOpt("official_atom_particle_tiangang_flames", "官服粒子 · 天罡四边火与紫红魔焰", "官服单原子", ModuleOfficial, "检阅屏幕底/左/右/顶四边双象限精确定位的天罡赤焰，以及同源复用紫红着色的四边魔焰粒子。", 1001, 220, 118, "合集速览"),
			CapOpt("official_atom_particle_sand_snow", "官服粒子 · 飞沙走石与风雪飞云", "官服单原子", ModuleOfficial, "依次演练天罡强飞沙、秋叶、漫天暴雪、循环飘雪与高空飞云粒子及其按类型停播。", 1001, 220, 118, "合集速览"),
			CapOpt("official_atom_shader_particles_six", "六套光影着色器（夜晚/柔光/失色/变暗/黄昏/稍暗）", "官服单原子", ModuleOfficial, "依次实景播放官服六套专用全屏光影着色器通道，验证定时自动复原与零贴图误映射。", 1001, 220, 118, "合集速览"),
			CapOpt("official_atom_actor_advanced_fields", "高阶演员五特性（锦衣/坐骑/炫卡/染色/占格）", "官服单原子", ModuleOfficial, "展示官服七槽锦衣保位解析、坐骑外观挂载、炫卡标识、默认染色波段及动态障碍占格与退场还原。", 1001, 220, 118, "合集速览"),
			CapOpt("official_atom_hero_weapon_5632", "神兵临身 · 独立临时武器层同步与卸除", "官服单原子", ModuleOfficial, "演练主角挂接官服独立临时神兵武器层，随八向站走动画实时对齐，并演示收锋还原卸除。", 1001, 220, 118, "合集速览"),
			CapOpt("official_atom_emote13_carry", "双人背负随行与朝向同步演出", "官服单原子", ModuleOfficial, "演示官服双人背负互动动作：建立伴随关系后随主控角色移动实时对齐坐标与朝向。", 1001, 220, 118, "合集速览"),
			CapOpt("official_atom_war_script_10000", "盘丝岭战中演出 · 母剧挂起与原位续演", "官服单原子", ModuleOfficial, "演练官服战中剧本交接全链路：母剧暂停并独立演绎盘丝岭蜘蛛丝战中桥段，播毕无缝恢复母剧游标。", 1001, 220, 118, "合集速览"),
			CapOpt("official_atom_war_qte", "官服战中卸势格挡交互", "官服单原子", ModuleOfficial, "一比一复刻官服战中卸势：1.2秒物理游标滑轨、命中与完美判定窗、空格键与按钮触发及盾牌反震反馈。", 0, 0, 0, "合集速览"),
			CapOpt("official_atom_bubble_game", "官服限时十连戳泡泡交互", "官服单原子", ModuleOfficial, "一比一复刻官服戳泡泡小游戏：五秒物理倒计时内有效连点目标水泡十次，严格校验时限边界与互斥结算。", 0, 0, 0, "合集速览"),
			CapOpt("official_combo_curtain_cam_dialogue", "组合一 · 幕帘推镜与群像走位开场", "官服常用组合", ModuleOfficial, "官服高频开场编排：地图名横幅、上下电影黑边、缓推镜头与角色汇合冒泡对白一气呵成。", 1001, 220, 118, ""),
			CapOpt("official_combo_storm_thunder_spell", "组合二 · 雷劫闪电、施法特效与震屏", "官服常用组合", ModuleOfficial, "高频渡劫与天象爆发组合：压暗着色器 + 天罡强雷 + 闪电脉冲 + 施法动作 + 法术特效 + 镜头震屏与雷声。", 1501, 150, 80, ""),
			CapOpt("official_combo_four_edge_fire_duel", "组合三 · 天罡四边赤焰转紫红魔焰", "官服常用组合", ModuleOfficial, "高频天罡危机组合：黄昏赤焰四边合围平滑切换至黑夜紫红魔焰，并同步人物灰化压迫与复原。", 1001, 220, 118, ""),
			CapOpt("official_combo_night_water_blossom", "组合四 · 水月梦境（柔光 + 水波 + 落花题词）", "官服常用组合", ModuleOfficial, "官服抒情入梦高频组合：柔光着色器、水波倒影、落花飞舞与电影黑边居中题词同步呈现。", 1091, 180, 151, ""),
			CapOpt("official_combo_desaturate_blur_memory", "组合五 · 往事追忆（失色 + 景深模糊 + 灰化）", "官服常用组合", ModuleOfficial, "官服回忆闪回高频组合：失色着色器叠加景深模糊与角色灰化，转场后平滑取消模糊回到现实。", 1501, 150, 80, ""),
			CapOpt("official_combo_mount_squad_patrol", "组合六 · 仙途巡游（坐骑 + 排阵 + 群演）", "官服常用组合", ModuleOfficial, "官服盛典巡游高频组合：小队排阵、坐骑多层外观、锦衣染色与护卫群演同屏行进。", 1001, 220, 118, ""),
			CapOpt("official_combo_weapon_awaken_carry", "组合七 · 神兵临身换刃与双人背负撤离", "官服常用组合", ModuleOfficial, "高燃援护组合：独立神兵武器层临身、施法特效爆发与双人背负随行撤离一气呵成。", 1001, 220, 118, ""),
			CapOpt("official_combo_opening_hook_qte", "组合八 · 战中演出衔接卸势格挡交互", "官服常用组合", ModuleOfficial, "高潮剧情连携组合：大地图剧场切出盘丝岭战中演出并续演收尾，紧接弹出战中卸势格挡交互。", 1001, 220, 118, ""),
			CapOpt("official_demo_4_dragon_phoenix", "第四组 · 龙凰调查与擒大圣（四幕连播）", "官服新Demo(4组)", ModuleOfficial, "四幕连续展演官服龙凰异象调查与天宫擒拿大圣名场面；跳过单幕自动顺接下幕，演毕完整复归原地图原坐标。", 0, 0, 0, ""),
			CapOpt("official_demo_5_opening2025_pansi", "第五组 · 2025新开场与盘丝岭战中剧（双幕连播）", "官服新Demo(4组)", ModuleOfficial, "先演官服全新开篇过场与中段交互停顿，再无缝衔接盘丝岭蜘蛛丝战中演出并原位续演收尾。", 0, 0, 0, ""),
			CapOpt("official_demo_6_ancient_buddha_mirage", "第六组 · 古道残佛与蜃海影（四幕连播）", "官服新Demo(4组)", ModuleOfficial, "四幕连演古道残佛奇遇与归墟蜃影全屏播片，覆盖光影变幻、跨景调度与高清过场视频衔接。", 0, 0, 0, ""),
			CapOpt("official_demo_7_weapon_evac_qte", "第七组 · 神兵苏醒、撤离缩放与双交互试炼", "官服新Demo(4组)", ModuleOfficial, "五段连播：先演神兵武器苏醒、全员撤离与无限层级缩放三幕剧场，再衔接战中卸势与限时十连戳泡泡交互。", 0, 0, 0, ""),
			CapOpt("taoyuancun_tutorial_demo", "桃源村新手教学(方案B)", "0. 串联体验微剧本", ModuleOfficial, "官服 2022 强引导样板戏：传送桃源村并重置十步试炼、村口路引封锁、牛刀小试与宠物空位。", 1003, 150, 62, ""),
			CapOpt("showcase_jinyuye_official_drama", "如梦奇谭·金羽曳（三幕全剧）", "0. 串联体验微剧本", ModuleOfficial, "三幕连演官服《金羽曳》：长寿郊外夏至入梦 → 须弥山战建木残片 → 玄珠灵仙见证百鸟化形。", 1091, 180, 151, ""),
			CapOpt("atom_say_portrait_typewriter", "古风对白立绘 · 打字机与雕花抉择", "1. 对白与分支", ModuleHuaji, "官服正统对白框、四层安全贴檐立绘、逐字打字机与三线雕花抉择。", 1501, 154, 83, ""),
			CapOpt("atom_movie_curtain_mist", "电影卷帘黑边与浮云水墨旁白", "1. 对白与分支", ModuleHuaji, "隐去常规界面并落入宽银幕电影字幕与居中透明水墨题词，配青冥夜色与震屏落幕。", 0, 0, 0, ""),
			CapOpt("atom_choice_companion_bubble", "同游伙伴头顶气泡与雕花抉择", "1. 对白与分支", ModuleHuaji, "左右双立绘亮暗交替字幕 + 顶上发言气泡历史栈 + 英女侠 0.22 秒斜切抢白与借势破局专属抉择。", 1501, 70, 134, ""),
			CapOpt("atom_dual_portrait_interject", "双立绘交锋 · 历史气泡与斜切抢白", "1. 对白与分支", ModuleHuaji, "审讯暗影之中双立绘亮暗交替对峙、头顶栈存旧言，英女侠 0.22 秒水墨斜切点破破绽解锁杀手锏选项。", 1501, 70, 134, ""),
			CapOpt("atom_subtext_backspace", "潜台词 · 欲言又止打字机退格改口", "1. 对白与分支", ModuleHuaji, "证人打出半句真话后骤然心虚停顿，文字逐字退格抹除并改口瞎扯，当场露怯。", 1501, 72, 134, ""),
			CapOpt("atom_camera_clamp_shake", "地图锁界推镜缩放 + 衰减正弦震屏", "2. 镜头与视听", ModuleHuaji, "靠近地图边界拉近变焦锁界不露黑边，叠加正弦衰减震屏后再平滑归位主角。", 1501, 195, 73, ""),
			CapOpt("atom_tone_bgm_notice", "平滑夜色调色 + 配乐淡化 + 金卷跑马灯", "2. 镜头与视听", ModuleHuaji, "记忆原本场景配乐并交叉淡化换曲，叠落幽蓝调色与顶栏官服金卷跑马灯后完整归位。", 0, 0, 0, ""),
			CapOpt("atom_travel_intertitle", "黑幕金字幕间题词 + 跨地图平滑转场", "2. 镜头与视听", ModuleHuaji, "落黑幕并居中浮现章回间题词，随驿道传送无缝切至东海湾白沙岸畔并渐亮入场。", 1501, 185, 72, ""),
			CapOpt("atom_atmosphere_canvas_20", "二十境氛围画布 · 气候光影与心绪滤镜", "2. 镜头与视听", ModuleHuaji, "实景无缝切变雷暴电闪、极悲抽色留红、鬼市红灯、飞花暖阳与丁达尔圣光等多种气候心理氛围画布。", 1501, 70, 134, ""),
			CapOpt("atom_cold_open_freeze", "前3秒冷开场 · 水墨抽色定格判词卡", "2. 镜头与视听", ModuleHuaji, "开场直接骤停全屏抽色留红，浮出宣纸竖排墨字判词与朱砂御印，三秒定格首犯身份。", 1501, 70, 134, ""),
			CapOpt("atom_npc_8dir_walk_polyline", "普通角色八向折线真行走巡逻", "3. 演员8向调度", ModuleHuaji, "令建邺城雷黑子按八向指令与折线路径实走，随每段转向切换真实八向步态不滑步。", 1501, 70, 134, ""),
			CapOpt("atom_actor_face_balloon_nick", "转身动作 · Q弹气泡 · 红名改称 · 特效", "3. 演员8向调度", ModuleHuaji, "顺次触发八向转身、头顶弹跳表情、血红称谓变色与大地图施法光柱特效。", 1501, 70, 134, ""),
			CapOpt("atom_cute_pet_give_interact", "萌猫入景投喂 · 对话选项直扣寻钥", "3. 演员8向调度", ModuleHuaji, "建邺石阶投入官服仙山灵猫，通过对话选项直检背包投喂鲜鲤或烤鸭后欢跳冒泡，顺爪刨出暗门铜钥与线索。", 1501, 74, 134, ""),
			CapOpt("atom_world_group_auction", "大地图实景群像 · 长安鬼市拍卖会", "3. 演员8向调度", ModuleHuaji, "长安夜幕实景摆开高台与六路买手群像，买手轮流踏前亮气泡叫价争锋，玩家点选筹码条实时举牌落槌。", 1001, 224, 138, ""),
			CapOpt("showcase_xiliang_queen_mystery", "西梁女国·女王失踪案（母子劫）", "0. 串联体验微剧本", ModuleHuaji, "暗黑8招全链推理剧本：聚光灯冷开场 → 宫门撞破密谈 → 暗巷禁军半血入魔 + 燃香托孤抉择 + 阴阳双册 → 子母河亮证 → 结案。", 1040, 66, 106, ""),
			CapOpt("showcase_dark_eight_techniques", "【合体示范幕】东门盐账·双面夜（九拍串联八招）", "★ 2D暗黑视听8招体验台", ModuleProject, "完整串起黑边聚光、阴阳朱批、2.35:1长卷雪夜摇镜、剪影翻脸、燃香压力抉择、骤静反讽声景、半血道德战与《影神图》朱笔翻阴。", 1501, 70, 134, ""),
			CapOpt("dark8_01_cinema_spotlight", "招1 · 2.35:1 电影黑边呼吸与聚光焦点", "★ 2D暗黑视听8招体验台", ModuleProject, "纯像素压暗聚光圈加宽银幕呼吸黑边，严格锁定左主游戏视口且不遮右侧聊天栏，演毕一键复原。", 1501, 70, 134, ""),
			CapOpt("dark8_02_yinyang_annotation", "招2 · 阴阳朱批潜台词与情绪排版", "★ 2D暗黑视听8招体验台", ModuleProject, "顺次演绎低语、暴怒微震与颤声三级文字排版，并在对话右上角斜切浮现血色朱批与阴阳落印。", 1501, 70, 134, ""),
			CapOpt("dark8_03_scroll_cg_pan", "招3 · 2.35:1 无框长卷摇镜与风雪叠层", "★ 2D暗黑视听8招体验台", ModuleProject, "无粗黑画框，直接将盛唐暗黑工笔长卷嵌入 2.35:1 宽银幕自底向上匀速摇镜，叠播官服飘雪粒子与两拍鎏金字幕。", 1501, 70, 134, ""),
			CapOpt("dark8_04_portrait_silhouette_reveal", "招4 · 暗黑剪影双瞳荧光与翻脸闪白", "★ 2D暗黑视听8招体验台", ModuleProject, "用纯立绘像素着色器实现背光墨影、双瞳赤光、0.18秒翻脸闪白与冷青怒影切换，不画新立绘亦不碰屏幕糊镜。", 1501, 70, 134, ""),
			CapOpt("dark8_05_timed_incense_choice", "招5 · 燃香倒计时与沉默默认分支", "★ 2D暗黑视听8招体验台", ModuleProject, "线香进度条随 7 秒平滑烧短，末段 2.5 秒朱红脉动预警；若不点击则自动落入专属「沉默超时」剧情分支。", 1501, 70, 134, ""),
			CapOpt("dark8_06_audio_montage_beat", "招6 · 声景蒙太奇（骤静/反讽/错位）", "★ 2D暗黑视听8招体验台", ModuleProject, "演示声画错位提前入耳、全频骤静留白与乐景哀情压低响度，严格保护玩家音量偏好并在退出时自动归位。", 1501, 70, 134, ""),
			CapOpt("dark8_07_battle_drama_beat", "招7 · 战场半血转场与连防停战道德战", "★ 2D暗黑视听8招体验台", ModuleProject, "压至半血触发残阳氛围与立绘狠话条；连守一/二/三合渐进唤回清明走阳线停战，强杀则抽色落血书走暗线。", 1501, 70, 134, ""),
			CapOpt("dark8_08_rashomon_aftermath_epilogue", "招8 · 罗生门翻页、战后默语与《影神图》翻阴", "★ 2D暗黑视听8招体验台", ModuleProject, "彻底移除廉价蓝网格，以暗红翻页戳破伪证、路过不打断暗灰气泡余韵与《影神图》朱笔翻阴血诗收尾。", 1501, 70, 134, ""),
			CapOpt("atom_clue_glimmer_scroll", "地表微光证物卷宗勘查", "4. 探案与正统交互", ModuleProject, "在建邺东门地面投放泛光证物卷宗，悬停发光即显印鉴案名，点击触发读条勘验隐藏供词。", 1501, 185, 72, ""),
			CapOpt("atom_item_present_court", "零消耗亮证对峙与错证拍案反驳", "4. 探案与正统交互", ModuleProject, "预先备齐正误两件随身物证：错证拍案反驳不打断公堂，正证零消耗验真放行。", 0, 0, 0, ""),
			CapOpt("atom_yinyang_ledger_verdict", "阴阳双册善恶裁决仪式", "4. 探案与正统交互", ModuleProject, "展卷左右阳阴双册断案仪式：依心中执律或悯人倾向朱批定案并累计档案记数。", 0, 0, 0, ""),
			CapOpt("atom_world_triggers_hotspot", "大地图接近刹停与建筑门匾微光热区", "4. 探案与正统交互", ModuleProject, "落位建邺城石桥与衙门之间，步入桥口即自动平滑刹停拦查，悬停点击微光门匾可触发分枝勘察。", 1501, 148, 76, ""),
			CapOpt("atom_rashomon_ghost_replay", "罗生门重演 · 伪证半透明残影与戳穿碎裂", "4. 探案与正统交互", ModuleProject, "在怀旧泛黄追忆滤镜下重演嫌犯假供残影，凭铁证一步点破并震碎虚影还原真实动线。", 1501, 72, 134, ""),
			CapOpt("atom_battle_spar_instructor", "大唐武师正统切磋（败亦无伤续剧）", "5. 非木桩规则战", ModuleProject, "正统大唐剑师过招切磋：无论击败对方、主动撤招抑或惜败收剑，皆零惩罚接续对应评语剧情。", 0, 0, 0, ""),
			CapOpt("atom_battle_evidence_debuff", "战前亮证破防裂甲与逃兵退散", "5. 非木桩规则战", ModuleProject, "战前亮出查案铁证即惊退佣兵、首领挂五回合「破防」，亦可自选直接拔剑硬打对比差异。", 0, 0, 0, ""),
			CapOpt("atom_battle_t1_t7_storm_array", "暴雨惊雷天象 + 金甲石傀破阵眼反噬", "5. 非木桩规则战", ModuleProject, "真暴雨闪电炸雷战场下先破左右金甲石傀阵眼反噬主将血线，禁止顶盾硬砍。", 0, 0, 0, ""),
			CapOpt("atom_battle_t2_t9_rescue_ally", "金莲护孤留活口 + 天将流星助战", "5. 非木桩规则战", ModuleProject, "三号位金莲受护人质禁误伤；交锋至第二合或压低敌血时自动召唤天将落入空位助战。", 0, 0, 0, ""),
			CapOpt("atom_battle_t6_t10_mirage_pursuit", "虚影破绽辨真伪 + 三合飞贼弃赃遁走", "5. 非木桩规则战", ModuleProject, "集合首合露怯识真身（斩真余影即散）与三回合自动追缉收尾，战局绝不冗长卡死。", 0, 0, 0, ""),
			CapOpt("atom_wheel16_destiny_draw", "官服十六格天命大转盘 + 神秘盲盒实抽", "5. 非木桩规则战", ModuleProject, "自奖励配置域实算权重抽出中签格，推送十六格中空环绕转盘与神秘盲盒揭晓实抽弹窗。", 0, 0, 0, ""),
			CapOpt("showcase_jianye_sluice", "剧幕一 · 夜审东门水闸案", "0. 串联体验微剧本", ModuleProject, "三秒冷开场水墨定格 + 双立绘抢白 + 阴阳朱批点破伪证 + 零消耗亮证、宽银幕长卷与破防缉拿规则战。", 1501, 70, 134, ""),
			CapOpt("showcase_changan_ghost_alley", "剧幕二 · 鬼市暗巷夺密函", "0. 串联体验微剧本", ModuleProject, "鬼市红雾 + 长安街头群像拍卖 + 燃香限息截击抉择 + 三回合追缉战与 16 格天命大转盘收官。", 1001, 224, 138, ""),
			CapOpt("showcase_shrine_storm_array", "剧幕三 · 荒祠灵猫与雷夜破阵", "0. 串联体验微剧本", ModuleProject, "荒祠投喂仙山灵猫（对话直扣）引路、宽银幕黑边聚光、暴雨雷夜阵眼反噬与天将驰援。", 1193, 81, 92, ""),
			CapOpt("showcase_ferry_yinyang_verdict", "剧幕四 · 渡口执念与阴阳断案", "0. 串联体验微剧本", ModuleProject, "建邺渡口老卒三态流转 + 武师问剑切磋 + 罗生门残影戳穿伪证 + 阴阳双册与 16 格天命大转盘收官。", 1501, 195, 73, ""),
			CapOpt("atom_stage_blocking_tristate", "桃源群像电影示范 · 剧场三出口闭环", "0. 串联体验微剧本", ModuleProject, "直进桃源北村阳光广场全幕群像电影演播，完整演练正常完播、按键跳过与异常兜底三条回执出口并衔接李捕头对话收尾。", 1003, 122, 29, ""),
			CapOpt("atom_movie_battle_resume_tiny", "战间续演与轻叠播示范 · 桃源问剑", "0. 串联体验微剧本", ModuleProject, "先以轻叠播在原大地图上浮出桃花瓣与提示，再入全幕剧场串联切磋规则战演示战间挂起隔离与战后原位续演，最终衔接李捕头收尾对话。", 1003, 122, 29, ""),
		};

		// 服务端未下发电影剧本目录时的兜底列表。
		FallbackMovieScripts = new DirectorF2NetClient.F2MovieScriptSummaryDto[]
		{
			MovieOpt(10007, "神天兵剧情2", "official_v1", 1001, 38000, 97, "长安城经典角色剧情群像演播，含多段对白与走位。"),
			MovieOpt(10076, "盘丝岭剧情", "official_v1", 1513, 50000, 48, "盘丝岭大地图剧场与战中蜘蛛丝演出联动剧目。"),
			MovieOpt(10500, "星斗盘之约", "official_v1", 1001, 73333, 51, "长安城像素坐标归一化演出，含主角与多位人物调度。"),
			MovieOpt(10701, "神兵苏醒", "official_v1", 1174, 48333, 88, "含主角神兵武器层临身换刃与多段人物交锋演出。"),
			MovieOpt(10715, "无底洞五级称谓剧情", "official_v1", 1156, 35000, 29, "含官服贴片动画（指地成钢）与对白演播。"),
			MovieOpt(10716, "杀破狼渡劫剧情", "official_v1", 1005, 60000, 19, "含官服妖气粒子与贴片动画（煞气诀）。"),
			MovieOpt(11279, "华光玉折子戏", "official_v1", 1235, 15000, 32, "含官服暴雪粒子与叠层特效演播。"),
			MovieOpt(11414, "告知众人陈潇然和周幽婚礼", "official_v1", 1111, 44000, 57, "天宫中告知众人婚礼以及婚礼庆典演播。"),
			MovieOpt(11508, "女魃墓入世剧情-范含章", "official_v1", 1091, 88000, 56, "天女魃的往事回忆长镜演出。"),
			MovieOpt(11653, "花车与坐骑巡游", "official_v1", 1285, 6000, 6, "含庆典花车与经典坐骑多层同台出场演播。"),
			MovieOpt(11711, "如梦结局二 · 全局抽色", "official_v2", 1235, 14100, 9, "含全局色彩滤镜与渐变遮罩。"),
			MovieOpt(11716, "古道残佛 · 前篇", "official_v2", 1235, 56833, 34, "古道残佛奇遇前篇：含人物调度与光影氛围切换。"),
			MovieOpt(11717, "古道残佛 · 终章", "official_v2", 1235, 12933, 6, "古道残佛奇遇终章收尾演播。"),
			MovieOpt(11731, "林中曲开场", "official_v1", 1174, 30000, 9, "含官服全屏过场视频播片。"),
			MovieOpt(11751, "魇兽逃跑", "official_v2", 1210, 10967, 13, "含坐骑多层挂载与跨点追逐走位。"),
			MovieOpt(11754, "官服剧本 #11754", "official_v2", 1210, 8433, 9, "含人物物理时间平滑灰化演出。"),
			MovieOpt(11757, "如梦奇谭-蜃海影 · 开篇", "official_v1", 1506, 50000, 55, "东海湾蜃海影奇遇开篇长剧目。"),
			MovieOpt(11766, "如梦奇谭-蜃海影 · 归墟蜃影", "official_v1", 1121, 80000, 66, "含归墟蜃影高清过场视频播片与龙宫群像演出。"),
			MovieOpt(11786, "如梦奇谭-跃凌云", "official_v2", 1235, 30000, 15, "含官服过场视频叠播演播。"),
			MovieOpt(12016, "如梦奇谭-金羽曳 · 水波倒影", "official_v2", 1091, 60000, 37, "含水波倒影后期与群像走位。"),
			MovieOpt(12021, "如梦奇谭-金羽曳 · 黑雾", "official_v2", 1242, 35000, 38, "含黑雾粒子、镜头摇移与多角色对白。"),
			MovieOpt(12029, "如梦奇谭-金羽曳 · 终幕", "official_v2", 1259, 40000, 69, "蓬莱群像长剧目，含多段法术特效与对白。"),
			MovieOpt(12043, "官服剧本 #12043", "official_v2", 1539, 41833, 34, "含景深模糊滤镜与情感对白。"),
			MovieOpt(12072, "22年兽进场-离开", "official_v2", 1201, 49000, 20, "含飞行云雾粒子与角色高阶调度。"),
			MovieOpt(12101, "被小动物围剿", "official_v2", 1506, 26500, 32, "含群演、官服音效与过场视频。"),
			MovieOpt(12108, "雾气袭来", "official_v2", 1506, 9000, 12, "含官服危机音轨播放与静音复原。"),
			MovieOpt(12379, "擒拿大圣", "official_v2", 1514, 37600, 52, "花果山擒拿大圣高燃群像与特效交锋。"),
			MovieOpt(14283, "龙凰调查 · 其一", "official_v2", 1174, 52567, 77, "龙凰调查篇首幕：长镜对白、跨位走动与奇异天象。"),
			MovieOpt(14284, "龙凰调查 · 其二", "official_v2", 1174, 61767, 89, "龙凰调查篇中幕：高密群像互动与法术演出。"),
			MovieOpt(14285, "龙凰调查 · 终幕", "official_v2", 1251, 54433, 50, "龙凰调查篇终幕：异界场景切换与光影收束。"),
			MovieOpt(14349, "如是我闻13", "official_v2", 1001, 45000, 35, "含昼夜光影模拟与长安长镜演播。"),
			MovieOpt(14511, "天罡雷劫演播 #14511", "official_v2", 1589, 25633, 20, "含天罡雷中/雷强粒子与法术震屏。"),
			MovieOpt(14557, "灵明之子6", "official_v2", 1706, 41000, 69, "跨三地图切景群像长剧目，含多段法术与立绘对白。"),
			MovieOpt(14577, "孙小圣渡劫5", "official_v2", 1514, 29200, 65, "含跨图调度、法术爆发、震屏与高密对白演播。"),
			MovieOpt(20001, "无限层级缩放演播", "official_v1", 2000, 3000, 5, "含官服无限层级画中画连续缩放演出。"),
			MovieOpt(20003, "五人小队排阵示范", "official_v1", 1234, 4000, 13, "含五人小队阵位排布与快速建角槽位复用。"),
			MovieOpt(90005, "大唐官府撤离演播", "official_v2", 2131, 11800, 11, "大唐官府副本撤离全员调度动画。"),
			MovieOpt(910004002, "2025全新开篇过场", "official_v2", 2129, 8167, 19, "官服全新开篇过场：含开场遮罩关闭与中段停顿交互对白。"),
			new DirectorF2NetClient.F2MovieScriptSummaryDto
			{
				ScriptId = "custom_taoyuan_ensemble",
				OfficialId = null,
				Name = "桃源群像·古槐初逢",
				SourceFormat = "custom_v2",
				SourceOrigin = ModuleProject,
				InitialSceneId = 1003,
				Scenes = new[] { 1003 },
				TotalDurationMs = 15000,
				EventCount = 42,
				Description = "项目自研桃源村北村广场群像剧场：涵盖开场章回卡、分批走位汇合、错峰冒泡、黑幕题词与粒子特效。",
			},
		};
	}
}
