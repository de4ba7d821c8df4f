/*
 * Holds one item slot's size, look, selection group, mouse handling and input callbacks as a
 * single immutable value, with defaults so callers set only what differs.
 */
using System;
using Godot;


/// <summary>
/// Being a record struct, two configs are equal when every field is equal, with callbacks compared
/// by delegate equality.
/// </summary>
public readonly record struct ItemSlotConfig(
    int Size = 50,
    bool TransparentBackdrop = false,
    bool AllowSelect = false,
    string SlotGroup = "",
    Control.MouseFilterEnum MouseFilter = Control.MouseFilterEnum.Stop,
    Vector2? Position = null,
    bool HideSelectedFrame = false,
    Action<InputEvent> OnGuiInput = null,
    Action OnLeftClick = null,
    Action OnRightClick = null
);
