using System;
using Godot;

/// <summary>
/// The declared input ends of a display: Read yields its text, Write reports an edit, and Submit reports
/// the return of a single line.
/// </summary>
public sealed record OfficialPanelInput(Func<string> Read, Action<string> Write, Action<string> Submit = null);

/// <summary>A declared choice end: Read and Write carry the chosen index, Enabled gates it.</summary>
public sealed record OfficialPanelChoice(Func<int> Read, Action<int> Write, Func<bool> Enabled = null);

/// <summary>A declared range end: Read and Write carry the value, Enabled gates it.</summary>
public sealed record OfficialPanelRange(Func<double> Read, Action<double> Write, Func<bool> Enabled = null);
