/*
 * Forwards each input event Godot passes to this node to a callback given at construction.
 */
using System;
using Godot;

internal sealed partial class Wheel16InputRelay : Node
{
    private readonly Action<InputEvent> _onInput;

    /// <summary>
    /// Leaves the callback null, so _Input ignores every event.
    /// </summary>
    public Wheel16InputRelay()
    {
    }

    public Wheel16InputRelay(Action<InputEvent> onInput)
    {
        _onInput = onInput;
    }

    public override void _Input(InputEvent @event)
    {
        _onInput?.Invoke(@event);
    }
}
