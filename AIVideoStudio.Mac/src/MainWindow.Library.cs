/*
 * Keeps the style library view's cloud requests and dialogs in step with the window, discarding
 * results that arrive after the user has moved on. The batch panel re-queries the selected
 * analysis batch, confirms it belongs to the current style and records it as verified. Small
 * helper classes carry state for callbacks: batch matching, stale key checks, pending task
 * cleanup, toolbar visibility and tab switching. A photo role editor and a cover job save their
 * results through the cloud client, and style detail actions go through the form runner. After
 * each await, version counters and Check calls discard results from outdated screens.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class StyleLibraryView
    {
        private sealed partial class BatchPanel
        {
            /// <summary>
            /// Re-reads the selected batch from the cloud and marks it verified only if nothing
            /// changed while the request was out. Calls that arrive while one is in flight set a
            /// flag, so the finally block runs exactly one more refresh.
            /// </summary>
            internal async Task Refresh()
            {
                // Returns without any message when the operation is outdated, the form is
                // cancelled or hidden, or the selection is out of range, such as -1 for an empty
                // picker.
                if (!operation.Current || form.Cancellation.IsCancellationRequested || !form.Window.IsVisible || picker.SelectedIndex < 0 || picker.SelectedIndex >= records.Count)
                    return;
                // Only one request runs at a time, and overlapping calls are merged into a single
                // follow-up refresh.
                if (refreshing)
                {
                    refreshQueued = true;
                    return;
                }
                refreshing = true;
                refresh.IsEnabled = false;
                // Clears the verified pair and disables apply first, so a batch verified earlier
                // cannot be applied while its new state is unknown.
                verifiedVersion = -1;
                verifiedBatch = "";
                apply.IsEnabled = false;
                // The version and batch id are captured here and compared with IsCurrent after
                // each await to drop late results.
                int captured = version;
                int index = picker.SelectedIndex;
                string id = BatchText(records[index], "batch_id");
                try
                {
                    var row = await lifecycle.owner.matchClient.GetAsync(lifecycle.style.StyleId, id, form.Cancellation.Token);
                    operation.Check();
                    if (!IsCurrent(captured, id)) return;
                    // A missing or empty style_id passes; only a non-empty one that differs from
                    // the current style, or a different batch_id, is rejected.
                    if (BatchText(row, "batch_id") != id || (BatchText(row, "style_id") is { Length: > 0 } found && found != lifecycle.style.StyleId)) throw new InvalidOperationException("返回的分析批次不属于当前风格。");
                    if (ownPending.Contains(id))
                    {
                        // Acknowledges the batch in the journal on the thread pool. The checks are
                        // repeated inside the task with volatile reads, and a mismatch throws
                        // OperationCanceledException, which the silent catch absorbs.
                        await Task.Run(() => { operation.Check(); form.Cancellation.Token.ThrowIfCancellationRequested(); if (captured != Volatile.Read(ref version) || id != Volatile.Read(ref selectedBatch)) throw new OperationCanceledException(); journal.Acknowledge(id); }, form.Cancellation.Token);
                        operation.Check();
                    }
                    if (!IsCurrent(captured, id)) return;
                    // Stores a clone so the record stays valid apart from the JsonDocument the
                    // response came from.
                    records[index] = row.Clone();
                    verifiedVersion = captured;
                    verifiedBatch = id;
                    Pair(row);
                    form.Message.Text = "";
                }
                catch (StyleLibraryRequestException error) when (error.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // A 404 leaves apply disabled and keeps refresh available for a later retry.
                    if (IsCurrent(captured, id)) { apply.IsEnabled = false; form.Message.Text = "云端尚未找到原批次。只查询原批次，请稍后刷新；若持续未找到，请联系管理员核实提交记录。"; }
                }
                catch (OperationCanceledException) { }
                catch (Exception error) { if (IsCurrent(captured, id)) form.Message.Text = error.Message; }
                finally { refreshing = false; if (operation.Current && !form.Cancellation.IsCancellationRequested) { refresh.IsEnabled = true; if (refreshQueued) { refreshQueued = false; form.Run(Refresh); } } }
            }
        }

        /// <summary>
        /// Treats two rows as the same batch when their batch_id text is equal.
        /// </summary>
        private sealed class BatchMatch
        {
            public JsonElement row;
            internal bool Matches(JsonElement r)
            {
                return BatchText(r, "batch_id") == BatchText(row, "batch_id");
            }
        }

        /// <summary>
        /// A key counts as stale when it is no longer in the current live set.
        /// </summary>
        private sealed class StaleKeys
        {
            public HashSet<string> liveKeys;
            internal bool IsStale(string k)
            {
                return !liveKeys.Contains(k);
            }
        }

        /// <summary>
        /// Matches rows by batch_id text, the same rule as BatchMatch.
        /// </summary>
        private sealed class RowBatchMatch
        {
            public JsonElement row;
            internal bool Matches(JsonElement r)
            {
                return BatchText(r, "batch_id") == BatchText(row, "batch_id");
            }
        }

        /// <summary>
        /// Keeps a tracked task together with its view, so the task can remove itself from
        /// view.work when it completes.
        /// </summary>
        private sealed class PendingWork
        {
            public StyleLibraryView view;
            public Func<Task> operation;
            public Func<bool> actionCancelled;
            public Task task;

            internal void OnCompleted(Task completed)
            {
                // Removal is posted to the UI thread, so view.work is changed only there,
                // whichever thread finished the task.
                Dispatcher.UIThread.Post(Remove);
            }

            internal void Remove()
            {
                view.work.Remove(task);
            }
        }

        /// <summary>
        /// Hides the toolbar row when it has nothing to show.
        /// </summary>
        private sealed class ToolbarState
        {
            public StackPanel toolbar;
            public StyleLibraryView view;
            internal void Update()
            {
                // Status shows only for non-blank text, and the toolbar shows when filters or
                // status are visible. For example, hidden filters and an empty status hide the
                // whole toolbar.
                view.status.IsVisible = !string.IsNullOrWhiteSpace(view.status.Text);
                toolbar.IsVisible = view.filters.IsVisible || view.status.IsVisible;
            }

            /// <summary>
            /// Property change events fire for every property, so only text changes trigger an
            /// update.
            /// </summary>
            internal void OnStatusChanged(object a, AvaloniaPropertyChangedEventArgs e)
            {
                if (e.Property == TextBlock.TextProperty) Update();
            }

            internal void OnVisibilityChanged(object a, AvaloniaPropertyChangedEventArgs e)
            {
                if (e.Property == Visual.IsVisibleProperty) Update();
            }
        }

        private sealed class TabChoice
        {
            public string key;
            public ToolbarState state;
            internal Task SelectTab()
            {
                // Choosing the tab that is already active, or acting when the view no longer owns
                // the window, does nothing.
                if (!state.view.Owns() || state.view.tab == key) return Task.CompletedTask;
                // Switching tabs clears the selection and the search text before rebuilding the
                // filters and the list.
                state.view.tab = key; state.view.selected = null; state.view.search.Text = ""; state.view.SetFilters(); state.view.ShowList();
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Edits which roles a photo is used for, with one checkbox per role, and saves the checked
        /// set to the cloud.
        /// </summary>
        private sealed class PhotoRolesEditor
        {
            public HashSet<string> roles;
            public Button save;
            public bool saving;
            public (string Role, CheckBox Control)[] choices;
            public StyleLibraryView view;
            public StyleLibraryStyle style;
            public StyleLibraryPhoto photo;
            public int version;
            /// <summary>
            /// Item1 is the role key, used in the control name and the saved set, and Item2 is the
            /// label. The box starts checked when the photo already has that role.
            /// </summary>
            internal (string Role, CheckBox Control) CreateChoice((string, string) value)
            {
                var role = value.Item1;
                var control = new CheckBox { Name = "StylePhotoRole-" + value.Item1, Content = value.Item2, IsChecked = roles.Contains(value.Item1) };
                return (role, control);
            }

            internal void UpdateSave()
            {
                // Saving needs at least one checked role, so an empty role set is never sent.
                save.IsEnabled = !saving && choices.Any(c => c.Control.IsChecked == true);
            }

            internal void OnChoiceChanged(object a, RoutedEventArgs b)
            {
                UpdateSave();
            }

            [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Avalonia event contract")]
            internal async void OnSaveClick(object a, RoutedEventArgs b)
            {
                await view.form.Run(SaveAsync);
            }

            internal async Task SaveAsync()
            {
                // Returns early when a save is already running, saving is disabled, or the detail
                // screen has moved to another style, photo or version.
                if (saving || !save.IsEnabled || !view.DetailCurrent(style, photo, version)) return;
                saving = true; UpdateSave();
                try
                {
                    StyleLibraryStyle updated = await view.client.SetPhotoScopeAsync(style.StyleId, photo.PhotoId, choices.Where(c => c.Control.IsChecked == true).Select(c => c.Role).ToArray(), view.form.Cancellation.Token);
                    view.form.Check();
                    // After the await, the result is dropped if the detail changed while the
                    // request ran.
                    if (!view.DetailCurrent(style, photo, version)) return;
                    // Updates the cached style before closing the dialog, so ShowDetail renders
                    // the saved roles.
                    view.Update(updated); view.form.Window.Close(); view.ShowDetail(updated);
                    view.status.Text = "图片用途已保存；新任务使用当前设置。";
                }
                finally { saving = false; if (view.form.Window.IsVisible) UpdateSave(); }
            }
        }

        private sealed partial class CoverJobRun
        {
            /// <summary>
            /// Runs a cover job in two phases, generation and then upload, and stores progress in
            /// the job so a failed save can be retried alone.
            /// </summary>
            public StyleLibraryView view;

            /// <summary>
            /// Generation is skipped when job.Generated is already set, so a retry after a failed
            /// upload reuses the existing image and only repeats preparation and upload.
            /// </summary>
            internal async Task RunAsync()
            {
                try
                {
                    view.Check();
                    job.Status = job.Generated == null ? "生成完整款式与封面海报…" : "重试保存原封面，不会重新生成…";
                    if (job.Generated == null) job.Generated = await job.Generator.GenerateAsync(job.Style, job.Model, job.Identity, job.Reference, job.Output, view.lifetime.Token, job.Background, job.Grooming);
                    view.Check();
                    job.Status = "封面已生成，正在保存…";
                    // Upload preparation runs on the thread pool to keep the UI responsive, and it
                    // uses the view lifetime token.
                    string prepared = await Task.Run(PrepareUpload, view.lifetime.Token);
                    view.Check();
                    StyleLibraryStyle updated = await view.client.UploadCoverAsync(job.Style.StyleId, prepared, view.lifetime.Token);
                    view.Check();
                    job.Updated = updated;
                    job.Completed = true;
                    job.Status = "封面已保存，可预览后发布为公共风格。";
                    view.Update(updated);
                    // The detail is redrawn only if the user is still looking at this style.
                    if (view.selected?.StyleId == updated.StyleId)
                    {
                        view.selected = updated;
                        view.ShowDetail(updated);
                    }
                }
                catch (OperationCanceledException) when (!view.Owns()) { }
                catch (Exception error)
                {
                    // The message depends on how far the job got, and tells the user whether a
                    // retry will regenerate or only save.
                    if (view.Owns()) job.Status = (job.Generated == null ? "生成未完成，可继续原任务：" : "封面已生成，保存失败；可只重试保存：") + error.Message;
                }
                finally { job.Running = false; }
            }

            internal string PrepareUpload()
            {
                return job.Generator.PrepareUpload(job.Generated, view.lifetime.Token);
            }
        }

        private sealed partial class StyleDetail
        {
            public AppSettings account;
            public StyleLibraryStyle style;
            public bool preparing;
            public bool mutating;
            public StyleLibraryView view;
            public ComboBox modelSelect;
            public CloudModelLibraryClient models;
            public string directory;
            public string accountScope;
            public HttpClient http;
            public CloudBillingClient billing;
            public StyleLibraryStyle current;
            public TextBlock caption;
            public Image preview;
            public TextBlock publishing;
            public Button publish;
            public Button generation;
            public IReadOnlyList<LibraryModel> publicModels;
            public Button upload;
            public Button clear;
            public Grid columns;
            public StackPanel controlsColumn;
            public StyleLibraryStyle? shown;
            public DispatcherTimer timer;
            internal AppSettings Settings()
            {
                return account;
            }

            /// <summary>
            /// Compares styles by StyleId alone, so a refreshed copy of the same style still
            /// matches.
            /// </summary>
            internal bool IsSameStyle(StyleLibraryStyle x)
            {
                return x.StyleId == style.StyleId;
            }

            /// <summary>
            /// Detail actions go through form.Run, which runs the action under the form's
            /// cancellation.
            /// </summary>
            internal Task RunPrepare()
            {
                return form.Run(PrepareAsync);
            }

            /// <summary>
            /// Throws when the view is outdated or the form's token is cancelled, so callers stop
            /// before touching UI state.
            /// </summary>
            internal void ThrowIfStale()
            {
                view.Check();
                form.Cancellation.Token.ThrowIfCancellationRequested();
            }

            internal Task RunGenerate()
            {
                return form.Run(GenerateAsync);
            }

            internal Task RunPublish()
            {
                return form.Run(PublishAsync);
            }

            internal Task RunUpload()
            {
                return form.Run(UploadAsync);
            }
        }
    }
}
