/*
 * Builds the overlay's viewport size from UIManager's game width and height, falling back to
 * defaults when either is not positive.
 */
using System.Text.Json;
using Godot;
using Callable = Godot.Callable;
using Control = Godot.Control;
using ColorRect = Godot.ColorRect;
using Godot.Collections;
using Lordemex.Contracts;
using DORSAREN.UI.OfficialKit;

public partial class MovieScriptOverlayLayer : CanvasLayer {

    private static Vector2 ResolveViewportSize() {
        // Each axis falls back on its own, so GAME_W 1280 with GAME_H 0 gives 1280 by 900.
        var w = UIManager.GAME_W > 0 ? UIManager.GAME_W : 1600f;
        var h = UIManager.GAME_H > 0 ? UIManager.GAME_H : 900f;
        return OfficialSkinPresets.Vec(w, h);
    }

}
