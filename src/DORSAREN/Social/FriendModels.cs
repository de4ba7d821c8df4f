/*
 * Keeps an in-memory contact list and per-contact chat histories for the friends panel. Contacts
 * come from three sources: a seeded service contact created once, party members from the client
 * store, and owned summons fetched from the pet service. Most public accessors call
 * EnsureInitialized first, so party contacts are re-synced on each read. Sending, marking read and
 * summon syncs raise Changed, but party re-syncs and internally appended messages do not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace DORSAREN.Social;

/// <summary>好友联系人。</summary>
public sealed class FriendContactEntry
{
    /// <summary>
    /// Used as the history key. Party contacts use the character Id directly, and summons use an
    /// offset Id, which keeps the two kinds of contact apart.
    /// </summary>
    public long Id { get; init; }
    public string Name { get; set; } = "";
    public int Level { get; set; } = 69;
    public string Model { get; set; } = "剑侠客";
    public string Sect { get; set; } = "大唐官府";
    /// <summary>
    /// Party sync removes any contact in this group whose Id is no longer in the party, so new
    /// entries default into the group that sync prunes.
    /// </summary>
    public string GroupName { get; set; } = FriendSessionStore.GroupPartner;
    public bool IsFriend { get; set; } = true;
    public bool IsService { get; init; }

    /// <summary>是否为召唤兽联系人（区别于玩家好友）</summary>
    public bool IsSummon { get; init; }

    /// <summary>召唤兽：是否高级幻兽（UI 显示“高”）与变异幻兽（显示“异”）。</summary>
    public bool IsAdvanced { get; set; }
    public bool IsMutated { get; set; }

    /// <summary>幻兽皮肤染色方案索引。</summary>
    public int MengyingThemeId { get; set; }

    /// <summary>召唤兽造型 Id。</summary>
    public int ChildJinyiShapeId { get; set; }

    /// <summary>召唤兽是否有饰品。</summary>
    public bool HasAccessory { get; set; }

    /// <summary>召唤兽饰品染色方案索引。</summary>
    public int AccessoryColorIndex { get; set; }

    public string AuthCode { get; set; } = "";
    /// <summary>
    /// Defaults to -1 and is only overwritten from pet data during summon sync.
    /// </summary>
    public int VariantColorIndex { get; set; } = -1;
    public int UnreadCount { get; set; }
    /// <summary>
    /// Holds Unix seconds. Syncs assign descending values so that newer-looking ticks follow the
    /// source order.
    /// </summary>
    public long LastActiveTick { get; set; }
    public bool Online { get; set; } = true;
}

/// <summary>
/// FromSelf is true only for messages sent through SendMessageTo. TimeText is a preformatted string
/// rather than a timestamp.
/// </summary>
public sealed record FriendChatMessage(bool FromSelf, string SenderName, string Content, string TimeText);

public static class FriendSessionStore
{
    /// <summary>
    /// Id of the contact seeded by EnsureInitialized. That contact is also the only one marked
    /// IsService, and so the only one that gets automatic replies.
    /// </summary>
    public const long SPIRIT_ID = 10000;
    /// <summary>
    /// Summon contact Ids are this offset plus 100 plus the pet Id. For example, pet 7 becomes
    /// 500107.
    /// </summary>
    private const long SUMMON_ID_OFFSET = 500000L;

    public const string GroupSpirit = "精灵服务";
    public const string GroupPartner = "同队伙伴";
    public const string GroupSummon = "召唤兽";

    /// <summary>
    /// Lists the three group constants in display order.
    /// </summary>
    public static readonly string[] CategoryNames = { GroupSpirit, GroupPartner, GroupSummon };

    private static readonly List<FriendContactEntry> _contacts = new();
    private static readonly Dictionary<long, List<FriendChatMessage>> _histories = new();
    /// <summary>
    /// Set before seeding so the service contact and its greeting are added at most once per
    /// process.
    /// </summary>
    private static bool _seeded;

    /// <summary>发送消息后自动关闭聊天面板。</summary>
    public static bool CloseAfterSend { get; set; }

    /// <summary>
    /// Raised after user-visible mutations. Callers should re-read GetContacts rather than expect a
    /// payload.
    /// </summary>
    public static event System.Action Changed;

    public static void EnsureInitialized()
    {
        // Seeding runs once, but the party sync below runs on every call.
        if (!_seeded)
        {
            _seeded = true;
            long now = (long)Godot.Time.GetUnixTimeFromSystem();

            _contacts.Add(new FriendContactEntry
            {
                Id = SPIRIT_ID,
                Name = "梦幻精灵",
                Level = 175,
                Model = "骨精灵",
                Sect = "三界百晓通",
                GroupName = GroupSpirit,
                IsService = true,
                LastActiveTick = now - 5
            });
            // Uses the private appender, so the greeting exists before any listener subscribes and
            // no event fires.
            AppendMessageInternal(SPIRIT_ID, false, "梦幻精灵",
                "少侠好！有问题随时问我，祝三界旅途愉快！", "刚刚");
        }

        SyncPartyContacts();
    }

    /// <summary>同队伙伴：与队伍角色列表同步，并剔除已退队对象。</summary>
    public static void SyncPartyContacts()
    {
        // The first character is treated as the local player and excluded from partner contacts.
        var store = Autoload.ClientStore.Instance;
        var chars = store?.Characters;
        long now = (long)Godot.Time.GetUnixTimeFromSystem();
        // Starts 120 seconds back and decrements per new contact. With three new peers the ticks
        // are now-120, now-121 and now-122, in party order.
        long shownOrder = now - 120;

        if (chars != null && chars.Count > 0)
        {
            long selfId = chars[0].Id;
            var validPeerIds = new HashSet<long>(
                chars.Where(c => c != null && c.Id > 0 && c.Id != selfId).Select(c => c.Id));
            // Pruning happens before the upsert loop, so only contacts already in the partner
            // group and absent from the current party are dropped.
            _contacts.RemoveAll(c => c.GroupName == GroupPartner && !validPeerIds.Contains(c.Id));

            foreach (var ch in chars)
            {
                if (ch == null || ch.Id <= 0 || ch.Id == selfId)
                    continue;
                // Matches by Id across all groups, so an existing contact with a party member's Id
                // is moved into the partner group below.
                var c = _contacts.FirstOrDefault(x => x.Id == ch.Id);
                if (c == null)
                {
                    c = new FriendContactEntry
                    {
                        Id = ch.Id,
                        Name = string.IsNullOrEmpty(ch.Name) ? $"伙伴{ch.Id}" : ch.Name,
                        Level = ch.Level,
                        Model = string.IsNullOrEmpty(ch.Model) ? "剑侠客" : ch.Model,
                        Sect = string.IsNullOrEmpty(ch.Faction) ? "无门派" : ch.Faction,
                        GroupName = GroupPartner,
                        IsFriend = true,
                        Online = true,
                        LastActiveTick = shownOrder--
                    };
                    _contacts.Add(c);
                }
                else
                {
                    // Blank names, models and factions from the store keep the previously stored
                    // values instead of overwriting them.
                    c.Name = string.IsNullOrEmpty(ch.Name) ? c.Name : ch.Name;
                    c.Level = ch.Level;
                    c.GroupName = GroupPartner;
                    if (!string.IsNullOrEmpty(ch.Model))
                        c.Model = ch.Model;
                    if (!string.IsNullOrEmpty(ch.Faction))
                        c.Sect = ch.Faction;
                }
            }
        }
        else
        {
            // With no characters loaded, every partner contact is removed while service and summon
            // contacts stay.
            _contacts.RemoveAll(c => c.GroupName == GroupPartner);
        }
    }

    /// <summary>召唤兽：拉取自有宠物列表并同步到通讯录（最多 12 只）。</summary>
    public static async void SyncOwnedSummonsAsync()
    {
        // This method is async void, so callers cannot await it. The bare catch below keeps the
        // current summon contacts if the request throws.
        EnsureInitialized();
        try
        {
            var pets = await Net.PetOpsClient.ListPetsAsync(0, false);

            if (pets == null || pets.Count == 0)
            {
                // An empty or null pet list clears all summon contacts. Changed fires only if
                // something was actually removed.
                if (_contacts.RemoveAll(c => c.IsSummon) > 0)
                    Changed?.Invoke();
                return;
            }

            var validIds = new HashSet<long>(
                pets.Take(12).Select(p => SUMMON_ID_OFFSET + 100 + p.Id));
            _contacts.RemoveAll(c => c.IsSummon && !validIds.Contains(c.Id));

            // Summon ordering starts 70 seconds back, so a fresh summon sorts newer than partners
            // seeded at now-120 by tick value.
            long order = (long)Godot.Time.GetUnixTimeFromSystem() - 70;
            foreach (var pet in pets.Take(12))
            {
                long cid = SUMMON_ID_OFFSET + 100 + pet.Id;
                var existing = _contacts.FirstOrDefault(c => c.Id == cid);
                // Name falls back to the model when the pet name is empty. The model itself falls
                // back to a fixed default on the next line.
                string name = string.IsNullOrEmpty(pet.Name) ? pet.Model : pet.Name;
                string model = string.IsNullOrEmpty(pet.Model) ? "泡泡" : pet.Model;

                if (existing == null)
                {
                    _contacts.Add(new FriendContactEntry
                    {
                        Id = cid,
                        Name = name,
                        Level = pet.Level,
                        Model = model,
                        Sect = model,
                        GroupName = GroupSummon,
                        IsSummon = true,
                        IsAdvanced = pet.IsAdvanced,
                        IsMutated = pet.IsMutated,
                        AuthCode = pet.AuthCode ?? "",
                        VariantColorIndex = pet.VariantColorIndex,
                        MengyingThemeId = pet.MengyingThemeId,
                        ChildJinyiShapeId = pet.ChildJinyiShapeId,
                        HasAccessory = pet.HasAccessory,
                        AccessoryColorIndex = pet.AccessoryColorIndex,
                        LastActiveTick = order--
                    });
                }
                else
                {
                    existing.Name = name;
                    existing.Level = pet.Level;
                    existing.Model = model;
                    // Summons reuse the Sect field to show their model.
                    existing.Sect = model;
                    existing.GroupName = GroupSummon;
                    existing.IsAdvanced = pet.IsAdvanced;
                    existing.IsMutated = pet.IsMutated;
                    existing.AuthCode = pet.AuthCode ?? "";
                    existing.VariantColorIndex = pet.VariantColorIndex;
                    existing.MengyingThemeId = pet.MengyingThemeId;
                    existing.ChildJinyiShapeId = pet.ChildJinyiShapeId;
                    existing.HasAccessory = pet.HasAccessory;
                    existing.AccessoryColorIndex = pet.AccessoryColorIndex;
                }
            }

            Changed?.Invoke();
        }
        catch
        {
            /* 服务器未返回宠物列表时保留本地联系人 */
        }
    }

    public static IReadOnlyList<FriendContactEntry> GetContacts()
    {
        EnsureInitialized();
        // Returns the live internal list. Later syncs can change it while a caller holds it.
        return _contacts;
    }

    public static FriendContactEntry GetContact(long id)
    {
        EnsureInitialized();
        // An unknown Id falls back to the first contact, which is normally the seeded service
        // contact. The result is null only if the list is empty.
        return _contacts.FirstOrDefault(c => c.Id == id)
            ?? _contacts.FirstOrDefault();
    }

    public static IReadOnlyList<FriendChatMessage> GetHistory(long id)
    {
        EnsureInitialized();
        // Returns the live history list when one exists, and otherwise a shared empty array.
        return _histories.TryGetValue(id, out var list) ? list : Array.Empty<FriendChatMessage>();
    }

    /// <summary>最近一条聊天预览。</summary>
    public static string GetLastPreview(long id)
    {
        // Reads histories without initializing, so it returns an empty string before the first
        // EnsureInitialized call.
        if (!_histories.TryGetValue(id, out var list) || list.Count == 0)
            return "";
        return list[^1].Content ?? "";
    }

    public static void MarkRead(long id)
    {
        EnsureInitialized();
        var c = _contacts.FirstOrDefault(x => x.Id == id);
        // Changed is raised only when the unread count actually drops from a nonzero value.
        if (c == null || c.UnreadCount == 0)
            return;
        c.UnreadCount = 0;
        Changed?.Invoke();
    }

    public static void SendMessageTo(long id, string content)
    {
        EnsureInitialized();
        var contact = _contacts.FirstOrDefault(c => c.Id == id);
        // Unknown Ids and blank or whitespace-only content are ignored without an event.
        if (contact == null || string.IsNullOrWhiteSpace(content))
            return;

        string sender = ResolveSelfName();
        string now = NowHHmm();
        string text = content.Trim();
        AppendMessageInternal(contact.Id, true, sender, text, now);
        // Bumping the tick to the current time makes this contact the most recently active one.
        contact.LastActiveTick = (long)Godot.Time.GetUnixTimeFromSystem();
        contact.UnreadCount = 0;

        if (contact.IsService)
        {
            string reply = BuildSpiritReply(text);
            // The service reply gets the same HH:mm text as the outgoing message. Both are
            // appended before the single Changed event.
            AppendMessageInternal(contact.Id, false, contact.Name, reply, now);
        }

        Changed?.Invoke();
    }

    /// <summary>与客户端右侧角色一致，供「发起者」资料栏使用。</summary>
    public static (string Name, int Level, string Shape, string Faction, long Id) GetSelfProfile()
    {
        var chars = Autoload.ClientStore.Instance?.Characters;
        // The first store character supplies the profile. Blank fields get fixed defaults, and a
        // non-positive Id becomes 10001.
        if (chars is { Count: > 0 })
        {
            var s = chars[0];
            return (
                string.IsNullOrEmpty(s.Name) ? "少侠" : s.Name,
                s.Level,
                string.IsNullOrEmpty(s.Model) ? "剑侠客" : s.Model,
                string.IsNullOrEmpty(s.Faction) ? "三界少侠" : s.Faction,
                s.Id > 0 ? s.Id : 10001L);
        }

        // Fallback profile used when the store or its character list is missing or empty.
        return ("少侠", 69, "剑侠客", "大唐官府", 10001L);
    }

    private static string ResolveSelfName() => GetSelfProfile().Name;

    private static string NowHHmm()
    {
        var dt = System.DateTime.Now;
        // Uses local time, zero-padded. For example, 9:05 becomes "09:05".
        return $"{dt.Hour:D2}:{dt.Minute:D2}";
    }

    /// <summary>精灵服务本地快捷回复。</summary>
    private static string BuildSpiritReply(string question)
    {
        // Keyword checks run in order and the first match wins. Text matching none of them is
        // echoed back inside a generic acknowledgement.
        if (question.Contains("合宠") || question.Contains("炼妖"))
            return "少侠可在合宠面板进行主副宠合宠预览与炼妖。";
        if (question.Contains("打造") || question.Contains("修理") || question.Contains("宝石"))
            return "打造、宝石镶嵌、宝石合成、修理与装备造型转换均可在铁匠铺面板中操作。";
        if (question.Contains("快捷键"))
            return "每次登录时【系统】频道会动态播报完整快捷键总览，大世界常用 Alt+W/E/T/Q/F/S/J/K/D/Y 与 F9（飞行），战斗中支持 Tab/E/ESC 及 Alt 指令键。";
        return "梦幻精灵已记录「" + question + "」，祝少侠三界旅途愉快！";
    }

    private static void AppendMessageInternal(long id, bool fromSelf, string sender, string text, string timeText)
    {
        // Creates the history list lazily on the first message. Lists are never trimmed, and no
        // event is raised here.
        if (!_histories.TryGetValue(id, out var list))
        {
            list = new List<FriendChatMessage>();
            _histories[id] = list;
        }

        list.Add(new FriendChatMessage(fromSelf, sender, text, timeText));
    }
}
