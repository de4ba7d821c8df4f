/*
 * Finds a route between scenes over a list of connections injected from server JSON, then returns
 * the connections to walk. The search takes scenes from a first-in-first-out queue starting at the
 * start scene. It extends every partial path that ends at the current scene, and among paths with
 * the same start and end it keeps only the cheapest. Once any path reaches the target, its cost
 * becomes a bound and costlier paths are dropped. All search state lives in a Ctx built for each
 * call, and only the connection list is static.
 */
using System.Collections.Generic;
using Godot;

public static class MapPathfinder
{
    // 边列表 · 启动时由服务端数据注入
    static bool _loaded;
    /// <summary>
    /// Replaced wholesale by each Init, and every lookup below scans it in list order.
    /// </summary>
    static readonly List<Edge> _lineList = new(); // init 注入 的边表

    public class Edge
    {
        public int FromScene;
        public int ToScene;
        public float X;
        public float Y;
        public float Tx;
        public float Ty;
    }

    /// <summary>
    /// Per-query search state: WaitCheckList is the queue of scenes still to expand, CheckList
    /// holds the scenes already expanded, and MinValue and MinPathList track the cheapest path
    /// found so far that ends at EndIndex.
    /// </summary>
    class Ctx
    {
        public int StartIndex;
        public int EndIndex;
        public float? MinValue;
        public PathItem MinPathList;
        public List<PathItem> CurAllPathList = new();
        public List<int> WaitCheckList = new();
        public List<int> CheckList = new();
    }

    class PathItem
    {
        public List<int> Path;
        public float Value;
    }

    public static void Init(string connectionsJson)
    {
        _lineList.Clear();
        _loaded = true;
        if (string.IsNullOrEmpty(connectionsJson)) { GameLog.E("[MapPathfinder] Init 空 connectionsJson · 跨地图寻路不可用"); return; }
        var j = new Json();
        if (j.Parse(connectionsJson) != Error.Ok) { GameLog.E("[MapPathfinder] Init JSON 解析失败 · " + j.GetErrorMessage()); return; }
        if (j.Data.VariantType != Variant.Type.Array) { GameLog.E("[MapPathfinder] Init JSON 顶层非 array"); return; }
        var arr = j.Data.AsGodotArray();
        foreach (var v in arr)
        {
            if (v.VariantType != Variant.Type.Dictionary) continue;
            var d = v.AsGodotDictionary();
            _lineList.Add(new Edge
            {
                FromScene = (int)(double)d["fromScene"],
                ToScene   = (int)(double)d["toScene"],
                X  = (float)(double)d["x"],  Y  = (float)(double)d["y"],
                Tx = (float)(double)d["tx"], Ty = (float)(double)d["ty"],
            });
        }
        GameLog.D($"[MapPathfinder] Init 注入 {_lineList.Count} 边(服务端源)");
    }

    /// <summary>
    /// Treats connections as undirected. The first match in list order gives the cost, which is the
    /// distance between its (X, Y) and (Tx, Ty); for example (3, 4) to (0, 0) costs 5. The 9999
    /// returned when two scenes have no connection is the value GetFinalPathList treats as a
    /// failure.
    /// </summary>
    static float GetValue(int index1, int index2)
    {
        foreach (var e in _lineList)
            if ((e.FromScene == index1 && e.ToScene == index2) || (e.FromScene == index2 && e.ToScene == index1))
            {
                var dx = e.X - e.Tx;
                var dy = e.Y - e.Ty;
                return Mathf.Sqrt(dx * dx + dy * dy);
            }
        return 9999f;
    }

    /// <summary>
    /// Unlike GetValue, this matches direction, so a connection stored only as B to A is not found
    /// for A to B.
    /// </summary>
    static Edge FindEdge(int from, int to)
    {
        foreach (var e in _lineList)
            if (e.FromScene == from && e.ToScene == to)
                return e;
        return null;
    }

    /// <summary>
    /// A path of one scene costs 0, and each hop with no connection adds 9999.
    /// </summary>
    static float GetPathValue(List<int> path)
    {
        float total = 0f;
        for (int i = 0; i < path.Count - 1; i++)
            total += GetValue(path[i], path[i + 1]);
        return total;
    }

    /// <summary>
    /// Collects neighbours in both directions without duplicates, then removes scenes that have
    /// already been expanded.
    /// </summary>
    static List<int> GetAllCurNextPoint(Ctx ctx, int curPoint)
    {
        var result = new List<int>();
        foreach (var e in _lineList)
        {
            int from = e.FromScene, to = e.ToScene;
            if (from == curPoint && !result.Contains(to)) result.Add(to);
            if (to == curPoint && !result.Contains(from)) result.Add(from);
        }
        for (int i = result.Count - 1; i >= 0; i--)
            if (ctx.CheckList.Contains(result[i]))
                result.RemoveAt(i);
        return result;
    }

    /// <summary>
    /// The target scene is never queued, so paths are never extended past it.
    /// </summary>
    static void AddToWaitCheckList(Ctx ctx, List<int> list)
    {
        foreach (var point in list)
            if (!ctx.WaitCheckList.Contains(point) && !ctx.CheckList.Contains(point) && point != ctx.EndIndex)
                ctx.WaitCheckList.Add(point);
    }

    /// <summary>
    /// Takes from the front, which gives breadth-first expansion order.
    /// </summary>
    static int? GetNextCheckPoint(Ctx ctx)
    {
        if (ctx.WaitCheckList.Count == 0) return null;
        var point = ctx.WaitCheckList[0];
        ctx.WaitCheckList.RemoveAt(0);
        return point;
    }

    // 当 curAllPathList 中的路径与 pathList 起始点和结束点完全相同时：value 更大则替换，更小则不替换
    static void UpdateCurAllPathList(Ctx ctx, PathItem pathList)
    {
        // Equal costs do not decide anything, so the scan goes on to the next path with the same
        // endpoints; if none differs, the new path is appended alongside.
        for (int i = 0; i < ctx.CurAllPathList.Count; i++)
        {
            var exist = ctx.CurAllPathList[i];
            if (exist.Path[0] == pathList.Path[0] && exist.Path[^1] == pathList.Path[^1])
            {
                if (exist.Value > pathList.Value)
                {
                    ctx.CurAllPathList.RemoveAt(i);
                    ctx.CurAllPathList.Add(pathList);
                    CheckAllPathList(ctx);
                    return;
                }
                else if (exist.Value < pathList.Value)
                {
                    return;
                }
            }
        }
        ctx.CurAllPathList.Add(pathList);
        CheckAllPathList(ctx);
    }

    /// <summary>
    /// Rescans every stored path, so a path that was seeded earlier without being checked can still
    /// become the minimum here.
    /// </summary>
    static void CheckAllPathList(Ctx ctx)
    {
        foreach (var item in ctx.CurAllPathList)
        {
            if (item.Path[^1] == ctx.EndIndex)
            {
                if (ctx.MinValue == null)
                {
                    ctx.MinValue = item.Value;
                    ctx.MinPathList = item;
                }
                else if (ctx.MinValue.Value > item.Value)
                {
                    ctx.MinValue = item.Value;
                    ctx.MinPathList = item;
                }
            }
        }

        // Prunes by total cost alone, so partial paths that have not reached the target yet are
        // dropped as soon as they cost more than the best complete path.
        if (ctx.MinValue != null)
        {
            for (int i = ctx.CurAllPathList.Count - 1; i >= 0; i--)
            {
                if (ctx.CurAllPathList[i].Value > ctx.MinValue.Value)
                    ctx.CurAllPathList.RemoveAt(i);
            }
        }
    }

    static void UpdateNewPath(Ctx ctx, int curPoint)
    {
        // The first expansion seeds one-hop paths from the start scene and adds them directly,
        // without comparison or a minimum check.
        if (ctx.CurAllPathList.Count == 0)
        {
            var nexts = GetAllCurNextPoint(ctx, curPoint);
            foreach (var next in nexts)
            {
                var path = new List<int> { curPoint, next };
                ctx.CurAllPathList.Add(new PathItem { Path = path, Value = GetPathValue(path) });
            }
            AddToWaitCheckList(ctx, nexts);
            return;
        }

        var newPathList = new List<PathItem>();
        int loopCount = ctx.CurAllPathList.Count;
        // Each pass extends and removes only the first path that ends at curPoint, so with
        // loopCount passes every such path present at the start gets extended once.
        for (int pass = 0; pass < loopCount; pass++)
        {
            for (int i = 0; i < ctx.CurAllPathList.Count; i++)
            {
                var p = ctx.CurAllPathList[i];
                if (p.Path[^1] == curPoint)
                {
                    var nexts = GetAllCurNextPoint(ctx, curPoint);
                    AddToWaitCheckList(ctx, nexts);
                    foreach (var next in nexts)
                    {
                        var path = new List<int>(p.Path) { next };
                        newPathList.Add(new PathItem { Path = path, Value = GetPathValue(path) });
                    }
                    // Removing the extended path here keeps the next pass from finding it again.
                    ctx.CurAllPathList.RemoveAt(i);
                    break;
                }
            }
        }

        foreach (var item in newPathList)
            UpdateCurAllPathList(ctx, item);
    }

    // 当最终寻径失败时返回 null
    static List<Edge> GetFinalPathList(List<PathItem> pathList)
    {
        // Converts each node path into its connections with the direction-sensitive lookup; hops
        // with no stored connection in that direction are skipped without an error.
        var result = new List<Edge>();
        foreach (var pathItem in pathList)
        {
            if (pathItem.Path.Count <= 1) { GameLog.D("[MapPathfinder] 当前地图寻径"); }
            else
            {
                for (int i = 1; i < pathItem.Path.Count; i++)
                {
                    var e = FindEdge(pathItem.Path[i - 1], pathItem.Path[i]);
                    if (e != null) result.Add(e);
                }
            }
            // Any item whose cost includes a missing connection makes the whole result null.
            if (pathItem.Value >= 9999f) return null;
            GameLog.D($"path = {string.Join("-", pathItem.Path)}, value = {pathItem.Value:F2}");
        }
        return result;
    }

    public static List<Edge> GetShortPath(int startIndex, int endIndex)
    {
        // Returns null before any search when Init has loaded no connections.
        if (_lineList.Count == 0) return null;

        var ctx = new Ctx { StartIndex = startIndex, EndIndex = endIndex };
        ctx.WaitCheckList.Add(startIndex);

        var nextPoint = GetNextCheckPoint(ctx);
        // The loop ends when the queue is empty, and each scene is marked as expanded after its
        // paths are extended.
        while (nextPoint != null)
        {
            UpdateNewPath(ctx, nextPoint.Value);
            ctx.CheckList.Add(nextPoint.Value);
            nextPoint = GetNextCheckPoint(ctx);
        }

        // With no path reaching the target, start equal to end yields the connections of all
        // remaining paths and any other pair yields null.
        if (ctx.MinPathList == null) return startIndex == endIndex ? GetFinalPathList(ctx.CurAllPathList) : null;
        return GetFinalPathList(new List<PathItem> { ctx.MinPathList });
    }
}
