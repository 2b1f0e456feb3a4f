/*
 * Private-template management and the detail-image style dialog for the product detail view, plus
 * two value types for size and color drafts. Each dialog builds its controls in code and wires
 * local handlers that capture shared locals (the selected list index, the working logo path, a
 * cancellation token and a closed flag). Each one then awaits ShowDialog against the owner window.
 * The template dialogs write through PrivateDetailTemplateStore and reread the outer template
 * list. The style dialog keeps its edits local until Save, then hands a
 * DetailProductionMediaSettings to DetailBrandSettingsSync and deletes its temp folder.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using AIVideoStudio.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class DetailProductionView
    {
        /// <summary>
        /// A size value with its named measurements. Equality compares Value and the measurement
        /// entries regardless of order, so {"chest":"50","waist":"40"} equals the same pairs
        /// inserted in reverse.
        /// </summary>
        private sealed class SizeDraft : IEquatable<SizeDraft>
        {
            public string Value { get; }
            /// <summary>
            /// Held by reference: the caller's dictionary is stored, not copied, so later changes
            /// to it also change this draft's equality.
            /// </summary>
            public Dictionary<string, string> Measurements { get; }

            public SizeDraft(string value, Dictionary<string, string> measurements)
            {
                Value = value;
                Measurements = measurements;
            }

            /// <summary>
            /// The counts must match first. Without that check, a dictionary whose entries are a
            /// subset of the other's would pass the All test, for example {"a":"1"} against
            /// {"a":"1","b":"2"}.
            /// </summary>
            public bool Equals(SizeDraft? other) =>
                other is not null
                && Value == other.Value
                && Measurements.Count == other.Measurements.Count
                && Measurements.All(x => other.Measurements.TryGetValue(x.Key, out var value) && value == x.Value);

            public override bool Equals(object? obj) => Equals(obj as SizeDraft);
            /// <summary>
            /// Only Value is hashed. This stays consistent with Equals because equal drafts always
            /// share Value; drafts that differ only in measurements collide in the same bucket.
            /// </summary>
            public override int GetHashCode() => Value.GetHashCode();
        }

        /// <summary>
        /// A color entry with its category index and a flag for a newly created category; all three
        /// fields take part in equality and hashing.
        /// </summary>
        private sealed class ColorDraft : IEquatable<ColorDraft>
        {
            public string Name { get; }
            public int Category { get; }
            public bool NewCategory { get; }

            public ColorDraft(string name, int category, bool newCategory)
            {
                Name = name;
                Category = category;
                NewCategory = newCategory;
            }

            public bool Equals(ColorDraft? other) =>
                other is not null
                && Name == other.Name
                && Category == other.Category
                && NewCategory == other.NewCategory;

            public override bool Equals(object? obj) => Equals(obj as ColorDraft);
            public override int GetHashCode() => HashCode.Combine(Name, Category, NewCategory);
        }

        /// <summary>
        /// Lists the private templates beside an editor for creating, deleting and applying them.
        /// Create and delete reload the outer list through Refresh and then replace ItemsSource so
        /// the displayed rows match the reloaded data again.
        /// </summary>
        private async Task ManageTemplates()
        {
            var panel = new Panel();
            var editor = new StackPanel { Spacing = 8 };
            // The items are a snapshot rebuilt whenever privateTemplates changes; the index lookups
            // in the handlers assume this list and privateTemplates still line up.
            var list = new ListBox { Width = 220, ItemsSource = privateTemplates.Select(item => "我的模板 · " + item.Name).ToList() };
            var name = new TextBox { Watermark = "模板名称", Text = "自定义模板" };
            var brand = new TextBox { Watermark = "品牌页脚文案" };
            var statusText = Text("", 12, "#9FA8BF", TextWrapping.Wrap);
            Window? window = null;

            // Assigns the selected template to every product row whose checkbox is ticked, then
            // persists the session and re-renders. Unticked rows keep their current template.
            void Apply(object? _, Avalonia.Interactivity.RoutedEventArgs __)
            {
                // Guards against no selection (-1) and against an index left over from a list that
                // has since shrunk.
                if (list.SelectedIndex < 0 || list.SelectedIndex >= privateTemplates.Count) return;
                var template = privateTemplates[list.SelectedIndex];
                foreach (var row in products.Where(row => row.Selected.IsChecked == true)) row.TemplateId = template.Id;
                SaveSession(); Render();
                statusText.Text = "已应用：" + template.Name;
            }

            // async void because it is an event handler. Any store or refresh exception is shown
            // in the status line rather than escaping onto the UI thread.
            async void DeleteAsync(object? _, Avalonia.Interactivity.RoutedEventArgs __)
            {
                if (list.SelectedIndex < 0 || list.SelectedIndex >= privateTemplates.Count) return;
                // The user can cancel at the confirmation prompt, in which case nothing is
                // deleted.
                if (!await owner.Confirm("删除私有模板", "只删除本账号的模板副本，不影响内置模板。")) return;
                try
                {
                    PrivateDetailTemplateStore.Delete(scope, privateTemplates[list.SelectedIndex]);
                    await Refresh();
                    list.ItemsSource = privateTemplates.Select(item => "我的模板 · " + item.Name).ToList();
                    statusText.Text = "模板已删除。";
                }
                catch (Exception ex) { statusText.Text = ex.Message; }
            }

            async void CreateAsync(object? _, Avalonia.Interactivity.RoutedEventArgs __)
            {
                try
                {
                    // The new template is always copied from the fixed built-in base id; empty
                    // name or footer fields are passed as empty strings, not null.
                    var created = PrivateDetailTemplateStore.CreateFromBase(scope, SignedInEmail, ResolveTemplate("hu-original-v1"), name.Text ?? "", brand.Text ?? "");
                    await Refresh();
                    list.ItemsSource = privateTemplates.Select(item => "我的模板 · " + item.Name).ToList();
                    statusText.Text = "已创建：" + created.Name;
                }
                catch (Exception ex) { statusText.Text = ex.Message; }
            }

            var use = PrimaryButton("导入后使用新模板");
            use.Click += Apply;
            var create = StrokeButton("复制为私有模板");
            create.Click += CreateAsync;
            var delete = StrokeButton("删除私有模板");
            delete.Click += DeleteAsync;
            var done = StrokeButton("关闭");
            // window is assigned only after the handlers are wired, so the null-conditional covers
            // a click arriving before assignment.
            done.Click += (_, _) => window?.Close();
            editor.Children.Add(Text("林先生风格模板", 20, "#F2F2F2", FontWeight.SemiBold));
            editor.Children.Add(Text("内置模板固定只读；复制后会生成可编辑的私有模板，改动不影响原始样式。", 12, "#9FA8BF"));
            editor.Children.Add(new Grid { Height = 1, Background = ForegroundBrush("#343842") });
            editor.Children.Add(name);
            editor.Children.Add(brand);
            editor.Children.Add(create);
            editor.Children.Add(delete);
            editor.Children.Add(statusText);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(use);
            row.Children.Add(done);
            editor.Children.Add(row);
            panel.Children.Add(new Border { Padding = new Thickness(22), Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { list, editor } } });
            window = new Window { Title = "详情模板", Width = 620, Height = 340, Background = HuD04Brush(), CanResize = false, Content = panel };
            WindowChrome.StyleDialog(window);
            await window.ShowDialog(owner);
        }

        /// <summary>
        /// Returns the new template's id, or null when the dialog is cancelled or closed without
        /// creating one.
        /// </summary>
        private async Task<string?> CreateTemplate()
        {
            var panel = new StackPanel { Spacing = 8 };
            var title = new TextBox { Watermark = "模板名称", Text = "自定义模板" };
            var brand = new TextBox { Watermark = "品牌页脚文案" };
            var create = PrimaryButton("创建并选择模板");
            var cancel = StrokeButton("取消");
            panel.Children.Add(Text("新建私有模板", 20, "#F2F2F2", FontWeight.SemiBold));
            panel.Children.Add(Text("新模板从林先生原始样式复制。生成前可继续复制、修改模板，并保存或让 AI 推荐。", 12, "#9FA8BF"));
            panel.Children.Add(new Grid { Height = 1, Background = ForegroundBrush("#343842") });
            panel.Children.Add(title); panel.Children.Add(brand);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(create); row.Children.Add(cancel); panel.Children.Add(row);
            var dialog = new Window { Title = "新建详情模板", Width = 360, Height = 340, Background = HuD04Brush(), CanResize = false, Content = panel };
            WindowChrome.StyleDialog(dialog);
            string? id = null;
            // On failure the error goes to the outer view's status text, not into this dialog, and
            // the dialog stays open so the user can retry.
            create.Click += (_, _) => { try { var template = PrivateDetailTemplateStore.CreateFromBase(scope, SignedInEmail, ResolveTemplate("hu-original-v1"), title.Text ?? "", brand.Text ?? ""); id = template.Id; dialog.Close(); } catch (Exception ex) { status.Text = ex.Message; } };
            cancel.Click += (_, _) => dialog.Close();
            await dialog.ShowDialog(owner);
            return id;
        }

        /// <summary>
        /// Edits the main-image logo position, size, background color, aspect mode and brand footer
        /// against a live preview. Nothing is persisted unless Save closes the dialog with true.
        /// </summary>
        private async Task DetailMediaSettings()
        {
            var panel = new Panel();
            var form = new StackPanel { Spacing = 10 };
            var pick = StrokeButton("吸色")!;
            var upload = StrokeButton("选择 Logo")!;
            // X and Y are fractions of the preview (0 to 1, so 0.5 is centred); height is the logo
            // height, from 24 to 140.
            var x = new Slider { Minimum = 0, Maximum = 1, Value = .5, Width = 220 };
            var y = new Slider { Minimum = 0, Maximum = 1, Value = .5, Width = 220 };
            var height = new Slider { Minimum = 24, Maximum = 140, Value = 79, Width = 220 };
            var background = new TextBox { Text = "#EEEEEC", Width = 92 };
            var ratio = new ComboBox { Width = 160, ItemsSource = new[] { "固定 5:4", "原图比例" }, SelectedIndex = 0 };
            var footer = new TextBox { Watermark = "低优先级品牌页脚文案", Width = 260, Text = "" };
            var message = Text("拖动或左右点击预览图调整位置。未主动吸色时优先按浅色纸张扫描。", 12, "#9FA8BF", TextWrapping.Wrap);
            var error = Text("", 12, "#EF5350", TextWrapping.Wrap);
            // A per-dialog temp folder named with a fresh GUID receives the processed logo PNGs.
            // It is removed at the end whether or not the style was saved.
            var temporary = Path.Combine(Path.GetTempPath(), "aivideo-detail-logo-mac-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporary);
            string? logoPath = product?.MainLogoPath?.Value;
            footer.Text = product?.BrandFooter?.Value ?? "";
            var preview = new DetailMainPreview { BaseImagePath = product == null ? null : firstImage(product, "主图"), LogoPath = logoPath, LogoX = x.Value, LogoY = y.Value, LogoHeight = height.Value, Background = background.Text, SquareMain = true, Width = 306, Height = 256 };
            long version = 0;
            using var token = new CancellationTokenSource();
            Task? processing = null;
            bool closed = false;
            // Called after each await in the upload handler. It throws OperationCanceledException
            // once the dialog has closed, so a late result cannot overwrite logoPath after the
            // settings were already taken.
            void Check() { this.Check(version, token.Token); if (closed) throw new OperationCanceledException(); }
            // The height is rounded before reaching the preview, for example 78.6 becomes 79. A
            // ratio index of 0 selects the fixed 5:4 mode and 1 selects the original proportions.
            void Update() => preview.Set(logoPath, x.Value, y.Value, (int)Math.Round(height.Value), background.Text, ratio.SelectedIndex == 0);
            x.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty) Update(); };
            y.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty) Update(); };
            height.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty) Update(); };
            background.TextChanged += (_, _) => Update();
            ratio.SelectionChanged += (_, _) => Update();
            // Dragging in the preview writes back into the sliders, so the saved X and Y always
            // come from the sliders.
            preview.LogoMoved += (left, top) => { x.Value = left; y.Value = top; Update(); };
            preview.ColorPicked += color => { background.Text = color; preview.Picking = false; pick.Content = "吸色"; };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
            // The last entry has no swatch color. It shows a "#" label on a transparent button and
            // puts a bare "#" into the background box for the user to complete.
            var presetBackgrounds = new[] { ("#FFFFFF", "#FFFFFF"), ("#EEEEEC", "#EEEEEC"), ("#F7F2EA", "#F7F2EA"), ("#000000", "#000000"), ("#", null) };
            foreach (var preset in presetBackgrounds)
            {
                var button = new Button { Width = 20, Height = 20, Padding = new Thickness(0), CornerRadius = new CornerRadius(0), BorderThickness = new Thickness(.5), Cursor = new Cursor(StandardCursorType.Hand), Content = preset.Item2 == null ? Text("#", 10, "#646C7F") : null, Background = preset.Item2 == null ? Brushes.Transparent : ForegroundBrush(preset.Item2), BorderBrush = ForegroundBrush("#646C7F") };
                // Copied into a loop-local variable so each click handler keeps its own color.
                var color = preset.Item1;
                button.Click += (_, _) => { background.Text = color; preview.Picking = false; pick.Content = "吸色"; };
                row.Children.Add(button);
            }
            row.Children.Add(pick);
            pick.Click += (_, _) => { preview.Picking = !preview.Picking; pick.Content = preview.Picking ? "点击预览取色" : "吸色"; };
            upload.Click += async (_, _) =>
            {
                // Disabling the button marks processing as in flight. Save checks this flag and
                // refuses while it is false.
                upload.IsEnabled = false;
                try
                {
                    var selected = owner.DetailLogoPicker != null ? await owner.DetailLogoPicker()
                        : (await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "选择品牌 Logo", AllowMultiple = false, FileTypeFilter = new[] { new FilePickerFileType("图片") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp" } } } })).FirstOrDefault()?.TryGetLocalPath();
                    Check(); if (selected == null) return;
                    // Files larger than 20 MiB (20 × 1024 × 1024 = 20,971,520 bytes) are rejected
                    // before any processing starts.
                    if (new FileInfo(selected).Length > 20 * 1024 * 1024) throw new InvalidDataException("Logo 超过 20 MiB。");
                    var clean = Path.Combine(temporary, Guid.NewGuid().ToString("N") + ".png");
                    // Background removal runs on the thread pool and writes to a new uniquely
                    // named file. Earlier processed logos stay in the temp folder until it is
                    // deleted.
                    processing = Task.Run(() => LogoTransparency.RemoveLightBackground(selected, clean), token.Token);
                    await processing; Check(); logoPath = clean; message.Text = "已自动去除浅色外底。保存后用于主图和品牌页脚。"; Update();
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { error.Text = ex.Message; }
                finally { upload.IsEnabled = true; }
            };
            var logoActionsOuter = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }; logoActionsOuter.Children.Add(upload);
            var remove = StrokeButton("去除 Logo")!; remove.Click += (_, _) => { logoPath = null; Update(); }; logoActionsOuter.Children.Add(remove);
            // Reset clears the logo and footer and restores the default position, size and
            // background, but leaves the ratio choice as it is.
            var reset = PrimaryButton("重置")!; reset.Click += (_, _) => { logoPath = null; footer.Text = ""; x.Value = .5; y.Value = .5; height.Value = 79; background.Text = "#EEEEEC"; Update(); }; logoActionsOuter.Children.Add(reset);
            var save = PrimaryButton("保存样式")!;
            var cancel = StrokeButton("取消")!;
            form.Children.Add(Text("图片样式", 19, "#F2F2F2", FontWeight.SemiBold));
            form.Children.Add(message);
            form.Children.Add(logoActionsOuter);
            var logoOuter = new Border { BorderBrush = ForegroundBrush("#343842"), BorderThickness = new Thickness(1), Padding = new Thickness(4), Child = new StackPanel { Spacing = 6, Children = { row, Centered("左右键切换一级强调色") } } };
            form.Children.Add(Text("一级强调色", 13, "#F2F2F2"));
            form.Children.Add(logoOuter);
            var stylesOuter = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }; stylesOuter.Children.Add(new StackPanel { Children = { Text("Logo 大小", 13, "#F2F2F2"), height } }); stylesOuter.Children.Add(new StackPanel { Children = { Text("背景", 13, "#F2F2F2"), background } });
            stylesOuter.Children.Add(ratio);
            form.Children.Add(stylesOuter);
            Update();
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            actions.Children.Add(save); actions.Children.Add(cancel);
            form.Children.Add(error); form.Children.Add(actions);
            var left = new Border { Padding = new Thickness(28), Child = form };
            var rightContent = new StackPanel { Spacing = 12, Children = { Text("主图预览", 13, "#F2F2F2", FontWeight.SemiBold), Centered("实时预览，拖动或左右点击预览图调整 Logo 位置") } };
            var right = new Border { Background = HuCardBrush(), Padding = new Thickness(28), Child = rightContent };
            rightContent.Children.Add(preview);
            rightContent.Children.Add(Text("品牌页脚", 13, "#F2F2F2"));
            rightContent.Children.Add(footer);
            // A 360-pixel form column on the left, a zero-width spacer and a preview column that
            // takes the remaining width (about 460 of the 820-pixel window).
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("360,0,*") };
            Grid.SetColumn(left, 0); Grid.SetColumn(right, 2); grid.Children.Add(left); grid.Children.Add(right);
            panel.Children.Add(grid);
            var dialog = new Window { Title = "详情样式", Width = 820, Height = 540, Background = HuD04Brush(), CanResize = false, Content = panel };
            WindowChrome.StyleDialog(dialog);
            // Sets the flag that Check reads, so processing that finishes after the window closes
            // is dropped.
            dialog.Closed += (_, _) => closed = true;
            save.Click += (_, _) => {
                // An invalid background keeps the dialog open with an error. A valid one is
                // written back in its normalized form so that the saved settings use it.
                if (!DetailProductionMediaSettings.TryNormalizeMainBackground(background.Text, out var normalized))
                {
                    error.Text = "背景颜色请填写 #RGB 或 #RRGGBB。";
                    return;
                }
                if (!upload.IsEnabled) { error.Text = "请等待 Logo 处理完成。"; return; }
                background.Text = normalized;
                dialog.Close(true);
            };
            cancel.Click += (_, _) => dialog.Close(false);
            // If the token is ever cancelled, the dialog is closed on the UI thread with false so
            // that the awaited ShowDialog completes. The visibility check avoids closing a dialog
            // that is already gone.
            using var registration = token.Token.Register(() => Dispatcher.UIThread.Post(() => { if (dialog.IsVisible) dialog.Close(false); }));
            var saved = await dialog.ShowDialog<bool>(owner);
            // Bumping the version after the dialog ends means any Check still pending afterwards
            // sees a different version from the one it started with.
            version++;
            // A saved style goes to the brand settings, which copy the logo out of the temp folder
            // before it is deleted below.
            if (saved) try { DetailBrandSettingsSync.SaveLocal(new DetailProductionMediaSettings(logoPath, x.Value, y.Value, (int)Math.Round(height.Value), footer.Text, background.Text, 0, null)); } catch (Exception ex) { status.Text = ex.Message; }
            // Runs on both the save and the cancel path, after SaveLocal has had the chance to
            // copy the logo.
            owner.DeleteTemporary(temporary);
        }
    }
}
