/*
 * A window for editing photo-finish settings. The PhotoFinishEditor holds the parameters, and the
 * window builds one numeric input per parameter, shows a before/after preview of the current
 * values, and saves a checked snapshot into the app settings. Any edit calls SchedulePreview. It
 * raises a shared revision counter, cancels the running preview and checks every input.
 * PreviewAsync then waits briefly, renders one at a time behind a semaphore and shows its result
 * only if the revision has not moved on. The rendering flag mutes change handlers while code
 * changes controls, and IsCurrent mutes everything once the owner lets go or closing starts. A
 * close is refused until DrainAndCloseAsync has stopped all previews and deleted the window's own
 * preview folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using System.Globalization;
using AIVideoStudio.App.ViewModels;
using AppServices = AIVideoStudio.App.Services;

namespace AIVideoStudio.Mac;

public sealed class PhotoFinishEditorWindow : Window
{
    /// <summary>
    /// Seeded from the saved settings, with a fresh default when PhotoFinish is null. Bindings,
    /// inputs and snapshots all read from and write to this one editor.
    /// </summary>
    private readonly PhotoFinishEditor editor = new(AppServices.Settings.PhotoFinish ?? new(), AppServices.Settings.CustomPhotoFinish);
    /// <summary>
    /// Checked on every event through IsCurrent. Once it returns false, the window's handlers stop
    /// doing work.
    /// </summary>
    private readonly Func<bool> owns;
    private readonly Func<Task<string?>> pickPhoto;
    private readonly Grid layout = new() { Name = "PhotoFinishLayout", ColumnSpacing = 24, RowSpacing = 20 };
    private readonly Grid mainParameters = new() { Name = "PhotoFinishMainParameters", ColumnDefinitions = new("*,*"), ColumnSpacing = 12, RowSpacing = 8 };
    private readonly Grid advancedParameters = new() { Name = "PhotoFinishAdvancedParameters", ColumnDefinitions = new("*,*"), ColumnSpacing = 12, RowSpacing = 8 };
    private readonly Grid previewBody = new() { Name = "PhotoFinishPreviewBody", RowDefinitions = new("Auto,Auto,*"), RowSpacing = 8 };
    private readonly Grid toolbar = new() { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 12 };
    private readonly WrapPanel previewCommands = new() { Orientation = Orientation.Horizontal, ItemSpacing = 8, LineSpacing = 8 };
    private readonly ScrollViewer parameterScroll;
    private readonly ScrollViewer outerScroll;
    private readonly PhotoFinishComparison comparison = new();
    private readonly ComboBox presets;
    private readonly ComboBox zoom;
    private readonly TextBlock error = Label("", 13), previewStatus = Label("", 12), styleName = Label("当前风格", 13);
    private readonly Dictionary<string, NumericUpDown> inputs = new();
    /// <summary>
    /// Holds one message per parameter key whose text failed a check. While a key has an entry,
    /// TryRead refuses that parameter even if its text now parses. Only a fresh edit event (typing,
    /// arrow keys, spinner click, paste) removes the entry.
    /// </summary>
    private readonly Dictionary<string, string> invalidInputErrors = new();
    private readonly Button save;
    /// <summary>
    /// Each error source has its own slot, so clearing one source does not hide a message from
    /// another. RefreshError decides which one is shown.
    /// </summary>
    private string? validationError, previewError, pickerError, saveError, cleanupError;
    /// <summary>
    /// rendering is true while code rebuilds the inputs or sets the preset box, so change handlers
    /// can tell those events from user edits. picking blocks a second photo choice while one is
    /// pending.
    /// </summary>
    private bool rendering, saving, picking;
    private readonly string sampleSource = Path.Combine(AppContext.BaseDirectory, "Assets", "PhotoFinish", "sample.jpg");
    private string previewSource;
    /// <summary>
    /// A GUID folder per window, so two open editors never share preview files. DrainAndCloseAsync
    /// deletes the whole folder.
    /// </summary>
    private readonly string previewDirectory = Path.Combine(AppPaths.RootDirectory, "photo-finish-preview", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A single permit, so only one PreviewPair render runs at a time even when several previews
    /// overlap.
    /// </summary>
    private readonly SemaphoreSlim previewGate = new(1, 1);
    /// <summary>
    /// Every preview task and cancellation source still alive. Closing and Revoke cancel all of
    /// them and wait for all of them, not just the newest.
    /// </summary>
    private readonly HashSet<Task> previewWork = [];
    private readonly HashSet<CancellationTokenSource> previewCancellations = [];
    private CancellationTokenSource? activePreview;
    /// <summary>
    /// The before/after file paths of the pair now on screen, opened by a double-tap. Empty until
    /// the first preview succeeds and again after close.
    /// </summary>
    private string[] displayedPreviewPaths = [];
    /// <summary>
    /// Raised on every invalidation. Each preview keeps the value it started with and drops its
    /// result if the value has changed. Example: a preview starts at 3, the user types and the
    /// revision becomes 4, so the result of 3 is thrown away.
    /// </summary>
    private long revision;
    private bool stopping;
    /// <summary>
    /// Becomes true only after cleanup succeeds. Until then the Closing handler cancels every close
    /// request.
    /// </summary>
    private bool allowClose;
    /// <summary>
    /// Caches the close that is in progress, so repeated Cancel clicks share one drain. It is reset
    /// to null on failure so a later click can try again.
    /// </summary>
    private Task<bool>? closeWork;

    /// <summary>
    /// Shows the first non-null message in this order: cleanup, validation, save, picker, preview.
    /// With no message the text is empty.
    /// </summary>
    private void RefreshError() => error.Text = cleanupError ?? validationError ?? saveError ?? pickerError ?? previewError ?? "";

    /// <summary>
    /// closeOwner is called when the owner window is closing, so the owner can run its own shutdown
    /// instead of this window closing itself.
    /// </summary>
    public PhotoFinishEditorWindow(Func<bool> owns, Func<Task<string?>> pickPhoto,
        Func<Task> closeOwner)
    {
        previewSource = sampleSource;
        this.owns = owns;
        this.pickPhoto = pickPhoto;
        Name = "PhotoFinishEditorWindow";
        Title = "照片后期处理 · 风格预览";
        Width = 1440; Height = 900; MinWidth = 600; MinHeight = 520;
        WindowState = WindowState.Maximized;
        Background = Brush.Parse("#181B20"); Foreground = Brush.Parse("#F2F3F5");
        FontFamily = new("PingFang SC, SF Pro Text");
        Grid content = new() { RowDefinitions = new("Auto,*,Auto,Auto"), Margin = new(36, 20, 36, 16), RowSpacing = 12 };
        content.Children.Add(Label("照片后期处理", 25));
        StackPanel parameters = new() { Spacing = 12 };
        // Both switches are bound two-way to the editor, so toggling them changes the editor
        // straight away. Nothing is saved until SaveAsync.
        ToggleSwitch autoTone = new() { Name = "PhotoFinishAutoTone", Content = "根据风格 / 参考图自动调色", [!ToggleButton.IsCheckedProperty] = new Binding("AutoTone") { Source = editor, Mode = BindingMode.TwoWay } };
        parameters.Children.Add(autoTone);
        parameters.Children.Add(Label("默认关闭，仅影响新任务。免费统一同场景光色，原片保存在成品目录的 tone-before 文件夹。", 13));
        ToggleSwitch enabled = new() { Name = "PhotoFinishEnabled", Content = "照片生成后自动后期处理", [!ToggleButton.IsCheckedProperty] = new Binding("Enabled") { Source = editor, Mode = BindingMode.TwoWay } };
        parameters.Children.Add(enabled);
        parameters.Children.Add(Label("每张后期 0.05 元，成功后收费。原图保留，后期图存入原目录下的「后期-风格名字」文件夹。", 13));
        parameters.Children.Add(Label("风格预设（选择后可以继续调整）", 13));
        presets = new()
        {
            Name = "PhotoFinishPresets",
            ItemsSource = editor.Presets,
            ItemTemplate = new FuncDataTemplate<PhotoFinishPreset>((PhotoFinishPreset value, INameScope _) => Label(value?.Name ?? "", 14)),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = "自定义参数"
        };
        // The two-way binding keeps SelectedPreset in step. The handler below also rebuilds the
        // inputs, because picking a preset replaces every parameter value.
        presets[!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedPreset") { Source = editor, Mode = BindingMode.TwoWay };
        presets.SelectionChanged += (_, _) =>
        {
            // A selection cleared to null (a custom state) is ignored, so switching to custom
            // values never rebuilds or resets the inputs.
            if (rendering || !IsCurrent || presets.SelectedItem is not PhotoFinishPreset selected) return;
            editor.SelectedPreset = selected;
            RenderParameters();
            SchedulePreview();
        };
        // Copies preset changes made in code into the combo box, for example the null set when a
        // value is edited by hand. The rendering guard stops SelectionChanged from treating that
        // copy as a user choice.
        editor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(PhotoFinishEditor.SelectedPreset) || rendering || !IsCurrent) return;
            rendering = true;
            presets.SelectedItem = editor.SelectedPreset;
            rendering = false;
        };
        parameters.Children.Add(presets);
        parameters.Children.Add(mainParameters);
        parameters.Children.Add(new Expander { Name = "PhotoFinishAdvanced", Header = "高级参数", Content = advancedParameters, IsExpanded = false, HorizontalAlignment = HorizontalAlignment.Stretch });
        parameters.Children.Add(Action("PhotoFinishResetPreset", "重置预设", () =>
        {
            // After Reset the inputs are rebuilt rather than updated. RenderParameters also clears
            // all invalid-input flags.
            editor.Reset();
            RenderParameters();
            SchedulePreview();
        }));
        parameterScroll = new() { Name = "PhotoFinishParametersScroll", Content = parameters, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        toolbar.Children.Add(Label("风格效果预览", 20));
        var pickPhotoButton = Action("PhotoFinishPickPhoto", "换成我的照片", async () => await PickPhotoAsync());
        previewCommands.Children.Add(pickPhotoButton);
        // Dropped or chosen files on the button or the preview area use only the first path.
        // Errors go to pickerError, and input is accepted only while the window is current and no
        // pick is pending.
        foreach (Control target in new Control[] { pickPhotoButton, comparison })
            FileInputBehavior.Attach(
                target,
                FileInputKind.Image,
                paths => PickPhotoAsync(paths[0]),
                message =>
                {
                    pickerError = message;
                    RefreshError();
                },
                () => IsCurrent && !picking,
                () => owns(),
                true, true);
        previewCommands.Children.Add(Action("PhotoFinishSystemSample", "使用系统示例", () =>
        {
            if (!IsCurrent) return;
            // Going back to the bundled sample also clears any earlier picker error, since that
            // photo is no longer in use.
            pickerError = null;
            RefreshError();
            previewSource = sampleSource;
            comparison.ResetView();
            SchedulePreview();
        }));
        zoom = new()
        {
            Name = "PhotoFinishZoom",
            ItemsSource = new[] { "适应窗口", "放大 150%", "放大 200%", "放大 300%", "原分辨率 100%" },
            SelectedIndex = 0,
            MinWidth = 125
        };
        AutomationProperties.SetName(zoom, "预览放大倍率");
        // Index 4 is native resolution, which needs a full-resolution render, so SetZoom is
        // skipped and the new preview runs with full set. Other indexes zoom the view first and
        // then render again.
        zoom.SelectionChanged += (_, _) =>
        {
            if (!IsCurrent) return;
            if (zoom.SelectedIndex != 4) comparison.SetZoom(ZoomValue);
            SchedulePreview();
        };
        previewCommands.Children.Add(zoom);
        previewCommands.Children.Add(Action("PhotoFinishResetView", "复位视图", () =>
        {
            if (!IsCurrent) return;
            comparison.ResetView();
            // When the zoom index has to change, its SelectionChanged handler schedules the
            // preview. Otherwise the preview is scheduled here, so each path asks for exactly one.
            if (zoom.SelectedIndex != 0) zoom.SelectedIndex = 0;
            else SchedulePreview();
        }));
        Grid.SetColumn(previewCommands, 1);
        toolbar.Children.Add(previewCommands);
        previewBody.Children.Add(toolbar);
        Grid status = new();
        status.Children.Add(Label("原图", 13));
        previewStatus.Name = "PhotoFinishPreviewStatus";
        previewStatus.HorizontalAlignment = HorizontalAlignment.Center;
        status.Children.Add(previewStatus);
        styleName.HorizontalAlignment = HorizontalAlignment.Right;
        status.Children.Add(styleName);
        Grid.SetRow(status, 1);
        previewBody.Children.Add(status);
        comparison.DoubleTapped += async (_, e) =>
        {
            e.Handled = true;
            // Opens only when a pair is on screen and no viewer is already open. Entry 0 is the
            // original file and entry 1 the processed one.
            if (!IsCurrent || displayedPreviewPaths.Length == 0 || OwnedWindows.OfType<ImagePreviewWindow>().Any()) return;
            var entries = displayedPreviewPaths.Select((path, index) => new ImagePreviewEntry(
                index == 0 ? "后期对比 · 原图" : "后期对比 · 效果", _ => Task.FromResult(path))).ToArray();
            await new ImagePreviewWindow(this, entries, 0, () => IsCurrent).ShowDialog(this);
        };
        Grid.SetRow(comparison, 2);
        previewBody.Children.Add(comparison);
        layout.Children.Add(parameterScroll);
        layout.Children.Add(previewBody);
        outerScroll = new() { Name = "PhotoFinishOuterScroll", Content = layout, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Grid.SetRow(outerScroll, 1); content.Children.Add(outerScroll);
        error.Name = "PhotoFinishError"; error.Foreground = Brush.Parse("#F3A0A0");
        Grid.SetRow(error, 2); content.Children.Add(error);
        Grid footer = new() { Name = "PhotoFinishFooter", ColumnDefinitions = new("*,Auto,Auto"), ColumnSpacing = 12, MinHeight = 40 };
        save = Action("PhotoFinishSave", "保存参数", async () => await SaveAsync());
        Grid.SetColumn(save, 1); footer.Children.Add(save);
        var cancel = Action("PhotoFinishCancel", "取消", async () => await CloseEditorAsync());
        Grid.SetColumn(cancel, 2); footer.Children.Add(cancel);
        Grid.SetRow(footer, 3); content.Children.Add(footer);
        Content = content;
        RenderParameters();
        SizeChanged += (_, _) => ResizeLayout();
        // The first preview waits for Opened, so the layout already has real bounds when rendering
        // starts.
        Opened += (_, _) => { ResizeLayout(); SchedulePreview(); };
        Closing += (_, e) =>
        {
            // Every close is cancelled until cleanup has finished. When the owner is closing,
            // closeOwner runs; otherwise the drain path runs, and it calls Close again once
            // allowClose is set.
            if (allowClose) return;
            e.Cancel = true;
            if (e.CloseReason == WindowCloseReason.OwnerWindowClosing) _ = closeOwner();
            else _ = CloseEditorAsync();
        };
    }

    private bool IsCurrent => !stopping && owns();
    /// <summary>
    /// Maps index 1 to 1.5, 2 to 2 and 3 to 3. Index 0 (fit) and index 4 (native, handled by
    /// SetPixelView) both fall back to 1.
    /// </summary>
    private double ZoomValue => zoom.SelectedIndex switch { 1 => 1.5, 2 => 2, 3 => 3, _ => 1 };

    private static TextBlock Label(string text, double size) => new() { Text = text, FontSize = size, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

    private static Button Action(string name, string label, Action action)
    {
        var button = new Button { Name = name, Content = label, MinHeight = 36 };
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Rebuilds one NumericUpDown per editor parameter. The first 11 go to the main grid and the
    /// rest to the collapsed advanced grid, two to a row. Old controls, the input map and all
    /// invalid flags are dropped, so stale closures no longer match the inputs dictionary.
    /// </summary>
    private void RenderParameters()
    {
        rendering = true;
        try
        {
            inputs.Clear();
            invalidInputErrors.Clear();
            mainParameters.Children.Clear(); advancedParameters.Children.Clear();
            mainParameters.RowDefinitions.Clear(); advancedParameters.RowDefinitions.Clear();
            // Set under the rendering guard, so the SelectionChanged handler does not rebuild
            // again in the middle of this rebuild.
            presets.SelectedItem = editor.SelectedPreset;
            for (int i = 0; i < editor.Parameters.Count; i++)
            {
                PhotoFinishParameter parameter = editor.Parameters[i];
                PhotoFinishRange range = parameter.Range;
                NumericUpDown input = new()
                {
                    Name = "PhotoFinishParameter" + range.Key, Minimum = (decimal)range.Minimum,
                    Maximum = (decimal)range.Maximum, Increment = (decimal)range.Step,
                    Value = (decimal)parameter.Value,
                    Text = parameter.Value.ToString("0.###", CultureInfo.CurrentCulture),
                    // Manual text validation must receive the exact invalid value.
                    ClipValueToMinMax = false,
                    FormatString = "0.###", ShowButtonSpinner = true, Padding = new Thickness(6, 4),
                    MinWidth = 120, HorizontalAlignment = HorizontalAlignment.Stretch,
                    ParsingNumberStyle = NumberStyles.Float
                };
                // Bound two-way to the parameter, so spinner steps reach the editor without going
                // through the text handlers.
                input[!NumericUpDown.ValueProperty] =
                    new Binding("Value") { Source = parameter, Mode = BindingMode.TwoWay };
                AutomationProperties.SetName(input, range.Label);
                inputs.Add(range.Key, input);
                // A counter per input, raised by pointer, text, key and paste events. The paste
                // handler compares it after its await to find out whether the user did anything
                // else meanwhile.
                long editSequence = 0;
                input.AddHandler(InputElement.PointerPressedEvent,
                    (_, _) => editSequence++, RoutingStrategies.Tunnel);
                input.AddHandler(InputElement.TextInputEvent, (_, args) =>
                {
                    editSequence++;
                    // Any typed character clears the stale flag, so the next check judges the new
                    // text only by parsing and range.
                    if (!string.IsNullOrEmpty(args.Text)) invalidInputErrors.Remove(range.Key);
                }, RoutingStrategies.Tunnel);
                input.AddHandler(TextBox.TextChangingEvent, (_, args) =>
                {
                    editSequence++;
                    if (args.Source is TextBox template)
                    {
                        // The flag is cleared only when the template text differs from the
                        // control's committed Text, meaning the user really changed it.
                        if (template.Text != input.Text) invalidInputErrors.Remove(range.Key);
                        if (rendering || !IsCurrent) return;
                        // Any hand edit detaches the editor from its preset, which the
                        // PropertyChanged mirror above shows as a cleared selection.
                        editor.SelectedPreset = null;
                        if (decimal.TryParse(template.Text, NumberStyles.Float,
                            CultureInfo.CurrentCulture, out decimal value) && value >= input.Minimum && value <= input.Maximum)
                        {
                            parameter.Value = (double)value;
                        }
                        else
                        {
                            // Out-of-range or unparsable text records a flag and cancels the
                            // running preview, but starts no new one. The last good result stays
                            // until the input is fixed.
                            invalidInputErrors[range.Key] = validationError = range.Label + "：请输入有效数字。";
                            RefreshError();
                            InvalidatePreview();
                        }
                    }
                }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
                input.AddHandler(TextBox.PastingFromClipboardEvent, async (_, args) =>
                {
                    // Native system paste; this is not custom keyboard combination handling.
                    long edit = editSequence + 1;
                    editSequence = edit;
                    if (args.Source is not TextBox textBox) return;
                    // Marked handled so the default paste does not also insert. The clipboard is
                    // read asynchronously and inserted here instead.
                    args.Handled = true;
                    if (rendering || !IsCurrent || textBox.IsReadOnly) return;
                    long request = revision;
                    string? before = textBox.Text;
                    int start = textBox.SelectionStart, end = textBox.SelectionEnd;
                    // Insert only if, after the clipboard await, nothing has moved. That means no
                    // further edit, same revision, and this input still registered and not
                    // replaced by a rebuild. The TextBox must still be in its template, with the
                    // same text and selection, and still writable.
                    bool CurrentTextBox() => IsCurrent && editSequence == edit && revision == request &&
                        inputs.TryGetValue(range.Key, out NumericUpDown? owner) && ReferenceEquals(owner, input) &&
                        input.GetVisualDescendants().OfType<TextBox>().Any(x => ReferenceEquals(x, textBox)) &&
                        textBox.Text == before && textBox.SelectionStart == start && textBox.SelectionEnd == end &&
                        !textBox.IsReadOnly;
                    try
                    {
                        string? text = Clipboard is { } clipboard
                            ? await clipboard.TryGetTextAsync() : null;
                        if (!CurrentTextBox() || string.IsNullOrWhiteSpace(text)) return;
                        // Replacing the selection fires the TextChanged observer. If a flag was
                        // already set, that observer returns early, so the lines below clear the
                        // flag and schedule a preview that parses the new text.
                        textBox.SelectedText = text;
                        // Route the ordinary paste outcome through the normal
                        // parsing, automatic-preset and preview-invalidation path.
                        if (textBox.Text != before || textBox.SelectionStart != start || textBox.SelectionEnd != end)
                        {
                            invalidInputErrors.Remove(range.Key);
                            validationError = null;
                            editor.SelectedPreset = null;
                            RefreshError();
                            SchedulePreview();
                        }
                    }
                    catch (Exception)
                    {
                        if (!CurrentTextBox()) return;
                        // A clipboard failure is shown only if the field is still in the state it
                        // had when the paste began. Otherwise the message could describe a field
                        // the user has already changed.
                        invalidInputErrors[range.Key] = validationError = range.Label + "：无法读取剪贴板，请重试或直接输入。";
                        RefreshError();
                    }
                }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
                input.AddHandler(InputElement.KeyDownEvent, (_, args) =>
                {
                    editSequence++;
                    // Arrow steps make the control write a new valid value itself, so an earlier
                    // invalid-text flag no longer applies.
                    if (args.Key is Key.Up or Key.Down) invalidInputErrors.Remove(range.Key);
                }, RoutingStrategies.Tunnel);
                input.AddHandler(InputElement.KeyDownEvent, (_, args) =>
                {
                    // Meta+V in the tunnel phase calls Paste on the inner TextBox. That raises the
                    // pasting event handled above, so both paths share one insertion routine.
                    if (args.Key != Key.V || !args.KeyModifiers.HasFlag(KeyModifiers.Meta) || !IsCurrent) return;
                    var textBox = input.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
                    if (textBox is null || textBox.IsReadOnly) return;
                    args.Handled = true;
                    textBox.Paste();
                }, RoutingStrategies.Tunnel);
                input.AddHandler(Button.ClickEvent, (_, _) =>
                    invalidInputErrors.Remove(range.Key), RoutingStrategies.Tunnel);
                input.PropertyChanged += (_, args) =>
                {
                    if (rendering || !IsCurrent ||
                        args.Property != NumericUpDown.TextProperty && args.Property != NumericUpDown.ValueProperty) return;
                    // Only Text changes that parse within range are written to the parameter.
                    // Either property change then schedules a preview, and ValidateInputs decides
                    // whether it actually runs.
                    if (args.Property == NumericUpDown.TextProperty && decimal.TryParse(input.Text,
                        NumberStyles.Float, CultureInfo.CurrentCulture, out decimal valid) &&
                        valid >= input.Minimum && valid <= input.Maximum) parameter.Value = (double)valid;
                    SchedulePreview();
                };
                // The inner TextBox is templated after the NumericUpDown
                // enters the visual tree. Handle validation directly on that
                // TextBox instead of relying only on input-event routing.
                bool templateTextObserved = false;
                // Can run more than once; the flag makes the subscription happen once. If the
                // template has not made its TextBox yet, it returns and waits for the posted
                // retry.
                void AttachTemplateTextObserver()
                {
                    if (templateTextObserved) return;
                    var textBox = input.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
                    if (textBox is null) return;
                    templateTextObserved = true;
                    textBox.TextChanged += (_, _) =>
                    {
                        if (rendering || !IsCurrent) return;
                        // While a flag stands, the observer does nothing. The edit events that
                        // clear flags run before the text changes.
                        if (invalidInputErrors.ContainsKey(range.Key)) return;
                        if (decimal.TryParse(textBox.Text, NumberStyles.Float,
                            CultureInfo.CurrentCulture, out decimal value) &&
                            value >= input.Minimum && value <= input.Maximum)
                        {
                            invalidInputErrors.Remove(range.Key);
                            validationError = null;
                            editor.SelectedPreset = null;
                            parameter.Value = (double)value;
                            RefreshError();
                            SchedulePreview();
                        }
                        else
                        {
                            invalidInputErrors[range.Key] = validationError = range.Label + "：请输入有效数字。";
                            RefreshError();
                            InvalidatePreview();
                        }
                    };
                }
                input.AttachedToVisualTree += (_, _) =>
                {
                    input.ApplyTemplate();
                    AttachTemplateTextObserver();
                    // Tried right after ApplyTemplate and again at Background priority, in case
                    // the inner TextBox appears only after the current layout pass.
                    Dispatcher.UIThread.Post(AttachTemplateTextObserver, DispatcherPriority.Background);
                };
                input.AddHandler(InputElement.KeyDownEvent, (_, args) =>
                {
                    if (args.Key is not (Key.PageUp or Key.PageDown) || !IsCurrent) return;
                    args.Handled = true;
                    // If the text cannot be read, the running preview is cancelled and the key
                    // press is used up without changing the value.
                    if (!TryRead(input, parameter, out decimal current)) { InvalidatePreview(); return; }
                    // Moves five steps and clamps to the range. Example: Step 0.5, value 3 and
                    // PageUp give 5.5, or Maximum if that is lower.
                    decimal next = Math.Clamp(current + (args.Key == Key.PageUp ? 5 : -5) * (decimal)range.Step, input.Minimum, input.Maximum);
                    // Both Value and Text are set, because with ClipValueToMinMax off the text
                    // path is the one the checks read.
                    input.Value = next; input.Text = next.ToString(CultureInfo.CurrentCulture);
                    SchedulePreview();
                }, RoutingStrategies.Tunnel);
                var cell = new StackPanel { Spacing = 4 };
                cell.Children.Add(Label(range.Label, 12)); cell.Children.Add(input);
                // j is the position inside the chosen grid, placed at row j/2 and column j%2.
                // Example: i = 13 gives j = 2, so advanced row 1, column 0.
                Grid target = i < 11 ? mainParameters : advancedParameters;
                int j = i < 11 ? i : i - 11;
                while (target.RowDefinitions.Count <= j / 2) target.RowDefinitions.Add(new(GridLength.Auto));
                Grid.SetColumn(cell, j % 2); Grid.SetRow(cell, j / 2); target.Children.Add(cell);
            }
        }
        finally { rendering = false; }
    }

    /// <summary>
    /// Reads the inner TextBox first, because it can hold typed text not yet committed to Value,
    /// and falls back to the control's Text. It can fail three ways: blank or unparsable text
    /// (value set to 0), out of range, or a stale invalid flag. Each failure sets validationError.
    /// </summary>
    private bool TryRead(NumericUpDown input, PhotoFinishParameter parameter,
        out decimal value)
    {
        string? text = input.GetVisualDescendants().OfType<TextBox>().FirstOrDefault()?.Text ?? input.Text;
        PhotoFinishRange range = parameter.Range;
        if (string.IsNullOrWhiteSpace(text) || !decimal.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
        {
            value = 0;
            invalidInputErrors[range.Key] = validationError = range.Label + "：请输入有效数字。";
            RefreshError();
            return false;
        }
        if (value < (decimal)range.Minimum || value > (decimal)range.Maximum)
        {
            invalidInputErrors[range.Key] = validationError = $"{range.Label}：请输入 {range.Minimum} 至 {range.Maximum} 之间的数值。";
            RefreshError();
            return false;
        }
        if (invalidInputErrors.TryGetValue(range.Key, out string? previousError))
        {
            // Even text that now parses is refused while the flag stands. The message adds a hint
            // to enter the value again or reset the preset.
            validationError = previousError + "请重新输入该参数，或重置预设。";
            RefreshError();
            return false;
        }
        return true;
    }

    /// <summary>
    /// All or nothing. Every input is read before any parameter is written, and the first failure
    /// returns with no parameter changed.
    /// </summary>
    private bool ValidateInputs(out PhotoFinishSettings? snapshot)
    {
        snapshot = null;
        List<(PhotoFinishParameter Parameter, decimal Value)> values = [];
        foreach (PhotoFinishParameter parameter in editor.Parameters)
        {
            if (!TryRead(inputs[parameter.Range.Key], parameter, out decimal value)) return false;
            values.Add((parameter, value));
        }
        // Writes back the parsed decimals, so the parameter values match the visible text exactly
        // before the snapshot is taken.
        foreach ((PhotoFinishParameter parameter, decimal value) in values) parameter.Value = (double)value;
        // Capture may still reject a combination of values with ArgumentException. That is
        // reported as a validation error, and no snapshot is returned.
        try { snapshot = editor.Capture(); validationError = null; RefreshError(); return true; }
        catch (ArgumentException ex) { validationError = "参数无效：" + ex.Message; RefreshError(); return false; }
    }

    /// <summary>
    /// A dropped file supplies the path and skips the picker dialog. A null path means the dialog
    /// was cancelled, and the current preview source is kept.
    /// </summary>
    private async Task PickPhotoAsync(string? suppliedPath = null)
    {
        if (!IsCurrent || picking) return;
        picking = true;
        pickerError = null;
        RefreshError();
        try
        {
            string?          path = suppliedPath ?? await pickPhoto();
            if (!IsCurrent || path is null) return;
            previewSource = path;
            comparison.ResetView();
            SchedulePreview();
        }
        catch (Exception ex)
        {
            if (IsCurrent)
            {
                pickerError = "选择照片失败：" + ex.Message;
                RefreshError();
            }
        }
        finally { picking = false; }
    }

    private async Task SaveAsync()
    {
        // Validation comes before the saving flag, so invalid input never disables the button.
        if (saving || !ValidateInputs(out PhotoFinishSettings? validated)) return;
        if (!IsCurrent) return;
        saving = true; save.IsEnabled = false; saveError = null; RefreshError();
        try
        {
            if (!IsCurrent) return;
            // The changes go onto a copy of the settings, and only that copy is handed to
            // SaveSettings.
            AppSettings settings = AppServices.CloneCurrentSettings();
            settings.PhotoFinish = validated;
            settings.CustomPhotoFinish = editor.CustomSnapshot();
            if (!IsCurrent) return;
            AppServices.SaveSettings(settings);
            // The cleanup path also guarantees that no late preview/picker work
            // can mutate or dispose this window after the saved boundary.
            await CloseEditorAsync();
        }
        catch (Exception ex)
        {
            if (IsCurrent)
            {
                saveError = "无法保存：" + ex.Message + "。请检查数据目录权限后重试。";
                RefreshError();
            }
        }
        finally
        {
            // The button is enabled again only if the window is still current; after a successful
            // save and close it stays disabled.
            saving = false;
            save.IsEnabled = IsCurrent;
        }
    }

    /// <summary>
    /// Fits the window layout to its current size. Below 1200 px wide, the preview commands move
    /// under the title and the centre status line is hidden. Below 760 px the two columns stack,
    /// with the preview on top at a fixed height and the parameters limited to 300 px.
    /// </summary>
    private void ResizeLayout()
    {
        double width = Bounds.Width, height = Math.Max(260, Bounds.Height - 214);
        layout.Width = Math.Max(320, width - 72); outerScroll.MaxHeight = height;
        toolbar.RowDefinitions.Clear();
        if (width < 1200)
        {
            toolbar.RowDefinitions.Add(new(GridLength.Auto));
            toolbar.RowDefinitions.Add(new(GridLength.Auto));
            Grid.SetRow(previewCommands, 1); Grid.SetColumn(previewCommands, 0); Grid.SetColumnSpan(previewCommands, 2);
            previewStatus.IsVisible = false;
        }
        else
        {
            Grid.SetRow(previewCommands, 0); Grid.SetColumn(previewCommands, 1); Grid.SetColumnSpan(previewCommands, 1);
            previewStatus.IsVisible = true;
        }
        layout.ColumnDefinitions.Clear(); layout.RowDefinitions.Clear();
        if (width >= 760)
        {
            layout.Height = height; previewBody.Height = double.NaN;
            parameterScroll.MaxHeight = height;
            // The parameter column is 28% of the width, clamped to 310–400. Example: width 1000
            // gives 280, raised to 310; width 1440 gives 403.2, cut to 400.
            layout.ColumnDefinitions.Add(new(new GridLength(Math.Clamp(width * .28, 310, 400))));
            layout.ColumnDefinitions.Add(new(GridLength.Star));
            layout.RowDefinitions.Add(new(GridLength.Star));
            Grid.SetColumn(parameterScroll, 0); Grid.SetRow(parameterScroll, 0);
            Grid.SetColumn(previewBody, 1); Grid.SetRow(previewBody, 0);
        }
        else
        {
            layout.Height = double.NaN; previewBody.Height = 480; parameterScroll.MaxHeight = 300;
            layout.ColumnDefinitions.Add(new(GridLength.Star));
            layout.RowDefinitions.Add(new(GridLength.Auto));
            layout.RowDefinitions.Add(new(GridLength.Auto));
            Grid.SetColumn(previewBody, 0); Grid.SetRow(previewBody, 0);
            Grid.SetColumn(parameterScroll, 0); Grid.SetRow(parameterScroll, 1);
        }
    }

    /// <summary>
    /// Raising the revision makes any running preview drop its result, even after rendering has
    /// finished. This method never starts a new preview.
    /// </summary>
    private void InvalidatePreview()
    {
        revision++;
        activePreview?.Cancel();
        previewStatus.Text = "请修正参数后预览";
    }

    private void SchedulePreview()
    {
        if (!IsCurrent) return;
        // Invalidation comes before validation, so an invalid edit still cancels the older preview
        // that is no longer correct.
        InvalidatePreview();
        if (!ValidateInputs(out PhotoFinishSettings? settings)) return;
        previewError = null; RefreshError();
        long request = revision;
        string source = previewSource;
        bool full = zoom.SelectedIndex == 4;
        CancellationTokenSource cancellation = new();
        activePreview = cancellation;
        previewCancellations.Add(cancellation);
        previewStatus.Text = "正在更新效果…";
        // Finished tasks are pruned, so the set holds only work that closing must wait for.
        previewWork.RemoveWhere(task => task.IsCompleted);
        previewWork.Add(PreviewAsync(settings!, source, full, request, cancellation));
    }

    /// <summary>
    /// The 250 ms delay smooths out rapid edits: each new edit cancels the one before it, so only
    /// the last edit in a burst renders. Files are named by revision, so a new render never
    /// overwrites the files on screen or in the viewer.
    /// </summary>
    private async Task PreviewAsync(PhotoFinishSettings settings, string source, bool full, long request,
        CancellationTokenSource cancellation)
    {
        Avalonia.Media.Imaging.Bitmap? before = null, after = null;
        try
        {
            await Task.Delay(250, cancellation.Token);
            await previewGate.WaitAsync(cancellation.Token);
            try
            {
                (Avalonia.Media.Imaging.Bitmap loadedBefore, Avalonia.Media.Imaging.Bitmap loadedAfter) =
                    await Task.Run(() =>
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    string beforePath = Path.Combine(previewDirectory, request + ".before.png");
                    string afterPath = Path.Combine(previewDirectory, request + ".after.png");
                    new PhotoFinishProcessor()
                        .PreviewPair(source, beforePath, afterPath, settings, full, cancellation.Token);
                    Avalonia.Media.Imaging.Bitmap? beforeBitmap = null;
                    try
                    {
                        cancellation.Token.ThrowIfCancellationRequested();
                        beforeBitmap = new Avalonia.Media.Imaging.Bitmap(beforePath);
                        return (beforeBitmap, new Avalonia.Media.Imaging.Bitmap(afterPath));
                    }
                    catch
                    {
                        beforeBitmap?.Dispose();
                        throw;
                    }
                }, cancellation.Token);
                before = loadedBefore; after = loadedAfter;
            }
            finally { previewGate.Release(); }
            // Checked again after the render, because the user may have edited, cancelled or
            // closed the window while it ran.
            if (!stillCurrent()) return;
            comparison.SetImages(before, after);
            // Ownership passes to the comparison control here. Nulling the locals keeps finally
            // from disposing bitmaps that are on screen.
            before = null; after = null;
            displayedPreviewPaths = new[] { Path.Combine(previewDirectory, request + ".before.png"), Path.Combine(previewDirectory, request + ".after.png") };
            if (full) comparison.SetPixelView();
            else comparison.SetZoom(ZoomValue);
            // The style label comes from the snapshot's preset id. Custom values, or an id that
            // matches no preset, show the custom label.
            styleName.Text = PhotoFinishPresets.All.FirstOrDefault(x => x.Id == settings.PresetId)?.Name ?? "自定义参数";
            previewStatus.Text = full ? "已更新 · 原分辨率" : "已更新 · 本地免费预览";
            previewError = null; RefreshError();
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            if (stillCurrent())
            {
                previewError = "预览失败：" + ex.Message + "。请选择有效照片或使用系统示例重试。";
                RefreshError(); previewStatus.Text = "预览不可用";
            }
        }
        finally
        {
            before?.Dispose(); after?.Dispose();
            previewCancellations.Remove(cancellation);
            // activePreview is cleared only if it still points to this source; a newer preview may
            // already have replaced it.
            if (ReferenceEquals(activePreview, cancellation)) activePreview = null;
            cancellation.Dispose();
        }
        bool stillCurrent() => IsCurrent && request == revision && !cancellation.IsCancellationRequested;
    }

    /// <summary>
    /// Used when the window loses its owner. Setting stopping makes IsCurrent false straight away,
    /// so every handler goes quiet before the close runs. It does nothing after close.
    /// </summary>
    internal void Revoke()
    {
        if (allowClose) return;
        stopping = true;
        revision++;
        foreach (CancellationTokenSource cancellation in previewCancellations.ToArray()) cancellation.Cancel();
        _ = CloseEditorAsync();
    }

    public Task<bool> CloseEditorAsync()
    {
        // Once closed this returns true at once; otherwise every caller shares the one cached
        // drain task.
        if (allowClose) return Task.FromResult(true);
        return closeWork ??= DrainAndCloseAsync();
    }

    private async Task<bool> DrainAndCloseAsync()
    {
        // The yield makes the drain run after the current event handler returns, not inside the
        // Closing event that started it.
        await Task.Yield();
        stopping = true;
        revision++;
        foreach (CancellationTokenSource cancellation in previewCancellations.ToArray()) cancellation.Cancel();
        try
        {
            // All preview tasks are awaited before files are deleted. PreviewAsync handles its own
            // exceptions, so any render still writing ends before the folder is removed.
            await Task.WhenAll(previewWork.ToArray());
            previewWork.RemoveWhere(task => task.IsCompleted);
            foreach (ImagePreviewWindow preview in OwnedWindows.OfType<ImagePreviewWindow>().ToArray()) preview.Close();
            displayedPreviewPaths = [];
            comparison.ClearImages();
            if (Directory.Exists(previewDirectory))
                Directory.Delete(previewDirectory, true);
            comparison.Dispose();
            allowClose = true;
            Close();
            return true;
        }
        catch (Exception ex)
        {
            cleanupError = "无法清理后期预览：" + ex.Message + "。请检查临时目录权限，再点取消重试。";
            RefreshError();
            // On failure stopping stays true, so the window stays inert. Clearing closeWork lets
            // the next Cancel click run the whole drain again.
            closeWork = null;
            return false;
        }
    }
}
