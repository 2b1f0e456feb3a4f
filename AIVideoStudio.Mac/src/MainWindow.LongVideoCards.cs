/*
 * Builds the long-video tab's cards for the reference video, image pool, analysis, segment plan
 * and output, and keeps them in step with the `longVideo` model. Each card builder creates its
 * controls and stores the ones it updates later in `lv*` fields. Every handler changes `longVideo`
 * first and then calls `RefreshLongVideoUi`, which copies the model's labels and flags into those
 * fields. It then rebuilds the image tiles and segment rows, but only when a signature string of
 * their shown state has changed. All card builders must run before a refresh, because a refresh
 * only checks `lvReferenceLabel` for null and assumes the other fields are set.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AIVideoStudio.Core;
using AIVideoStudio.Mac.Platform;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
  /// <summary>
  /// Lays out two equal columns: the reference video on the left, and identity, background and
  /// accessories on the right. The labels start empty or with a hint, and `RefreshLongVideoUi`
  /// fills them in.
  /// </summary>
  private Control LongVideoSourceCard()
  {
    var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 14 };
    lvReferenceLabel = Text("未选择参考视频", 15, "#F2F3F5");
    lvReferenceMeta = Text("选择后自动读取时长与分辨率；超过 3 分钟会截取前 3 分钟，原文件保留。", 11, "#A2A7B0");
    var referencePick = Button("选择参考视频", LongVideoReferencePickAndAnalyzeAsync);
    referencePick.Name = "LongVideoPickReference";
    // Calls `ResetForReferenceVideoChange` before `ClearReferenceVideo`, then refreshes so the
    // labels and buttons follow the emptied model.
    var referenceClear = Button("清空参考视频", () => { longVideo.ResetForReferenceVideoChange(); longVideo.ClearReferenceVideo(); RefreshLongVideoUi(); return; });
    var left = Column(lvReferenceLabel, lvReferenceMeta, Row(referencePick, referenceClear)); left.Spacing = 7;
    lvIdentityLabel = Text("", 13, "#F2F3F5"); lvBackgroundLabel = Text("", 13, "#F2F3F5"); lvAccessoriesLabel = Text("", 12, "#A2B0C8");
    var identityPick = Button("选择出镜人物", PickLongVideoIdentityAsync);
    identityPick.Name = "LongVideoPickIdentity";
    var identityClear = Button("清除", () => { longVideo.ClearIdentity(); RefreshLongVideoUi(); return; });
    var backgroundPick = Button("选择背景", PickLongVideoBackgroundAsync);
    backgroundPick.Name = "LongVideoPickBackground";
    var backgroundClear = Button("保留原场景", () => { longVideo.ClearBackground(); RefreshLongVideoUi(); return; });
    var accessories = Button("配置移除配饰", ConfigureLongVideoAccessoriesAsync);
    var right = Column(lvIdentityLabel, Row(identityPick, identityClear), lvBackgroundLabel, Row(backgroundPick, backgroundClear), lvAccessoriesLabel, accessories); right.Spacing = 6;
    // Only the right column gets an explicit column index. The left one stays in column 0 by
    // default.
    Grid.SetColumn(right, 1); grid.Children.Add(left); grid.Children.Add(right);
    return Card(grid);
  }

  private Control LongVideoImageCard()
  {
    // The Auto,*,Auto header lets the star column take the spare width, which pushes the action
    // buttons in column 2 to the right edge.
    var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10 };
    var title = Text("素材池", 16, "#F2F3F5");
    lvImageCount = Text("0 张", 12, "#A2A7B0");
    lvSelectedImageRole = Text("", 12, "#B7A1F8");
    var left = Row(title, lvImageCount, lvSelectedImageRole);
    header.Children.Add(left);
    var addImages = Button("添加图片", PickLongVideoImagesAsync);
    addImages.Name = "LongVideoAddImages";
    var clear = Button("清空项目", async () =>
    {
      // Nothing is cleared unless the user confirms. The model drops the reference video, images,
      // identity, background, plan and final output together.
      if (!await Confirm("清空长视频项目", "将清空当前参考视频、素材池和分析计划。已保存图片可手动恢复。")) return;
      longVideo.ResetForNewProject();
      RefreshLongVideoUi();
    });
    clear.Name = "LongVideoClearProject";
    var actions = Row(addImages, clear);
    Grid.SetColumn(actions, 2); header.Children.Add(actions);
    // Stays empty here. `RefreshLongVideoImages` fills it with one tile per image.
    lvImageTiles = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 6 };
    var content = Column(header, lvImageTiles); content.Spacing = 8;
    return Card(content);
  }

  private Control LongVideoAnalysisCard()
  {
    lvAnalysisBadge = Text("未分析", 13, "#CFC7F7");
    lvAnalysisSummary = Text("等待素材", 12, "#A2A7B0");
    lvWarning = Text("", 12, "#E9BC70");
    lvPlanSummary = Text("", 12, "#A2B0C8");
    // Async handlers in this card are passed through `Safe` rather than given to `Button`
    // directly.
    lvAnalyzeButton = Button("开始分析", () => Safe(AnalyzeLongVideoAsync));
    lvAnalyzeButton.Name = "LongVideoAnalyze";
    var projectButton = Button("打开项目", () => Safe(OpenLongVideoProjectAsync));
    projectButton.Name = "LongVideoOpenProject";
    var merge = Button("合并同 look 分段", async () =>
    {
      // A false result means nothing was merged. The summary is shown as a message and no refresh
      // happens. On success, only a refresh runs.
      if (!longVideo.MergeSameLookSegments(out var summary)) await ShowLongVideoMessageAsync("合并分段", summary);
      else RefreshLongVideoUi();
    });
    var actions = Row(lvAnalyzeButton, projectButton, merge);
    var column = Column(Row(lvAnalysisBadge, lvPlanSummary), lvAnalysisSummary, lvWarning, actions); column.Spacing = 7;
    return Card(column);
  }

  private Control LongVideoPlanCard()
  {
    lvSegments = new StackPanel { Spacing = 5 };
    var header = Row(Text("分段计划", 16, "#F2F3F5"), Text("每段最长 15 秒；提交前可删除/拆分/合并/改边界", 12, "#A2A7B0"));
    var column = Column(header, lvSegments); column.Spacing = 8;
    return Card(column);
  }

  private Control LongVideoOutputCard()
  {
    lvGenerationStatus = Text("", 13, "#DDE1EA");
    lvFinalOutput = Text("", 12, "#A2A7B0");
    // Retrying a segment later makes the same call, with both flags false, after changing which
    // segments are selected.
    lvGenerateButton = Button("开始生成", () => Safe(() => StartLongVideoGenerationAsync(false, false)));
    lvGenerateButton.Name = "LongVideoGenerate";
    // Does nothing while `FinalOutputPath` is null. The refresh also disables the button whenever
    // `HasFinalOutput` is false.
    lvOpenFinalButton = Button("打开成片", () => { if (longVideo.FinalOutputPath is { } output) MacShell.Open(output); return; });
    lvOpenFinalButton.Name = "LongVideoOpenFinal";
    var rebuild = Button("重新拼接", () => Safe(RebuildLongVideoFinalAsync));
    var column = Column(Row(lvGenerateButton, rebuild, lvOpenFinalButton), lvGenerationStatus, lvFinalOutput); column.Spacing = 7;
    return Card(column);
  }

  /// <summary>
  /// Returns at once until `LongVideoSourceCard` has run. After that, every label and button is
  /// overwritten from the model on each call, so handlers never edit controls themselves.
  /// </summary>
  private void RefreshLongVideoUi()
  {
    if (lvReferenceLabel is null) return;
    lvReferenceLabel.Text = longVideo.ReferenceVideoLabel;
    // Without a reference video this shows the same hint text the card was built with.
    lvReferenceMeta!.Text = longVideo.HasReferenceVideo ? $"时长 {longVideo.ReferenceVideoDurationLabel} · {longVideo.ReferenceVideoMetaLabel}" : "选择后自动读取时长与分辨率；超过 3 分钟会截取前 3 分钟，原文件保留。";
    lvIdentityLabel!.Text = "出镜人物：" + longVideo.IdentitySummary;
    lvBackgroundLabel!.Text = "背景：" + longVideo.BackgroundSummary;
    lvAccessoriesLabel!.Text = "配饰：" + longVideo.AccessoriesLabel;
    lvImageCount!.Text = longVideo.ImageCountLabel;
    lvSelectedImageRole!.Text = longVideo.HasSelection ? "已选：" + longVideo.SelectedImageRole : "";
    lvAnalysisBadge!.Text = longVideo.AnalysisBadgeText;
    lvAnalysisSummary!.Text = longVideo.AnalysisSummary;
    // With a plan, the look count is appended, for example the plan summary followed by " · look
    // 3/5" when 3 of 5 looks are supplied.
    lvPlanSummary!.Text = longVideo.PlanSummary + (longVideo.HasPlan ? $" · look {longVideo.SuppliedLookCount}/{longVideo.TotalLookCount}" : "");
    // The look warning goes on a second line only when it is non-empty. The whole label is hidden
    // when the combined text is empty.
    lvWarning!.Text = longVideo.IdentityWarningText + (longVideo.LookWarningText.Length > 0 ? "\n" + longVideo.LookWarningText : "");
    lvWarning.IsVisible = lvWarning.Text.Length > 0;
    lvAnalyzeButton!.Content = longVideo.AnalyzeButtonText; lvAnalyzeButton.IsEnabled = longVideo.CanAnalyze;
    lvGenerateButton!.Content = longVideo.GenerateButtonText; lvGenerateButton.IsEnabled = longVideo.CanGenerate;
    lvGenerationStatus!.Text = longVideo.GenerationStatus;
    lvFinalOutput!.Text = longVideo.HasFinalOutput ? "成片：" + longVideo.FinalOutputPath : "尚无拼接成片";
    lvOpenFinalButton!.IsEnabled = longVideo.HasFinalOutput;
    RefreshLongVideoImages(); RefreshLongVideoSegments();
  }

  private void RefreshLongVideoImages()
  {
    if (lvImageTiles is null) return;
    // The signature lists each image's path, role and selection, for example
    // "/a.jpg:role:True|/b.jpg:role:False". Selecting, removing or re-tagging an image changes it
    // and forces a rebuild.
    var signature = string.Join("|", longVideo.Images.Select(image => image.Path + ":" + image.Role + ":" + image.IsSelected));
    // An equal signature means the tiles already match the model, so repeated refreshes don't
    // recreate controls or lose their event handlers.
    if (signature == lvImageSignature) return; lvImageSignature = signature;
    lvImageTiles.Children.Clear();
    if (!longVideo.HasImages)
    {
      lvImageTiles.Children.Add(Text("添加完整 look、商品图或身份图；分析会自己识别每张图的用途。", 12, "#A2A7B0"));
      return;
    }
    foreach (var image in longVideo.Images)
    {
      var thumb = Preview(image.Path, 88, 112);
      var role = Text(image.Role, 10, "#B7A1F8");
      var remove = new Button { Content = "移除", FontSize = 10, Padding = new Thickness(6, 2), Margin = new Thickness(0) };
      // The closure holds this exact image object. After removal, the changed signature makes the
      // next refresh drop this tile.
      remove.Click += (_, _) => { longVideo.RemoveImage(image); RefreshLongVideoUi(); return; };
      var column = Column(thumb, role, remove); column.Spacing = 2;
      var border = new Border { Child = column, Padding = new Thickness(4), CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(image.IsSelected ? 2 : 1), BorderBrush = Brush.Parse(image.IsSelected ? "#B7A1F8" : "#3A4050"), Background = Brush.Parse("#1E222B") };
      // Pressing anywhere on the tile selects its image. The refresh then redraws every tile so
      // only the selected one gets the thicker highlighted border.
      border.PointerPressed += (_, _) => { longVideo.SelectedImage = image; RefreshLongVideoUi(); return; };
      lvImageTiles.Children.Add(border);
    }
  }

  private void RefreshLongVideoSegments()
  {
    if (lvSegments is null) return;
    // Every value a row displays or branches on goes into this string, so any change to a
    // segment's range, status, output or flags rebuilds all rows.
    var signature = string.Join("|", longVideo.Segments.Select(segment => $"{segment.Index}:{segment.Start:0.###}:{segment.End:0.###}:{segment.Status}:{segment.IsSelected}:{segment.IsSubmitted}:{segment.GeneratedOutputPath}:{segment.EditStartSeconds:0.###}:{segment.EditEndSeconds:0.###}:{segment.Look}:{segment.Detail}:{segment.LookStatusLabel}:{segment.EditRangeLabel}:{segment.CanSelect}:{segment.CanRetry}:{segment.CanRegenerate}:{segment.HasGeneratedVideo}"));
    if (signature == lvSegmentSignature) return; lvSegmentSignature = signature;
    lvSegments.Children.Clear();
    if (!longVideo.HasPlan)
    {
      lvSegments.Children.Add(Text("分析完成后会在这里显示分段计划。", 12, "#A2A7B0"));
      return;
    }
    // Rows are shown in `Index` order, whatever order the `Segments` list holds.
    foreach (var segment in longVideo.Segments.OrderBy(segment => segment.Index)) lvSegments.Children.Add(LongVideoSegmentRow(segment));
  }

  private Control LongVideoSegmentRow(LongVideoSegmentItem segment)
  {
    var selected = new CheckBox { IsChecked = segment.IsSelected, IsEnabled = segment.CanSelect, VerticalAlignment = VerticalAlignment.Center };
    // `CanSelect` is checked again when the event fires. Because `IsSelected` is part of the
    // segment signature, the refresh that follows rebuilds the rows.
    selected.IsCheckedChanged += (_, _) => { if (segment.CanSelect) { segment.IsSelected = selected.IsChecked == true; RefreshLongVideoUi(); } return; };
    var title = Text($"{segment.Index:000} · {segment.Look}", 14, "#F2F3F5");
    var detail = Text(segment.Detail + " · " + segment.LookStatusLabel + (segment.EditRangeLabel.Length > 0 ? " · " + segment.EditRangeLabel : ""), 11, "#A2A7B0");
    // Only the exact status strings for done and failed get green or red. Every other status uses
    // the neutral colour.
    var status = Text(segment.Status, 12, segment.Status == "完成" ? "#66CBA1" : segment.Status == "失败" ? "#EF888A" : "#DDE1EA");
    var textColumn = Column(title, detail); textColumn.Spacing = 2;
    var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
    if (segment.CanRetry)
    {
      var retry = new Button { Content = "重试", FontSize = 11, Padding = new Thickness(8, 4) };
      retry.Click += (_, _) =>
      {
        // Deselects every other segment so that only this one is selected, then starts the same
        // generation call as the main button.
        foreach (var item in longVideo.Segments) item.IsSelected = ReferenceEquals(item, segment);
        Safe(() => StartLongVideoGenerationAsync(false, false));
        return;
      };
      actions.Children.Add(retry);
    }
    if (segment.CanRegenerate)
    {
      var regenerate = new Button { Content = "再次生成", FontSize = 11, Padding = new Thickness(8, 4) };
      regenerate.Click += (_, _) => { Safe(() => RegenerateLongVideoSegmentAsync(segment)); return; };
      actions.Children.Add(regenerate);
    }
    // Edit and delete buttons appear only while the model allows plan editing.
    if (longVideo.CanEditSegments)
    {
      var edit = new Button { Content = "编辑", FontSize = 11, Padding = new Thickness(8, 4) };
      edit.Click += (_, _) => { Safe(() => EditLongVideoSegmentAsync(segment)); return; };
      var delete = new Button { Content = "删除", FontSize = 11, Padding = new Thickness(8, 4) };
      delete.Click += async (_, _) =>
      {
        if (!await Confirm("删除分段", $"删除第 {segment.Index:000} 段？")) return;
        // The position is looked up when the button is clicked, not when the row was built,
        // because deletions and merges can shift the list. A missing segment gives -1 and a
        // "segment does not exist" message.
        var index = longVideo.Segments.IndexOf(segment);
        var summary = index < 0 ? "分段不存在。" : "";
        // When `DeleteSegment` returns false, its summary is shown. The UI is refreshed in either
        // case.
        if (index < 0 || !longVideo.DeleteSegment(index, out summary)) await ShowLongVideoMessageAsync("删除分段", summary);
        RefreshLongVideoUi();
        return;
      };
      actions.Children.Add(edit); actions.Children.Add(delete);
    }
    var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), ColumnSpacing = 10, Margin = new Thickness(2) };
    row.Children.Add(selected);
    Grid.SetColumn(textColumn, 1); row.Children.Add(textColumn);
    Grid.SetColumn(status, 2); row.Children.Add(status);
    Grid.SetColumn(actions, 3); row.Children.Add(actions);
    var border = new Border { Child = row, Padding = new Thickness(8, 6), CornerRadius = new CornerRadius(8), Background = Brush.Parse(segment.HasGeneratedVideo ? "#1D2B26" : "#20242E"), BorderBrush = Brush.Parse("#343A48"), BorderThickness = new Thickness(1) };
    return border;
  }

  private async Task PickLongVideoIdentityAsync()
  {
    // A test or host-supplied `LongVideoImagePicker` takes precedence over the platform picker. A
    // null path leaves the model unchanged.
    var path = await (LongVideoImagePicker ?? picker.PickImageAsync)(); if (path is null) return;
    // The file name without its folder is passed as the identity's display name.
    longVideo.SetIdentity(path, Path.GetFileName(path));
    RefreshLongVideoUi();
  }

  private async Task PickLongVideoBackgroundAsync()
  {
    var path = await (LongVideoImagePicker ?? picker.PickImageAsync)(); if (path is null) return;
    longVideo.SetBackground(path);
    RefreshLongVideoUi();
  }

  private async Task PickLongVideoImagesAsync()
  {
    // An empty result adds nothing and skips the refresh. Otherwise, all chosen paths go to
    // `AddImages` in one call.
    var paths = await (LongVideoImagesPicker ?? picker.PickImagesAsync)();
    if (paths.Count == 0) return;
    longVideo.AddImages(paths); RefreshLongVideoUi();
  }
}
