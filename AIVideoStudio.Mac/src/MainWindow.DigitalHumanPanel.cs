/*
 * Drives the digital-human editor panel. It keeps the form controls (gender, height, seven body
 * sliders, makeup, hair and notes) in step with a DigitalHumanSpec, draws a debounced proportion
 * preview, and collects reference photos for the face, head and other slots. It then submits paid
 * head, body or full jobs through the client and polls them until they finish. Several pieces of
 * state are shared across these steps. The applying flag mutes Changed during bulk edits, and
 * previewRevision with previewCancellation discards stale previews. The generated* fields record
 * which inputs produced the current job, so continue and save are only offered while the form
 * still matches. Most methods call CheckCurrent after each await before touching panel state.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class DigitalHumanPanel
    {
        /// <summary>
        /// Sets every control from the spec while applying is true, so any Changed triggered along
        /// the way returns early. The finally clears the flag even if a control throws, and Changed
        /// then runs once for the whole spec.
        /// </summary>
        private void ApplySpec(DigitalHumanSpec value)
        {
            applying = true;
            try
            {
                Select(gender, value.Gender);
                height.Value = value.HeightCm;
                Select(preset, value.BodyPreset);
                // Makeup intensity shares the sliders dictionary with the body keys. This gives
                // seven entries, which is the count Changed waits for.
                foreach (var bodyValue in new[]
                {
                    ("shoulder", value.Shoulder), ("bust", value.Bust), ("waist", value.Waist),
                    ("hip", value.Hip), ("leg", value.Leg), ("head", value.HeadScale),
                    ("intensity", value.MakeupIntensity)
                })
                    sliders[bodyValue.Item1].Value = bodyValue.Item2;
                Select(makeup, value.MakeupPreset);
                Select(hairstyle, value.Hairstyle);
                Select(hairColor, value.HairColor);
                notes.Text = value.Notes;
                referenceModelId = value.SourceModelId;
            }
            finally { applying = false; }
            Changed();
        }

        /// <summary>
        /// Restores the default body for the selected gender: 180 cm for MALE and 172 cm otherwise.
        /// The five offset sliders go to 0 and head scale to 100, followed by a single Changed.
        /// </summary>
        private void ResetBody()
        {
            applying = true;
            height.Value = Value(gender) == "MALE" ? 180 : 172;
            Select(preset, "natural");
            foreach (var key in new[] { "shoulder", "bust", "waist", "hip", "leg" })
                sliders[key].Value = 0;
            sliders["head"].Value = 100;
            applying = false;
            Changed();
        }

        /// <summary>
        /// Choosing custom leaves the sliders as they are but still refreshes through Changed.
        /// </summary>
        private void ApplyPreset()
        {
            if (Value(preset) != "custom")
            {
                // Each array follows the key order shoulder, bust, waist, hip, leg. For example,
                // pear sets hip to 9 and waist to 4. Any other value, including natural, sets all
                // five to 0.
                var values = Value(preset) switch
                {
                    "slender" => new[] { -3, -3, -4, -2, 6 },
                    "athletic" => new[] { 6, 2, 1, 0, 1 },
                    "fuller" => new[] { 2, 6, 7, 7, 0 },
                    "pear" => new[] { -1, -2, 4, 9, 0 },
                    _ => new[] { 0, 0, 0, 0, 0 }
                };
                applying = true;
                var index = 0;
                foreach (var key in new[] { "shoulder", "bust", "waist", "hip", "leg" })
                    sliders[key].Value = values[index++];
                applying = false;
            }
            Changed();
        }

        private void Changed()
        {
            // Does nothing while a bulk edit is in progress, while the panel is inactive, or until
            // all seven sliders are registered.
            if (applying || !Active || sliders.Count != 7) return;
            var spec = CurrentSpec();
            var m = DigitalHumanMeasurements.FromSpec(spec);
            measurements.Text = $"参考值：肩 {m.ShoulderCm:0.#} · 胸 {m.BustCm:0.#} · 腰 {m.WaistCm:0.#} · 臀 {m.HipCm:0.#} · 内缝 {m.InseamCm:0.#} cm";
            // Cancels any preview render still in flight before starting a new one. The new token
            // is linked to the panel lifetime, so ending the lifetime also stops the render.
            previewCancellation?.Cancel();
            previewCancellation?.Dispose();
            previewCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            var token = previewCancellation.Token;
            // The revision number lets RenderGuide tell whether a newer edit has replaced it. The
            // render task is started without being awaited, so the controls stay responsive.
            var revision = ++previewRevision;
            RenderGuide(spec, revision, token);
            Update();
        }

        private async Task RenderGuide(DigitalHumanSpec spec, int revision, CancellationToken token)
        {
            try
            {
                // The 120 ms delay acts as a debounce. If two edits arrive 50 ms apart, the first
                // token is cancelled during this delay, and only the second revision renders its
                // PNG.
                await Task.Delay(120, token);
                var image = await Task.Run(() => DigitalHumanBodyGuide.RenderAsync(
                    spec, token, Path.Combine(previewFolder, revision + ".png")), token);
                CheckCurrent();
                // A render that finished after being replaced deletes its own file, so only the
                // displayed preview stays on disk.
                if (revision != previewRevision || token.IsCancellationRequested)
                {
                    if (File.Exists(image)) File.Delete(image);
                    return;
                }
                // The old file is deleted only after the new preview is shown and previewPath has
                // been moved to the new image.
                var old = previewPath;
                figure.Content = owner.Preview(image, 560, 300);
                previewPath = image;
                if (old != null && File.Exists(old)) File.Delete(old);
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                // Errors are shown only for the latest revision, so a failure from a replaced
                // render cannot cover a newer preview.
                if (Active && revision == previewRevision)
                    figure.Content = Text("比例示意暂未载入：" + exception.Message, 12, "#F2F3F5");
            }
        }

        private async Task Choose(string key, string? provided = null)
        {
            await Busy(async () =>
            {
                // An explicitly provided path wins over the ModelImagePicker hook, and the hook
                // wins over the default picker. A null path means the user cancelled.
                var path = provided ?? await (owner.ModelImagePicker?.Invoke()
                    ?? owner.picker.PickImageAsync());
                CheckCurrent();
                if (path == null) return;
                var size = new FileInfo(path).Length;
                // Rejects empty files and anything over 12 MiB, which is 12,582,912 bytes.
                if (size is <= 0 or > 12 * 1024 * 1024)
                    throw new InvalidOperationException("每张参考照片须在12MiB以内。");
                // The image is decoded once and disposed straight away, so an unreadable file
                // throws before it is stored. The stored source carries a file hash that later
                // checks compare against.
                using (var preview = new Bitmap(path))
                    SetSource(key, new(path, ModelPhotoSpecFactory.HashFile(path)));
                if (key == "face") Select(identity, "preserve");
                // A new face or head photo clears the consent box, so the user has to authorize
                // again for the new image.
                if (key is "face" or "head") authorized.IsChecked = false;
            });
        }

        private void SetSource(string key, Source? value)
        {
            sources[key] = value;
            // Passing null clears the slot's preview. Changed then refreshes the measurements, the
            // preview and the enabled state of the buttons.
            slots[key].Preview.Content = value == null ? null : owner.Preview(value.Path, 240, 150);
            Changed();
        }

        private Task ChooseModel() => Busy(async () =>
        {
            var chosen = await owner.PickLibraryModelAsync(lifetime.Token, true, true);
            CheckCurrent();
            if (chosen != null) await UseModel(chosen.Value.Model, chosen.Value.Path);
        });

        private async Task UseModel(LibraryModel model, string? selectedIdentity = null, bool editExisting = false)
        {
            // Fetches the latest library record rather than trusting the picked copy. This is used
            // both to check editability and to detect images replaced since the selection.
            var latest = await library.GetAsync(model.ModelId, lifetime.Token, publicLibrary: model.Scope == "PUBLIC");
            CheckCurrent();
            if (editExisting && (!latest.IsDigitalHuman || !latest.CanEdit))
                throw new InvalidOperationException("这个数字人已不可编辑，请刷新模特库。");
            // When the caller chose an identity image from the older record, a hash mismatch means
            // that image may no longer belong to this model.
            if (selectedIdentity != null &&
                (model.Sha256 != latest.Sha256 || model.AvatarSha256 != latest.AvatarSha256))
                throw new InvalidOperationException("所选模特原图已变化，请重新选择。");
            sourceModel = latest;
            referenceModelId = latest.ModelId;
            editTarget = editExisting ? latest : null;
            // Edit mode clears any earlier job and generated snapshot, so save and continue cannot
            // act on results from a different job.
            if (editExisting)
            {
                job = null;
                generatedSources = null;
                generatedEditTarget = null;
                headSaved = false;
                head.Content = body.Content = null;
                bodyPath = headPath = null;
                ApplySpec(latest.DigitalHuman!);
                // Assigned again because ApplySpec copies SourceModelId from the stored spec into
                // this field.
                referenceModelId = latest.ModelId;
                Select(gender, latest.Gender);
                name.Text = latest.Name;
                Select(identity, "preserve");
                authorized.IsChecked = false;
                // The face source is cleared first. If fetching the original face fails below, no
                // earlier face is left in place, and authorization stays false.
                SetSource("face", null);
                var warnings = new List<string>();
                // Each of the three photo loads fails on its own and adds a warning instead of
                // stopping the edit. Cancellation is excluded by the filter, so it still
                // propagates.
                try
                {
                    bodyPath = await library.PhotoAsync(latest, lifetime.Token);
                    CheckCurrent();
                    body.Content = owner.Preview(bodyPath, 520, 380);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    warnings.Add("当前全身图暂未载入：" + exception.Message);
                }
                try
                {
                    headPath = await library.HeadPhotoAsync(latest, lifetime.Token);
                    CheckCurrent();
                    head.Content = owner.Preview(headPath, 520, 310);
                    SetSource("head", new(headPath, ModelPhotoSpecFactory.HashFile(headPath)));
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    warnings.Add("当前头肩图暂未载入：" + exception.Message);
                }
                try
                {
                    selectedIdentity = await library.SourcePhotoAsync(latest, lifetime.Token);
                    CheckCurrent();
                    var size = new FileInfo(selectedIdentity).Length;
                    if (size is <= 0 or > 12 * 1024 * 1024)
                        throw new InvalidOperationException("原始人脸须在12MiB以内。");
                    SetSource("face", new(selectedIdentity, ModelPhotoSpecFactory.HashFile(selectedIdentity)));
                    authorized.IsChecked = true;
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    warnings.Add("原始人脸暂不可用，请重新选择面部参考：" + exception.Message);
                }
                CheckCurrent();
                status.Text = string.Join(" ", warnings.Append(
                    $"正在修改“{latest.Name}”。重新制作会收费，成功后更新当前数字人，不会新增模特。"));
                Update();
                return;
            }
            // An existing digital human supplies its head photo as the identity. For an ordinary
            // model, an identity is resolved from its photo only when the caller did not pass one.
            if (latest.IsDigitalHuman)
            {
                selectedIdentity = await library.HeadPhotoAsync(latest, lifetime.Token);
                CheckCurrent();
            }
            else if (selectedIdentity == null)
            {
                var photo = await library.PhotoAsync(latest, lifetime.Token);
                CheckCurrent();
                selectedIdentity = await ModelLibraryIdentity.ResolveAsync(
                    library, latest, photo, lifetime.Token);
                CheckCurrent();
            }
            Select(gender, latest.Gender);
            SetSource("face", new(selectedIdentity, ModelPhotoSpecFactory.HashFile(selectedIdentity)));
            Select(identity, "preserve");
            authorized.IsChecked = false;
            if (latest.HeadReference != null)
            {
                var project = await library.HeadPhotoAsync(latest, lifetime.Token);
                CheckCurrent();
                SetSource("head", new(project,
                    ModelPhotoSpecFactory.HashFile(project)));
            }
            name.Text = latest.Name;
            Update();
        }

        private void Update()
        {
            // Inputs lock while the panel is busy, not yet restored, or waiting on a pending job.
            // The name field stays editable during a pending job.
            var active = Active && restored && !working && job is not { IsPending: true };
            name.IsEnabled = Active && restored && !working;
            foreach (var control in inputs) control.IsEnabled = active;
            foreach (var pair in slots)
                pair.Value.Clear.IsEnabled = active && sources.GetValueOrDefault(pair.Key) != null;
            var faceNeeded = Value(identity) == "preserve";
            // Consent rules by scope. Head or full scope with preserve needs both a face source
            // and the consent box. Head or full scope without preserve needs nothing. Body scope
            // always needs the box ticked.
            var consent = Value(scope) != "body"
                ? faceNeeded ? sources.GetValueOrDefault("face") != null &&
                    authorized.IsChecked == true : true
                : authorized.IsChecked == true;
            // Body scope also needs a head image, either a chosen head source or a head picture
            // already loaded from a job.
            generate.IsEnabled = active && quote != null && consent && (Value(scope) != "body"
                || sources.GetValueOrDefault("head") != null || headPath != null);
            // The label shows the price Generate will charge. Full scope with the one-go box
            // unticked is labelled as head only at 50, matching the price Generate uses.
            generate.Content = Value(scope) == "body" ? "制作全身 · 150分"
                : Value(scope) == "head" || oneGo.IsChecked != true ? "制作头肩 · 50分" : "制作完整数字人 · 200分";
            oneGo.IsVisible = active && Value(scope) == "full";
            continueBody.IsVisible = job?.CanStartDigitalHumanBody == true ||
                job?.CanRetryDigitalHumanBody == true;
            // Continuing to the body stage is enabled only while the form still matches the inputs
            // that produced the job.
            continueBody.IsEnabled = active && quote != null && MatchesGenerated();
            // Saving needs a succeeded, unsaved job, unchanged inputs and a non-blank name.
            save.IsEnabled = active && job is {
                Status: "SUCCEEDED",
                Saved: false
            } && MatchesGenerated() && !string.IsNullOrWhiteSpace(name.Text);
            save.Content = generatedEditTarget != null ? "更新当前数字人 · 不收费"
                : job is { IsDigitalHuman: false } ? "保存头像 · 不收费" : "保存新数字人 · 不收费";
            saveHead.IsVisible = job is { IsDigitalHuman: true, HeadResult: not null };
            saveHead.IsEnabled = Active && restored && !working && !headSaved &&
                !string.IsNullOrWhiteSpace(name.Text);
            refresh.IsEnabled = Active && restored && !working && job != null;
            reloadQuote.IsEnabled = Active && !working;
            restore.IsEnabled = active && job?.DigitalHuman != null;
        }

        private async Task Adopt(ModelPortraitJob value)
        {
            CheckCurrent();
            // A null current job also counts as changed, because its null id differs from any job
            // id.
            var changed = job?.JobId != value.JobId;
            job = value;
            if (changed)
            {
                // For a new job, the previews are cleared and the current inputs are snapshotted
                // as the job's inputs. Scope is switched to body first for body-only jobs, because
                // Snapshot drops slots based on scope.
                head.Content = body.Content = null;
                bodyPath = headPath = null;
                headSaved = false;
                if (value.BodyOnly) Select(scope, "body");
                generatedScope = Value(scope);
                generatedSources = Snapshot();
                // The edit target is kept only when the job's spec points at that same model id.
                generatedEditTarget = editTarget?.ModelId == value.DigitalHuman?.SourceModelId
                    ? editTarget : null;
                if (value.DigitalHuman is { } applied) ApplySpec(applied);
                Select(identity, value.IdentityMode);
                authorized.IsChecked = value.PortraitAuthorized;
                if (!string.IsNullOrWhiteSpace(value.Name)) name.Text = value.Name;
            }
            status.Text = value.Status switch
            {
                "AWAITING_BODY" => "头肩已完成，核对后可继续全身 · 150分。",
                "SUCCEEDED" => value.Saved
                    ? "数字人已保存。"
                    : "制作完成，请核对头肩与全身原图后保存。",
                "FAILED" => "制作未完成：" + value.Error,
                _ => "正在确认或制作原任务，请勿重复提交。" + value.Error
            };
            observe(value);
            Update();
            // Results are loaded after the status and controls have been updated, so the panel
            // reflects the new job while the images download.
            await LoadResults();
        }

        private async Task LoadResults()
        {
            // Captures the job so that, after each await, the result can be dropped if a different
            // job has been adopted in the meantime.
            var current = job;
            if (current == null) return;
            try
            {
                if (current.HeadResult != null)
                {
                    var path = await client.HeadPhotoAsync(current, lifetime.Token);
                    CheckCurrent();
                    if (job?.JobId == current.JobId)
                    {
                        headPath = path;
                        head.Content = owner.Preview(path, 520, 310);
                    }
                }
                if (current.Status == "SUCCEEDED")
                {
                    var path = await client.PhotoAsync(current, lifetime.Token);
                    CheckCurrent();
                    if (job?.JobId == current.JobId)
                        if (!current.IsDigitalHuman) { headPath = path; head.Content = owner.Preview(path, 520, 310); }
                        else { bodyPath = path; body.Content = owner.Preview(path, 520, 380); }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                if (Active && job?.JobId == current.JobId)
                    status.Text = "原任务结果已保留，原图暂未载入，可重新加载，不收费：" + exception.Message;
            }
        }

        /// <summary>
        /// A null price marks a save confirmation. A price switches the primary button to a payment
        /// label. The result is true only if the user confirmed and the panel is still active.
        /// </summary>
        private async Task<bool> Confirm(string message, int? price = null)
        {
            CheckCurrent();
            var dialog = AppDialogs.Create(window, new(
                "确认操作", message, AppDialogKind.Confirmation,
                price == null ? "确认保存" : "确认支付" + price + "分", null, "取消",
                Name: "AppDialog", PrimaryName: "DigitalHumanFeeConfirm",
                CancelName: "DigitalHumanFeeCancel"));
            // The open dialog is kept in confirmation until it closes. The finally clears it even
            // if showing the dialog fails.
            confirmation = dialog;
            try { return await dialog.ShowDialog<AppDialogResult>(window) == AppDialogResult.Primary && Active; }
            finally { confirmation = null; }
        }

        /// <summary>
        /// Body scope sends no body, makeup or hair references, and the other scopes send no head.
        /// Those slots are nulled so comparisons ignore inputs the scope never submits.
        /// </summary>
        private Dictionary<string, Source?> Snapshot()
        {
            var value = sources.ToDictionary(x => x.Key, x => x.Value);
            if (Value(scope) == "body")
                foreach (var key in new[] { "body", "makeup", "hair" }) value[key] = null;
            else value["head"] = null;
            return value;
        }

        /// <summary>
        /// Compares the spec with ==, the scope, the identity mode, and each snapshot slot by hash.
        /// An empty slot matches when the generated slot is also empty.
        /// </summary>
        private bool MatchesGenerated() => job != null &&
            (job.DigitalHuman == null || job.DigitalHuman == CurrentSpec()) &&
            Value(scope) == generatedScope && Value(identity) == job.IdentityMode &&
            generatedSources != null &&
            Snapshot().All(x => generatedSources.GetValueOrDefault(x.Key)?.Sha256 == x.Value?.Sha256);

        /// <summary>
        /// Puts back the scope, spec, sources, identity and consent that produced the job, so
        /// MatchesGenerated becomes true again. It returns a completed task so it fits Task-based
        /// callers.
        /// </summary>
        private Task RestoreGenerated()
        {
            Select(scope, generatedScope);
            if (job?.DigitalHuman is { } applied) ApplySpec(applied);
            if (generatedSources != null)
                foreach (var pair in generatedSources) SetSource(pair.Key, pair.Value);
            if (job != null)
            {
                Select(identity, job.IdentityMode);
                authorized.IsChecked = job.PortraitAuthorized;
            }
            editTarget = generatedEditTarget;
            Update();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Re-hashes every chosen file. A file that was moved or edited after being picked stops
        /// the request before anything is charged.
        /// </summary>
        private static void ValidateSources(IReadOnlyDictionary<string, Source?> values)
        {
            foreach (var source in values.Values.Where(x => x != null))
                if (!File.Exists(source!.Path)
                    || ModelPhotoSpecFactory.HashFile(source.Path) != source.Sha256)
                    throw new InvalidOperationException("参考素材已变化，请重新选择；尚未提交制作。");
        }

        private async Task Generate() => await Busy(async () =>
        {
            var spec = CurrentSpec();
            spec.Validate();
            var selected = Snapshot();
            // Sources are checked before the dialog, again after it in case files changed while it
            // was open, and again after the body guide render.
            ValidateSources(selected);
            var selectedScope = Value(scope);
            var selectedIdentity = Value(identity);
            var consent = authorized.IsChecked == true;
            var autoBody = selectedScope == "full" && oneGo.IsChecked == true;
            // The price follows the same rule as the button label. For example, full scope with
            // one-go ticked costs 50 for the head plus 150 for the body, 200 in total.
            var price = selectedScope == "body" ? 150 : autoBody ? 200 : 50;
            if (!await Confirm(selectedScope == "body" ? "只制作全身三视图，复用所选头肩，收取150分。"
                : autoBody ? "头肩50分 + 全身150分，共200分；头肩成功后自动继续。重新制作会再次收费，保存不收费。"
                : "先制作头肩六视图，收取50分；继续全身需另行确认150分。", price)) return;
            CheckCurrent();
            ValidateSources(selected);
            ModelPortraitJob next;
            if (selectedScope == "body")
            {
                // Without a chosen head source, the head picture loaded from the current job is
                // reused. Its hash must still equal the job's head result, compared
                // case-insensitively.
                var head = selected["head"]?.Path ?? headPath
                    ?? throw new InvalidOperationException("请先选择已有头肩六视图。");
                if (selected["head"] == null && job?.HeadResult is { } headResult &&
                    !ModelPhotoSpecFactory.HashFile(head).Equals(
                        headResult.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("原头肩图片已变化，请重新加载；尚未提交制作。");
                next = await client.BeginBodyOnlyAsync(
                    head, spec, quote, consent, selected["face"]?.Path, job != null, lifetime.Token);
            }
            else
            {
                // The proportion guide is rendered only when no body reference photo is chosen.
                var bodyGuide = selected["body"] == null ? await Task.Run(() =>
                    DigitalHumanBodyGuide.RenderAsync(spec, lifetime.Token), lifetime.Token) : null;
                CheckCurrent();
                ValidateSources(selected);
                next = await client.BeginDigitalHumanAsync(
                    selected["face"]?.Path, spec, quote, consent, selectedIdentity,
                    job != null || editTarget != null, selected["body"]?.Path,
                    selected["makeup"]?.Path, selected["hair"]?.Path, lifetime.Token,
                    autoBody, bodyGuide);
            }
            CheckCurrent();
            await Adopt(next);
            // Polling starts only while the returned job is still pending.
            if (next.IsPending) StartTracking();
        });

        private async Task ContinueBody() => await Busy(async () =>
        {
            // The body stage reuses the finished head, so the inputs have to match what produced
            // it.
            if (!MatchesGenerated())
                throw new InvalidOperationException("参数或参考已调整，请先恢复已生成方案后继续原全身阶段。");
            if (!await Confirm("复用已完成头肩，只制作全身三视图，收取150分；不会重新生成头肩。", 150)) return;
            CheckCurrent();
            var next = await client.RetryDigitalHumanBodyAsync(true, lifetime.Token);
            CheckCurrent();
            await Adopt(next);
            if (next.IsPending) StartTracking();
        });

        private async Task Refresh() => await Busy(async () =>
        {
            var next = await client.RefreshAsync(lifetime.Token);
            CheckCurrent();
            await Adopt(next);
            if (next.IsPending) StartTracking();
        });
        /// <summary>
        /// Only one polling loop runs at a time. A refresh that adopts a pending job while Track is
        /// running leaves that loop in place.
        /// </summary>
        private void StartTracking() { if (tracking == null || tracking.IsCompleted) tracking = Track(); }

        /// <summary>
        /// Polls every five seconds while the job is pending and the panel is active. A poll is
        /// skipped while another action is working, and lifetime cancellation ends the loop.
        /// </summary>
        private async Task Track()
        {
            while (Active && job?.IsPending == true)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), lifetime.Token);
                    if (!working && Active && job?.IsPending == true) await Refresh();
                }
                catch (OperationCanceledException) { return; }
            }
        }
    }
}
