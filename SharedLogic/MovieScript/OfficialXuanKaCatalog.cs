/*
 * Resolves a transformation card name to the shape id it turns a character into, through a
 * name-to-id table.
 */
namespace Lordemex.SharedLogic.MovieScript;

/// <summary>玄卡（变身卡）→ 变身后的造型。</summary>
public static class OfficialXuanKaCatalog
{
    /// <summary>卡名 → 造型 id。</summary>
    private static readonly IReadOnlyDictionary<string, int> CardShapes = new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>按卡名查目录；空、"0" 或未登记返回 false。</summary>
    public static bool TryResolveTargetShapeId(string? xuanKa, out int shapeId)
    {
        shapeId = 0;
        // Null becomes empty, and trimming makes " 0 " rejected like "0".
        string key = (xuanKa ?? "").Trim();
        if (key.Length == 0 || key == "0") return false;
        // A registered card with an id of zero or less still returns false, though shapeId then
        // holds that stored value.
        return CardShapes.TryGetValue(key, out shapeId) && shapeId > 0;
    }
}
