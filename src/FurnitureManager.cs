/*
 * Keeps the account's furniture list parsed from server JSON, draws the pieces whose layer matches
 * the current map under a y-sorted parent, and marks the cells under colliding pieces as solid in
 * a shared AStarGrid2D. SetData replaces the list. SpawnForScene frees the old nodes, records the
 * map, builds sprites and then calls ApplyCollision. SetAStar must supply the grid before
 * ApplyCollision can do anything. Each ApplyCollision first puts the cells it marked last time
 * back to their saved state, so rerunning it does not pile up obstacles.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 家具系统：解析服务端下发的家具摆放 JSON，在当前场景按 Layer 筛选后渲染；
/// 有碰撞的家具 footprint 写进共享的 AStarGrid2D。
/// </summary>
public class FurnitureManager
{
    /// <summary>
    /// Set by the constructor, so the most recently constructed instance is the one returned.
    /// </summary>
    public static FurnitureManager Instance { get; private set; }

    /// <summary>
    /// Every piece for every layer; positions in this list are what the spawned nodes store as
    /// furniture_index.
    /// </summary>
    private List<FurnitureItemDto> _all = new List<FurnitureItemDto>();
    private int _curMap;
    /// <summary>
    /// Holder nodes spawned for the current scene, freed by ClearAll.
    /// </summary>
    private readonly List<Node2D> _sprites = new List<Node2D>();

    // 本场景家具寻路障碍（_astar + 它覆盖的 Region），由 ApplyCollision 写入；
    // 重新 ApplyCollision 时先撤回旧项再覆盖
    private AStarGrid2D _astar;
    private Rect2I _astarRegion;
    /// <summary>
    /// Cells this class marked solid, each with the solid flag it had before, so the next
    /// ApplyCollision can put it back.
    /// </summary>
    private readonly List<(Vector2I Cell, bool OldSolid)> _collisionCells = new List<(Vector2I, bool)>();

    public FurnitureManager()
    {
        Instance = this;
    }

    /// <summary>当前账号全部家具（含所有层）</summary>
    public IReadOnlyList<FurnitureItemDto> All => _all;

    /// <summary>当前渲染场景 mapId（SpawnForScene 写入）</summary>
    public int CurrentMap => _curMap;

    /// <summary>层判定（HouseMapsClient.LayerOf 单一来源）</summary>
    public static string LayerOf(int mapId) => HouseMapsClient.LayerOf(mapId);

    /// <summary>
    /// 接收服务端家具 JSON（空串视为无家具，解析失败时清空）
    /// </summary>
    public void SetData(string furnitureJson)
    {
        try
        {
            // Null or empty input, and JSON that deserializes to null, both give an empty list;
            // nothing is redrawn here, so SpawnForScene or ApplyCollision has to run afterwards to
            // show the change.
            _all = string.IsNullOrEmpty(furnitureJson)
                ? new List<FurnitureItemDto>()
                : JsonSerializer.Deserialize<List<FurnitureItemDto>>(furnitureJson) ?? new List<FurnitureItemDto>();
        }
        catch (Exception e)
        {
            GameLog.E("[Furniture] 解析家具JSON失败 · " + e.Message);
            _all = new List<FurnitureItemDto>();
        }
        GameLog.D($"[Furniture] SetData · {_all.Count} 件");
    }

    /// <summary>在当前场景按 layer 渲染家具 + 写碰撞</summary>
    public void SpawnForScene(int mapId, Node2D ySort)
    {
        // Old nodes go first; _curMap is set before the layer check so CurrentMap and
        // ApplyCollision follow the new map even when nothing is drawn.
        ClearAll();
        _curMap = mapId;
        string layer = LayerOf(mapId);
        if (layer == null || ySort == null) return;

        int n = 0;
        for (int i = 0; i < _all.Count; i++)
        {
            var f = _all[i];
            if (f.Layer != layer) continue;
            // i is passed on so the node's furniture_index matches the item's position in _all.
            var holder = BuildNode(f, i);
            if (holder == null) continue;
            ySort.AddChild(holder);
            // Set after AddChild so the global position is resolved against the parent's
            // transform; grid coordinates scale by 20, so X=3, Y=5 lands at (60, 100).
            holder.GlobalPosition = new Vector2(f.X * 20, f.Y * 20);
            _sprites.Add(holder);
            n++;
        }
        GameLog.D($"[Furniture] 渲染 {n} 件 · map={mapId} layer={layer}");

        // footprint 写阻挡
        ApplyCollision();
    }

    /// <summary>
    /// 设置写碰撞用的 _astar 引用 + Region；变更后调 ApplyCollision() 重写
    /// </summary>
    public void SetAStar(AStarGrid2D grid, Rect2I region)
    {
        _astar = grid;
        _astarRegion = region;
        // Only the undo list is dropped; cells marked in a previously set grid are not put back by
        // later calls.
        _collisionCells.Clear();
    }

    /// <summary>
    /// 把当前 _all 里所有有碰撞的家具 footprint 写进 _astar（先撤回上次写的项）
    /// </summary>
    public void ApplyCollision()
    {
        // Without a grid nothing is undone or written.
        if (_astar == null) return;
        // 撤回上次写的项（恢复 OldSolid）
        foreach (var (cell, oldSolid) in _collisionCells)
        {
            // Cells outside the region are skipped because the grid only accepts points inside it.
            if (_astarRegion.HasPoint(cell))
                _astar.SetPointSolid(cell, oldSolid);
        }
        _collisionCells.Clear();

        string layer = LayerOf(_curMap);
        // A map with no layer leaves the earlier marks undone and writes no new ones.
        if (layer == null) return;
        int n = 0;
        foreach (var f in _all)
        {
            if (f.Layer != layer) continue;
            if (!FurnitureAssets.HasCollision(f.Item)) continue;
            foreach (var (gridX, gridY) in FurnitureAssets.FootprintCells(f.Item, f.X, f.Y))
            {
                var cell = new Vector2I(gridX, gridY);
                if (!_astarRegion.HasPoint(cell)) continue;
                // The old flag is read before marking, so the next undo returns the cell to its
                // state before furniture.
                _collisionCells.Add((cell, _astar.IsPointSolid(cell)));
                _astar.SetPointSolid(cell, true);
                n++;
            }
        }
        _astar.Update();
        // 自检：抽样 cell 的 _astar.IsPointSolid 应返回 true
        bool sample = _collisionCells.Count > 0 && _astar.IsPointSolid(_collisionCells[0].Cell);
        GameLog.D($"[Furniture·碰撞] 写地图障碍 {n} 格 · map={_curMap} layer={layer} · grid#{_astar.GetHashCode()} 抽样solid={sample}");
    }

    // ==========================================================
    // 私有：Node2D + Sprite2D 构造
    // ==========================================================
    private Node2D BuildNode(FurnitureItemDto f, int index)
    {
        // A missing texture makes this return null and SpawnForScene skips the piece, although
        // ApplyCollision still blocks its cells if it has collision, since it walks _all rather
        // than the spawned nodes.
        var (tex, _, _) = LayeredWasStack.LoadPackFrame0("房屋家具", FurnitureAssets.PackKey(f.Item, f.Dir));
        if (tex == null)
        {
            GameLog.D($"[Furniture] 贴图缺 {f.Item}_{f.Dir}");
            return null;
        }
        var holder = new Node2D { Name = $"Furniture_{index}" };
        // Sprite2D.Centered=true：以 spr 中心放在 holder.GlobalPosition
        var spr = new Sprite2D { Name = "Spr", Texture = tex, Centered = true };
        // 地板类给个 ZIndex 拉低，避免挡住同地块的人物
        if (f.Item != null && f.Item.Contains("地板")) spr.ZIndex = -5;
        holder.AddChild(spr);
        holder.SetMeta("furniture_index", index); // 按索引找回节点
        return holder;
    }

    public void SetNodeVisible(int index, bool visible)
    {
        foreach (var h in _sprites)
        {
            if (!GodotObject.IsInstanceValid(h)) continue;
            // Holders without the meta read as -1, which no list index equals; the scan stops at
            // the first match.
            int idx = (int)h.GetMeta("furniture_index", -1);
            if (idx != index) continue;
            h.Visible = visible;
            return;
        }
    }

    /// <summary>
    /// Builds a free-standing translucent sprite drawn above normal content through ZIndex 500; it
    /// is not added to any parent or kept in _sprites, so ClearAll leaves it alone.
    /// </summary>
    public static Sprite2D CreatePreviewGhostSprite(Texture2D tex, float alpha)
    {
        return new Sprite2D
        {
            Texture = tex,
            Centered = true,
            Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, alpha),
            ZIndex = 500
        };
    }

    /// <summary>清掉当前渲染的家具节点（切场景 / 重置都会调）</summary>
    public void ClearAll()
    {
        foreach (var n in _sprites)
        {
            // QueueFree defers deletion while the list is cleared at once; the AStar marks are not
            // touched here.
            if (GodotObject.IsInstanceValid(n)) n.QueueFree();
        }
        _sprites.Clear();
    }
}
