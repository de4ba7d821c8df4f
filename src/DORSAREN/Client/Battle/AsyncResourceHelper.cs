/*
 * Shows a shared gray placeholder texture at once and swaps in real content later.
 * PlaceholderAvatar builds the 16x16 texture lazily under a lock. LoadAvatarAsync returns that
 * texture straight away, loads the avatar on a thread-pool task and posts the result back through
 * a deferred Godot call. LoadResourceAsync wraps Godot's threaded loader in a Task that a
 * background loop completes by polling, and it gives null instead of faulting on failure.
 */
using System;
using System.Threading.Tasks;
using Godot;
using DORSAREN.UI.OfficialKit;

namespace DORSAREN.Client.Battle;

/// <summary>异步资源加载助手。
/// <para>"占位 + 后台加载 + 完成回调"三段式：IO + 解码推到 Task.Run 上，
/// 主线程先出占位图，之后再替换成真图。</para>
/// <para>纹理占位：返回一张 16x16 灰底图（OfficialKitAssets.Rgb(0x4D4D4D, 153)）。
/// 真图通过 onReady 回调换上去，外部 TextureRect.Texture = real 即可。</para>
/// </summary>
public static class AsyncResourceHelper
{
    /// <summary>
    /// Guards the lazy build below, so callers on different threads still create only one
    /// placeholder.
    /// </summary>
    private static readonly object _lock = new();
    private static ImageTexture? _placeholderAvatar;

    /// <summary>获取/构造占位纹理（一次性，跨所有调用共享）。</summary>
    public static ImageTexture PlaceholderAvatar
    {
        get
        {
            lock (_lock) {
                // The texture is built on the first read only, and every later caller gets this
                // same instance, so changing its image changes it for all users.
                if (_placeholderAvatar == null) {
                    _placeholderAvatar = BuildPlaceholder(16, 16, OfficialKitAssets.Rgb(0x4D4D4D, 153));
                    GameLog.D("[AsyncResourceHelper·PLACEHOLDER·INIT] 16×16 灰底占位 ImageTexture 建好 · null tex 替代");
                }
                return _placeholderAvatar;
            }
        }
    }

    /// <summary>构造纯色占位 ImageTexture。</summary>
    private static ImageTexture BuildPlaceholder(int w, int h, Color color)
    {
        // Creates an RGBA8 image without mipmaps, and the loops call SetPixel once per pixel,
        // which is 256 times for 16x16.
        var img = Image.CreateEmpty(w, h, false, Image.Format.Rgba8);
        for (int y = 0; y < h; y++) {
            for (int x = 0; x < w; x++) img.SetPixel(x, y, color);
        }
        return ImageTexture.CreateFromImage(img);
    }

    /// <summary>异步加载头像：立即返回占位纹理（不卡主线程）；
    /// 后台线程读头像，完成后在主线程上 onReady 回调。
    /// <para>用法：</para>
    /// <code>
    /// var avatarTex = AsyncResourceHelper.LoadAvatarAsync(unitName, real =>
    /// {
    ///     avatarRect.Texture = real; // 把加载好的真图放进去
    /// });
    /// avatarRect.Texture = avatarTex; // 立即看到占位（灰底）
    /// </code></summary>
    public static ImageTexture LoadAvatarAsync(string unitName, Action<ImageTexture> onReady)
    {
        var avStats0 = OfficialAvatarLoader.GetAvatarCacheStats();
        // Fetched before the task starts, so the return value never waits on the background load.
        var placeholder = PlaceholderAvatar;
        Task.Run(() =>
        {
            try {
                var realTex = OfficialAvatarLoader.LoadUnitAvatar(unitName);
                // 回调通过 CallDeferred 回到主线程执行
                Callable.From(() =>
                {
                    try { onReady?.Invoke(realTex); }
                    catch (Exception ex) {
                        GameLog.E($"[AsyncResourceHelper·LoadAvatarAsync·CALLBACK-ERR] unit={unitName} · {ex.GetType().Name} · {ex.Message}");
                    }
                }).CallDeferred();
            } catch (Exception ex) {
                GameLog.E($"[AsyncResourceHelper·LoadAvatarAsync·BG-ERR] unit={unitName} · {ex.GetType().Name} · {ex.Message}");
            }
        });
        // When called from the main thread, the deferred callback cannot run before this call
        // returns, so a caller that assigns the placeholder right away sees it replaced later, as
        // in the usage example.
        return placeholder;
    }

    /// <summary>通用异步资源加载（Godot ResourceLoader.LoadThreadedRequest）。
    /// 用于同步加载会卡渲染线程的资源，调用方 await 结果。</summary>
    public static Task<T?> LoadResourceAsync<T>(string resPath) where T : Resource
    {
        var tcs = new TaskCompletionSource<T?>();
        // Every failure path completes the task with null rather than faulting it, so awaiting
        // callers must check for null.
        if (string.IsNullOrEmpty(resPath)) { tcs.SetResult(null); return tcs.Task; }
        var err = ResourceLoader.LoadThreadedRequest(resPath, "", false, ResourceLoader.CacheMode.Reuse);
        if (err != Error.Ok) {
            GameLog.E($"[AsyncResourceHelper·LoadResourceAsync·REQUEST-FAIL] path={resPath} · err={err}");
            tcs.SetResult(null);
            return tcs.Task;
        }
        // 后台线程轮询 LoadThreadedGetStatus
        Task.Run(async () =>
        {
            while (true) {
                var status = ResourceLoader.LoadThreadedGetStatus(resPath);
                if (status == ResourceLoader.ThreadLoadStatus.Loaded) {
                    // The as T cast gives null when the loaded resource is not a T.
                    var res = ResourceLoader.LoadThreadedGet(resPath) as T;
                    try { tcs.TrySetResult(res); } catch (Exception ex) { GameLog.E("[AsyncResourceHelper·LoadResourceAsync·SET-ERR] " + ex.Message); }
                    break;
                }
                if (status == ResourceLoader.ThreadLoadStatus.Failed) {
                    GameLog.E($"[AsyncResourceHelper·LoadResourceAsync·FAILED] path={resPath}");
                    tcs.TrySetResult(null);
                    break;
                }
                if (status == ResourceLoader.ThreadLoadStatus.InvalidResource) {
                    // Another request already fetched this path; take the cached resource.
                    tcs.TrySetResult(ResourceLoader.Load(resPath, "", ResourceLoader.CacheMode.Reuse) as T);
                    break;
                }
                // There is no timeout: if the status never reaches Loaded, Failed or InvalidResource,
                // this loop and the awaited task never end.
                await Task.Delay(8); // 8ms 轮询，不卡主线程
            }
        });
        return tcs.Task;
    }

    /// <summary>打印头像缓存统计（按需手动触发，调试用）。</summary>
    public static void PrintStats(string trigger = "")
    {
        var st = OfficialAvatarLoader.GetAvatarCacheStats();
        // Item1 is logged as hits, Item2 as misses and Item3 as the cache size.
        GameLog.D($"[AsyncResourceHelper·STATS{(string.IsNullOrEmpty(trigger) ? "" : "·" + trigger)}] avatarCache size={st.Item3} hit={st.Item1} miss={st.Item2}");
    }
}
