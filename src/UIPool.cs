using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// 时光锚点商店 UI 对象池(沿 StoreShopPanel/ads 高频 Spawn/Despawn 池化)。
///
/// 反模式:每次弹出/关闭都 <see cref="Node.QueueFree"/> → GC 杀(商店开关 / 商品项 / ads 滚动条
/// 卡池子高频重建 → 帧 jank)。
/// Spawn/Despawn 栈 + <see cref="Count"/> + <see cref="Clear"/> + max-size 容量守卫。
///
/// 用法:
///   var item = UIPool&lt;StoreItemEntry&gt;.Spawn();      // 池空则 new · 否则复用
///   ... 改名 / 设 visible / 绑数据 ...
///   UIPool&lt;StoreItemEntry&gt;.Despawn(item);           // 隐藏并入池(挪出父节点)
///   UIPool&lt;StoreItemEntry&gt;.SetMaxSize(32);          // 可选 · 默认 256 protects 内存
///   UIPool&lt;StoreItemEntry&gt;.Clear();                 // 清空(商店关闭 / 场景切换) · free 池内节点
///
/// 沿 FLOW_STORE · cqsc-store-modal Sprint-1 FE-2。POOL item 须为 <see cref="Control"/>(含自定义脚本)。
/// </summary>
public static class UIPool<T> where T : Godot.Control, new()
{
    private static readonly Stack<T> _pool = new();
    private static int _maxSize = 256;

    /// <summary>弹出一个可用对象 · 池空则 new · 返回节点 Visible=true。
    /// 注意 · 若弹出的节点已 QueueFree({@link IsInstanceValid} 失败) · 跳过它取下一个 · 直到 new。</summary>
    public static T Spawn()
    {
        // Entries freed outside the pool are skipped here, so a single bad entry costs one pop
        // instead of being returned.
        while (_pool.Count > 0)
        {
            var item = _pool.Pop();
            if (item == null || !IsInstanceValid(item))
                continue;                                                       // 已 QueueFree · 丢弃并取下一个
            item.Visible = true;
            return item;
        }
        // A fresh instance is visible by default and has no parent; the caller must attach it to
        // the tree.
        return new T();
    }

    /// <summary>把对象归池:挪出父节点 · Visible=false · push Stack。
    /// 池满(Count ≥ maxSize)则 {@link Node.QueueFree} 落地 — 防内存泄漏(沿 jq2 Mac 内存峰值 1.3GB 教训)。</summary>
    public static void Despawn(T item)
    {
        if (item == null || !IsInstanceValid(item))
            return;
        // Detaching before pooling means a pooled node never stays in a scene, and a later
        // AddChild will not fail because the node already has a parent.
        if (IsInstanceValid(item.GetParent())) item.GetParent()!.RemoveChild(item);
        item.Visible = false;
        // The capacity check happens after detaching, so an item rejected for a full pool is
        // already out of its parent when QueueFree runs.
        if (_pool.Count >= _maxSize)                                            // 容量守卫 · 池满 QueueFree(不再持有)
        {
            item.QueueFree();
            GameLog.D($"[UIPool<{typeof(T).Name}>] Despawn · 池满 ({_maxSize}) · QueueFree 落地");
            return;
        }
        _pool.Push(item);
    }

    /// <summary>池存量(监控/测试用)。</summary>
    public static int Count => _pool.Count;

    /// <summary>
    /// The null test comes first, so that a parentless item passes null here and simply reads as
    /// invalid.
    /// </summary>
    private static bool IsInstanceValid(GodotObject? obj) =>
        obj != null && GodotObject.IsInstanceValid(obj);                        // 沿框架 helper · QueueFree 后失效

    /// <summary>清空池并释放其中已入池节点(关闭商店 / 场景切换 / 换角色时调)。
    /// stack 内非 null 才 QueueFree · 已 QueueFree 失效的也安全跳过。</summary>
    public static void Clear()
    {
        while (_pool.Count > 0)
        {
            var item = _pool.Pop();
            if (item != null && IsInstanceValid(item)) item.QueueFree();
        }
        GameLog.D($"[UIPool<{typeof(T).Name}>] Clear · 池清空");
    }

    /// <summary>设池最大容量(默认 256)。
    /// 应对更大场景(Onboarding 多窗口 + naiyou fleet 多面板并存)· 调高/调低 max。</summary>
    public static void SetMaxSize(int max)
    {
        if (max < 1) throw new ArgumentOutOfRangeException(nameof(max), "max 至少 1");
        _maxSize = max;
        // When the limit shrinks, the newest entries are freed first, so the oldest pooled nodes
        // survive.
        while (_pool.Count > _maxSize)
        {
            var item = _pool.Pop();                                            // pop 最新 · LIFO 落地
            if (item != null && IsInstanceValid(item)) item.QueueFree();
        }
        GameLog.D($"[UIPool<{typeof(T).Name}>] SetMaxSize → {_maxSize} · 当前池存量 {_pool.Count}");
    }
}
