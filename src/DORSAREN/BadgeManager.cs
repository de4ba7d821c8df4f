/*
 * Keeps a process-wide table of badge counts keyed by strings, storing only positive values so
 * that an absent key means zero. Every write goes through Set, which clamps negatives and ignores
 * unchanged values. Set then raises Changed for the key and PathChanged for the key and each of
 * its ancestors, each with that subtree's summed count. Path queries and bulk clears match whole
 * segments, with '.' and '/' treated alike.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// 统一的红点/数字角标注册中心。
///
/// 数据靠 key 索引（例如 <c>"email"</c>、<c>"wish"</c>、<c>"techan"</c>）。
/// Set 成 0 等价于关掉；值变化时触发 <see cref="Changed"/> 事件。
///
/// 典型用法：
/// <code>
/// BadgeManager.Set("email", unreadCount);           // 邮册未读
/// BadgeManager.Set("wish", availableWishCount);     // VIP 可领取
/// BadgeManager.Set("techan.mengu", 1);              // 带命名空间防冲突
/// BadgeManager.Set("techan.winter", 2);             //   techan / winter / mengu 都独立统计
/// </code>
///
/// 监听：<see cref="Changed"/> 是 <c>(string key, int count)</c>。
/// </summary>
public static class BadgeManager
{
    /// <summary>
    /// Keys compare case-sensitively; path matching normalizes separators but not case.
    /// </summary>
    private static readonly Dictionary<string, int> _counts = new(StringComparer.Ordinal);

    /// <summary>count 变化时触发（旧值不同于新值才通知；同值被压掉）。</summary>
    public static event Action<string, int> Changed;

    /// <summary>
    /// 某段点分路径（含自身）有变化时通知，用于树中间节点更新（例如 <c>techan.mengu</c> 非最后一个角标）。
    /// 参数：聚合后的路径 key、该子树下正计数之和。
    /// </summary>
    public static event Action<string, int> PathChanged;

    /// <summary>
    /// 设置某个角标的值。<paramref name="count"/> 为 0 等价于关掉。
    /// 同一个 key 重复 Set 同一个值时不会触发事件（避免 UI 无谓刷新）。
    /// </summary>
    public static void Set(string key, int count)
    {
        if (string.IsNullOrWhiteSpace(key))
            return;

        // Negative counts become 0, so Set("x", -3) removes the badge just like Clear.
        if (count < 0)
            count = 0;

        int prev = _counts.GetValueOrDefault(key, 0);
        // Comparing against the default 0 means clearing an absent key changes nothing and raises
        // no events.
        if (prev == count)
            return;

        // Zero entries are removed rather than stored, so the dictionary holds only visible
        // badges.
        if (count == 0)
            _counts.Remove(key);
        else
            _counts[key] = count;

        GameLog.D($"[Badge] {key} = {count}(原 {prev})");
        Changed?.Invoke(key, count);
        // Runs after the dictionary update, so the ancestor sums already include the new count.
        NotifyAncestors(key);
    }

    /// <summary>清掉某个角标。</summary>
    public static void Clear(string key) => Set(key, 0);

    /// <summary>读取当前值，不存在返回 0。</summary>
    public static int Get(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return 0;
        return _counts.GetValueOrDefault(key, 0);
    }

    /// <summary>
    /// 汇总「名字空间前缀」下所有 key 的正计数之和。
    /// 式中 <c>prefix</c> 需要段边界：<c>techan.mengu</c> 匹配自身及 <c>techan.mengu.*</c>，
    /// 不匹配 <c>techan.mengubot</c> 这样只有前缀相同的 key。
    /// </summary>
    public static int GetPathSum(string prefix)
    {
        string p = NormalizePath(prefix);
        if (p.Length == 0)
            return 0;
        long sum = 0;
        foreach (var kv in _counts)
        {
            if (kv.Value <= 0)
                continue;
            if (IsPathUnderPrefix(kv.Key, p))
                sum += kv.Value;
        }
        // Accumulated as long and clamped so the total never exceeds int.MaxValue.
        return sum <= int.MaxValue ? (int)sum : int.MaxValue;
    }

    /// <summary>路径下是否有非 0 角标（例如 <c>"techan.mengu"</c> 但没精确覆盖 <c>mengu</c> 时也会有红点）。</summary>
    public static bool HasRedDot(string path) => GetPathSum(path) > 0;

    /// <summary>
    /// 清掉某段路径下的所有角标（父级、以及其下任意层级子 key）。
    /// </summary>
    public static void ClearPath(string prefix)
    {
        string p = NormalizePath(prefix);
        if (p.Length == 0)
            return;
        // Keys are collected first because Set removes entries from _counts, which cannot change
        // during enumeration.
        var remove = new List<string>();
        foreach (var kv in _counts)
        {
            if (kv.Value <= 0)
                continue;
            if (IsPathUnderPrefix(kv.Key, p))
                remove.Add(kv.Key);
        }
        foreach (var k in remove)
            Set(k, 0);
    }

    /// <summary>所有正在显示的角标。</summary>
    public static IReadOnlyList<KeyValuePair<string, int>> GetActiveEntries(string prefix = null)
    {
        var list = new List<KeyValuePair<string, int>>();
        // A null or blank prefix, or one that normalizes to empty such as "..", returns every
        // active entry.
        string p = string.IsNullOrWhiteSpace(prefix) ? string.Empty : NormalizePath(prefix);
        foreach (var kv in _counts)
        {
            if (kv.Value <= 0)
                continue;
            if (p.Length == 0 || IsPathUnderPrefix(kv.Key, p))
                list.Add(kv);
        }

        return list;
    }

    /// <summary>清空全部角标（例如切账号重登前调试）。</summary>
    public static void ClearAll()
    {
        if (_counts.Count == 0)
            return;
        // Copied before the loop because each Set(k, 0) removes the key from _counts.
        var keys = new List<string>(_counts.Keys);
        foreach (var k in keys)
            Set(k, 0);
    }

    /// <summary>
    /// Trims whitespace, turns backslashes into slashes and strips leading and trailing '/' and
    /// '.', so " techan.mengu." equals "techan.mengu".
    /// </summary>
    private static string NormalizePath(string raw)
        =>
            string.IsNullOrWhiteSpace(raw) ? string.Empty : raw.Trim().Replace('\\', '/').Trim('/', '.');

    /// <summary>节点 key 是否表示 <paramref name="normalizedPrefix"/> 及其子孙分支（段边界为 <c>/</c> 或 <c>.</c>）。</summary>
    private static bool IsPathUnderPrefix(string candidateKey, string normalizedPrefix)
    {
        string ck = NormalizePath(candidateKey);
        if (ck.Length < normalizedPrefix.Length)
            return false;
        if (!ck.StartsWith(normalizedPrefix, StringComparison.Ordinal))
            return false;
        if (ck.Length == normalizedPrefix.Length)
            return true;
        // The character after the prefix must be a separator. With prefix techan.mengu, the key
        // techan.mengu.a matches but techan.mengubot is rejected here.
        char next = ck[normalizedPrefix.Length];
        return next == '/' || next == '.';
    }

    private static void NotifyAncestors(string key)
    {
        if (PathChanged == null)
            return;

        string np = NormalizePath(key);
        if (np.Length == 0)
            return;

        // The full key is reported first, then each shorter prefix. For techan.mengu.a the events
        // are techan.mengu.a, techan.mengu, then techan, each with its subtree sum.
        PathChanged.Invoke(np, GetPathSum(np));

        int lastBound;
        // Each pass finds the last '/' or '.' before end. The loop stops when none remains, so the
        // top segment is reported but never an empty prefix; normalization keeps index 0 from
        // being a separator.
        for (int end = np.Length; end > 0; end = lastBound)
        {
            int i1 = np.LastIndexOf('/', end - 1);
            int i2 = np.LastIndexOf('.', end - 1);
            lastBound = Math.Max(i1, i2);
            if (lastBound <= 0)
                break;
            string prefix = np.Substring(0, lastBound);
            PathChanged.Invoke(prefix, GetPathSum(prefix));
        }
    }
}
