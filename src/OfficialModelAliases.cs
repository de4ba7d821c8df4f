/*
 * Loads a model's "stand" action and has BaseModelHd extract its frames and durations; the palette
 * and byte lookups return empty output and false.
 */
using System;

public static class OfficialModelAliases
{
    public sealed record StandAction(int[] Frames, double[] Durations);

    public static bool TryGetStandAction(string model, out StandAction action)
    {
        // A null or empty model, a failed load or a body without a stand action all reach the
        // false path.
        if (!string.IsNullOrEmpty(model)
            && OfficialModelLoader.TryLoadAction(model, "stand", out LoadedModelAction loaded)
            && BaseModelHd.TryStandAction(loaded.Body, out action))
        {
            return true;
        }
        // Callers must check the return value before using action.
        action = null!;
        return false;
    }

    public static bool TryGetPalette(string path, out uint[] palette)
    {
        palette = Array.Empty<uint>();
        return false;
    }

    public static bool TryRead(string key, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        return false;
    }
}
