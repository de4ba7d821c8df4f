/*
 * Looks up, by skin name, a texture path with its width, height and CapL, CapR, GTop and GBot
 * values; only the 经典 skin is registered.
 */
using Godot;
using System.Collections.Generic;

public static class ChatInputSkinAtlas
{
    private const string DIR = "res://client/assets/经典风格/9宫格背景/";

    public readonly struct InputSkin
    {
        public readonly string WasPath;
        public readonly int TexW, TexH, CapL, CapR, GTop, GBot;
        public InputSkin(string wasPath, int texW, int texH, int capL, int capR, int gTop, int gBot)
        {
            WasPath = wasPath; TexW = texW; TexH = texH;
            CapL = capL; CapR = capR; GTop = gTop; GBot = gBot;
        }
    }

    private static readonly Dictionary<string, InputSkin> Map = new() {
        ["经典"] = new InputSkin(DIR + "输入框底_经典.was", 417, 24, 84, 10, 2, 21),
    };

    /// <summary>
    /// Any name missing from Map falls back to the 经典 entry, and a null name makes TryGetValue
    /// throw.
    /// </summary>
    public static InputSkin For(string skin)
        => Map.TryGetValue(skin, out var s) ? s : Map["经典"];
}
