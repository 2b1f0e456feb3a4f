/*
 * Builds the Avalonia controls for the subaccount management screen: account rows, a seven-column
 * quota table, a paged and filterable job list, and a job detail panel. The job list and the
 * detail panel read from a SubaccountManagementViewModel. Filter and pager controls set its fields
 * and then call LoadJobsAsync. Selecting a job awaits SelectJobAsync before the detail panel is
 * redrawn. Each task row loads its preview only when it enters the visual tree, sharing the
 * previewSlots gate and the previewSession token with the other rows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    /// <summary>
    /// Quota 0 means unlimited. Otherwise the server's RemainingCent is used when present, else
    /// quota minus spent minus reserved, clamped at zero. For example, quota 1000, spent 700 and
    /// reserved 500 give max(0, -200) = 0.
    /// </summary>
    private static string Remaining(CloudSubaccountInfo account) => account.QuotaCent == 0 ? "不限" : Money(account.RemainingCent ?? Math.Max(0, account.QuotaCent - account.SpentCent - account.ReservedCent));

    /// <summary>
    /// Colours are parsed with Brush.Parse, so callers pass colour strings such as "#1D4036".
    /// </summary>
    private static Border Pill(string label, string color, string background) => new()
    {
        Child = Text(label, 11, color),
        Background = Brush.Parse(background),
        Padding = new Thickness(8, 5),
        CornerRadius = new CornerRadius(6),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// The sign of Id picks the role: negative is the main account, positive is a subaccount, and
    /// zero is the combined entry for both.
    /// </summary>
    private Control ManagedAccountRow(SubaccountRow row)
    {
        var a = row.Data;
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("40,*"), Margin = new Thickness(0, 2), MinHeight = 56 };
        // Name[..1] runs only after the blank check, so it never sees an empty name.
        var initial = a.Id == 0 ? "全" : string.IsNullOrWhiteSpace(a.Name) ? "账" : a.Name[..1].ToUpperInvariant();
        grid.Children.Add(new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(17),
            Background = Brush.Parse(a.Id < 0 ? "#795AE8" : "#4267DA"),
            Child = new TextBlock { Text = initial, FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        });
        // Keeps only the text before the first " · ". For a main account whose name holds '@',
        // only the part before '@' is kept, so "name@host · extra" becomes "name".
        var displayName = a.Name.Split(" · ")[0];
        var accountEmail = a.Email;
        if (a.Id < 0 && displayName.Contains('@')) displayName = displayName.Split('@')[0];
        var role = a.Id < 0 ? "主账号" : a.Id > 0 ? "子账号" : "主账号与子账号";
        // The combined entry shows only its name and role. Other rows add the email, and a
        // disabled account gets "已停用" appended to the role in red.
        var content = a.Id == 0
            ? Column(SingleLine(displayName, 14, "#F2F3F8"), Text(role, 11, "#9F91D9"))
            : Column(SingleLine(displayName, 14, "#F2F3F8"), SingleLine(accountEmail, 11, "#ADB4C7"), Text(a.Enabled ? role : role + " · 已停用", 10, a.Enabled ? "#9F91D9" : "#FF888D"));
        content.Spacing = 4;
        Grid.SetColumn(content, 1);
        grid.Children.Add(content);
        return grid;
    }

    /// <summary>
    /// Cell i goes to column i, so the header and every row pass their seven cells in the same
    /// order to line up under the same column widths.
    /// </summary>
    private static Grid SubaccountTableCells(params Control[] cells)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("75,*,70,80,80,88,88"), Margin = new Thickness(0, 8) };
        for (var i = 0; i < cells.Length; i++)
        {
            cells[i].VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(cells[i], i);
            grid.Children.Add(cells[i]);
        }
        return grid;
    }

    private static Control SubaccountTableHeader() => new Border
    {
        BorderBrush = Brush.Parse("#394153"),
        BorderThickness = new Thickness(0, 0, 0, 1),
        Padding = new Thickness(12, 4),
        Child = SubaccountTableCells(Text("子账号", 11, "#F2F3F5"), Text("登录邮箱", 11, "#F2F3F5"), Text("状态", 11, "#F2F3F5"), Text("总额度（元）", 11, "#F2F3F5"), Text("已使用（元）", 11, "#F2F3F5"), Text("任务占用（元）", 11, "#F2F3F5"), Text("可用额度（元）", 11, "#F2F3F5"))
    };

    /// <summary>
    /// Quota 0 is shown as unlimited here too, and the last column reuses Remaining, so both agree
    /// on the same rule.
    /// </summary>
    private static Control SubaccountTableRow(SubaccountRow row)
    {
        var a = row.Data;
        // 失效账号保留原账户名、邮箱和额度资料，通过状态与次级信息表达当前不可用。
        return SubaccountTableCells(
            SingleLine(a.Name, 13, "#F2F3F8"),
            SingleLine(a.Email, 11, "#ADB4C7"),
            Text(a.Enabled ? "● 已启用" : "● 已停用", 11, a.Enabled ? "#6CDCA5" : "#FF888D"),
            Text(a.QuotaCent == 0 ? "不限" : Money(a.QuotaCent), 12, "#F2F3F5"), Text(Money(a.SpentCent), 12, "#F2F3F5"), Text(Money(a.ReservedCent), 12, "#F2F3F5"), Text(Remaining(a), 12, "#BBA6FF"));
    }

    /// <summary>
    /// When showDetail is given, it runs after a job is selected in place of RenderManagedDetail.
    /// The template returns an empty Border for a null item.
    /// </summary>
    private Control ManagedJobList(SubaccountManagementViewModel m, Action? showDetail = null)
    {
        var panel = new DockPanel();
        var jobs = new ListBox
        {
            ItemsSource = m.Jobs,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            ItemTemplate = new FuncDataTemplate<JobRow>((job, _) => job is null ? new Border() : ManagedTaskRow(m, job.Data), false)
        };
        var search = new TextBox { Watermark = "搜索任务 ID 或任务名称" };
        // Each choice maps its label to the value the view model filters on ("image", "video",
        // "succeeded" and so on, or "all"). It then reloads from page 1 without awaiting the load.
        var type = Choice(["全部类型", "图片", "视频"], "全部类型", value => { m.JobKind = value == "图片" ? "image" : value == "视频" ? "video" : "all"; _ = m.LoadJobsAsync(1); }); var status = Choice(["全部状态", "生成中", "已完成", "失败"], "全部状态", value => { m.JobStatus = value == "生成中" ? "processing" : value == "已完成" ? "succeeded" : value == "失败" ? "failed" : "all"; _ = m.LoadJobsAsync(1); });
        var jobHeading = Text("任务列表", 20, "#F2F3F5");
        jobHeading.Name = "ManagementJobHeading";
        // Search text is applied only when the filter button is pressed, not while typing. A null
        // Text becomes an empty string.
        var header = Column(jobHeading, search, Row(type, status, Button("筛选", async () => { m.JobSearch = search.Text ?? ""; await m.LoadJobsAsync(1); })));
        header.Margin = new Thickness(0, 0, 0, 12);
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        var paging = Text(m.JobPaging, 11, "#ADB4C7");
        // The label follows JobPaging through PropertyChanged. Each call of this method adds
        // another handler to m.
        m.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(m.JobPaging) && paging is not null) paging.Text = m.JobPaging; };
        // The previous button does nothing on page 1, and the next button only moves when
        // HasJobNext is set.
        var pager = Row(Button("‹", async () => { if (m.JobPage > 1) await m.LoadJobsAsync(m.JobPage - 1); }), paging,
            Button("›", async () => { if (m.HasJobNext) await m.LoadJobsAsync(m.JobPage + 1); }));
        DockPanel.SetDock(pager, Dock.Bottom);
        panel.Children.Add(pager);
        // The list is added after the docked header and pager, so as the last child it takes the
        // remaining space.
        panel.Children.Add(jobs);
        // This is an async event handler, so failures are caught here and shown as red text in
        // managementDetail. A loading hint is appended before the selection is awaited.
        jobs.SelectionChanged += async (_, _) =>
        {
            try
            {
                if (jobs.SelectedItem is not JobRow row) return;
                managementDetail?.Children.Add(Text("查看详情…", 12, "#ADB4C7"));
                await m.SelectJobAsync(row);
                if (showDetail is not null) showDetail();
                else RenderManagedDetail();
            }
            catch (Exception error) { managementDetail?.Children.Add(Text(error.Message, 12, "#FF888D")); }
        };
        return ManagementPanel(panel);
    }

    private Control ManagedTaskRow(SubaccountManagementViewModel m, CloudManagedJob job)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("62,*,Auto"), MinHeight = 88 };
        var cover = new ContentControl { Width = 60, VerticalAlignment = VerticalAlignment.Center, Content = PreviewPlaceholder("加载中", 52, 70) };
        // The token is captured when the row is built, so later loads for this row stop once that
        // session is cancelled.
        var ct = previewSession!.Token;
        var started = false;
        // 列表只装载可视行资产。
        cover.AttachedToVisualTree += async (_, _) =>
        {
            // The started flag makes the detail fetch run at most once per row, even if the cover
            // is attached to the tree again.
            if (started) return;
            started = true;
            try
            {
                // The semaphore limits how many detail reads run at once. It is released right
                // after the read, before the preview path is fetched. Authorization is checked
                // only after a slot is taken.
                await previewSlots.WaitAsync(ct);
                CloudManagedJob detail;
                try
                {
                    if (!m.Authorized) return;
                    detail = await m.ReadDetailAsync(job);
                }
                finally { previewSlots.Release(); }
                // Prefers the first ready image asset, else any ready asset. With none, the row
                // keeps a placeholder labelled by task kind.
                var asset = detail.Assets.FirstOrDefault(x => x.Status == "ready" && x.Kind == "image")
                    ?? detail.Assets.FirstOrDefault(x => x.Status == "ready");
                var path = asset is null ? null : await ManagedPreviewPath(m, detail, asset, ct);
                // A result that arrives after the view model was replaced, after authorization was
                // lost, or after cancellation is dropped.
                if (m == management && m.Authorized && !ct.IsCancellationRequested)
                    cover.Content = path is null ? PreviewPlaceholder(job.TaskKind == "image" ? "图片" : "视频", 52, 70) : Preview(path, 52, 70);
            }
            catch (OperationCanceledException) { }
            catch { if (!ct.IsCancellationRequested) cover.Content = PreviewPlaceholder("无预览", 52, 70); }
        };
        grid.Children.Add(cover);
        var info = Column(SingleLine(job.Title, 14, "#F2F3F8"), SingleLine((job.TaskKind == "image" ? "图片任务" : "视频任务") + " · ID: " + job.JobId, 10, "#ADB4C7"), Text(SubaccountManagementViewModel.Time(job.CreatedAt), 11, "#929DB5"));
        info.Spacing = 6;
        info.Margin = new Thickness(8, 0);
        info.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);
        var meta = Column(ManagedStatus(job), Text("¥" + Money(job.BilledCent), 12, "#F2F3F5"));
        meta.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(meta, 2);
        grid.Children.Add(meta);
        return grid;
    }

    // The job's state as a coloured pill: finished, failed, or still running.
    private static Border ManagedStatus(CloudManagedJob job) => job.Status.ToLowerInvariant() switch
    {
        "succeeded" or "success" or "completed" => Pill("已完成", "#6CDCA5", "#1D4036"),
        "failed" or "error" or "cancelled" => Pill("失败", "#FF888D", "#462D38"),
        _ => Pill("生成中", "#F4BD77", "#443925")
    };

    private void RenderManagedDetail()
    {
        // Does nothing unless the current view model is authorized and the detail panel exists.
        // Each call clears the panel and rebuilds it.
        if (management is not { Authorized: true } m || managementDetail is null) return;
        managementDetail.Children.Clear();
        managementDetail.Spacing = m.GlobalTasks ? 6 : 8;
        // In per-account mode with a selected account, the account inspector replaces job details
        // until showAccountJobs is set.
        if (!m.GlobalTasks && m.Selected is { } account && !showAccountJobs)
        {
            RenderSubaccountInspector(m, account.Data, managementDetail);
            return;
        }
        var job = m.Detail;
        // With no selected job, the panel shows a heading that depends on the mode, plus a hint.
        if (job is null)
        {
            managementDetail.Children.Add(Text(m.GlobalTasks ? "任务详情" : "账号任务", 20, "#F2F3F5"));
            managementDetail.Children.Add(Text("选择任务后，素材与结果会自动加载。", 12, "#ADB4C7"));
            return;
        }
        managementDetail.Children.Add(Row(Text("任务详情", 20, "#F2F3F5"), ManagedStatus(job)));
        managementDetail.Children.Add(Text(job.Title, 16, "#F2F3F5"));
        managementDetail.Children.Add(DetailLine("任务 ID", job.JobId));
        managementDetail.Children.Add(DetailLine("任务类型", job.TaskKind == "image" ? "图片任务" : "视频任务"));
        managementDetail.Children.Add(DetailLine("创建时间", SubaccountManagementViewModel.Time(job.CreatedAt)));
        managementDetail.Children.Add(DetailLine("完成时间", job.CompletedAt is { } done ? SubaccountManagementViewModel.Time(done) : "—"));
        managementDetail.Children.Add(DetailLine("已扣费", "¥ " + Money(job.BilledCent)));
        if (!string.IsNullOrWhiteSpace(job.Error)) managementDetail.Children.Add(Text(job.Error, 12, "#FF888D"));
        // An asset counts as a result when its Role contains "结果". If any result is ready, results
        // are listed before the input assets; otherwise the inputs come first. For example, one
        // ready result gives the order true, false.
        foreach (var results in job.Assets.Any(asset => asset.Role.Contains("结果") && asset.Status == "ready") ? new[] { true, false } : new[] { false, true })
        {
            var assets = job.Assets.Where(a => a.Role.Contains("结果") == results).ToList();
            var title = Text(results ? "生成结果" : "输入素材", 17, "#F2F3F5");
            title.Margin = new Thickness(0, 8, 0, 4);
            managementDetail.Children.Add(title);
            // An empty section shows a message and moves on to the next section rather than ending
            // the render.
            if (assets.Count == 0)
            {
                managementDetail.Children.Add(Text(results ? "结果尚未归档，完成后自动显示。" : "素材尚未归档。", 12, "#9FA9BF"));
                continue;
            }
            var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var asset in assets) wrap.Children.Add(ManagedAssetTile(m, job, asset, results));
            managementDetail.Children.Add(wrap);
        }
        // After archiving, the whole panel is rebuilt so that newly archived assets appear.
        var refresh = Button("刷新素材归档", async () => { await m.ArchiveAsync(); RenderManagedDetail(); });
        refresh.Margin = new Thickness(0, 14, 0, 0);
        managementDetail.Children.Add(refresh);
    }

    /// <summary>
    /// The label column is 72 wide and the value fills the rest of the row.
    /// </summary>
    private static Control DetailLine(string label, string value)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("72,*"), Margin = new Thickness(0, 1) };
        grid.Children.Add(Text(label, 12, "#A5AEC3"));
        var text = Text(value, 12, "#F2F3F5");
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }
}
