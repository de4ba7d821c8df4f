/*
 * Each frame this node redraws the visible party's occlusion sprites as half-transparent copies
 * inside one shared CanvasGroup, so overlapping characters show as a single ghost layer rather
 * than stacked translucent sprites. _Process collects every owner's sprites into one proxy per
 * source sprite and uses a per-frame stamp to drop copies whose source was not reported. It then
 * sorts the proxies by effective Z, feet Y and tree order, matches the group's child order to that
 * sort, and lifts the group above the front owner. SyncCopy mirrors each source's look and global
 * transform onto its copy, writing only the properties that changed.
 */
using System.Collections.Generic;
using DORSAREN.UI.OfficialKit;
using Godot;

public partial class Hj2MapDrawOrder : Node
{
    public const int MaskSortLift = 26;
    public const int EventPrioritySortStep = 500;
    public const byte MaskDrawAlpha = 153;
    /// <summary>
    /// Equals 127/255, the group's self-modulate alpha of 0x7f; here it is only written to the log.
    /// </summary>
    public const float GhostAlpha = 0.49803922f;
    /// <summary>
    /// Added to the front owner's effective Z, so the ghost group draws above the party sprites.
    /// </summary>
    public const int GhostZIndex = 5;
    private const string GhostName = "Hj2Anticover";

    private CanvasGroup _group;
    /// <summary>
    /// Frame counter; a proxy whose Stamp lags it was not reported this frame and is removed.
    /// </summary>
    private int _stamp;
    /// <summary>
    /// Starts at int.MinValue so the first front Z always differs and is written to the group.
    /// </summary>
    private int _lastGroupZ = int.MinValue;

    /// <summary>
    /// One proxy per source sprite, kept across frames; the key is the live source, not the copy.
    /// </summary>
    private readonly Dictionary<Sprite2D, SpriteProxy> _copies = new();
    private readonly List<Sprite2D> _parts = new();
    private readonly List<SpriteProxy> _active = new();
    /// <summary>
    /// Proxies in draw order; after each reorder, index i matches copy child index i in the group.
    /// </summary>
    private readonly List<SpriteProxy> _ordered = new();
    private readonly List<Sprite2D> _removed = new();

    /// <summary>
    /// Holds a source's last seen depth and tree position, which decide when to reorder, and the
    /// values last written to its copy, which let SyncCopy skip writes that would change nothing.
    /// </summary>
    private sealed class SpriteProxy
    {
        public Sprite2D Source;
        public Sprite2D Copy;
        public CharacterEntity Owner;
        public Node LastOwnerParent;
        public Node LastSourceParent;
        public int Z;
        public int LastZ;
        public int LastOwnerIndex;
        public int LastSourceIndex;
        public int Stamp;
        public float FeetY;
        public Color OwnerModulate;

        public bool Synced;
        public Texture2D Texture;
        public bool Centered, FlipH, FlipV, RegionEnabled;
        public Vector2 Offset;
        public Rect2 RegionRect;
        public int Hframes, Vframes, Frame;
        public Material Material;
        public CanvasItem.TextureFilterEnum TextureFilter;
        public Color Modulate, SelfModulate;
        public Transform2D GlobalTransform;
    }

    public override void _Process(double delta)
    {
        PartyManager party = PartyManager.Instance;
        // Pre-increment, so a proxy created on an earlier frame never already carries this frame's
        // stamp.
        int stamp = ++_stamp;
        _active.Clear();
        bool topologyChanged = false;
        bool depthChanged = false;
        bool zChanged = false;

        if (party != null)
        {
            for (int i = 0; i < party.EntityCount; i++)
            {
                CharacterEntity owner = party.GetEntity(i);
                if (owner == null || !GodotObject.IsInstanceValid(owner) || !owner.IsVisibleInTree()) continue;

                _parts.Clear();
                owner.CollectOcclusionSprites(_parts);
                if (_parts.Count == 0) continue;

                float feetY = owner.GlobalPosition.Y;
                int ownerIndex = owner.GetIndex();
                Node ownerParent = owner.GetParent();
                Color ownerModulate = owner.Modulate;
                for (int p = 0; p < _parts.Count; p++)
                {
                    Sprite2D part = _parts[p];
                    int z = EffectiveZ(part);
                    int partIndex = part.GetIndex();
                    Node partParent = part.GetParent();
                    // A new proxy has no copy yet; the drawing loop creates one, and the topology
                    // flag forces a full sort.
                    if (!_copies.TryGetValue(part, out SpriteProxy proxy))
                    {
                        proxy = new SpriteProxy
                        {
                            Source = part,
                            Owner = owner,
                            Z = z,
                            LastZ = z,
                            FeetY = feetY,
                            OwnerModulate = ownerModulate,
                            LastOwnerParent = ownerParent,
                            LastOwnerIndex = ownerIndex,
                            LastSourceParent = partParent,
                            LastSourceIndex = partIndex,
                            Stamp = stamp
                        };
                        _copies.Add(part, proxy);
                        topologyChanged = true;
                    }
                    else
                    {
                        proxy.Stamp = stamp;
                        if (proxy.Z != z)
                        {
                            zChanged = true;
                            proxy.LastZ = proxy.Z;
                            proxy.Z = z;
                        }
                        // Any change of owner, parent or sibling index can change tree order,
                        // which breaks ties in the sort.
                        if (!ReferenceEquals(proxy.Owner, owner) || proxy.LastOwnerIndex != ownerIndex ||
                            !ReferenceEquals(proxy.LastOwnerParent, ownerParent) || proxy.LastSourceIndex != partIndex ||
                            !ReferenceEquals(proxy.LastSourceParent, partParent))
                        {
                            depthChanged = true;
                            proxy.Owner = owner;
                            proxy.LastOwnerParent = ownerParent;
                            proxy.LastOwnerIndex = ownerIndex;
                            proxy.LastSourceParent = partParent;
                            proxy.LastSourceIndex = partIndex;
                        }
                        proxy.FeetY = feetY;
                        proxy.OwnerModulate = ownerModulate;
                    }
                    _active.Add(proxy);
                }
            }
        }

        // Every active proxy is in the dictionary, so when no sprite is reported twice, equal
        // counts mean nothing is stale and the scan is skipped.
        if (_copies.Count != _active.Count)
        {
            _removed.Clear();
            foreach (KeyValuePair<Sprite2D, SpriteProxy> pair in _copies)
                if (pair.Value.Stamp != stamp) _removed.Add(pair.Key);
            foreach (Sprite2D part in _removed)
            {
                Sprite2D copy = _copies[part].Copy;
                // Free rather than QueueFree, so the copy is gone before this frame's group
                // children are ordered.
                if (copy != null && GodotObject.IsInstanceValid(copy)) copy.Free();
                _copies.Remove(part);
            }
            if (_removed.Count > 0) topologyChanged = true;
        }

        if (_group != null && (!GodotObject.IsInstanceValid(_group) || _group.IsQueuedForDeletion()))
        {
            // The group went away with its parent or on leaving the tree, taking every copy with
            // it, so all copies are rebuilt under a new group.
            _group = null;
            foreach (SpriteProxy stale in _copies.Values)
            {
                stale.Copy = null;
                stale.Synced = false;
            }
            _ordered.Clear();
        }

        // With no active proxies, every stored proxy was stale and was removed above, so the group
        // is hidden and empty.
        if (_active.Count == 0)
        {
            if (_group != null) _group.Visible = false;
            _ordered.Clear();
            return;
        }

        if (_group == null)
        {
            // The group joins the first active owner's parent, so it draws among the party's
            // siblings rather than under this node.
            _group = new CanvasGroup
            {
                Name = GhostName,
                SelfModulate = OfficialKitAssets.Rgb(0xffffff, 0x7f),
                UseMipmaps = false
            };
            _active[0].Owner.GetParent().AddChild(_group);
            GameLog.I($"[HJ2·分身] 队伍整体合成 alpha={GhostAlpha:F3} party_overlap=normal");
            _lastGroupZ = int.MinValue;
        }
        if (!_group.Visible) _group.Visible = true;
        // A count mismatch covers an order list cleared above while the proxies kept their
        // entries.
        bool needsReorder = topologyChanged || _ordered.Count != _active.Count;
        if (!needsReorder)
        {
            // Checks adjacent pairs against the sort rule and stops at the first break. The
            // tree-order tiebreak is rechecked only if depth or Z changed or the pair has
            // different owners. For example, feet Y 100 then 120 stays in place; if the first
            // owner moves to 130, compare is positive and a full sort follows.
            for (int i = 1; i < _ordered.Count; i++)
            {
                SpriteProxy previous = _ordered[i - 1], current = _ordered[i];
                int compare = previous.Z.CompareTo(current.Z);
                if (compare == 0) compare = previous.FeetY.CompareTo(current.FeetY);
                if (compare > 0 || compare == 0 && (depthChanged || zChanged || !ReferenceEquals(previous.Owner, current.Owner)) && previous.Source.IsGreaterThan(current.Source))
                {
                    needsReorder = true;
                    break;
                }
            }
        }
        if (needsReorder)
        {
            _ordered.Clear();
            _ordered.AddRange(_active);
            _ordered.Sort(CompareProxies);
        }

        // The list is ascending, so the last proxy has the highest Z, and the owner's Z, not the
        // part's, is used. An owner at effective Z 2 puts the group at 7.
        int frontZ = EffectiveZ(_ordered[_ordered.Count - 1].Owner) + GhostZIndex;
        if (frontZ != _lastGroupZ)
        {
            _group.ZIndex = frontZ;
            _lastGroupZ = frontZ;
        }
        for (int i = 0; i < _ordered.Count; i++)
        {
            SpriteProxy proxy = _ordered[i];
            if (proxy.Copy == null)
            {
                // ZIndex 0 on every copy leaves child order alone to decide the order in which the
                // group's copies draw.
                proxy.Copy = new Sprite2D
                {
                    Name = "Part_" + proxy.Source.GetInstanceId(),
                    ZIndex = 0
                };
                _group.AddChild(proxy.Copy);
            }
            // New copies are appended at the end, but they also set the topology flag, so they are
            // always moved to their sorted slot here.
            if (needsReorder && proxy.Copy.GetIndex() != i) _group.MoveChild(proxy.Copy, i);
            SyncCopy(proxy);
        }
    }

    /// <summary>
    /// Orders by Z, then feet Y, so lower characters draw later and in front, then by tree order.
    /// It returns 0 only for the same source, so the sort result does not depend on the order of
    /// _active.
    /// </summary>
    private static int CompareProxies(SpriteProxy a, SpriteProxy b)
    {
        int compare = a.Z.CompareTo(b.Z);
        if (compare != 0) return compare;
        compare = a.FeetY.CompareTo(b.FeetY);
        if (compare != 0) return compare;
        return a.Source.IsGreaterThan(b.Source) ? 1 : (ReferenceEquals(a.Source, b.Source) ? 0 : -1);
    }

    private static void SyncCopy(SpriteProxy proxy)
    {
        Sprite2D s = proxy.Source, c = proxy.Copy;
        Texture2D texture = s.Texture;
        bool centered = s.Centered;
        Vector2 offset = s.Offset;
        bool flipH = s.FlipH, flipV = s.FlipV, regionEnabled = s.RegionEnabled;
        Rect2 region = s.RegionRect;
        int hf = s.Hframes, vf = s.Vframes, frame = s.Frame;
        Material material = s.Material;
        CanvasItem.TextureFilterEnum filter = s.TextureFilter;
        // The copy sits under the group, not the owner, so the owner's tint is multiplied in here.
        // An owner alpha of 0.5 with a part alpha of 1 gives the copy 0.5.
        Color modulate = proxy.OwnerModulate * s.Modulate;
        Color selfModulate = s.SelfModulate;
        // The global transform is copied because the copy's parent differs from the source's, so
        // local values would place it wrongly.
        Transform2D transform = s.GlobalTransform;

        // The first sync writes every property and fills the cache. After a group rebuild Synced
        // is false, so a new copy gets the full write too.
        if (!proxy.Synced)
        {
            c.Texture = texture; c.Centered = centered; c.Offset = offset; c.FlipH = flipH; c.FlipV = flipV;
            c.RegionEnabled = regionEnabled; c.RegionRect = region; c.Hframes = hf; c.Vframes = vf; c.Frame = frame;
            c.Material = material; c.TextureFilter = filter; c.Modulate = modulate; c.SelfModulate = selfModulate;
            c.GlobalTransform = transform;
            proxy.Texture = texture; proxy.Centered = centered; proxy.Offset = offset; proxy.FlipH = flipH;
            proxy.FlipV = flipV; proxy.RegionEnabled = regionEnabled; proxy.RegionRect = region;
            proxy.Hframes = hf; proxy.Vframes = vf; proxy.Frame = frame; proxy.Material = material;
            proxy.TextureFilter = filter; proxy.Modulate = modulate; proxy.SelfModulate = selfModulate;
            proxy.GlobalTransform = transform; proxy.Synced = true;
            return;
        }

        // Later syncs compare against the cache, not the copy, and write only the properties that
        // differ.
        if (!ReferenceEquals(proxy.Texture, texture)) { c.Texture = texture; proxy.Texture = texture; }
        if (proxy.Centered != centered) { c.Centered = centered; proxy.Centered = centered; }
        if (proxy.Offset != offset) { c.Offset = offset; proxy.Offset = offset; }
        if (proxy.FlipH != flipH) { c.FlipH = flipH; proxy.FlipH = flipH; }
        if (proxy.FlipV != flipV) { c.FlipV = flipV; proxy.FlipV = flipV; }
        if (proxy.RegionEnabled != regionEnabled) { c.RegionEnabled = regionEnabled; proxy.RegionEnabled = regionEnabled; }
        if (proxy.RegionRect != region) { c.RegionRect = region; proxy.RegionRect = region; }
        if (proxy.Hframes != hf) { c.Hframes = hf; proxy.Hframes = hf; }
        if (proxy.Vframes != vf) { c.Vframes = vf; proxy.Vframes = vf; }
        if (proxy.Frame != frame) { c.Frame = frame; proxy.Frame = frame; }
        if (!ReferenceEquals(proxy.Material, material)) { c.Material = material; proxy.Material = material; }
        if (proxy.TextureFilter != filter) { c.TextureFilter = filter; proxy.TextureFilter = filter; }
        if (proxy.Modulate != modulate) { c.Modulate = modulate; proxy.Modulate = modulate; }
        if (proxy.SelfModulate != selfModulate) { c.SelfModulate = selfModulate; proxy.SelfModulate = selfModulate; }
        if (proxy.GlobalTransform != transform) { c.GlobalTransform = transform; proxy.GlobalTransform = transform; }
    }

    /// <summary>
    /// Adds ZIndex up the parents while each level is relative. With part 1, parent 2, both
    /// relative, and grandparent 3 not relative, the result is 6. The walk also stops at the first
    /// parent that is not a CanvasItem.
    /// </summary>
    private static int EffectiveZ(CanvasItem item)
    {
        int z = item.ZIndex;
        while (item.ZAsRelative && item.GetParent() is CanvasItem parent)
        {
            item = parent;
            z += item.ZIndex;
        }
        return z;
    }

    public override void _ExitTree()
    {
        // The group hangs under an owner's parent, not under this node, so it is freed here. A
        // null group fails the validity check, and nothing is freed.
        if (GodotObject.IsInstanceValid(_group)) _group.QueueFree();
    }
}
