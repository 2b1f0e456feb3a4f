/*
 * Runs three dialog- and composer-driven flows inside the garment library view: confirming a
 * destructive model action, editing and then generating a single director look, and importing a
 * look board into the photo/video composer. Each flow captures an ownership token, version or
 * state snapshot before it awaits anything. It checks that snapshot again after each await, so a
 * dialog or server reply that finishes late cannot act on state that has since moved on. Dialogs
 * are tracked in the shared dialogs list while open and removed in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        /// <summary>
        /// Shows a danger-style confirmation bound to a mutation owner and returns true only when
        /// the primary button was chosen. Cancelling the owner's token closes the dialog as Cancel,
        /// so a superseded mutation never waits on an orphaned prompt.
        /// </summary>
        private async Task<bool> ConfirmModelTrash(ModelMutationOwner current, string title, string message, string label, string name)
        {
            CheckModelMutation(current);
            var win = AppDialogs.Create(owner, new AppDialogRequest(title, message, AppDialogKind.Danger, label, null, "取消", null, null, "AppDialog", name, name + "Cancel"));
            // The dialog is exposed through modelTrashDialog and the dialogs list while it is
            // open; the finally block undoes both.
            modelTrashDialog = win;
            dialogs.Add(win);
            CancellationToken cancellationToken = current.Token;
            // Cancellation callbacks can run on any thread, so the close is posted to the UI
            // thread; disposing the registration at the end of the using block stops a late cancel
            // from touching a finished dialog.
            using (cancellationToken.Register(() => Dispatcher.UIThread.Post(() =>
            {
                if (win.IsVisible)
                {
                    win.Close(AppDialogResult.Cancel);
                }
            })))
            {
                try
                {
                    CheckModelMutation(current);
                    AppDialogResult result = await win.ShowDialog<AppDialogResult>(owner);
                    // Checked again after the await because the owner may have been replaced while
                    // the dialog was showing; a stale confirmation then throws instead of
                    // returning true.
                    CheckModelMutation(current);
                    return result == AppDialogResult.Primary;
                }
                finally
                {
                    if (win.IsVisible)
                    {
                        win.Close(AppDialogResult.Cancel);
                    }
                    dialogs.Remove(win);
                    // Only clears the field if it still points at this dialog, so a newer dialog
                    // opened in the meantime keeps its reference.
                    if (modelTrashDialog == win)
                    {
                        modelTrashDialog = null;
                    }
                }
            }
        }

        /// <summary>
        /// Opens an editor for one director look, saves manual edits to the server, and on
        /// confirmation queues one image job for that look. Only workflow version 2 drafts can be
        /// edited; older drafts get a status message and nothing else.
        /// </summary>
        private async Task EditDirectorLook(DirectorSessionDraft draft, long version, JsonElement original)
        {
            if (draft.WorkflowVersion != 2)
            {
                status.Text = "旧版方案保留可查。新图需先重新规划20分，再确认出图50分。";
                return;
            }
            int index = original.GetProperty("index").GetInt32();
            int revision = original.GetProperty("plan_revision").GetInt32();
            // The baseline is a mutable copy of the look. Saves start from it, so keys that are
            // not edited here, such as index, pass through unchanged.
            JsonObject baseline = JsonNode.Parse(original.GetRawText())!.AsObject();
            var fields = new Dictionary<string, TextBox>();
            var form = Column(Text("修改方案免费。保存人工调整后不再AI审查。点击生成会先保存当前调整，再按此版本生成一张，图片费用50分。"));
            string[] keys = ["concept", "silhouette", "palette", "layers", "bottom", "shoes", "bag", "accessories", "hair_makeup", "body_fit_constraints", "variation_reason"];
            foreach (string key in keys)
            {
                // Only string or array fields get a box; a missing key or any other JSON kind is
                // skipped and keeps its baseline value.
                if (!original.TryGetProperty(key, out JsonElement current2)
                    || current2.ValueKind is not (JsonValueKind.Array or JsonValueKind.String))
                {
                    continue;
                }
                var value = new TextBox
                {
                    Name = "GarmentDirectorField-" + key,
                    Text = ReadableDirectorValue(current2),
                    MaxLength = 1000,
                    AcceptsReturn = current2.ValueKind == JsonValueKind.Array,
                    TextWrapping = TextWrapping.Wrap
                };
                fields[key] = value;
                form.Children.Add(Column(Text(DirectorLabel(key)), value));
            }
            JsonElement presentation = original.GetProperty("presentation_plan");
            string[] backgrounds = ["plain_studio", "clean_interior", "simple_street"];
            string[] framings = ["centered_full_body", "editorial_full_body"];
            var background = new ComboBox
            {
                Name = "GarmentDirectorBackground",
                ItemsSource = new string[3] { "简洁摄影棚", "清爽室内", "简洁街景" },
                SelectedIndex = Math.Max(0, Array.IndexOf(backgrounds, S(presentation, "background")))
            };
            var framing = new ComboBox
            {
                Name = "GarmentDirectorFraming",
                ItemsSource = new string[2] { "居中全身", "杂志感全身" },
                SelectedIndex = Math.Max(0, Array.IndexOf(framings, S(presentation, "framing")))
            };
            var flat = new CheckBox
            {
                Name = "GarmentDirectorFlatLay",
                Content = "展示完整平铺清单（当前商品与锁定单品）",
                IsChecked = presentation.GetProperty("flat_lay").GetBoolean()
            };
            var text = new TextBox
            {
                Name = "GarmentDirectorAllowedText",
                Text = string.Join("\n", presentation.GetProperty("text_allowlist").EnumerateArray().Select((JsonElement x) => x.GetString())),
                MaxLength = 320,
                AcceptsReturn = true,
                Watermark = "图片允许文字，每行一句；留空禁止文字"
            };
            var note = Text("");
            // Guards Save against re-entry: a second click while a save is awaiting returns at
            // once instead of sending a second edit.
            bool saving = false;
            form.Children.Add(Column(Text("背景与构图"), background, framing, flat, text, note));

            async Task Save()
            {
                if (saving)
                {
                    return;
                }
                saving = true;
                try
                {
                    CheckOwnership(draft.Garment, version);
                    // Each save rebuilds from the last saved baseline rather than from the
                    // original, so repeated saves stack.
                    JsonObject edited = baseline.DeepClone().AsObject();
                    foreach (var (key, box) in fields)
                    {
                        // The original element's kind decides the output shape: arrays become one
                        // JSON string per non-empty line, and strings are trimmed as a whole.
                        edited[key] = original.GetProperty(key).ValueKind == JsonValueKind.Array
                            ? new JsonArray(Lines(box.Text).Select(x => (JsonNode?)JsonValue.Create(x)).ToArray())
                            : JsonValue.Create((box.Text ?? "").Trim());
                    }
                    JsonObject plan = edited["presentation_plan"]!.AsObject();
                    // Math.Max guards against SelectedIndex -1 when nothing is selected, mapping
                    // it to the first code.
                    plan["background"] = backgrounds[Math.Max(0, background.SelectedIndex)];
                    plan["framing"] = framings[Math.Max(0, framing.SelectedIndex)];
                    plan["flat_lay"] = flat.IsChecked == true;
                    plan["text_allowlist"] = new JsonArray(Lines(text.Text).Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
                    await client.EditDirectorLookAsync(draft.Garment, draft.Operation, index, revision, edited.ToDictionary(x => x.Key, x => (object?)x.Value), lifetime.Token);
                    CheckOwnership(draft.Garment, version);
                    // The baseline only advances after the server accepts the edit and ownership
                    // still holds, so a failed save leaves the next attempt based on the last good
                    // state.
                    baseline = edited;
                    note.Text = "已保存。";
                }
                finally
                {
                    saving = false;
                }
            }

            // Splits on '\n', trims each line and drops blanks; for example "a\n\n b \n" gives
            // ["a", "b"], and null or empty text gives an empty array.
            static string[] Lines(string? value) =>
                (value ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            form.Children.Add(Action("GarmentDirectorSave", "保存修改 · 免费", Save));
            // Save is passed as the generate button's action. A false result ends the flow without
            // queuing a job.
            if (!await Dialog("编辑 Look " + index, form, "GarmentDirectorGenerate", "生成这张 · 50分", Save))
            {
                return;
            }
            CheckOwnership(draft.Garment, version);
            // Two duplicate checks come before spending: first the local pending queue, then the
            // server's look list, where a non-empty image_task_id means an image task was already
            // submitted for this index.
            if (pending.Any(p => p.Garment == draft.Garment && p.LookIndex == index))
            {
                throw new InvalidOperationException("这套Look已有原任务，请到生成进度查询，勿重复提交。");
            }
            JsonElement[] looks = DirectorLooks(await client.GetDirectorLooksAsync(draft.Garment, draft.Operation, lifetime.Token));
            CheckOwnership(draft.Garment, version);
            if (looks.Any(look => look.TryGetProperty("index", out JsonElement i) && i.GetInt32() == index && !string.IsNullOrEmpty(S(look, "image_task_id"))))
            {
                throw new InvalidOperationException("这套Look已提交过图片任务，请查询原任务。");
            }
            // Queues exactly one DIRECTOR_LOOK request carrying the operation, look index and plan
            // revision, with a fresh GUID to identify the request.
            await StartBatch([new PendingRequest(draft.Garment, "DIRECTOR_LOOK", Guid.NewGuid().ToString("D"), draft.Sources, 0, draft.Style, null, "READY", "AUTO", null, "FEMALE", 10, null, 1, 1, null, null, false, null, null, 50, draft.Operation, index, revision, null, null, null, false, false, false, false)]);
        }

        /// <summary>
        /// Loads a look board's original image and imports it into the composer, but only if
        /// nothing the user cares about changed during the downloads. Any change cancels the import
        /// with OperationCanceledException.
        /// </summary>
        private async Task UseLookBoard(Action guard, string id, JsonElement asset, bool photo, string title)
        {
            guard();
            var composer = owner.vm.Composer;
            // Snapshots creation generation, look selection epoch, composer image paths and task
            // kind; EnsureUnchanged compares all of them after each await.
            long creationGeneration = Interlocked.Read(ref owner.creationOperationGeneration);
            var selectedEpoch = lookSelectionEpoch;
            string[] paths = composer.AllImagePaths.ToArray();
            var taskKind = composer.TaskKind;
            bool draftChanged = false;

            // Any composer property change during the awaits marks the draft as changed, even a
            // change that is later reverted.
            void OnComposerChanged(object? sender, PropertyChangedEventArgs e) => draftChanged = true;

            void EnsureUnchanged()
            {
                guard();
                if (draftChanged
                    || Interlocked.Read(ref owner.creationOperationGeneration) != creationGeneration
                    || lookSelectionEpoch != selectedEpoch
                    || composer.TaskKind != taskKind
                    || !composer.AllImagePaths.SequenceEqual(paths))
                {
                    throw new OperationCanceledException();
                }
            }

            composer.PropertyChanged += OnComposerChanged;
            try
            {
                EnsureUnchanged();
                string path = await Original(id, asset, lifetime.Token);
                EnsureUnchanged();
                ImagePreview result = await ImagePreviewFactory.LoadAsync(path, 176, lifetime.Token);
                EnsureUnchanged();
                // A hard failure of the preview load means the file is unusable, so the import
                // stops with a user-facing message instead of loading a broken board.
                if (result.IsHardFailure)
                {
                    throw new InvalidOperationException(result.Message ?? "搭配原图不可读取，请刷新后重试。");
                }
                // Detached before the composer is modified, so the method's own import does not
                // register as an outside change; detaching again in finally is harmless.
                composer.PropertyChanged -= OnComposerChanged;
                composer.ImportLookBoard(path, photo);
                composer.SetCatalogSource(new CatalogGenerationSource(id, Id(asset), "", CatalogMediaSync.AccountScope(principal.Item1, principal.Item2 ?? "")) { AssetIds = [Id(asset)] }, path);
                owner.vm.StatusBar = "已将「" + title + "」带入穿搭照片，请选择拍摄参考后生成。";
                // Navigates to the photo page when photo is true, otherwise to the video page,
                // matching the mode passed to ImportLookBoard.
                owner.Navigate(photo ? "拍照片" : "拍视频");
            }
            finally
            {
                composer.PropertyChanged -= OnComposerChanged;
            }
        }
    }
}
