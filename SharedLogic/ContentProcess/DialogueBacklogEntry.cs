namespace Lordemex.SharedLogic.ContentProcess;

/// <summary>对白回看记录的一行。</summary>
public sealed record DialogueBacklogEntry(string Speaker, string Text, string RedAnnotation, string VoKey);
