using DORSAREN.Autoload;
using DORSAREN.UI.Data;
using Godot;
using System;
using System.Threading.Tasks;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 测试入口面板
/// 
/// 用途: 提供游戏内测试入口
/// - 查看思考链文档按钮
/// - 查看开发文档按钮
/// - 继续开发按钮
/// </summary>
public partial class TestEntryPanel : BasePanel
{
    // 按钮
    private Control _btnChainOfThought;
    private Control _btnDevelopmentLog;
    private Control _btnContinueDevelopment;
    private Control _btnNetworkConnect;  // 网络连接测试按钮
    private Control _btnMyBattle;  // 查看战斗日志按钮
    private Control _btnOnlineBattle;  // 在线对战按钮（匹配）
    private Control _btnOnlineBattleDebug;  // 在线对战 · 调试按钮（贡山场景）
    private Control _btnOnlineBattleB;  // 在线对战 · 坚1坚2（白名单用户专用，5155）
    private Control _btnOnlineBattlePvp;  // 在线对战 · 人族PVP（5155 人族卒 PVP）
    private Control _btnGameLog;  // 游戏日志按钮（拉取服务器日志）
    private Control _btnPangxieTest;  // PANGXIE · 测试按钮
    private Control _btnPangxieVolcanoTest;  // PANGXIE · PVE 火山富士坚1v10 按钮
    private Control _btnPhaseAHash;  // [PANGXIE·TEST] hash 自检按钮（顶部）
    private Control _btnPhaseASmoke;  // [PANGXIE·TEST] MessagePack 序列化自检按钮（顶部）
    private Control _btnPhaseAVerify;  // [PANGXIE·TEST] 抢答验证按钮（顶部）
    private Control _btnOnlineBattlePhaseA;  // [PANGXIE·TEST] 测试对战按钮（顶部）
    private Control _btnTestSoldiersVs10;  // [PANGXIE·人族卒 vs 10 巢地皮影·PvE] 弹 NpcLevelSelectPanel 选 Lv（顶部 · 带返回按钮 · 默认 Lv1）← 刚果对战前测试
    private Control _btnDevAutoTest100;  // [PANGXIE·DEV_AUTO_TEST] 一键联机 · wins/total 可配

    // 退出按钮
    private Control _btnBack;

    public override void _Ready()
    {
        base._Ready();
        // panelName is set after base._Ready(), so the base class sees the default name during its
        // own setup.
        panelName = "TestEntryPanel";
        
        // 查找按钮
        _btnChainOfThought = FindChild("ButtonChainOfThought", true, false) as Control;
        _btnDevelopmentLog = FindChild("ButtonDevelopmentLog", true, false) as Control;
        _btnContinueDevelopment = FindChild("ButtonContinueDevelopment", true, false) as Control;
        _btnNetworkConnect = FindChild("ButtonNetworkConnect", true, false) as Control;  // 网络连接测试按钮
        _btnMyBattle = FindChild("ButtonMyBattle", true, false) as Control;  // 查看战斗日志按钮
        _btnOnlineBattle = FindChild("ButtonOnlineBattle", true, false) as Control;  // 在线对战按钮（匹配）
        _btnOnlineBattleDebug = FindChild("ButtonOnlineBattleDebug", true, false) as Control;  // 在线对战 · 调试按钮
        _btnOnlineBattleB = FindChild("ButtonOnlineBattlePvP", true, false) as Control;  // 在线对战 · 坚1坚2 按钮（白名单用户专用，5155）
        _btnOnlineBattlePvp = FindChild("ButtonOnlineBattlePvp5155", true, false) as Control;  // 人族PVP 按钮（5155 人族卒 PVP）
        _btnGameLog = FindChild("ButtonGameLog", true, false) as Control;  // 游戏日志按钮
        _btnPangxieTest = FindChild("ButtonPangxieTest", true, false) as Control;  // PANGXIE · 测试按钮
        _btnPangxieVolcanoTest = FindChild("ButtonPangxieVolcanoTest", true, false) as Control;  // PANGXIE · PVE 火山富士坚1v10 按钮
        _btnPhaseAHash = FindChild("ButtonPhaseAHash", true, false) as Control;  // [PANGXIE·TEST] hash 自检按钮
        _btnPhaseASmoke = FindChild("ButtonPhaseASmoke", true, false) as Control;  // [PANGXIE·TEST] MessagePack 冒烟自检按钮
        _btnPhaseAVerify = FindChild("ButtonPhaseAVerify", true, false) as Control;  // [PANGXIE·TEST] 抢答验证按钮
        _btnOnlineBattlePhaseA = FindChild("ButtonOnlineBattlePhaseA", true, false) as Control;  // [PANGXIE·TEST] 测试对战按钮
        _btnTestSoldiersVs10 = FindChild("ButtonTestSoldiersVs10", true, false) as Control;  // [PANGXIE·人族卒 vs 10 巢地皮影] 测试对战按钮（顶部）
        _btnDevAutoTest100 = FindChild("ButtonDevAutoTest100", true, false) as Control;  // [PANGXIE·DEV_AUTO_TEST] 一键联机按钮
        _btnBack = FindChild("ButtonBack", true, false) as Control;

        // 连接按钮信号
        if (_btnChainOfThought != null)
            ConnectButtonSignal(_btnChainOfThought, OnChainOfThoughtButtonPressed);
        if (_btnDevelopmentLog != null)
            ConnectButtonSignal(_btnDevelopmentLog, OnDevelopmentLogButtonPressed);
        if (_btnContinueDevelopment != null)
            ConnectButtonSignal(_btnContinueDevelopment, OnContinueDevelopmentButtonPressed);
        if (_btnNetworkConnect != null)
            ConnectButtonSignal(_btnNetworkConnect, OnNetworkConnectPressed);
        if (_btnMyBattle != null)
            ConnectButtonSignal(_btnMyBattle, OnMyBattlePressed);
        if (_btnOnlineBattle != null)
            ConnectButtonSignal(_btnOnlineBattle, OnOnlineBattlePressed);
        if (_btnOnlineBattleDebug != null)
            ConnectButtonSignal(_btnOnlineBattleDebug, OnOnlineBattleDebugPressed);
        if (_btnOnlineBattleB != null)
            ConnectButtonSignal(_btnOnlineBattleB, OnOnlineBattlePvPPressed);
        if (_btnOnlineBattlePvp != null)
            ConnectButtonSignal(_btnOnlineBattlePvp, OnOnlineBattle5155PvPPressed);
        if (_btnGameLog != null)
            ConnectButtonSignal(_btnGameLog, OnGameLogButtonPressed);
        if (_btnPangxieTest != null)
            ConnectButtonSignal(_btnPangxieTest, OnPangxieTestPressed);
        if (_btnPangxieVolcanoTest != null)
            ConnectButtonSignal(_btnPangxieVolcanoTest, OnPangxieVolcanoTestPressed);

        // [PANGXIE·TEST] 前端测试 3 个按钮（顶部醒目）
        if (_btnPhaseAHash != null)
            ConnectButtonSignal(_btnPhaseAHash, OnPhaseAHashPressed);
        if (_btnPhaseASmoke != null)
            ConnectButtonSignal(_btnPhaseASmoke, OnPhaseASmokePressed);
        if (_btnPhaseAVerify != null)
            ConnectButtonSignal(_btnPhaseAVerify, OnPhaseAVerifyPressed);

        // [PANGXIE·TEST] 测试对战按钮（连 5153 BattleSessionService 测双向 RPC）
        if (_btnOnlineBattlePhaseA != null)
            ConnectButtonSignal(_btnOnlineBattlePhaseA, OnOnlineBattlePhaseAPressed);

        // [PANGXIE·人族卒 vs 10 巢地皮影] 测试对战按钮（顶部 · 弹 NpcLevelSelectPanel 选 Lv → OnNpcTestLevelSelected）
        if (_btnTestSoldiersVs10 != null)
            ConnectButtonSignal(_btnTestSoldiersVs10, OnTestSoldiersVs10Pressed);
        
        // [PANGXIE·DEV_AUTO_TEST] 一键联机按钮
        if (_btnDevAutoTest100 != null)
            ConnectButtonSignal(_btnDevAutoTest100, OnDevAutoTest100Pressed);
        if (_btnBack != null)
            ConnectButtonSignal(_btnBack, OnBackButtonPressed);
    }

    /// <summary>
    /// 查看思考链文档按钮点击
    /// </summary>
    private void OnChainOfThoughtButtonPressed()
    {
        panelNavigation?.ShowPanel("ChainOfThoughtPanel", this);
    }

    /// <summary>
    /// 查看开发文档按钮点击
    /// </summary>
    private void OnDevelopmentLogButtonPressed()
    {
        panelNavigation?.ShowPanel("DevelopmentLogPanel", this);
    }

    /// <summary>
    /// 继续开发按钮点击
    /// </summary>
    private void OnContinueDevelopmentButtonPressed()
    {
        // 13 is the fallback when PanelNavigation.Instance is null. The panel name is built as
        // PanelEntry_ followed by the id.
        int nextId = PanelNavigation.Instance?.GetNextPanelId() ?? 13;
        string nextPanelName = $"PanelEntry_{nextId}";
        panelNavigation?.ShowPanel(nextPanelName, this);
    }

    /// <summary>
    /// 网络连接测试按钮点击
    /// </summary>
    private void OnNetworkConnectPressed()
    {
        panelNavigation?.ShowPanel("NetworkConnectPanel", this);
    }

    /// <summary>
    /// 在线对战按钮点击
    /// </summary>
    private void OnOnlineBattlePressed()
    {
        panelNavigation?.ShowPanel("OnlineBattleOverlayPanel", this);
    }

    /// <summary>
    /// 查看战斗日志按钮点击
    /// </summary>
    private void OnMyBattlePressed()
    {
        panelNavigation?.ShowPanel("InputToHandlerPanel", this);
    }

    /// <summary>
    /// 游戏日志按钮点击
    /// 
    /// 功能说明：从服务器获取最新游戏日志并显示
    /// </summary>
    private void OnGameLogButtonPressed()
    {
        GameLog.D("[游戏日志] 查看战斗日志按钮被点击");
        panelNavigation?.ShowPanel("BattleLogPanel", this);
    }

    /// <summary>
    /// 在线对战 · 调试按钮（仅 TestEntryPanel 顶部小按钮触发）
    /// 
    /// 行为：和在线对战按钮（贡山匹配）完全一致
    ///   skipSelection=true / npcType=1 / level=1 / 贡山匹配逻辑
    ///   只是不让用户在 SelectionPanel 选 NPC（前端完全隐藏调试按钮）
    /// </summary>
    private void OnOnlineBattleDebugPressed()
    {
        GameLog.D("[在线对战·调试] 调试按钮被点击，走贡山自动匹配（skipSelection=true）");
        
        // skipSelection and debugMode travel in an anonymous Data object, so whoever reads them
        // must use these exact property names.
        var ctx = new DORSAREN.UI.Navigation.Navigation.PanelContext
        {
            From = "zk_match_debug",
            Data = new { skipSelection = true, debugMode = true }
        };
        
        BattleEntryFlow.StartOnlineDebugZkMatch(ctx);
    }

    /// <summary>
    /// 在线对战 · 5155 人族PVP 按钮（5155 人族卒 PVP）
    ///
    /// 走 5155 BattleSession 真匹配路径 · 必有 Winner 真值（玩家 1/玩家 2 · 非本地 sim 假值）
    /// 流程：弹 NpcLevelSelectPanel 输 npc-Lv（mapId 参数化 · 1506 兜底）→
    ///   OnNpcTestLevelSelected 复用 TestSoldiersVs10 同款 LLB1_TestVsEnemyFlowDto
    ///   id=152 测试单通 → 客户端走完整 zk_match(level=N) → 5155 sessionReady 含 mapId
    ///   → PrepareBattleSceneFromBattleSession 按 mapId 选 IdtxForest/TestSoldiersMap1506Scene
    ///   → 4 MSpawner 动态塞人族卒多实例 → ConfigureFromZkSnapshot 优先用 server snapshot
    ///   seed 精确复现 → Apply HP/apAtk/moveSpeed/scale + Facing + 起始 Action + 占地矩形
    ///   → BulkStartTimer 4 spawner 协同批量启动 → 真 5155 alive/dirty/HP 真同步
    /// </summary>
    private void OnOnlineBattle5155PvPPressed()
    {
        var ctx = new DORSAREN.UI.Navigation.Navigation.PanelContext
        {
            From = "zk_match_5155_pvp",
            Data = new { actorId = 1 }
        };
        // OnNpcTestLevelSelected routes this From tag to TestSoldiersVs10. actorId 1 travels in
        // Data but is not used on that branch.
        panelNavigation?.ShowPanel("NpcLevelSelectPanel", ctx);
    }

    /// <summary>
    /// PANGXIE · 测试按钮点击
    /// 
    /// 功能说明：发起 BattleSession 双向 RPC 自检
    /// </summary>
    private void OnPangxieTestPressed()
    {
        GameLog.D("[PANGXIE·TEST] Phase A 测试按钮被点击");
        // This is a fire-and-forget call. The button handler returns at once, and all results come
        // back through logs and toasts.
        Phase_A_TestBattleSessionRpcAsync();
    }

    /// <summary>
    /// [PANGXIE·TEST] PVE 火山富士对战按钮（顶部醒目按钮）
    /// 
    /// 流程：客户端走完整 PVE 流程（activity_board mode=PVE → sim_report type=2 → LLB1_SimReportHandlerPVE.ExtreAction) 
    /// → ShiJie_VolcanoScene 启动 → BattleSessionClient 自动检测 llb1_sim_seed_data 缓存 → 切 5153 服务端权威权 
    /// → 10 食人族连续速升天 + 客户端插值 = 向下的 bug 重现（若应用未修）
    /// 
    /// 识别：Console 输出 implict skip · 不能看到 ExtreAction 调 → 那就是 PVE 链没走通
    /// </summary>
    private void OnPangxieVolcanoTestPressed()
    {
        GameLog.D("[PANGXIE·VOLCANO·PVE] 按钮被点击 · 走标准 PVE 流程（不应该走 implicit skip）");
        var volcanoTerra = Terra.VolcanoFuji;
        UI_Data_Battle_SimReport simReport = new()
        {
            Version = TestEntryPanel.PLIJ,
            Terra = volcanoTerra.ToString(),
            Type = 2,
            WonFlags = 1,
            UserNumber = 10,
            NpcNumber = 11
        };
        // The sim report travels as a JSON string inside UBJson, not as an object. Whatever reads
        // UBJson has to deserialize it with the same property names.
        string json = System.Text.Json.JsonSerializer.Serialize(simReport);
        UI_Data_ActivityBoard ubs = new()
        {
            Mode = 2,
            CurActivityKp = string.Empty,
            Level = 1,
            SeverTime = 0,
            Round = 0,
            Platoon = 1,
            UBJson = json,
            Id = 121
        };
        // This uses panelNavigation without a null check, unlike most handlers here, and passes an
        // anonymous object with type and data instead of a PanelContext.
        panelNavigation.ShowPanel("LLB1_InterActivityBoardPanel", new
        {
            type = 1,
            data = ubs
        });
    }

    /// <summary>
    /// 返回按钮点击
    /// </summary>
    private void OnBackButtonPressed()
    {
        panelNavigation?.ShowPreviousPanel(this);
    }
    


    #region PANGXIE Phase A · 5153/5150 双向 RPC 测试入口（前端阶段优先）

    /// <summary>
    /// 测试入口 · 检查当前是否可用 5153 连接 + 发 RPC + 打印结果
    /// （不涉及 Godot 联动，console.log 直接看）
    /// </summary>
    public async void Phase_A_TestBattleSessionRpcAsync()
    {
        var an = NetworkAutoload.Instance;
        // The check stops early when there is no network instance or the socket is not open, so
        // the RPC is never sent before login.
        if (an == null || !an.IsOpen)
        {
            ToastManager.Instance?.ShowToast(
                "Phase A RPC 测试失败",
                "#R未连接服务器(先登录)#n", 4.0f, 0.4f, true);
            return;
        }

        GameLog.D("[Phase A·BattleSession RPC] 发 BattleSessionStartRequest ...");

        try
        {
            // The request waits up to 5000 ms. A null response means a timeout or a failed
            // deserialization, so it is handled separately from a server rejection, which comes
            // back with Success false and a Reason.
            var resp = await an.SendRequestAsync<BattleSessionStartRequestDto, BattleSessionStartResponseDto>(
                "battle_session_start_request",
                new BattleSessionStartRequestDto
                {
                    MapId = 1506,
                    OriginTileX = 0,
                    OriginTileY = 0,
                    OriginFacing = 0
                },
                timeoutMs: 5000
            );

            if (resp == null)
            {
                GameLog.E("[Phase A·BattleSession RPC] resp null · 网络层超时 OR 反序列化失败");
                ToastManager.Instance?.ShowToast("Phase A 失败", "#Rresp null · 超时 OR 反序列化挂#n", 4.0f, 0.4f, true);
                return;
            }

            if (!resp.Success)
            {
                GameLog.E($"[Phase A·BattleSession RPC] server 拒 · reason={resp.Reason}");
                ToastManager.Instance?.ShowToast("Phase A · server 拒", $"#Rreason={resp.Reason}#n", 5.0f, 0.4f, true);
                return;
            }

            // Snapshot and Snapshot.Units are read without null checks once Success is true, so a
            // successful response is expected to always carry a snapshot. InitialEventStreams may
            // be null and is then counted as 0.
            GameLog.D(
                $"[Phase A·BattleSession RPC·OK] sessionId={resp.SessionId} " +
                $"streams={resp.InitialEventStreams?.Count ?? 0} " +
                $"units={resp.Snapshot.Units.Count} winner={resp.Winner} ended={resp.IsBattleEnded}"
            );

            foreach (var u in resp.Snapshot.Units)
            {
                GameLog.D($"  [Snapshot·Unit] InstanceId={u.InstanceId} num={u.Number} {u.Name} side={u.Side} HP={u.Hp}/{u.MaxHp}");
            }

            ToastManager.Instance?.ShowToast(
                "✅ Phase A RPC 通",
                $"sessionId={resp.SessionId.Substring(0, 8)}...\nstreams={resp.InitialEventStreams?.Count ?? 0} units={resp.Snapshot.Units.Count}\n详见 console",
                6.0f, 0.4f, true
            );

            // 烟雾：顺手发 Exit
            var exitResp = await an.SendRequestAsync<BattleSessionExitRequestDto, BattleSessionExitResponseDto>(
                "battle_session_exit_request",
                new BattleSessionExitRequestDto
                {
                    SessionId = resp.SessionId,
                    Reason = "PhaseATestComplete"
                },
                timeoutMs: 5000
            );

            GameLog.D($"[Phase A·BattleSession RPC·Exit] success={exitResp?.Success} reason={exitResp?.Reason}");
        }
        catch (Exception ex)
        {
            GameLog.E($"[Phase A·BattleSession RPC·EXCEPTION] {ex}");
            ToastManager.Instance?.ShowToast("Phase A 异常", $"#R{ex.GetType().Name}: {ex.Message}#n", 5.0f, 0.4f, true);
        }
    }

    #endregion
    
        #region [PANGXIE·特警服务端权 vs 同一只 10 巢地皮影 · PvE 占坑 · 测试一按钮 / 测试二 DEPRECATED] 前端触发器

    /// <summary>
    /// NpcLevelSelectPanel 的通用回调（PVE / NetworkConnectPanel 都走这里）
    /// 收 level 和 npcType 之后走真流程（PVE 走 PvEFlow · 网络 走 zk_match）
    /// actorId 来源自 ctx.Data.actorId（场景传进来）· 未传默认 1（火猎力士外观）
    /// </summary>
    public void OnNpcTestLevelSelected(int npcType, int level, DORSAREN.UI.Navigation.Navigation.PanelContext ctx)
    {
        // ctx.Data is an anonymous object, so actorId is read by reflection. It is used only when
        // the property exists and holds an int; otherwise it stays null and each branch picks its
        // own default.
        int? actorId = null;
        if (ctx?.Data != null)
        {
            // The property name is case-sensitive: the key must be exactly actorId, as the buttons
            // spell it.
            var p = ctx.Data.GetType().GetProperty("actorId");
            if (p != null)
            {
                object v = p.GetValue(ctx.Data);
                if (v is int i) actorId = i;
            }
        }
        GameLog.D($"[PANGXIE·OnNpcTestLevelSelected] npcType={npcType} level={level} actorId={actorId} from={ctx?.From}");
        // Dispatch depends on the From tag set by whichever button opened NpcLevelSelectPanel.
        // These strings must match the From values used in OnTestSoldiersVs10Pressed and
        // OnOnlineBattle5155PvPPressed exactly, or the call falls through to the generic
        // BattleEntryFlow handler.
        if (ctx?.From == "pve_test_1_lv10")
        {
            // When the context carried no actorId, 10 is used here. The map id passed is fixed at
            // 1.
            SpawnPveTestWithLevel(1, level, actorId ?? 10);
        }
        else if (ctx?.From == "pve_test_2_vs_soldiers_lv10")
        {
            SpawnPveTestVsSoldiersWithLevel(level);
        }
        else if (ctx?.From == "zk_match_5155_pvp")
        {
            // The 5155 PvP button lands here and passes only the chosen level. npcType and actorId
            // are not forwarded.
            TestSoldiersVs10(level);
        }
        else
        {
            BattleEntryFlow.HandleNpcLevelSelectedFromContext(npcType, level, ctx);
        }
    }

    #endregion
    #region [PANGXIE·PVE 火山富士 · 测试一按钮] · 10 巢地皮影 + npcType=13(巢地女皮影)

    /// <summary>
    /// [PANGXIE·PVE 火山富士·测试一按钮] · 10 巢地皮影 + npcType=13(巢地女皮影)
    /// npcTypeFilter=13 · PvePanel.cs:671 真切 (room.Npc.npcType == 13) 可及
    /// </summary>
    private void SpawnPveTestWithLevel(int mapId, int level, int actorId)
    {
        GameLog.D($"[PANGXIE·PVE·测试一按钮] mapId={mapId} level={level} actorId={actorId}(火猎力士) · npcType=13(巢地女皮影) · NpcAutoPlay 模式");
        var pveCtx = new DORSAREN.UI.Navigation.Navigation.PanelContext
        {
            From = "pangxie-test-pve",
            Data = new
            {
                PveBattleData = new DORSAREN.UI.Data.UI_Data_PveMatchResult
                {
                    MapId = mapId,
                    MaxStep = 16,
                    NpcCount = 10,
                    Npc = new DORSAREN.UI.Data.UI_Data_PveNpcResult
                    {
                        npcType = 13,  // 巢地女皮影(假腊)· PvePanel:671 真切
                        combatPower = level,  // fakeLv · NpcAutoPlay:142 读 (combatPower - 1) << 4 算 fake race
                        realManIndex = -1,
                        deepState = 0
                    }
                },
                skipSelection = true,
                debugMode = true
            }
        };
        // ShowPVEPanel receives this context. Its PveBattleData is built locally here, not
        // returned by a match request.
        ShowPVEPanel(pveCtx);
    }

    #endregion

    #region [PANGXIE·人族卒 vs 10 巢地皮影 · PvE 占坑 · 测试对战按钮] 人族卒头部坐

    /// <summary>
    /// [PANGXIE·人族卒 vs 10 巢地皮影] 测试对战按钮（顶部）
    /// 弹 NpcLevelSelectPanel 选巢地皮影等级 · OnNpcTestLevelSelected 复用 SpawnPveTestVsSoldiersWithLevel
    /// </summary>
    private void OnTestSoldiersVs10Pressed()
    {
        GameLog.D("[PANGXIE·testvs] 测试对战按钮被点击 · 弹 NpcLevelSelectPanel 选 Lv（前刚果对战 PVE 路线前置测试 · 只测前端）");
        var levelCtx = new DORSAREN.UI.Navigation.Navigation.PanelContext
        {
            From = "pve_test_2_vs_soldiers_lv10",
            Data = new
            {
                actorId = 17  // 巢地女皮影(假腊) icon
                // 8 巢地测试 mapId (renderId=A01 实际有美术 SpriteBatch)：
                //   16667=沙丼路(贡侍) · 16610=图树 GL0 · 16537=琳琎 GL0 · 16554=霞丰 MA0
                //   16530=飞云 MA0 · 15000=钴都高原宇宙 · 12310=太阳城 L00 · 16665=哭丗内战堡
                // 实现：LLB1_TestVsEnemyFlowDto(id=152) users.get(0)=玩家 is_npc=0 #instance_id=22 mapId=16610 · users.get(1)=NPC npc_type=70 #unit_tail=945 (假腊 boss)
                // SpawnTerrainPortalsAroundEntry 动态生成 (16600=MA2 · 16601~16622=MA) 传送终 14 格 · 玩家走入在 (16612=GL2 · 16616=GL3 · 16618=GL4 · 16622=PA)
            }
        };
        // This also calls ShowPanel directly on panelNavigation. OnNpcTestLevelSelected later
        // routes the chosen level by this context's From tag.
        panelNavigation.ShowPanel("NpcLevelSelectPanel", levelCtx);
    }

    #endregion

    #region [PANGXIE·DEV_AUTO_TEST·P0·2026-05-10] 开发环境一键联机 N 把 · 入口测试
    /// <summary>
    /// Runs up to `total` automated matches one after another. Each round requests a match, opens
    /// the connect panel with the result, then waits for a battle-exit event or a 30 second limit.
    /// A failed request skips the round after a 3 second pause. Because the method is async void,
    /// an exception ends the loop and is not seen by the button that started it.
    /// </summary>
    private async void OnDevAutoTest100Pressed()
    {
        int total = 10;  // 测试时快跑场景流程（用户测：10 把 · 跑全压力为路由数据）
        int wins = 0;
        bool abort = false;
        GameLog.D($"[DEV_AUTO_TEST] 入口按钮按下 · PvE {total} 把伪全连接跑 · CallDeferred 中间块 + timeout-only 合渣弹 + baseDataId=1530/152 双play日本眼白 + 未截防 380/964/965 谶盘序列 · 无结构战斗 NPC 节点不产记录");
        for (int i = 0; i < total && !abort; i++)
        {
            var dr = await NetworkAutoload.Instance.RequestZkMatch(actorId: 1, seed: -1, level: 1);
            if (dr == null)
            {
                GameLog.E($"[DEV_AUTO_TEST] 第 {i + 1}/{total} zk_match 失败 · 次数退");
                // Failed requests and finished rounds increase the same counter. This check stops
                // the run once it reaches 5 on a failure, so five failures in a row, or failures
                // after earlier finished rounds, end the run early.
                if (++wins >= 5) { GameLog.E("[DEV_AUTO_TEST] buffer · abort"); break; }
                await Task.Delay(3000);
                continue;
            }
            GameLog.D($"[DEV_AUTO_TEST] [{i + 1}/{total}] zk_match OK · NetworkConnectPanel.ShowPanel PveBattleData");
            bool finished = false;
            var oldBt = DORSAREN.UI.Navigation.Navigation.Instance;
            // Either exit event can end the round. The flag is read by the polling loop below, and
            // hiding the current panel layer clears the screen before the next round opens its
            // panel.
            void OnFinished()
            {
                finished = true;
                if (oldBt?.CurrentPanelLayer != null)
                    oldBt.CurrentPanelLayer.Visible = false;
            }
            // RegisterOnce is set up for both exit events, so whichever fires first sets finished.
            // The handle is taken before ShowPanel, so the battle cannot exit before anything is
            // listening.
            oldBt?.RegisterOnce("ShowMainMenuReq", StringName.Empty, "OnBattleSceneExited", OnFinished);
            oldBt?.RegisterOnce("ExitBattleScene", StringName.Empty, "OnBattleSceneExited", OnFinished);
            var navInst = DORSAREN.UI.Navigation.Navigation.Instance;
            var ctx = new DORSAREN.UI.Navigation.Navigation.PanelContext
            {
                From = "zk_match_5155_pvp",
                Data = new
                {
                    PveBattleData = dr.PveBattleData,
                    MatchedOpponentName = dr.OpponentName,
                    TroopNumber = 1,
                    // [PANGXIE·DEV_AUTO_TEST] 中间块 run 走 Seed-only 场景 · 前块无 snapshot 无 facing · 判端直接用 Seed
                    UseLocalSnapshot = true,
                    DevAutoTest = true,
                }
            };
            navInst?.ShowPanel("NetworkConnectPanel", ctx);
            // [PANGXIE·DEV_AUTO_TEST] 场景 1 s 方只插 · 小退体基本来盘 · 归对方不靠 窗口 sock R 打 · 合渣来原 100% 拆补
            int waitedMs = 0;
            // This polls every 250 ms for at most 30000 ms, which is 120 checks. A round that
            // never reports its exit is logged as a timeout, and the loop moves on anyway.
            while (!finished && waitedMs < 30000)
            {
                await Task.Delay(250);
                waitedMs += 250;
            }
            GameLog.D(finished ? $"[DEV_AUTO_TEST] [{i + 1}/{total}] OK" : $"[DEV_AUTO_TEST] [{i + 1}/{total}] timeout · 强制退");
            // This fixed pause between rounds gives the previous battle scene time to tear down
            // before the next match request.
            await Task.Delay(2000);
            // This shares the counter with the failure path, so the loop can also end here before
            // i reaches total if failures came first. With total = 10, three failures and seven
            // finished rounds stop it at 10.
            if (++wins >= total) break;
        }
        GameLog.D($"[DEV_AUTO_TEST] ============ 完成 {total} 把伪全连接 ============");
    }
    #endregion
}
