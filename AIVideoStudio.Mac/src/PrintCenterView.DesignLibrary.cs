/*
 * Partial PrintCenterView members that keep a session cache of decoded bitmaps, open modal dialogs
 * and run the print-design library, where designs are searched, picked and restored from the
 * trash. Most async steps call Check after each await and compare renderGeneration or a local
 * epoch, so results that arrive after a newer render or load are dropped. Modal windows stack
 * through the shared dialogs list: each new window is parented to the last visible one. The
 * library tracks its own requests and waits for them before it can open again. A chosen design
 * lands in design and is mirrored per side into faces through SaveFace, which ChangeSide also
 * relies on when switching sides.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;
using System.Text.Json;
using System.Text.Encodings.Web;
namespace AIVideoStudio.Mac;
internal sealed partial class PrintCenterView : UserControl
    {
        /// <summary>
        /// The gate passed to FileInputBehavior stays open only while life is not cancelled,
        /// Session still equals the captured session and the optional active predicate returns
        /// true; a null predicate counts as true. The selection callback pairs session with the
        /// optional selection result.
        /// </summary>
        void FileInput(Control target, FileInputKind kind, Func<IReadOnlyList<string>, Task> accept, Func<bool> active = null, Func<object> selection = null, bool single = true)
            => FileInputBehavior.Attach(target, kind, accept, message => notice.Text = message, () => !life.IsCancellationRequested && Session == session && (active?.Invoke() ?? true), () => (session, selection?.Invoke()), single, true);
        async Task<Bitmap> ReadBitmap(string id)
        {
            Check();
            // Full images are cached under their plain id, and thumbnails share the same
            // dictionary under a "thumbnail:" prefix, so the two kinds never collide.
            if (images.TryGetValue(id, out Bitmap cachedImage)) return cachedImage;
            var bytes = await client.FileAsync(id, life.Token);
            // Check runs again after the download and before decoding, because the view may have
            // changed while the request was in flight.
            Check();
            using var stream = new MemoryStream(bytes);
            cachedImage = new Bitmap(stream);
            images[id] = cachedImage;
            // A detached Image cannot release a Bitmap by itself. Sources live in
            // this session cache and disposing the windows/view that own them is
            // the only point where every loaded handle is safe to release.
            return cachedImage;
        }
        /// <summary>Loads a retained thumbnail and releases the freshly decoded
        /// bitmap when another load has already cached the same thumbnail.</summary>
        async Task LoadPhoto(Image target, string id, long generation)
        {
            // The tag marks which id this Image last asked for. A later call for another id
            // overwrites it, and the test before assigning Source then drops this older result.
            target.Tag = id;
            try
            {
                string key = "thumbnail:" + id;
                if (!images.TryGetValue(key, out Bitmap thumbnail))
                {
                    var bytes = await client.ThumbnailAsync(id, 320, life.Token);
                    Check();
                    // Same ownership rule as full printable images: only the
                    // session cache disposes this decoded handle.
                    using var stream = new MemoryStream(bytes);
                    thumbnail = new Bitmap(stream);
                    // Another LoadPhoto for the same id may have finished during the await. Its
                    // cached bitmap wins and the duplicate just decoded is disposed, so each key
                    // holds one handle.
                    if (images.TryGetValue(key, out var cached)) { thumbnail.Dispose(); thumbnail = cached; }
                    else images[key] = thumbnail;
                }
                Check();
                // Source is assigned only if no newer render started and the Image still belongs
                // to this id; otherwise the bitmap stays cached but is not shown here.
                if (generation == renderGeneration && target.Tag as string == id) target.Source = thumbnail;
            }
            catch (OperationCanceledException) { }
            catch (Exception error) { if (!life.IsCancellationRequested && generation == renderGeneration) ToolTip.SetTip(target, error.Message); }
        }
        /// <summary>
        /// Follows the first entry of "variants" into its "front" member and then "file_id". With
        /// no variants, FirstOrDefault yields a default JsonElement for the later lookups.
        /// </summary>
        static string FirstFile(JsonElement b) => S(F(A(P(b), "variants").FirstOrDefault(), "front"), "file_id");

        /// <summary>
        /// When set, this replaces picker.PickImageAsync in PickImage, and FolderPickerOverride
        /// likewise replaces PickFolderAsync in PickFolder.
        /// </summary>
        internal Func<Task<string>> ImagePickerOverride { get; set; }
        internal Func<Task<string>> FolderPickerOverride { get; set; }
        private async Task<string> PickImage()
        {
            var pick = ImagePickerOverride ?? picker.PickImageAsync;
            var path = await pick();
            // A picker can stay open a long time, so Check runs after it returns and before the
            // path is used.
            Check();
            return path;
        }
        private async Task<string> PickFolder()
        {
            var pick = FolderPickerOverride ?? picker.PickFolderAsync;
            var path = await pick();
            Check();
            return path;
        }

        private static async Task DrainModalWork(List<Task> work)
        {
            int seen = 0;
            // A callback may register more SDK work after this drain observes
            // an empty suffix. Keep reading to the set's live end so bitmaps
            // cannot be released while another viewport callback still uses them.
            while (seen < work.Count)
            {
                // Takes the tasks added since the last pass. Example: two tasks give a batch of 2
                // and seen 2; if a callback adds a third during WhenAll, Count becomes 3 and the
                // loop waits once more for it.
                var batch = work.Skip(seen).ToArray();
                seen += batch.Length;
                await Task.WhenAll(batch);
            }
        }

        async Task Form(string title, Control content, string submit = null, Func<Task> save = null, Action closed = null, bool workspace = false, bool compact = false)
        {
            Check();
            var error = Label("", 14);
            var actions = new WrapPanel { Orientation = Orientation.Horizontal };
            // Workspace dialogs are 1400x1000, compact ones 640x480 and others 920x800. Each is
            // capped at the owner's size minus 40 but never below 460 wide or 480 high. Example: a
            // 700-wide owner gives min(920, max(460, 660)) = 660.
            var dialog = new Window { Title = title, Width = Math.Min(workspace ? 1400 : (compact ? 640 : 920), Math.Max(460, owner.Bounds.Width - 40)), Height = Math.Min(workspace ? 1000 : (compact ? 480 : 800), Math.Max(480, owner.Bounds.Height - 40)), MinWidth = 380, MinHeight = 400, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush.Parse("#191D23"), Foreground = Brushes.White };
            dialog.Closed += (_, _) => closed?.Invoke();
            bool saving = false;
            // While a save runs the window refuses to close, unless the view's lifetime is
            // cancelled, which lets teardown close it anyway.
            dialog.Closing += (_, e) => { if (saving && !life.IsCancellationRequested) e.Cancel = true; };
            var close = new Button { Content = "返回", IsCancel = true, Margin = new Thickness(0, 0, 10, 0) };
            close.Click += (_, _) => dialog.Close();
            actions.Children.Add(close);
            if (submit != null && save != null)
            {
                var confirm = new Button { Content = submit };
                confirm.Click += async (_, _) =>
                {
                    // Disabling the buttons and the content stops a second submit, or edits, while
                    // save is awaited.
                    confirm.IsEnabled = false; close.IsEnabled = false; content.IsEnabled = false;
                    saving = true;
                    // saving is cleared before Close because the Closing handler would otherwise
                    // cancel this close. A failed save leaves the dialog open, shows the message in
                    // the error label and ends the busy state the save began.
                    try { Check(); await save(); Check(); saving = false; if (dialog.IsVisible) dialog.Close(); }
                    catch (OperationCanceledException) { }
                    catch (Exception e) { error.Text = e.Message; Busy(false); }
                    finally
                    {
                        // This runs on every path, cancellation included, so the controls are
                        // usable again whenever the dialog stays open.
                        saving = false;
                        confirm.IsEnabled = true; close.IsEnabled = true; content.IsEnabled = true;
                    }
                };
                actions.Children.Add(confirm);
            }
            var grid = new Grid { Margin = new Thickness(18), RowDefinitions = new RowDefinitions("*,Auto,Auto"), RowSpacing = 12 };
            // Workspace content fills the row directly; other content is wrapped in Scroll.
            grid.Children.Add(workspace ? content : Scroll(content));
            Grid.SetRow(error, 1); grid.Children.Add(error);
            Grid.SetRow(actions, 2); grid.Children.Add(actions);
            dialog.Content = grid;
            // Parenting to the top visible dialog makes nested dialogs stack. The list entry is
            // removed when ShowDialog finishes, even if it throws.
            var parent = dialogs.LastOrDefault(d => d.IsVisible) ?? owner;
            dialogs.Add(dialog);
            try { await dialog.ShowDialog(parent); } finally { dialogs.Remove(dialog); }
            Check();
        }

        async Task<bool> Confirm(string title, string message)
        {
            Check();
            // Bind to the currently visible window, never to Window.Owner.
            // Owner survives after close and can restore a dialog below the parent.
            var owner = dialogs.LastOrDefault(d => d.IsVisible) ?? this.owner;
            // Titles containing 删除 get the Danger style. The gate requires an uncancelled lifetime
            // and an unchanged session.
            var result = await AppDialogs.ShowAsync(owner, new(title, message, title.Contains("删除") ? AppDialogKind.Danger : AppDialogKind.Confirmation, "确认", null, "取消"), () => !life.IsCancellationRequested && Session == session, life.Token);
            Check();
            // Any result other than the primary button, including a dismissal, counts as false.
            return result == AppDialogResult.Primary;
        }

        static async Task<JsonElement> UploadBlank(CloudPrintCenterClient client, string path, System.Threading.CancellationToken ct)
        {
            // Each call gets a fresh Guid-named folder, so concurrent uploads never share scratch
            // files.
            var dir = Path.Combine(Path.GetTempPath(), "aivideo-print-upload-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // The prepared copy is written to a path inside dir, and that copy, not the user's
                // file, is uploaded.
                var prepared = ImageCompressor.PrepareForPrintCenter(path, Path.Combine(dir, "base"));
                return await client.UploadAsync(prepared, ct);
            }
            finally
            {
                // Clean scratch only; the user's original file stays untouched.
                try { Directory.Delete(dir, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        /// <summary>
        /// A default JsonElement, such as an unpicked selection, fails the Object check and is
        /// never usable.
        /// </summary>
        static bool UsableDesign(JsonElement value) => value.ValueKind == JsonValueKind.Object && S(value, "id").Length > 0 && S(value, "status") == "active";

        void ForgetTrashedDesigns(IEnumerable<string> values)
        {
            var ids = values.ToHashSet(StringComparer.Ordinal);
            bool changed = false;
            if (ids.Contains(S(design, "id"))) { design = default; changed = true; }
            foreach (var stale in faces.Where(x => ids.Contains(S(x.Value.Design, "id"))).Select(x => x.Key).ToArray()) { faces.Remove(stale); changed = true; }
            designs.RemoveAll(x => ids.Contains(S(x, "id")));
            // If any undo or redo snapshot mentions a trashed id, both stacks are cleared whole
            // rather than filtered.
            if (editUndo.Concat(editRedo).Any(x => ids.Contains(S(x.Design, "id")) || x.Faces.Values.Any(f => ids.Contains(S(f.Design, "id"))))) { editUndo.Clear(); editRedo.Clear(); }
            // Only clearing the current design or a face counts as a change. Removals from designs
            // or from the undo stacks alone leave style and the notice as they were.
            if (!changed) return;
            if (screen is not ("confirm" or "export")) style = default;
            notice.Text = "所用印花已移入回收站，请重新选图；历史款式原稿与快照保持不变。";
        }

        private async Task SelectDesign(JsonElement selected)
        {
            // Captured before the reload; if a render happens during the await, the selection is
            // dropped silently.
            long generation = renderGeneration;
            var touched = selected;
            // A row from the result page is not authority for an open editor.
            // Reload the exact row before adopting it and drop it if it was trashed.
            if (canDesignTrash) touched = await Api("designs/" + Uri.EscapeDataString(S(selected, "id")));
            if (generation != renderGeneration) return;
            // A trashed row is purged from the local lists and the view is redrawn, then the
            // caller receives the message as an exception.
            if (canDesignTrash && !UsableDesign(touched)) { ForgetTrashedDesigns(new[] { S(selected, "id") }); Render(); throw new InvalidOperationException("该印花已移入回收站，请先恢复。"); }
            // RememberEdit runs before design is replaced, so it still sees the previous state;
            // SaveFace then stores the new design under the current side.
            RememberEdit();
            design = touched;
            style = default;
            SaveFace();
            Render();
        }

        private async Task ShowDesignLibrary()
        {
            // designLibraryOpen blocks a second library while one is open or still draining its
            // requests.
            if (!canDesignTrash || designLibraryOpen) return;
            designLibraryOpen = true;
            SaveFace();
            var selected = new HashSet<string>(StringComparer.Ordinal); JsonElement[] items = Array.Empty<JsonElement>();
            var mode = Select(new[] { "可用印花", "回收站" }); mode.Name = "PrintDesignLibraryMode";
            var search = Field("搜索上传和 AI 生成的印花", ""); search.Name = "PrintDesignSearch";
            var rows = new StackPanel { Spacing = 10 };
            var scroll = Scroll(rows);
            var count = Label("", 14); count.Name = "PrintDesignSelectedCount";
            var page = Label("", 14);
            var error = Label("", 14); error.Name = "PrintDesignError";
            var apply = new Button { Name = "PrintDesignApply", MinHeight = 36 };
            var cancel = new Button { Name = "PrintDesignCancelDelete", Content = "取消删除", IsVisible = false };
            var all = new Button { Name = "PrintDesignSelectPage", Content = "选择本页" };
            var clear = new Button { Content = "清空选择" };
            var previous = new Button { Content = "上一页" };
            var next = new Button { Content = "下一页" };
            var find = new Button { Content = "搜索" };
            // offset moves in steps of 48, the page size sent to the API. epoch numbers each Load
            // so only the newest one writes results.
            int offset = 0; long epoch = 0, rowGeneration = 0;
            bool loading = false, closed = false, confirming = false, mutated = false;
            JsonElement use = default;
            // The dialog owns every child request; cancelling the linked source
            // stops callbacks once the dialog has closed.
            using var modalLife = CancellationTokenSource.CreateLinkedTokenSource(life.Token);
            var work = new List<Task>();
            // In trash mode every selected row is restored and the page is reloaded. Otherwise only
            // the first selected row on the current page is adopted; ids selected on other pages
            // are not in items.
            apply.Click += (_, _) => { if (mode.SelectedIndex == 1) { Track(async () => { try { foreach (var id in selected.ToArray()) { await Api("designs/" + Uri.EscapeDataString(id) + "/restore", null, HttpMethod.Post); mutated = true; } } catch (Exception failure) { if (!closed) error.Text = failure.Message; return; } await Load(); }); return; } use = items.FirstOrDefault(d => selected.Contains(S(d, "id"))); dialog().Close(); };
            cancel.Click += (_, _) => { selected.Clear(); all.Content = "选择本页"; Load(); };
            all.Click += (_, _) => { foreach (var item in items) selected.Add(S(item, "id")); all.Content = "取消本页"; Refresh(); };
            clear.Click += (_, _) => { selected.Clear(); all.Content = "选择本页"; Refresh(); };
            // Index 1 is the trash view. Switching modes resets the selection and labels, then
            // reloads from the first page.
            mode.SelectionChanged += (_, _) => { selected.Clear(); all.Content = "选择本页"; apply.Content = mode.SelectedIndex == 1 ? "恢复所选" : "使用所选印花"; cancel.IsVisible = mode.SelectedIndex == 1; Load(); };
            find.Click += (_, _) => Load(); search.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) Load(); };
            // Paging passes false so Load keeps the new offset instead of resetting it to zero.
            previous.Click += (_, _) => { offset -= 48; Load(false); };
            next.Click += (_, _) => { offset += 48; Load(false); };
            var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"), RowSpacing = 10 };
            layout.Children.Add(Row(mode, search, find));
            var selection = Row(all, clear, count);
            Grid.SetRow(selection, 1); layout.Children.Add(selection);
            Grid.SetRow(scroll, 2); layout.Children.Add(scroll);
            var footer = Stack(Row(previous, page, next), Label("移入回收站后可恢复；已开发款式的原稿和快照保留。", 12), Row(cancel, apply));
            Grid.SetRow(footer, 3); layout.Children.Add(footer);
            Grid.SetRow(error, 4); layout.Children.Add(error);
            void Refresh()
            {
                rows.Children.Clear();
                foreach (var item in items)
                {
                    var id = S(item, "id");
                    var row = new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Padding = new Thickness(12), Child = new StackPanel { Spacing = 10 } };
                    var content = (StackPanel)row.Child;
                    var check = new CheckBox { Content = "选择", IsChecked = selected.Contains(id) };
                    // Each toggle updates the selected set, then recomputes the count, whether
                    // apply is enabled and whether the page button selects or deselects.
                    check.IsCheckedChanged += (_, _) => { if (check.IsChecked == true) selected.Add(id); else selected.Remove(id); count.Text = "已选 " + selected.Count; apply.IsEnabled = !confirming && selected.Count != 0; all.Content = items.Length > 0 && items.All(i => selected.Contains(S(i, "id"))) ? "取消本页" : "选择本页"; };
                    content.Children.Add(Row(check, Label(S(item, "name"), 16, true)));
                    content.Children.Add(Label(S(item, "source_type") == "ai_generated" ? "AI 生成" : S(item, "source_type") == "product_base" ? "产品底图" : "上传", 12));
                    content.Children.Add(Label(PrintValidationText(item), 13));
                    var preview = new NormalDesignView(); preview.SetDesign(item);
                    preview.MinHeight = 120; preview.MaxHeight = 220;
                    content.Children.Add(preview);
                    rows.Children.Add(row);
                }
                apply.Content = mode.SelectedIndex == 1 ? "恢复所选" : "使用所选印花";
                apply.IsEnabled = !confirming && selected.Count != 0;
                cancel.IsEnabled = !confirming;
                // Example: offset 96 shows page 3.
                page.Text = $"第 {offset / 48 + 1} 页";
                count.Text = "已选 " + selected.Count;
            }
            async Task Load(bool reset = true)
            {
                // Each call takes a new epoch. An older call whose await ends late sees the
                // mismatch, returns without touching items and leaves the busy state to the newer
                // call.
                long token = ++epoch;
                SetBusy(true); try { Check();
                // Only the offset reset depends on reset. The selection is cleared on every load,
                // paging included, so a selection never spans pages.
                if (reset) offset = 0; selected.Clear(); all.Content = "选择本页";
                // The q parameter is added only when the box holds non-whitespace text, which is
                // trimmed and escaped.
                var body = await Api("designs?status=" + (mode.SelectedIndex == 1 ? "trashed" : "active") + "&limit=48&offset=" + offset + (string.IsNullOrWhiteSpace(search.Text) ? "" : "&q=" + Uri.EscapeDataString(search.Text.Trim())));
                if (token != epoch || closed || modalLife.IsCancellationRequested) return;
                items = A(body, "designs").ToArray(); Refresh(); error.Text = "";
                } catch (OperationCanceledException) { }
                catch (Exception load) { if (!closed && !modalLife.IsCancellationRequested && token == epoch) error.Text = load.Message; }
                finally { if (token == epoch) SetBusy(false); }
            }
            void Track(Func<Task> start) => work.Add(start());
            // Resolves to the top visible dialog, which is the library window while it is open.
            Window dialog() => dialogs.LastOrDefault(d => d.IsVisible) ?? owner;
            // The first Refresh runs with no items and only sets the labels; the tracked Load then
            // fills the rows.
            Refresh();
            Track(() => Load());
            try
            {
                // Closing the window by any path marks closed and cancels modalLife, so pending
                // loads stop writing to the dialog.
                await Form("印花素材管理", layout, null, null, () => { closed = true; modalLife.Cancel(); }, true);
            }
            finally
            {
                closed = true;
                modalLife.Cancel();
                // Every tracked request finishes before designLibraryOpen is cleared, so a
                // reopened library cannot overlap them.
                await DrainModalWork(work);
                designLibraryOpen = false;
            }
            Check();
            // use stays default unless a design was picked in active mode, so this branch runs
            // only for a real choice.
            if (UsableDesign(use))
            {
                RememberEdit();
                design = use; style = default; SaveFace(); screen = "develop";
            }
            // Data is reloaded when restores changed the library or when a design was adopted.
            if (mutated || UsableDesign(use)) await Reload();
            Render();
        }

        private void SaveFace()
        {
            // Stores design and its placement values under the current side, or drops that side
            // when no design object is set.
            if (design.ValueKind == JsonValueKind.Object) faces[side] = new(design, width, offset, horizontal, process); else faces.Remove(side);
        }

        private Task ChangeSide(string next)
        {
            // Saving first keeps the unsaved edits of the side being left.
            SaveFace();
            side = next;
            if (faces.TryGetValue(next, out var face)) { design = face.Design; width = face.Width; offset = face.Offset; horizontal = face.Center; process = face.Process; }
            else { design = default; width = 24; offset = 8; horizontal = 0; process = "light"; }
            style = default;
            Render();
            return Task.CompletedTask;
        }
    }
