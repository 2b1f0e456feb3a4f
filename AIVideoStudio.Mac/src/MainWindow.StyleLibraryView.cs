/*
 * Builds two modal dialogs for the style library. The first collects batch settings (product
 * group, skip-or-regenerate policy, gender and an optional library model) and returns them. It
 * loops so the user can leave the form to pick a model and come back to the same controls. The
 * second lets the user tick which reference roles a photo supplies and saves them in the
 * background. Both check, after each await, that their operation or photo detail is still current,
 * and drop the result if it is not.
 */
using AIVideoStudio.Core;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using Avalonia.Automation;
using Avalonia.Media.TextFormatting;
using static AIVideoStudio.Mac.MacUi;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class StyleLibraryView
    {
        /// <summary>
        /// Returns the chosen settings when the user presses next. Returns null when the user
        /// cancels or when the loop stops because the operation is no longer current.
        /// </summary>
        async Task<BatchConfiguration?> ConfigureBatchAsync(
            string? reportGroup,
            IReadOnlyList<JsonElement> groups,
            StyleLibraryStyle style,
            BatchOperation operation)
        {
            var group = new ComboBox
            {
                Name = "StyleBatchGroup",
                ItemsSource = groups.Select(g => BatchText(g, "name")).ToArray(),
                SelectedIndex = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // A report fixes the group: the matching group_id (ordinal comparison) is preselected
            // and the combo is locked. A group that has vanished since the report raises an error
            // instead of silently applying to another group.
            if (reportGroup is not null)
            {
                var index = groups.ToList().FindIndex(g => string.Equals(BatchText(g, "group_id"), reportGroup, StringComparison.Ordinal));
                if (index < 0) throw new InvalidOperationException("报告对应的分组已不存在，请重新分析当前分组。");
                group.SelectedIndex = index;
                group.IsEnabled = false;
            }
            var policy = new ComboBox
            {
                Name = "StyleBatchPolicy",
                ItemsSource = new[] { "跳过已生成", "再生成一张，保留原图" },
                SelectedIndex = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var gender = new ComboBox
            {
                Name = "StyleBatchGender",
                ItemsSource = new[] { "女装", "男装" },
                SelectedIndex = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // These three values describe the picked model and are always set together and cleared
            // together, by the pick loop and by the clear handler.
            LibraryModel? model = null;
            Bitmap? portrait = null;
            string? modelPath = null;
            var image = new Image { Name = "StyleBatchModelImage", Width = 48, Height = 48, Stretch = Stretch.UniformToFill, IsVisible = false };
            var viewport = new Border { Name = "StyleBatchModelViewport", Width = 48, Height = 48, Child = image, IsVisible = false };
            var picker = B("从模特库选择头像", "StyleBatchModelPick", () => Task.CompletedTask);
            picker.HorizontalAlignment = HorizontalAlignment.Stretch;
            picker.HorizontalContentAlignment = HorizontalAlignment.Left;
            var modelName = T("从模特库选择头像", 14);
            modelName.VerticalAlignment = VerticalAlignment.Center;
            picker.Content = modelName;
            var header = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 10 };
            header.Children.Add(viewport);
            Grid.SetColumn(picker, 1);
            header.Children.Add(picker);
            // The preview offers the portrait only when model, bitmap and path are all present;
            // otherwise it offers an empty list.
            owner.AttachImagePreview(viewport, () => model is null || portrait is null || modelPath is null ? [] : [new(model.Name, _ => Task.FromResult(modelPath))], () => false, null);
            var clear = B("取消指定", "StyleBatchModelClear", () => Task.CompletedTask);
            clear.IsVisible = false;
            var groupLabel = T("选择商品分组", 14);
            var genderLabel = T("搭配性别", 14);
            var policyLabel = T("已有该风格搭配图的商品", 14);
            AutomationProperties.SetLabeledBy(group, groupLabel);
            AutomationProperties.SetLabeledBy(gender, genderLabel);
            AutomationProperties.SetLabeledBy(policy, policyLabel);
            // The panel is built once and reused by every form the loop opens, so selections
            // survive a trip to the model picker.
            var controls = Col(T(style.Name, 18), groupLabel, group, genderLabel, gender,
                T("指定模特头像（可选）", 14), header, clear,
                T("整批使用同一模特；选定后性别跟随模特。未指定时自动匹配模特库人物。", 12), policyLabel, policy,
                T("下一步勾选商品并确认费用。使用整组风格参考和当前搭配品设置，不重新分析风格。", 12));
            if (reportGroup is not null) controls.Children.Add(T("仅应用报告中符合筛选条件的已完成颜色。每个勾选颜色生成1张，¥0.50/色；下一步查看对应颜色正面图并确认最终费用。", 12));
            // Clearing drops the model and disposes its bitmap. It also re-enables gender, which
            // was locked to the model's gender.
            clear.Click += (_, _) =>
            {
                model = null;
                modelPath = null;
                portrait?.Dispose();
                portrait = null;
                image.Source = null;
                image.IsVisible = clear.IsVisible = viewport.IsVisible = false;
                modelName.Text = "从模特库选择头像";
                gender.IsEnabled = true;
            };
            try
            {
                // Each pass shows a fresh form. The form can close by next (proceed), by the
                // picker button (picking), or by cancel, which sets neither flag.
                while (operation.Current)
                {
                    var picking = false;
                    var proceed = false;
                    using (var form = new OwnedForm(this, reportGroup is null ? "批量应用风格" : "应用筛选结果", "StyleLibraryBatchConfiguration", operation.Token))
                    {
                        form.Form.Children.Add(controls);
                        // The picker button outlives each form, so its handler is attached per
                        // form and detached in the finally. Without the detach, handlers would
                        // pile up and close windows that are already gone.
                        EventHandler<RoutedEventArgs> pick = (_, _) => { picking = true; form.Window.Close(); };
                        picker.Click += pick;
                        var next = B("选择商品颜色", "StyleBatchConfigurationNext", () =>
                        {
                            proceed = true;
                            form.Window.Close();
                            return Task.CompletedTask;
                        });
                        next.Classes.Add("primary");
                        try
                        {
                            await form.Show(new StackPanel(), next, null, "取消");
                        }
                        finally
                        {
                            picker.Click -= pick;
                            // The shared panel is taken out of the closing form so it can be
                            // placed in the next form, because an Avalonia control can have only
                            // one parent.
                            form.Form.Children.Remove(controls);
                        }
                    }
                    operation.Check();
                    if (proceed)
                    {
                        // Worked example: policy index 1 with a male model gives "REGENERATE" and
                        // "MALE". The model's gender overrides the combo, and the board reference
                        // carries the model's id and hash.
                        var selected = groups[group.SelectedIndex];
                        var regenerate = policy.SelectedIndex == 1 ? "REGENERATE" : "SKIP";
                        return new(
                            BatchText(selected, "group_id"),
                            regenerate,
                            model?.Gender ?? (gender.SelectedIndex == 1 ? "MALE" : "FEMALE"),
                            model is null ? null : new CloudGarmentClient.BoardModelReference(model.ModelId, model.Sha256),
                            model);
                    }
                    // The form closed without next or pick, which means the user cancelled.
                    if (!picking) return null;
                    (LibraryModel Model, string Path)? choice = await owner.PickLibraryModelAsync(operation.Token, false, false);
                    operation.Check();
                    // A cancelled model picker just reopens the form with the earlier state
                    // intact.
                    if (choice is null) continue;
                    // Decodes the portrait off the UI thread at 96 pixels wide, twice the 48-pixel
                    // viewport.
                    var replacement = await Task.Run(() =>
                    {
                        using var stream = File.OpenRead(choice.Value.Path);
                        return Bitmap.DecodeToWidth(stream, 96, BitmapInterpolationMode.MediumQuality);
                    }, operation.Token);
                    // If the operation went stale during decoding, the new bitmap is disposed
                    // before Check so it does not leak.
                    if (!operation.Current)
                    {
                        replacement.Dispose();
                        operation.Check();
                    }
                    // The image source is detached before the old bitmap is disposed, so the image
                    // never holds a disposed bitmap.
                    image.Source = null;
                    portrait?.Dispose();
                    portrait = replacement;
                    model = choice.Value.Model;
                    modelPath = choice.Value.Path;
                    image.Source = portrait;
                    image.IsVisible = viewport.IsVisible = clear.IsVisible = true;
                    modelName.Text = model.Name;
                    // Gender follows the chosen model and is locked until the clear handler
                    // unlocks it.
                    gender.SelectedIndex = model.Gender == "MALE" ? 1 : 0;
                    gender.IsEnabled = false;
                }
                // The loop ended because the operation is no longer current.
                return null;
            }
            finally { image.Source = null; portrait?.Dispose(); }
        }
        /// <summary>
        /// Lets the user change which roles a photo may feed into generation. The dialog is skipped
        /// if the photo detail has moved on or another dialog is open.
        /// </summary>
        async Task CollectPhotoRolesAsync(StyleLibraryStyle style, StyleLibraryPhoto photo)
        {
            // The captured version lets each later DetailCurrent check tell whether the shown
            // detail changed while the dialog was open.
            var version = detailVersion;
            if (!DetailCurrent(style, photo, version) || dialogs.Count != 0) return;
            using var form = new OwnedForm(this, "设置图片用途", "StyleLibraryPhotoScopeDialog", lifetime.Token);
            form.Form.Children.Add(T("选择这张图可以提供什么。文字、Logo 和人物身份始终不会作为生成来源；历史任务保留原设置。", 13));
            // The current roles, compared ordinally, set the initial ticks and later show whether
            // anything changed.
            var roles = photo.EffectiveReferenceRoles.ToHashSet(StringComparer.Ordinal);
            var choices = new[]
            {
                ("outfit", "穿搭关系 · 廓形、层次、穿法"),
                ("item", "单品线索 · 指定单品参考"),
                ("mood", "摄影氛围 · 机位、光线、姿态与色调"),
                ("layout", "版式 · 仅供方案灵感，成图不传原图")
            }.Select(item => (item.Item1, new CheckBox { Content = item.Item2, IsChecked = roles.Contains(item.Item1) })).ToArray();
            foreach (var item in choices) form.Form.Children.Add(item.Item2);
            var saving = false;
            var save = B("保存用途 · 免费", "StylePhotoScopeSave", () => Task.CompletedTask);
            void Refresh()
            {
                // With nothing ticked, the save button changes its label to say the photo will
                // provide no generation source. Saving stays allowed.
                var empty = choices.All(item => item.Item2.IsChecked != true);
                save.IsEnabled = !saving;
                save.Content = empty ? "不提供可生成来源" : "保存用途 · 免费";
            }
            foreach (var item in choices) item.Item2.IsCheckedChanged += (_, _) => Refresh();
            Refresh();
            // The saving flag ignores repeat clicks until the background save finishes.
            save.Click += (_, _) =>
            {
                if (saving) return;
                saving = true;
                string[] result;
                try
                {
                    // A stale detail closes the form without saving.
                    if (!DetailCurrent(style, photo, version))
                    {
                        form.Window.Close();
                        return;
                    }
                    HashSet<string> selectedRoles = choices.Where(item => item.Item2.IsChecked == true).Select(item => item.Item1).ToHashSet(StringComparer.Ordinal);
                    result = selectedRoles.ToArray();
                    // An unchanged set closes the form with no network call. For example, stored
                    // {outfit, mood} against ticked {mood, outfit} is equal as a set.
                    if (roles.SetEquals(selectedRoles))
                    {
                        form.Window.Close();
                        return;
                    }
                }
                catch
                {
                    // If anything before the background save fails, saving is released and the
                    // button restored before the exception is rethrown.
                    saving = false;
                    Refresh();
                    throw;
                }
                // The save is not awaited; it closes the form on success or re-enables saving,
                // and version lets it drop a result for a detail that moved on.
                _ = form.Run(async () =>
                {
                    try
                    {
                        // The result is applied only if the form's token was not cancelled and the
                        // detail is still the same version. The list is then updated, the form
                        // closed and the detail reshown with the new roles.
                        var updated = await client.SetPhotoScopeAsync(style.StyleId, photo.PhotoId, result, form.Cancellation.Token);
                        form.Check();
                        if (!DetailCurrent(style, photo, version)) return;
                        Update(updated); form.Window.Close(); ShowDetail(updated);
                        status.Text = "图片用途已保存，历史任务不变";
                    }
                    finally { saving = false; if (form.Window.IsVisible) Refresh(); }
                });
            };
            // Awaits until the form closes, whether by cancel or by a successful save.
            await form.Show(new StackPanel(), save, null, "取消");
        }
    }
}
