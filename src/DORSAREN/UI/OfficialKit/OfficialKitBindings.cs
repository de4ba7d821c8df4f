/*
 * Connects a panel's controls to value sources, writers and actions supplied by an adapter,
 * finding each control through a panel spec and the shell. The constructor walks each capability
 * category the spec declares, but only for entries whose name the caller also supplied. Each bound
 * entry either binds now or waits until its page is ready. Each bind appends a reader to
 * `_refresh`, an unsubscribe step to `_disconnect`, or both. `Refresh` pushes current values into
 * controls by running the readers in order. `Dispose` runs the unsubscribe steps once and empties
 * both lists; page binds that arrive after disposal are skipped.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;

namespace DORSAREN.UI.OfficialKit
{
    /// <summary>
    /// 官方控件面板的回读/回写绑定容器。<br/>
    /// 适配器契约侧只拿 <see cref="StatField"/> / <see cref="OfficialPanelAction"/> 的值快照，<br/>
    /// 不感知 OfficialButton / ValueChip 等控件具体类型。<br/>
    /// 按参数给出数据源，表达"本面板有哪些可绑定能力"(传 null 即不启用该类能力)。
    /// </summary>
    public sealed class OfficialKitBindings : IDisposable
    {
        /// <summary>
        /// Set only by Dispose; page-ready callbacks and BindAction's deferred re-check read it, so
        /// nothing binds or touches controls after disposal.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Readers that pull adapter values into controls. Page binds append to this list after
        /// construction, so it can keep growing until every pending page is ready.
        /// </summary>
        private readonly List<Action> _refresh = [];
        /// <summary>
        /// Undo steps for event subscriptions and list bindings. Each step checks IsInstanceValid,
        /// because the control may already be freed when Dispose runs.
        /// </summary>
        private readonly List<Action> _disconnect = [];

        /// <summary>
        /// A null dictionary turns off its whole category. Spec entries with no matching key are
        /// skipped without error, and keys the spec does not declare are ignored.
        /// </summary>
        public OfficialKitBindings(OfficialPanelShell shell,
            string panelId,
            IReadOnlyDictionary<string, StatField> fields,
            IReadOnlyDictionary<string, OfficialPanelAction> actions = null,
            Func<bool> hasData = null,
            IReadOnlyDictionary<string, Func<(long, long)>> progress = null,
            IReadOnlyDictionary<string, Func<int>> selections = null,
            IReadOnlyDictionary<string, OfficialPanelToggle> toggles = null,
            IReadOnlyDictionary<string, OfficialPanelList> lists = null,
            IReadOnlyDictionary<string, OfficialPanelRange> ranges = null,
            IReadOnlyDictionary<string, OfficialPanelChoice> choices = null,
            IReadOnlyDictionary<string, OfficialPanelInput> inputs = null)
        {
            // An unknown panel id throws before any subscription is made, so a failed construction
            // leaves nothing connected.
            if (!OfficialProjectSpecs.Panels.TryGetValue(panelId, out var panelSpec))
                throw new InvalidOperationException($"[OfficialKitBindings] 未找到面板规格: '{panelId}'");

            // Resolves a control from the root when ForceRoot is set or GroupIndex is negative;
            // otherwise it looks inside the given group page. For example, GroupIndex -1 with name
            // "Gold" is looked up at the root whatever PageIndex holds.
            Control Target(OfficialKitTargetSpec targetSpec)
            {
                return targetSpec.ForceRoot || targetSpec.GroupIndex < 0
                    ? shell.Field(targetSpec.ControlName)
                    : shell.Field(targetSpec.GroupIndex, targetSpec.PageIndex, targetSpec.ControlName);
            }

            // Only page-scoped targets can be postponed. Root targets and pages that are already
            // built bind synchronously inside the constructor.
            void BindTarget(OfficialKitTargetSpec targetSpec, Action bind)
            {
                if (!targetSpec.ForceRoot && targetSpec.GroupIndex >= 0 &&
                    shell.IsPagePending(targetSpec.GroupIndex, targetSpec.PageIndex))
                {
                    shell.WhenPageReady(targetSpec.GroupIndex, targetSpec.PageIndex, () =>
                    {
                        if (_disposed) return;
                        bind();
                        // Runs every reader, not just the new one, so a control on a page built
                        // later shows current values at once.
                        Refresh();
                    });
                    return;
                }

                // The constructor never calls Refresh itself, so synchronously bound controls show
                // no values until the caller calls Refresh.
                bind();
            }

            if (fields != null)
            {
                // Iterates the spec rather than the caller's dictionary, so the spec decides which
                // fields exist and where they live.
                foreach (var (fieldName, targetSpec) in panelSpec.Fields)
                {
                    if (!fields.TryGetValue(fieldName, out var field)) continue;

                    BindTarget(targetSpec, () =>
                    {
                        var target = Target(targetSpec);
                        // The chip's colour is captured once at bind time, so a refresh with no
                        // colour restores this original colour. It is null for any other control
                        // type.
                        var normalColor = (target as ValueChip)?.TextColor;
                        _refresh.Add(() =>
                        {
                            // A missing hasData callback counts as ready. When it returns false,
                            // the text is empty and the colour is null.
                            var slotReady = hasData?.Invoke() ?? true;
                            var text = slotReady ? field.Value() : "";

                            // A non-null result from ValueColorFn wins; otherwise ValueColor is
                            // used. A slot that is not ready always gets null.
                            var color = slotReady ? field.ValueColorFn?.Invoke() ?? field.ValueColor : null;
                            if (target is ValueChip valueLabel)
                            {
                                valueLabel.Text = text;
                                // normalColor has a value here because this same object was
                                // already a ValueChip when it was captured.
                                valueLabel.TextColor = color ?? normalColor!.Value;
                            }
                            else if (target is OfficialRichText || target is RichTextDisplay)
                            {
                                // Rich-text targets take text and colour through the shell's
                                // SetText path; every other type goes through SetReadOnlyValue.
                                shell.SetText(target, text, color);
                            }
                            else
                            {
                                shell.SetReadOnlyValue(target, text, color);
                            }
                        });
                    });
                }
            }

            // ---- 动作按钮: 点击时调 adapter 传入的 RunAsync, 禁用期间忽略 ----
            if (actions != null)
            {
                // Actions declared for buttons go through BindAction. The Clicks loop below lets
                // any control trigger the same actions.
                foreach (var (actionName, targetSpec) in panelSpec.Actions)
                {
                    if (!actions.TryGetValue(actionName, out var action)) continue;

                    BindTarget(targetSpec, () => BindAction(Target(targetSpec), action, actionName));
                }

                foreach (var (actionName, targetSpec) in panelSpec.Clicks)
                {
                    if (!actions.TryGetValue(actionName, out var action)) continue;

                    BindTarget(targetSpec, () =>
                    {
                        var target = Target(targetSpec);
                        // Stop makes the control receive mouse input and keep it, so clicks on
                        // plain controls reach the handler.
                        target.MouseFilter = Control.MouseFilterEnum.Stop;
                        Control.GuiInputEventHandler handler = input =>
                        {
                            // Only a left-button press counts, and a missing Enabled callback
                            // counts as enabled.
                            if (input is InputEventMouseButton mouse &&
                                mouse.Pressed &&
                                mouse.ButtonIndex == MouseButton.Left &&
                                (action.Enabled?.Invoke() ?? true))
                            {
                                // Run is preferred over RunAsync. The async path passes no button
                                // to GuardButton, so nothing is disabled while it runs.
                                if (action.Run != null) action.Run();
                                else if (action.RunAsync != null) GuardButton(null, action.RunAsync, actionName);
                                // The event is marked handled only when an action fired; other
                                // input still propagates.
                                target.AcceptEvent();
                            }
                        };
                        target.GuiInput += handler;
                        _disconnect.Add(() =>
                        {
                            if (GodotObject.IsInstanceValid(target))
                                target.GuiInput -= handler;
                        });
                    });
                }
            }

            // ---- 进度条: (current, total) 回读 ----
            if (progress != null)
            {
                foreach (var (valueName, targetSpec) in panelSpec.Progress)
                {
                    if (!progress.TryGetValue(valueName, out var read)) continue;

                    BindTarget(targetSpec, () =>
                    {
                        var target = Target(targetSpec);
                        _refresh.Add(() =>
                        {
                            // The pair goes straight to the shell; SetProgress handles any scaling
                            // or a zero total.
                            var (current, total) = read();
                            shell.SetProgress(target, current, total);
                        });
                    });
                }
            }

            if (selections != null)
            {
                foreach (var (selectionName, targetSpec) in panelSpec.Selections)
                {
                    if (!selections.TryGetValue(selectionName, out var read)) continue;

                    BindTarget(targetSpec, () =>
                    {
                        var target = Target(targetSpec);
                        // A selection bound to anything other than a tab group registers no
                        // reader.
                        if (target is not OfficialTabGroup tabGroup) return;

                        _refresh.Add(() =>
                        {
                            var selected = read();
                            // The index is assigned only when it differs from the current one.
                            if (tabGroup.SelectedIndex != selected)
                                tabGroup.SelectedIndex = selected;
                        });
                    });
                }
            }

            if (toggles != null)
            {
                foreach (var (toggleName, targetSpec) in panelSpec.Toggles)
                {
                    if (!toggles.TryGetValue(toggleName, out var state)) continue;

                    BindTarget(targetSpec, () =>
                    {
                        var target = Target(targetSpec);
                        // Select buttons report changes through SelectionChanged; plain buttons
                        // are handled below and toggle on Activated.
                        if (target is OfficialSelectButton selectButton)
                        {
                            void Refresh()
                            {
                                selectButton.IsSelected = state.Read();
                                // Only an explicit false from Enabled disables the button; a null
                                // callback leaves it enabled.
                                selectButton.SetDisabledState(state.Enabled?.Invoke() == false);
                            }

                            void OnChanged(bool value)
                            {
                                // A grouped button losing its selection is not written back; only
                                // the member being selected writes true.
                                if (!value && !string.IsNullOrEmpty(selectButton.SelectionGroup))
                                {
                                    return;
                                }
                                // Writing and then refreshing makes the button show what the
                                // adapter actually stored, not the raw event value.
                                state.Write(value);
                                Refresh();
                            }

                            selectButton.SelectionChanged += OnChanged;
                            _disconnect.Add(() =>
                            {
                                if (GodotObject.IsInstanceValid(selectButton))
                                    selectButton.SelectionChanged -= OnChanged;
                            });
                            _refresh.Add(Refresh);
                            return;
                        }

                        // Any other control type gets no toggle binding.
                        if (target is not OfficialButton button)
                        {
                            return;
                        }

                        void RefreshButton()
                        {
                            button.SetSelectedState(state.Read());
                            button.SetDisabledState(state.Enabled?.Invoke() == false);
                        }

                        void Activated()
                        {
                            // The next value is taken from the adapter's state, not from the
                            // button's visual state, so the two cannot drift apart.
                            var next = !state.Read();
                            state.Write(next);
                            RefreshButton();
                        }

                        button.Activated += Activated;
                        _disconnect.Add(() =>
                        {
                            if (GodotObject.IsInstanceValid(button))
                                button.Activated -= Activated;
                        });
                        _refresh.Add(RefreshButton);
                    });
                }
            }

            if (inputs != null)
            {
                foreach (var (inputName, targetSpec) in panelSpec.Inputs)
                {
                    if (!inputs.TryGetValue(inputName, out var state)) continue;

                    BindTarget(targetSpec, () =>
                    {
                        var target = Target(targetSpec);
                        if (target is not OfficialInput input) return;

                        // Bound inputs become editable even if the scene marked them read-only;
                        // RefreshVisual updates their look.
                        input.IsReadOnly = false;
                        input.RefreshVisual();

                        // Every value change is written. Submitting writes the final value first
                        // and then calls the optional Submit callback.
                        void OnChanged(string value) => state.Write(value);
                        void OnSubmitted(string value)
                        {
                            state.Write(value);
                            state.Submit?.Invoke(value);
                        }

                        input.ValueChanged += OnChanged;
                        input.Submitted += OnSubmitted;
                        _disconnect.Add(() =>
                        {
                            if (GodotObject.IsInstanceValid(input))
                            {
                                input.ValueChanged -= OnChanged;
                                input.Submitted -= OnSubmitted;
                            }
                        });
                        _refresh.Add(() =>
                        {
                            // A null read is shown as empty text. SetValue runs only on a real
                            // difference, so a refresh with the same value leaves the input alone.
                            var value = state.Read() ?? "";
                            if (input.GetValue() != value)
                                input.SetValue(value);
                        });
                    });
                }
            }

            if (choices != null)
            {
                foreach (var (slotName, targetSpec) in panelSpec.Choices)
                {
                    if (!choices.TryGetValue(slotName, out var state)) continue;

                    BindTarget(targetSpec, () =>
                    {
                        var target = Target(targetSpec);
                        if (target is not OfficialDropdown dropdown) return;

                        void Refresh()
                        {
                            dropdown.SelectedIndex = state.Read();
                            dropdown.IsDisabled = state.Enabled?.Invoke() == false;
                        }

                        // The option text is ignored; only the index is stored.
                        void OnSelected(int index, string _)
                        {
                            state.Write(index);
                            Refresh();
                        }

                        dropdown.OptionSelected += OnSelected;
                        _disconnect.Add(() =>
                        {
                            if (GodotObject.IsInstanceValid(dropdown))
                                dropdown.OptionSelected -= OnSelected;
                        });
                        _refresh.Add(Refresh);
                    });
                }
            }

            // ---- 进度滑块: 数值回读，拖动即写; 配置表约束 MinLimit/MaxLimit 区间 ----
            if (ranges != null)
            {
                foreach (var (rangeName, targetSpec) in panelSpec.Ranges)
                {
                    if (!ranges.TryGetValue(rangeName, out var state)) continue;

                    BindTarget(targetSpec, () =>
                    {
                        var target = Target(targetSpec);
                        if (target is not OfficialSlider slider) return;

                        // The limits come from the spec and are set once at bind time; later
                        // refreshes do not change them.
                        slider.MinLimit = (float)targetSpec.MinVal;
                        slider.MaxLimit = (float)targetSpec.MaxVal;

                        void Refresh() => slider.SetValue((float)state.Read(), false);
                        void OnValue(float value)
                        {
                            // While the state reports disabled, a drag is neither written nor
                            // followed by a refresh.
                            if (state.Enabled?.Invoke() == false) return;
                            state.Write(value);
                            Refresh();
                        }

                        slider.ValueChanged += OnValue;
                        _disconnect.Add(() =>
                        {
                            if (GodotObject.IsInstanceValid(slider))
                                slider.ValueChanged -= OnValue;
                        });
                        _refresh.Add(Refresh);
                    });
                }
            }

            // ---- 列表: 交由 OfficialKitListBinding 投影 ----
            if (lists != null)
            {
                // Each list spec carries its own target, so lists are deferred and resolved
                // through listSpec.Target.
                foreach (var (listName, listSpec) in panelSpec.Lists)
                {
                    if (!lists.TryGetValue(listName, out var listSource)) continue;

                    BindTarget(listSpec.Target, () =>
                    {
                        var listRoot = Target(listSpec.Target);
                        // The list binding owns its own refresh and teardown; this container only
                        // registers them.
                        var binding = new OfficialKitListBinding(shell, listRoot, listSpec, listSource);
                        _refresh.Add(binding.Refresh);
                        _disconnect.Add(binding.Dispose);
                    });
                }
            }

            // ---- 恒禁用的标签页 ----
            foreach (var tabSpec in panelSpec.DisabledTabs)
            {
                BindTarget(tabSpec.Target, () =>
                {
                    if (Target(tabSpec.Target) is not OfficialTabGroup tabGroup) return;

                    // Indices outside the button range are skipped. For example, Indices {1, 5}
                    // with three buttons disables only button 1. No reader is added, so the
                    // disabled state is set once.
                    for (var i = 0; i < tabSpec.Indices.Length; i++)
                    {
                        var index = tabSpec.Indices[i];
                        if (index < 0 || index >= tabGroup.Buttons.Count) continue;

                        tabGroup.Buttons[index].SetDisabledState(true);
                    }
                });
            }

            // ---- 恒隐藏的控件 ----
            foreach (var hiddenSpec in panelSpec.HiddenControls)
            {
                // Hidden once at bind time; later refreshes never show it again.
                BindTarget(hiddenSpec, () => Target(hiddenSpec).Hide());
            }

            // ---- 恒禁用的控件 ----
            foreach (var disabledSpec in panelSpec.DisabledControls)
            {
                // Only buttons, select buttons and dropdowns are disabled here; any other control
                // type is left as it is.
                BindTarget(disabledSpec, () =>
                {
                    var disabled = Target(disabledSpec);
                    if (disabled is OfficialButton disabledButton)
                    {
                        disabledButton.SetDisabledState(true);
                    }
                    else if (disabled is OfficialSelectButton selectButton)
                    {
                        selectButton.SetDisabledState(true);
                    }
                    else if (disabled is OfficialDropdown dropdown)
                    {
                        dropdown.IsDisabled = true;
                    }
                });
            }

            // These counts include only binds made so far; page binds still pending are not
            // counted.
            GameLog.I($"[OfficialKitBindings] panel={panelId} " +
                      $"readers={_refresh.Count} connections={_disconnect.Count}");
        }

        // ---------------- 私有绑定 ----------------

        private void BindAction(Control target, OfficialPanelAction action, string name)
        {
            // An action whose target is not an OfficialButton is bound to nothing.
            if (target is not OfficialButton ob) return;

            // One flag per button, shared by the click handler, the completion callback and
            // ReevaluateState.
            var running = false;
            void ReevaluateState()
            {
                // The button is disabled while running or when Enabled returns false. Visibility
                // changes only when a Visible callback exists.
                ob.SetDisabledState(running || action.Enabled?.Invoke() == false);
                if (action.Visible != null) ob.Visible = action.Visible();
            }

            void OnActivated()
            {
                if (running || action.Enabled?.Invoke() == false) return; // ① 防重复触发: 期间吞掉点击
                // Synchronous actions run directly and never set running.
                if (action.RunAsync == null)
                {
                    action.Run?.Invoke();
                    return;
                }

                // running is set before GuardButton, so a second click arriving during the await
                // returns at the first check.
                running = true;
                // The completion callback runs after GuardButton has already re-enabled the
                // button. The deferred re-check then applies Enabled again unless the container is
                // disposed or the button is freed.
                GuardButton(ob, action.RunAsync, name, () =>
                {
                    running = false;
                    // GuardButton 在调用完成回调前已恢复按钮可用; 延一帧再按最新状态复评。
                    Callable.From(() =>
                    {
                        if (!_disposed && GodotObject.IsInstanceValid(ob))
                            ReevaluateState();
                    }).CallDeferred();
                });
                // Because running is now true, this keeps the button disabled even if Enabled
                // becomes true.
                ReevaluateState(); // ② 禁用按钮, 期间不可再点
            }

            ob.Activated += OnActivated;
            _disconnect.Add(() =>
            {
                if (GodotObject.IsInstanceValid(ob))
                    ob.Activated -= OnActivated;
            });
            // Registered as a reader, so each Refresh re-applies the disabled and visible state.
            _refresh.Add(ReevaluateState);
        }

        /// <summary>执行全部绑定读取器, 回读最新值并重新评估控件状态。</summary>
        public void Refresh()
        {
            // Readers run in the order they were registered; nothing here catches an exception, so
            // one would stop the remaining readers.
            for (var i = 0; i < _refresh.Count; i++)
                _refresh[i]();
        }

        /// <summary>异步按钮的「进行中防重入 + 失败/完成恢复可用 + 兜底日志」; <paramref name="onCompleted"/> 在恢复可用之后执行。</summary>
        public static void GuardButton(OfficialButton button,
            Func<Task> action,
            string failCtx = "操作",
            Action onCompleted = null)
        {
            // A null button skips both the disabled check and the disabling; the action always
            // runs.
            if (button != null)
            {
                // An already disabled button returns at once; neither the action nor onCompleted
                // runs.
                if (button.IsDisabled) return;
                button.SetDisabledState(true);
            }

            // The async body and failCtx are handed to UiAsync.Guard.
            UiAsync.Guard(null, async () =>
            {
                try { await action(); }
                finally
                {
                    // The finally block runs after success or an exception, re-enabling the button
                    // only if it still exists, then calling onCompleted either way.
                    if (button != null && GodotObject.IsInstanceValid(button))
                        button.SetDisabledState(false);
                    onCompleted?.Invoke();
                }
            }, failCtx);
        }

        public void Dispose()
        {
            // Repeated calls do nothing, so each undo step runs at most once.
            if (_disposed) return;
            _disposed = true;
            for (var i = 0; i < _disconnect.Count; i++)
                _disconnect[i]();
            // Clearing both lists makes a Refresh after disposal a no-op.
            _disconnect.Clear();
            _refresh.Clear();
        }
    }
}
