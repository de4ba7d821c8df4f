using System;

using Godot;

/// <summary>状态面板的一个分区:标题 + 列数 + 字段,或自定义控件</summary>
public sealed record StatSection(string? Title = null, int Columns = 1, StatField[]? Fields = null, Func<Control>? CustomWidget = null);
