/*
 * Connects the window's panels to the product-video view model `vm`: each handler calls a `vm`
 * operation, then redraws the panels that operation can change. Every call shares
 * `productVideoLifetime.Token`, so cancelling that token stops restore, polling, generation,
 * listing, loading and deletion alike. Restore and the history lists read from `vm` and rebuild
 * their containers from scratch, while the image pickers feed files into `vm` before redrawing one
 * panel. Generation and deletion go through `Confirm` first, so nothing is sent unless the user
 * accepts.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private async Task RestoreCurrentUserProductVideoAsync()
    {
        // The panels are redrawn only when `RestoreAsync` reports success; on false they keep
        // whatever they showed before.
        if (await vm.RestoreAsync(productVideoLifetime.Token))
        {
            RenderProducts(products, productHint, vm);
            RenderMaterials(materials, vm);
            RenderScripts(scripts, vm);
            embeddedRefresh?.Invoke();
            RenderActions();
            // The task panel is awaited before the embedded history list, so the embedded list is
            // built last and only when `embedded` is set.
            await RenderTaskPanelAsync();
            if (embedded)
                await RenderEmbeddedProductVideoSessionsAsync();
        }
    }

    /// <summary>
    /// async void because it runs as a fire-and-forget tick. An exception thrown by
    /// PollSessionsAsync is logged here and skips the re-render. The panels are re-rendered even
    /// when no session needed polling.
    /// </summary>
    private async void PollProductVideoSessionsOnce()
    {
        try
        {
            if (vm.AnySessionNeedsPolling)
                await vm.PollSessionsAsync(productVideoLifetime.Token);
        }
        catch (Exception ex)
        {
            AIVideoStudio.App.Services.Logger.Write($"剧本会话轮询失败：{ex}");
            return;
        }
        // These renders run both after a successful poll and when `AnySessionNeedsPolling` was
        // false, so a tick always refreshes the script panel, the embedded view and the actions.
        RenderScripts(scripts, vm);
        embeddedRefresh?.Invoke();
        RenderActions();
    }

    private void OpenSession(ProductVideoSession session)
    {
        // The session is switched in `vm` before any render, because each `Render*` call reads the
        // active session from `vm`.
        vm.ActivateSession(session);
        RenderProducts(products, productHint, vm);
        RenderMaterials(materials, vm);
        RenderScripts(scripts, vm);
        RenderActions();
    }

    private async Task GenerateStoryboardWithConfirmationAsync()
    {
        // The prompt shows `PlannedFrameCount` as it is when the prompt opens; declining returns
        // without calling `vm`.
        if (await Confirm(
                "确认生成分镜",
                $"预计生成 {vm.PlannedFrameCount} 张分镜图，费用以云端报价为准。是否继续？"))
        {
            await vm.GenerateStoryboardAsync(productVideoLifetime.Token);
        }
    }

    private async Task SubmitVideoWithConfirmationAsync()
    {
        // The prompt quotes `DurationSeconds`, which is the same value `SubmitVideoAsync` is then
        // called under.
        if (await Confirm(
                "确认生成视频",
                $"将提交 {vm.DurationSeconds} 秒视频，费用以云端报价为准。是否继续？"))
        {
            await vm.SubmitVideoAsync(productVideoLifetime.Token);
        }
    }

    private async Task RenderHistoryAsync()
    {
        // The container is cleared before listing, so a failed or empty listing leaves only its
        // message and no stale rows.
        sessions.Children.Clear();
        IReadOnlyList<ProductVideoProjectView> projects;
        try
        {
            projects = await vm.ListProjectsAsync(productVideoLifetime.Token);
        }
        catch (Exception ex)
        {
            AIVideoStudio.App.Services.Logger.Write($"历史项目列表读取失败（普通剧本工作区）：{ex}");
            sessions.Children.Add(Text("历史项目暂时无法读取，请检查登录状态或网络连接。", 12, "#F1706F"));
            return;
        }

        if (projects.Count == 0)
        {
            sessions.Children.Add(Text("还没有历史项目。", 12, "#AAB2C3"));
            return;
        }

        // At most eight projects are shown, in the order `ListProjectsAsync` returns them.
        foreach (var project in projects.Take(8))
        {
            // Each `foreach` iteration has its own `project` variable, so every row's buttons act
            // on that row's project ID.
            var open = Button("打开", async () =>
            {
                // A false result from `LoadProjectAsync` leaves the panels unchanged.
                if (!await vm.LoadProjectAsync(
                        project.ProjectId, productVideoLifetime.Token)) return;
                RenderProducts(this.products, productHint, vm);
                RenderMaterials(materials, vm);
                RenderScripts(scripts, vm);
            });
            // After a delete, this list is redrawn here.
            var delete = Button("删除", async () =>
            {
                if (await Confirm("确认删除", "只会删除当前账户的这个项目。"))
                {
                    await vm.DeleteProjectAsync(project.ProjectId, productVideoLifetime.Token);
                    // Awaiting the method again re-fetches the list from `vm`, so the deleted row
                    // disappears only if the server no longer lists it.
                    await RenderHistoryAsync();
                }
            });
            sessions.Children.Add(Card(Row(
                Text($"{project.Title} · {project.DurationSeconds} 秒", 13, "#F2F3F5"),
                open,
                delete)));
        }
    }

    /// <summary>
    /// Does the same work as `RenderHistoryAsync` but fills `embeddedSessions`, and after a delete
    /// it redraws only this embedded list.
    /// </summary>
    private async Task RenderEmbeddedProductVideoSessionsAsync()
    {
        embeddedSessions.Children.Clear();
        IReadOnlyList<ProductVideoProjectView> projects;
        try
        {
            projects = await vm.ListProjectsAsync(productVideoLifetime.Token);
        }
        catch (Exception ex)
        {
            AIVideoStudio.App.Services.Logger.Write($"历史项目列表读取失败（嵌入式剧本工作区）：{ex}");
            embeddedSessions.Children.Add(
                Text("历史项目暂时无法读取，请检查登录状态或网络连接。", 12, "#F1706F"));
            return;
        }
        if (projects.Count == 0)
        {
            embeddedSessions.Children.Add(Text("还没有历史剧本项目。", 12, "#AAB2C3"));
            return;
        }
        foreach (var project in projects.Take(8))
        {
            var open = Button("打开", async () =>
            {
                if (!await vm.LoadProjectAsync(
                        project.ProjectId, productVideoLifetime.Token)) return;
                RenderProducts(products, productHint, vm);
                RenderMaterials(materials, vm);
                RenderScripts(scripts, vm);
            });
            var delete = Button("删除", async () =>
            {
                if (await Confirm("确认删除", "只会删除当前账户的这个项目。"))
                {
                    await vm.DeleteProjectAsync(project.ProjectId, productVideoLifetime.Token);
                    await RenderEmbeddedProductVideoSessionsAsync();
                }
            });
            embeddedSessions.Children.Add(Card(Row(
                Text($"{project.Title} · {project.DurationSeconds} 秒", 13, "#F2F3F5"),
                open,
                delete)));
        }
    }

    private async Task AddProductImageAsync()
    {
        var files = await picker.PickImagesAsync();
        // Product images and materials come from the same picker call, but each add redraws only
        // its own panel.
        vm.AddProductImages(files);
        RenderProducts(products, productHint, vm);
    }

    private async Task AddMaterialAsync()
    {
        var files = await picker.PickImagesAsync();
        vm.AddMaterials(files);
        RenderMaterials(materials, vm);
    }
}
