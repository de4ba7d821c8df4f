/*
 * Holds the signed-in account's PlayerData on a single Godot node and fills it from one of four
 * sources: a full JSON payload from the server, a server list of character DTOs, a freshly created
 * offline player, or a local dev save file. Each successful fill emits PlayerDataLoaded. Stats are
 * recomputed through AttributeCalculator whenever characters are built, loaded or levelled.
 * Experience and silver changes go through this node once one of those loads has run.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Lordemex.SharedLogic.Character;
using Lordemex.SharedLogic.Character.Data;
using FileAccess = Godot.FileAccess;

public partial class GameManager : Node
{
    private const string LOCAL_SAVE_PATH = "user://dev_save.json";
    /// <summary>
    /// The first GameManager to reach _Ready keeps this slot; later ones free themselves.
    /// </summary>
    public static GameManager Instance { get; private set; }
    [Signal] public delegate void PlayerDataLoadedEventHandler();
    [Signal] public delegate void PlayerDataSavedEventHandler();
    public PlayerData Player { get; private set; }
    /// <summary>
    /// Logged-in status only means some PlayerData object is present.
    /// </summary>
    public bool IsLoggedIn => Player != null;

    public override void _Ready()
    {
        if (Instance != null && Instance != this)
        {
            QueueFree();
            return;
        }
        Instance = this;
    }

    // 收到服务端下发的角色数据后调用
    public void OnServerDataReceived(string json)
    {
        try
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // Case-insensitive names let differently cased server keys match the C# properties. On
            // an exception Player keeps its previous value and no signal fires. JSON that reads as
            // null sets Player to null and still emits PlayerDataLoaded.
            Player = JsonSerializer.Deserialize<PlayerData>(json, options);
            GameLog.D($"[GameManager] 玩家数据加载成功: {Player?.PlayerName}，角色数: {Player?.Characters.Count}");
            EmitSignal(SignalName.PlayerDataLoaded);
        }
        catch (Exception e)
        {
            GameLog.E($"[GameManager] 玩家数据解析失败: {e.Message}");
        }
    }

    // 从服务端角色列表构建 PlayerData（账号级：所有角色挂同一 Characters List）
    public void LoadFromServerCharacters(string accountId, List<Lordemex.SharedLogic.Network.Dto.Game.CharacterDto> dtos)
    {
        // The account id fills both PlayerData arguments; a null list still yields a player with
        // no characters and emits the signal.
        var pd = new PlayerData(accountId, accountId);
        if (dtos != null)
        {
            foreach (var dto in dtos)
            {
                // Missing Stats or Derived blocks zero the fields they would fill; Id is narrowed
                // to int.
                var cd = new CharacterData
                {
                    Id = (int)dto.Id,
                    Name = dto.Name,
                    Level = dto.Level,
                    Exp = dto.Exp,
                    Race = MapRace(dto.Race),
                    ModelKey = dto.Model,
                    Sect = dto.Faction ?? "",
                    Constitution = dto.Stats?.Constitution ?? 0,
                    Mana = dto.Stats?.Mana ?? 0,
                    Strength = dto.Stats?.Strength ?? 0,
                    Endurance = dto.Stats?.Endurance ?? 0,
                    Agility = dto.Stats?.Agility ?? 0,
                    FreePoints = dto.Stats?.FreePoints ?? 0,
                    Hp = dto.Derived?.CurrentHp ?? 0,
                    Mp = dto.Derived?.CurrentMp ?? 0
                };
                // Derived values are computed before ExpToNextLevel is set for the character's
                // level.
                AttributeCalculator.Calculate(cd);
                cd.ExpToNextLevel = AttributeCalculator.GetExpForLevel(cd.Level, 1);
                pd.Characters.Add(cd);
            }
        }
        Player = pd;
        GameLog.D($"[GameManager] 服务端角色加载: account={accountId} · 角色数={pd.Characters.Count}");
        EmitSignal(SignalName.PlayerDataLoaded);
    }

    // 服务端文本种族 → Race 枚举（0=人类 / 1=魔族 / 2=仙族）
    private static int MapRace(string race)
    {
        // Checks run in order, so text holding both markers maps to 1. A plain number such as "2"
        // goes through TryParse and is returned as is, and anything unmatched becomes 0.
        if (string.IsNullOrEmpty(race)) return 0;
        if (race.Contains("魔")) return 1;
        if (race.Contains("仙")) return 2;
        if (race.Contains("人")) return 0;
        if (int.TryParse(race, out int n)) return n;
        return 0;
    }

    // 新建玩家（服务端未返回角色时的离线兜底）
    public void CreateNewPlayer(string accountId, string playerName)
    {
        // Replaces any existing Player with one holding a single starting character.
        Player = new PlayerData(accountId, playerName);
        var mainChar = new CharacterData(0, playerName, 0);
        AttributeCalculator.Calculate(mainChar);
        Player.Characters.Add(mainChar);
        GameLog.D($"[GameManager] 新玩家创建: {playerName}");
        EmitSignal(SignalName.PlayerDataLoaded);
    }

    // 对外提供单个角色的属性刷新
    public void RefreshCharacterStats(CharacterData character)
    {
        AttributeCalculator.Calculate(character);
    }

    // 刷新队伍中所有角色的属性
    public void RefreshAllPartyStats()
    {
        if (Player == null) return;
        // Only characters returned by GetParty are recalculated, not the whole roster.
        foreach (var c in Player.GetParty())
        {
            AttributeCalculator.Calculate(c);
        }
    }

    // 增加经验
    public void AddExp(CharacterData character, long expGain)
    {
        // Surplus carries over: with Exp 30, a gain of 100 and 100 needed, Exp becomes 130. One
        // level is gained with 5 free points and Exp drops to 30, then the loop tests the next
        // level's requirement.
        character.Exp += expGain;
        // 简单模拟升级
        while (true)
        {
            long needExp = AttributeCalculator.GetExpForLevel(character.Level, 1);
            // long.MaxValue marks a level with no further requirement, which ends the loop.
            if (needExp == long.MaxValue) break; // 满级不再升
            if (character.Exp >= needExp)
            {
                character.Exp -= needExp;
                character.Level++;
                character.FreePoints += 5;
                AttributeCalculator.Calculate(character);
                GameLog.D($"[GameManager] {character.Name} 升到 {character.Level} 级！");
            }
            else break;
        }
        // Refreshed once after the loop so it matches the final level.
        character.ExpToNextLevel = AttributeCalculator.GetExpForLevel(character.Level, 1);
    }

    // 保存当前玩家数据为本地文件
    public void SaveLocalDev()
    {
        if (Player == null) return;
        try
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            // Written with default, case-sensitive property names; TryLoadLocalSave reads them
            // case-insensitively.
            string json = JsonSerializer.Serialize(Player, options);
            using var file = FileAccess.Open(LOCAL_SAVE_PATH, FileAccess.ModeFlags.Write);
            // A null handle means the file could not be opened; then nothing is logged and
            // PlayerDataSaved is not emitted.
            if (file != null)
            {
                file.StoreString(json);
                GameLog.D("[GameManager] 开发存档已保存: " + LOCAL_SAVE_PATH);
                EmitSignal(SignalName.PlayerDataSaved);
            }
        }
        catch (Exception e)
        {
            GameLog.E("[GameManager] 存档保存失败: " + e.Message);
        }
    }

    public void TryLoadLocalSave()
    {
        // With no save file, Player is left as it was.
        if (!FileAccess.FileExists(LOCAL_SAVE_PATH)) return;
        try
        {
            using var file = FileAccess.Open(LOCAL_SAVE_PATH, FileAccess.ModeFlags.Read);
            if (file == null) return;
            string json = file.GetAsText();
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // A null result leaves Player null with no signal; any exception also clears Player.
            Player = JsonSerializer.Deserialize<PlayerData>(json, options);
            if (Player != null)
            {
                // Derived stats are recomputed from each character's loaded fields.
                foreach (var c in Player.Characters) AttributeCalculator.Calculate(c);
                GameLog.D($"[GameManager] 加载本地存档成功: {Player.PlayerName}，角色数: {Player.Characters.Count}");
                EmitSignal(SignalName.PlayerDataLoaded);
            }
        }
        catch (Exception e)
        {
            GameLog.E("[GameManager] 加载本地存档失败: " + e.Message);
            Player = null;
        }
    }

    // 获取主角（旧版代码广泛调用）
    public CharacterData GetMainCharacter()
    {
        // The first character in the list counts as the main one; null when not logged in or the
        // list is empty.
        return Player?.Characters != null && Player.Characters.Count > 0
            ? Player.Characters[0]
            : null;
    }

    // --- 金额 ---
    public long Silver => Player?.Silver ?? 0;
    
    /// <summary>
    /// Currency reads fall back to 0 when no player is loaded.
    /// </summary>
    public long XianYu => Player?.XianYu ?? 0;
    public bool SpendSilver(long amount)
    {
        // With Silver 50, a request for 80 returns false and leaves the balance unchanged; with no
        // player it also returns false.
        if (Player == null || Player.Silver < amount) return false;
        Player.Silver -= amount;
        return true;
    }
}
