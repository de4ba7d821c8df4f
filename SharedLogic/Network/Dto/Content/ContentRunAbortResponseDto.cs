/*
 * Reports an abort result: Ok, Error, AbortedCount, an optional string-to-string AbortedRunEpochs
 * map and an optional AbortedRunIds list.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentRunAbortResponseDto
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public int AbortedCount { get; set; }
    public Dictionary<string, string>? AbortedRunEpochs { get; set; }
    public List<string>? AbortedRunIds { get; set; }
}
