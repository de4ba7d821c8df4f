/*
 * Connects a panel view's controls to caller-supplied state, using the panel's section of a JSON
 * binding catalog. For each authored category (fields, actions, clicks, progress, selections,
 * toggles, inputs, choices, ranges, lists), it resolves the control and builds a binding, waiting
 * until the control's page is ready if needed. Each binding adds a reader to `refresh`, which
 * pushes state into the control, and usually an unsubscribe closure to `disconnect`. Refresh runs
 * the readers. Dispose sets `disposed`, unhooks every handler and empties both lists. Hidden,
 * disabled and disabled-tab entries are applied once during construction.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;

/// <summary>
/// Owns the event subscriptions and refresh readers for one panel, so it must be disposed to detach
/// from the view's controls.
/// </summary>
public sealed class OfficialPanelBindings : IDisposable
{
    /// <summary>
    /// Both lists run in the order entries were added. Bindings deferred until a page is ready
    /// append to them later.
    /// </summary>
    readonly List<Action> refresh = new(), disconnect = new();
    /// <summary>
    /// Checked by deferred page callbacks and by async action completions, so nothing binds or
    /// updates after Dispose.
    /// </summary>
    bool disposed;
    /// <summary>
    /// Each name authored under a category must exist in the matching dictionary. A null dictionary
    /// or a missing key makes that binding throw when it runs.
    /// </summary>
    public OfficialPanelBindings(OfficialPanelView view, string panel,
        IReadOnlyDictionary<string, StatField> fields,
        IReadOnlyDictionary<string, OfficialPanelAction>? actions = null,
        Func<bool>? hasData = null,
        IReadOnlyDictionary<string, Func<(long Done, long Total)>>? progress = null,
        IReadOnlyDictionary<string, Func<int>>? selections = null,
        IReadOnlyDictionary<string, OfficialPanelToggle>? toggles = null,
        IReadOnlyDictionary<string, OfficialPanelList>? lists = null,
        IReadOnlyDictionary<string, OfficialPanelRange>? ranges = null,
        IReadOnlyDictionary<string, OfficialPanelChoice>? choices = null,
        IReadOnlyDictionary<string, OfficialPanelInput>? inputs = null)
    {
        var doc = OfficialUiCatalog.Load("res://client/data/ui/official_project_bindings.json");
        // JsonElement.GetProperty throws KeyNotFoundException when the panel has no section in the
        // catalog.
        var binding = doc.RootElement.GetProperty(panel);
        // binding_page is read as a [group, page] pair and is the default page for entries that
        // name neither their own group nor root.
        var page = binding.TryGetProperty("binding_page", out var authoredPage);
        // An entry is either a bare control name or an object whose "control" holds the name.
        // Precedence is: root:true gives a top-level field; otherwise group+page; otherwise
        // binding_page if present; otherwise top-level. For example, "hp" with binding_page [2,0]
        // resolves to view.Field(2, 0, "hp").
        Control Field(JsonElement entry)
        {
            string name = entry.ValueKind == JsonValueKind.String ? entry.GetString()! : entry.GetProperty("control").GetString()!;
            return entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty("root", out var root) && root.GetBoolean()
                ? view.Field(name)
                : entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty("group", out var group) ? view.Field(group.GetInt32(), entry.GetProperty("page").GetInt32(), name)
                : !page ? view.Field(name) : view.Field(authoredPage[0].GetInt32(), authoredPage[1].GetInt32(), name);
        }
        // Uses the same precedence as Field to find the entry's page. A group of -1 means the
        // control has no page, so it binds at once.
        void Bind(JsonElement entry, Action bind)
        {
            int group = -1, groupPage = -1;
            if (entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty("group", out var authoredGroup))
            {
                group = authoredGroup.GetInt32();
                groupPage = entry.GetProperty("page").GetInt32();
            }
            else if (page && (entry.ValueKind != JsonValueKind.Object || !entry.TryGetProperty("root", out var root) || !root.GetBoolean()))
            {
                group = authoredPage[0].GetInt32();
                groupPage = authoredPage[1].GetInt32();
            }
            // If the page is still loading, binding waits for it. It then runs the whole Refresh
            // so the new control shows current state right away.
            if (group >= 0 && view.IsPagePending(group, groupPage))
                view.WhenPageReady(group, groupPage, () =>
                {
                    if (disposed) return;
                    bind();
                    Refresh();
                });
            else bind();
        }
        if (binding.TryGetProperty("fields", out var authoredFields))
            foreach (var item in authoredFields.EnumerateObject()) Bind(item.Value, () =>
            {
                var field = fields[item.Name];
                var target = Field(item.Value);
                var chip = target as ValueChip;
                // Captured once at bind time, so a null colour later restores the chip's original
                // text colour.
                var normalColor = chip?.TextColor;
                refresh.Add(() =>
                {
                    // Without data, the value is blanked and the colour cleared instead of showing
                    // stale numbers.
                    bool visible = hasData?.Invoke() ?? true;
                    string value = visible ? field.Value() : "";
                    // The colour function wins. If it is absent or returns null, the static
                    // ValueColor is used.
                    Color? color = visible ? field.ValueColorFn?.Invoke() ?? field.ValueColor : null;
                    if (chip != null)
                    {
                        chip.Text = value;
                        chip.TextColor = color ?? normalColor!.Value;
                    }
                    else if (target is RichTextDisplay) view.SetText(target, value, color);
                    else view.SetReadOnlyValue(target, value, color);
                });
            });
        if (binding.TryGetProperty("actions", out var authoredActions))
            foreach (var item in authoredActions.EnumerateObject()) Bind(item.Value, () =>
            {
                BindAction(Field(item.Value), actions![item.Name], item.Name);
            });
        // Clicks make any control act as a button. MouseFilter Stop is needed so the control
        // receives GUI input at all.
        if (binding.TryGetProperty("clicks", out var clicks))
            foreach (var item in clicks.EnumerateObject()) Bind(item.Value, () =>
            {
                var target = Field(item.Value);
                var action = actions![item.Name];
                target.MouseFilter = Control.MouseFilterEnum.Stop;
                Control.GuiInputEventHandler handler = input =>
                {
                    // Only a left-button press counts, and only when Enabled is absent or returns
                    // true. Only the synchronous Run is used here.
                    if (input is InputEventMouseButton mouse && mouse.Pressed && mouse.ButtonIndex == MouseButton.Left && (action.Enabled?.Invoke() ?? true))
                    {
                        action.Run();
                        // Marks the event as handled so it does not also reach controls
                        // underneath.
                        target.AcceptEvent();
                    }
                };
                target.GuiInput += handler;
                disconnect.Add(() => target.GuiInput -= handler);
            });
        if (binding.TryGetProperty("progress", out var meters))
            foreach (var item in meters.EnumerateObject()) Bind(item.Value, () =>
            {
                var target = Field(item.Value); var read = progress![item.Name];
                // Progress is read as a (Done, Total) pair on every refresh.
                refresh.Add(() => { var value = read(); view.SetProgress(target, value.Done, value.Total); });
            });
        if (binding.TryGetProperty("selections", out var selectors))
            foreach (var item in selectors.EnumerateObject()) Bind(item.Value, () =>
            {
                var group = Field(item.Value).GetNode<OfficialButtonGroupBinding>("OfficialGroupBinding");
                var read = selections![item.Name];
                // SetSelected is called only when the index differs from the current selection.
                refresh.Add(() => { int value = read(); if (group.SelectedIndex != value) group.SetSelected(value); });
            });
        if (binding.TryGetProperty("toggles", out var authoredToggles))
            foreach (var item in authoredToggles.EnumerateObject()) Bind(item.Value, () =>
            {
                var target = Field(item.Value);
                // The bound control is either the button itself or a holder whose first child is
                // the button.
                var button = target is Button direct ? direct : target.GetChild<Button>(0);
                var state = toggles![item.Name];
                void Sync()
                {
                    // No signal is emitted here, so syncing does not fire Toggled and write the
                    // value back into state.
                    button.SetPressedNoSignal(state.Read());
                    // Enabled being absent leaves the button enabled. Only an explicit false
                    // disables it.
                    button.Disabled = state.Enabled?.Invoke() == false;
                    foreach (var child in button.GetChildren()) if (child is OfficialSpriteButtonBinding icon) icon.Refresh();
                }
                BaseButton.ToggledEventHandler submit = value =>
                {
                    // In a button group, the unpress of the previous button is ignored. For
                    // example, with A pressed, clicking B writes only true for B.
                    if (!value && button.ButtonGroup != null) return;
                    // Syncs after writing so the button shows what the state actually stored,
                    // which may differ from the request.
                    state.Write(value); Sync();
                };
                button.Toggled += submit;
                disconnect.Add(() => button.Toggled -= submit);
                refresh.Add(Sync);
            });
        if (binding.TryGetProperty("inputs", out var authoredInputs))
            foreach (var item in authoredInputs.EnumerateObject()) Bind(item.Value, () =>
            {
                var holder = Field(item.Value);
                var state = inputs![item.Name];
                // An editor is created inside the holder, matched to its size and authored font
                // size. Empty styleboxes for normal, focus and read_only make it draw only text
                // over the holder.
                var editor = ClassicPanelTemplate.MakeInput(0);
                editor.Name = "OfficialInput";
                editor.Size = holder.Size;
                editor.AddThemeFontSizeOverride("font_size", holder.GetMeta("official_font_size").AsInt32());
                foreach (var state_name in new[] { "normal", "focus", "read_only" })
                    editor.AddThemeStyleboxOverride(state_name, new StyleBoxEmpty());
                holder.AddChild(editor);
                // Every edit writes to state. Enter writes and then calls the optional Submit.
                LineEdit.TextChangedEventHandler submit = value => state.Write(value);
                LineEdit.TextSubmittedEventHandler enter = value => { state.Write(value); state.Submit?.Invoke(value); };
                editor.TextChanged += submit;
                editor.TextSubmitted += enter;
                disconnect.Add(() => { editor.TextChanged -= submit; editor.TextSubmitted -= enter; });
                // Text is assigned only when it differs from state, so an unchanged value is left
                // alone while the user types.
                refresh.Add(() => { var value = state.Read(); if (editor.Text != value) editor.Text = value; });
            });
        if (binding.TryGetProperty("choices", out var authoredChoices))
            foreach (var item in authoredChoices.EnumerateObject()) Bind(item.Value, () =>
            {
                // The holder's official_choice_path meta is the key into the view's shared choice
                // controls.
                var path = Field(item.Value).GetMeta("official_choice_path").AsString();
                var control = view.Controls.Choices[path];
                var state = choices![item.Name];
                Action<string, int> handler = (key, index) =>
                {
                    // ChoiceSelected fires for every choice control, so this handler ignores other
                    // paths.
                    if (key != path) return;
                    state.Write(index);
                    // The control is reselected from state after the write, so it shows the stored
                    // index.
                    control.Select(state.Read());
                    control.SetEnabled(state.Enabled?.Invoke() ?? true);
                };
                view.Controls.ChoiceSelected += handler;
                disconnect.Add(() => view.Controls.ChoiceSelected -= handler);
                refresh.Add(() => { control.Select(state.Read()); control.SetEnabled(state.Enabled?.Invoke() ?? true); });
            });
        if (binding.TryGetProperty("ranges", out var sliders))
            foreach (var item in sliders.EnumerateObject()) Bind(item.Value, () =>
            {
                var target = Field(item.Value);
                // The slider is the control itself or a child named OfficialSlider.
                var slider = target as Slider ?? target.GetNode<Slider>("OfficialSlider");
                var state = ranges![item.Name];
                // For ranges, the entry must be an object with numeric min and max. The bounds are
                // set once at bind time.
                slider.MinValue = item.Value.GetProperty("min").GetDouble();
                slider.MaxValue = item.Value.GetProperty("max").GetDouble();
                // SetValueNoSignal stops syncing from re-entering submit.
                void Sync() { slider.SetValueNoSignal(state.Read()); slider.Editable = state.Enabled?.Invoke() ?? true; }
                Godot.Range.ValueChangedEventHandler submit = value => { state.Write(value); Sync(); };
                slider.ValueChanged += submit;
                disconnect.Add(() => slider.ValueChanged -= submit);
                refresh.Add(Sync);
            });
        if (binding.TryGetProperty("lists", out var authoredLists))
            foreach (var item in authoredLists.EnumerateObject()) Bind(item.Value, () =>
            {
                // The list binding manages its own readers and cleanup, so only its Refresh and
                // Dispose are registered.
                var list = new OfficialListBinding(view, Field(item.Value), item.Value, lists![item.Name]);
                refresh.Add(list.Refresh);
                disconnect.Add(list.Dispose);
            });
        // Each entry names a button group plus the indices of its buttons to disable. This runs
        // once in the constructor, not through Bind, and is never refreshed.
        if (binding.TryGetProperty("disabled_tabs", out var tabs))
            foreach (var entry in tabs.EnumerateArray())
            {
                var group = Field(entry).GetNode<OfficialButtonGroupBinding>("OfficialGroupBinding");
                foreach (var index in entry.GetProperty("indices").EnumerateArray()) group.Buttons[index.GetInt32()].Disabled = true;
            }
        foreach (string field in new[] { "hidden", "disabled" })
            if (binding.TryGetProperty(field, out var controls))
                foreach (var entry in controls.EnumerateArray())
                    if (field == "hidden") Field(entry).Hide(); else ((Button)Field(entry)).Disabled = true;
        // The counts cover only bindings made immediately. Deferred bindings add to the lists
        // later.
        GameLog.I($"[OfficialBindings] panel={panel} readers={refresh.Count} action_connections={disconnect.Count}");
    }

    /// <summary>
    /// A press runs the action. For async actions, a local running flag disables the button and
    /// rejects presses until the task ends.
    /// </summary>
    void BindAction(Control target, OfficialPanelAction action, string name)
    {
        var button = (Button)target; bool running = false; Action? finished = null;
        // Visibility is set only when the action supplies a Visible function.
        void Sync() { button.Disabled = running || action.Enabled?.Invoke() == false; if (action.Visible != null) button.Visible = action.Visible(); }
        void Run()
        {
            // Ignores presses while an async run is in flight or when the action is disabled.
            if (running || action.Enabled?.Invoke() == false) return;
            // Synchronous actions never set running, so they can be pressed again at once.
            if (action.RunAsync == null) { action.Run(); return; }
            // running is set before the task starts so a second press returns early.
            running = true; UiAsync.Guard(button, async () =>
            {
                try { await action.RunAsync(); }
                finally
                {
                    // Reset in finally so a failing task does not leave the button stuck disabled.
                    running = false;
                    // The closure is created once and reused. It skips Sync after Dispose.
                    finished ??= () => { if (!disposed) Sync(); };
                    // Defers Sync to Godot's idle processing rather than running it inside the
                    // async continuation.
                    Callable.From(finished).CallDeferred();
                }
            }, name);
        }
        button.Pressed += Run;
        disconnect.Add(() => button.Pressed -= Run);
        refresh.Add(Sync);
    }

    /// <summary>
    /// Runs every registered reader in registration order. The loop variable shadows the field of
    /// the same name.
    /// </summary>
    public void Refresh() { foreach (var refresh in refresh) refresh(); }
    public void Dispose()
    {
        // Set first so pending page callbacks and async completions skip their work.
        disposed = true;
        foreach (var disconnect in disconnect) disconnect();
        // Clearing makes a second Dispose do nothing and turns Refresh into a no-op.
        disconnect.Clear();
        refresh.Clear();
    }
}
