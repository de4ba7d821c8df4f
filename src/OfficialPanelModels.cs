/*
 * Immutable records bundle delegates for a toggle's get and set or an action's handlers.
 */
using System;
using System.Threading.Tasks;

public sealed record OfficialPanelToggle(
    Func<bool> Read,
    Action<bool> Write,
    Func<bool>? Enabled = null);

/// <summary>
/// Both Run and RunAsync may be null; no constraint here requires either.
/// </summary>
public sealed record OfficialPanelAction(
    Action? Run = null,
    Func<Task>? RunAsync = null,
    Func<bool>? Enabled = null,
    Func<bool>? Visible = null);
