/*
 * Bounded first-in, first-out list of dialogue lines: Add evicts the oldest entries until there is
 * room, and Snapshot copies them out oldest first.
 */
namespace Lordemex.SharedLogic.ContentProcess;

/// <summary>对白回看缓冲：按先后保留最近 capacity 行，满了丢最旧的一行。</summary>
public sealed class DialogueBacklogBuffer
{
    private readonly int _capacity;
    private readonly Queue<DialogueBacklogEntry> _entries = new();

    public DialogueBacklogBuffer(int capacity)
    {
        // A capacity of 0 or less becomes 1, so the buffer always keeps at least the latest line.
        _capacity = Math.Max(1, capacity);
    }

    public int Count => _entries.Count;

    public void Add(DialogueBacklogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        while (_entries.Count >= _capacity)
            _entries.Dequeue();
        _entries.Enqueue(entry);
    }

    public void Clear() => _entries.Clear();

    /// <summary>旧的在前；返回副本，之后的增删不影响它。</summary>
    public IReadOnlyList<DialogueBacklogEntry> Snapshot() => _entries.ToArray();
}
