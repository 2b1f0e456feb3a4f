/*
 * Builds and runs the digital human workspace dialog: reference slots, body-proportion and
 * appearance inputs, a local figure preview, and the real head-and-shoulders and full-body
 * results. The constructor lays out the window, routes each input's change event to Changed or
 * Update, and opens the dialog through the owner's ModelDialog. Every button goes through Cmd,
 * which ignores clicks once the panel is no longer Active and shows failures in the status line.
 * Save and SaveHead store the current job through the portrait client and then run the caller's
 * saved callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using AIVideoStudio.Core.Services;
using System.Net.Http;
namespace AIVideoStudio.Mac
{
    public sealed partial class MainWindow : Window
    {
        private sealed partial class DigitalHumanPanel
        {
            private readonly MainWindow owner;
            /// <summary>
            /// Predicate supplied by the caller; Active requires it to return true.
            /// </summary>
            private readonly Func<bool> owns;
            private readonly CloudModelLibraryClient library;
            private readonly CloudModelPortraitClient client;
            private readonly Action<ModelPortraitJob> observe;
            private readonly Func<Task> saved;
            /// <summary>
            /// Captured once at construction. Active compares it with the current ModelSession, so
            /// the panel goes inactive as soon as that value changes.
            /// </summary>
            private readonly string session = ModelSession;
            /// <summary>
            /// Linked to the parent token in the constructor, so cancelling the parent also cancels
            /// this source. Its token is passed to every client call here.
            /// </summary>
            private readonly CancellationTokenSource lifetime;
            private readonly Window window;
            /// <summary>
            /// Controls gathered in the constructor, plus the two buttons that Cmd adds by id.
            /// </summary>
            private readonly List<Control> inputs = new();
            private readonly Dictionary<string, Source> sources = new();
            private readonly Dictionary<string, SourceSlot> slots = new();
            private readonly Dictionary<string, Slider> sliders = new();
            private readonly TextBlock status = Text("正在恢复原制作记录…"), quoteText = Text("正在获取制作报价…");
            private readonly TextBlock measurements = Text("", 12, "#ADB4C7");
            private readonly ContentControl figure = new() { Name = "DigitalHumanFigure" };
            private readonly ContentControl head = new() { Name = "DigitalHumanHeadResult" }, body = new() { Name = "DigitalHumanBodyResult" };
            /// <summary>
            /// Choices selects index 0, so the first pair in each list is the initial value.
            /// </summary>
            private readonly ComboBox gender = Choices("DigitalHumanGender", ("FEMALE", "女"), ("MALE", "男")), scope = Choices("DigitalHumanScope", ("full", "完整数字人"), ("head", "仅制作头肩六视图"), ("body", "仅制作全身三视图")), identity = Choices("DigitalHumanIdentity", ("new", "生成新五官"), ("preserve", "保留参考五官")), preset = Choices("DigitalHumanBodyPreset", ("natural", "自然身形"), ("slender", "修长身形"), ("athletic", "健朗身形"), ("fuller", "丰盈身形"), ("pear", "梨型身形"), ("custom", "自定义身形")), makeup = Choices("DigitalHumanMakeup", ("natural", "自然妆容"), ("preserve", "保留参考妆容"), ("office", "通勤妆容"), ("retro", "复古妆容"), ("editorial", "时尚妆容")), hairstyle = Choices("DigitalHumanHairstyle", ("preserve", "保留参考发型"), ("long", "长发"), ("short", "短发"), ("bun", "盘发"), ("ponytail", "马尾"), ("wavy", "卷发")), hairColor = Choices("DigitalHumanHairColor", ("preserve", "保留参考发色"), ("black", "黑色"), ("brown", "棕色"), ("copper", "铜色"));
            /// <summary>
            /// Target height in centimetres, limited to 140–210 and starting at 172.
            /// </summary>
            private readonly NumericUpDown height = new() { Name = "DigitalHumanHeight", Minimum = 140, Maximum = 210, Increment = 1, Value = 172 };
            private readonly TextBox name = new() { Name = "DigitalHumanName", MaxLength = 100, Watermark = "保存时填写数字人名字" }, notes = new() { Name = "DigitalHumanNotes", MaxLength = 1000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80, Watermark = "补充外观、妆容与发型说明（可选）" };
            private readonly CheckBox authorized = new() { Name = "DigitalHumanAuthorized", Content = "我确认拥有参考肖像的使用授权" };
            private readonly CheckBox oneGo = new() { Name = "DigitalHumanOneGo", Content = "新制作：一次完成全身 · 共200分，头肩成功后自动继续", IsChecked = true };
            private readonly Button generate, continueBody, save, saveHead, refresh, reloadQuote, restore, close;
            private ModelPortraitJob? job;
            private LibraryModel? sourceModel, editTarget, generatedEditTarget;
            private string? generatedScope = "full", headPath, bodyPath;
            /// <summary>
            /// A fresh GUID in "N" form (32 hex digits, no hyphens) gives each panel instance its
            /// own temp subfolder.
            /// </summary>
            private readonly string previewFolder = Path.Combine(Path.GetTempPath(), "aivideo-digital-preview", Guid.NewGuid().ToString("N"));
            /// <summary>
            /// While applying is true, the gender and preset handlers skip ResetBody and
            /// ApplyPreset, so values set by code are not overwritten.
            /// </summary>
            private bool stopped, applying, headSaved;
            /// <summary>
            /// Saves the generated result either as an update to an existing model or as a new
            /// library model. The saved callback runs only after one of those paths succeeds.
            /// </summary>
            private async Task Save()
            {
                await Busy(async () =>
                {
                    // Refuses to save if the parameters or references no longer match what
                    // produced the result.
                    if (!MatchesGenerated()) throw new InvalidOperationException("参数或参考已变化，请先恢复已生成方案后保存。");
                    var target = generatedEditTarget;
                    // A non-null generatedEditTarget means the generation was made for an existing
                    // model, so that record is replaced instead of a new one being created.
                    if (target != null)
                    {
                        // If the user declines, the method returns before any client call and
                        // before the saved callback.
                        if (!await Confirm("用新制作的完整数字人更新“" + target.Name + "”，会替换当前模特记录；不额外收费。", null)) return;
                        // CheckCurrent is repeated after each await, before any field is written.
                        CheckCurrent();
                        var updated = await client.ReplaceModelAsync(target.ModelId, name.Text?.Trim() ?? "", lifetime.Token);
                        CheckCurrent();
                        editTarget = generatedEditTarget = updated;
                        if (job != null)
                        {
                            // The with expression builds a new job record marked saved and
                            // carrying the returned name, and observe is told about it.
                            job = job with { Saved = true, Name = updated.Name };
                            observe(job);
                        }
                        status.Text = "当前数字人已更新。";
                    }
                    else
                    {
                        // The new-model path reads job!.Gender, so it needs a job to exist at this
                        // point.
                        var created = await client.SaveAsync(library, name.Text?.Trim() ?? "", job!.Gender, lifetime.Token);
                        CheckCurrent();
                        await Adopt(created);
                    }
                    await saved();
                    CheckCurrent();
                });
            }
            /// <summary>
            /// Saves only the head-and-shoulders result under the typed name. The full job is left
            /// as it is; only headSaved and the status line change.
            /// </summary>
            private async Task SaveHead()
            {
                await Busy(async () =>
                {
                    await client.SaveHeadOnlyAsync(name.Text?.Trim() ?? "", job!.Gender, lifetime.Token);
                    CheckCurrent();
                    headSaved = true;
                    status.Text = "头肩数字人已保存，原完整任务仍保留。";
                    await saved();
                    CheckCurrent();
                });
            }
            /// <summary>
            /// A null path does nothing. Otherwise it opens a one-entry preview whose condition is
            /// Active, so the preview depends on this panel staying live.
            /// </summary>
            private Task OpenResult(string? path) => path == null
                ? Task.CompletedTask
                : owner.ShowImagePreviewAsync([new ImagePreviewEntry("数字人原图", _ => Task.FromResult(path))], 0, () => Active, null);
            /// <summary>
            /// False once Stop has run, the lifetime token is cancelled, the owner predicate fails,
            /// or ModelSession differs from the value captured at construction.
            /// </summary>
            private bool Active => !stopped && !lifetime.IsCancellationRequested && owns() && session == ModelSession;
            /// <summary>
            /// Creates the buttons and layout, opens the window, wires input events, and finishes
            /// with one Changed and one Update call to set the initial state.
            /// </summary>
            internal DigitalHumanPanel(MainWindow owner, Func<bool> owns, CloudModelLibraryClient library, CancellationToken parent, Action<ModelPortraitJob> observe, Func<Task> saved, LibraryModel? source = null)
            {
                this.owner = owner; this.owns = owns; this.library = library; this.observe = observe; this.saved = saved; sourceModel = source; client = owner.PortraitClient(); lifetime = CancellationTokenSource.CreateLinkedTokenSource(parent);
                status.Name = "DigitalHumanStatus"; quoteText.Name = "DigitalHumanQuote";
                generate = Cmd("DigitalHumanGenerate", "制作完整数字人", Generate); generate.Classes.Add("primary");
                continueBody = Cmd("DigitalHumanContinueBody", "继续全身 · 150分", ContinueBody);
                save = Cmd("DigitalHumanSave", "保存新数字人 · 不收费", Save);
                saveHead = Cmd("DigitalHumanSaveHead", "保存头肩 · 不收费", SaveHead);
                refresh = Cmd("DigitalHumanRefresh", "查询原任务 · 不收费", Refresh);
                reloadQuote = Cmd("DigitalHumanQuoteRefresh", "重新获取报价", () => Busy(LoadQuote));
                restore = Cmd("DigitalHumanRestore", "恢复已生成参数", RestoreGenerated);
                // Both this button and the window's Closed event call Stop.
                close = Cmd("DigitalHumanClose", "返回模特库", () => { Stop(); return Task.CompletedTask; });
                var referencesHeader = Text("更多参考 · 身体、妆容、发型", 12); referencesHeader.MaxWidth = 140;
                var references = new Expander { Header = referencesHeader, IsExpanded = false, Content = Column(Reference("body", "身体参考"), Reference("makeup", "妆容参考"), Reference("hair", "发型参考")) };
                var sourcePanel = Column(Text("参考素材", 18), Text("可选。头部照片决定身份；身体、妆容与发型只提供各自参考。", 12, "#ADB4C7"), Reference("face", "头部照片"), Cmd("DigitalHumanChooseModel", "从模特库选择人物", ChooseModel), references, Reference("head", "已有头肩六视图 · 仅做全身时使用"));
                var shape = Column(Text("身体比例", 18), Field("性别", gender), Field("目标身高（cm）", height), Field("身形预设", preset), Adjustment("shoulder", "肩宽", -10, 10, 0), Adjustment("bust", "胸围", -10, 10, 0), Adjustment("waist", "腰围", -10, 10, 0), Adjustment("hip", "臀围", -10, 10, 0), Adjustment("leg", "腿长（内缝）", -10, 10, 0), Adjustment("head", "头身比例", 90, 110, 100), measurements, Cmd("DigitalHumanResetBody", "恢复标准比例 · 不收费", () => { ResetBody(); return Task.CompletedTask; }), Text("本地人台是比例参考，胸围用于生成说明；实际身形请在结果中核对。", 12, "#ADB4C7"));
                var appearance = Column(Text("身份与妆发", 18), Field("脸部身份", identity), Field("妆容方向", makeup), Adjustment("intensity", "妆容浓度", 0, 100, 40), Field("发型", hairstyle), Field("发色", hairColor), notes, Text("请确保上传照片为本人照片，或已获得照片中人物的肖像使用授权。", 12, "#ADB4C7"), authorized);
                var results = Column(Text("真实生成结果", 18), Text("头肩六视图与全身三视图分别展示。预览示意不作为生成结果。", 12, "#ADB4C7"), Text("头肩六视图", 14), head, Text("全身三视图", 14), body, Cmd("DigitalHumanReloadResults", "重新加载原图 · 不收费", () => Busy(LoadResults)), Cmd("DigitalHumanOpenHead", "放大头肩原图", () => OpenResult(headPath)), Cmd("DigitalHumanOpenBody", "放大全身原图", () => OpenResult(bodyPath)), restore);
                var sourceScroll = Scroll(Card(sourcePanel));
                var stageScroll = Scroll(Column(Card(Column(Text("体型示意 · 本地预览", 18), figure)), Card(results)));
                var inspectorScroll = Scroll(Column(Card(shape), Card(appearance)));
                // Wide layout: sources in a 230px column, stage in the flexible middle, inspector
                // in a 340px column.
                var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("230,*,340"), ColumnSpacing = 18, RowSpacing = 18 };
                columns.Children.Add(sourceScroll);
                Grid.SetColumn(stageScroll, 1); columns.Children.Add(stageScroll);
                Grid.SetColumn(inspectorScroll, 2); columns.Children.Add(inspectorScroll);
                var narrowScroll = Scroll(columns);
                narrowScroll.Name = "DigitalHumanWorkspaceScroll";
                var bodyHost = new ContentControl { Content = narrowScroll, Margin = new Thickness(20, 0) };
                // Starts as null so the first SizeChanged always arranges the layout.
                bool? arrangedNarrow = null;
                bodyHost.SizeChanged += (_, _) =>
                {
                    // The switch point is 1000px: a width of 999 gives one stacked column, and
                    // 1000 gives three columns.
                    bool narrow = bodyHost.Bounds.Width < 1000;
                    if (arrangedNarrow == narrow) return;
                    arrangedNarrow = narrow;
                    // A control can have only one parent, so columns is detached from its current
                    // host before it is attached to the other one. In narrow mode the whole grid
                    // scrolls inside narrowScroll; in wide mode each column keeps its own scroll.
                    if (narrow) { bodyHost.Content = null; narrowScroll.Content = columns; bodyHost.Content = narrowScroll; }
                    else { narrowScroll.Content = null; bodyHost.Content = columns; }
                    // Narrow mode stacks the three parts in one column: stage in row 0, sources in
                    // row 1, inspector in row 2.
                    columns.ColumnDefinitions = new ColumnDefinitions(narrow ? "*" : "230,*,340");
                    columns.RowDefinitions = new RowDefinitions(narrow ? "Auto,Auto,Auto" : "*");
                    Grid.SetColumn(stageScroll, narrow ? 0 : 1); Grid.SetRow(stageScroll, 0);
                    Grid.SetColumn(sourceScroll, 0); Grid.SetRow(sourceScroll, narrow ? 1 : 0);
                    Grid.SetColumn(inspectorScroll, narrow ? 0 : 2); Grid.SetRow(inspectorScroll, narrow ? 2 : 0);
                };
                var actions = new WrapPanel { ItemSpacing = 8, LineSpacing = 8, Children = { generate, continueBody, saveHead, save, refresh, reloadQuote, close } };
                quoteText.MaxHeight = 44; quoteText.TextTrimming = TextTrimming.CharacterEllipsis;
                // Long status messages scroll within a 72px area instead of pushing the footer
                // taller.
                var message = Scroll(status); message.MaxHeight = 72;
                var footer = Column(quoteText, oneGo, actions, message); footer.Margin = new Thickness(20, 12);
                var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
                var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,270"), ColumnSpacing = 18 };
                header.Children.Add(Column(Text("数字人工作区", 25), name));
                var sectionChoice = Field("制作范围", scope); sectionChoice.VerticalAlignment = VerticalAlignment.Bottom; Grid.SetColumn(sectionChoice, 1); header.Children.Add(sectionChoice);
                grid.Children.Add(new Border { Padding = new Thickness(20, 16), Child = header });
                Grid.SetRow(bodyHost, 1); grid.Children.Add(bodyHost);
                Grid.SetRow(footer, 2); grid.Children.Add(footer);
                // Opens at 1120×850 and cannot shrink below 760×640, so the narrow layout appears
                // only when the body area drops under 1000px.
                window = owner.ModelDialog("数字人工作区", grid, 1120, 850); window.Name = "DigitalHumanStudio"; window.MinWidth = 760; window.MinHeight = 640;
                window.Closed += (_, _) => Stop();
                inputs.AddRange(new Control[] { gender, scope, identity, preset, makeup, hairstyle, hairColor, height, notes, authorized, oneGo });
                // These selections feed Changed, which the height and notes handlers also call.
                foreach (var choice in new[] { identity, makeup, hairstyle, hairColor, scope }) choice.SelectionChanged += (_, _) => Changed();
                // Changing gender resets the body proportions, unless the change was made by code
                // while applying is set.
                gender.SelectionChanged += (_, _) => { if (!applying) ResetBody(); };
                preset.SelectionChanged += (_, _) => { if (!applying) ApplyPreset(); };
                height.ValueChanged += (_, _) => Changed();
                notes.TextChanged += (_, _) => Changed();
                // Authorization, one-go mode and name call only Update, not Changed, so editing
                // them does not count as a parameter change.
                authorized.IsCheckedChanged += (_, _) => Update();
                oneGo.IsCheckedChanged += (_, _) => Update();
                name.TextChanged += (_, _) => Update();
                Changed();
                Update();
            }
            /// <summary>
            /// Wraps each key/label pair in a Choice, selects the first item, and stretches the box
            /// to its column width.
            /// </summary>
            private static ComboBox Choices(string id, params (string Key, string Label)[] values) => new() { Name = id, ItemsSource = values.Select(x => new Choice(x.Key, x.Label)).ToArray(), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
            /// <summary>
            /// Returns the selected key. It relies on a selection existing, which Choices ensures
            /// by setting index 0.
            /// </summary>
            private static string Value(ComboBox choice) => ((Choice)choice.SelectedItem!).Key;
            /// <summary>
            /// An unknown key falls back to the first item; for example, Select(hairColor,
            /// "blonde") selects "preserve".
            /// </summary>
            private static void Select(ComboBox choice, string key) => choice.SelectedItem = ((IEnumerable<Choice>)choice.ItemsSource!).FirstOrDefault(x => x.Key == key) ?? ((IEnumerable<Choice>)choice.ItemsSource!).First();
            private static Control Field(string label, Control control) => Column(Text(label, 12, "#ADB4C7"), control);
            private static Border Card(Control content) => new() { Padding = new Thickness(18), CornerRadius = new CornerRadius(12), Background = Brush.Parse("#252936"), Child = content };
            /// <summary>
            /// Wraps an async action in a named button. Clicks on an inactive panel or a disabled
            /// button are ignored.
            /// </summary>
            private Button Cmd(string id, string label, Func<Task> action)
            {
                var button = new Button { Name = id, Content = label, Padding = new Thickness(12, 9) };
                // Only these two buttons are added to inputs, together with the form controls.
                if (id is "DigitalHumanChooseModel" or "DigitalHumanResetBody") inputs.Add(button);
                button.Click += async (_, _) =>
                {
                    if (!Active || !button.IsEnabled) return;
                    // Cancellation is silently ignored. Other errors go to the status line,
                    // followed by Update, but only if the panel is still Active.
                    try { await action(); }
                    catch (OperationCanceledException) { }
                    catch (Exception ex) { if (Active) { status.Text = ex.Message; Update(); } }
                };
                return button;
            }
        }
    }
}
