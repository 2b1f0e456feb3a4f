/*
 * Builds and re-arranges the garment workspace inside the `detail` grid. The source panel sits in
 * column 0, the content area (tabs, header actions, results scroll) in column 1, and the
 * generation controls in column 2 or as a slide-over drawer. `ComposeWorkspace` creates the
 * controls and hooks their events, then `ApplyWorkspaceLayout` sets column widths, visibility,
 * placement and the overlay's host grid from the current width and window height. Size and
 * heading-text events go through `QueueWorkspaceLayout`, so a burst of changes becomes one posted
 * layout pass. The flags `drawerOpen` and `sourceDrawerOpen` are shared by the expand and trigger
 * buttons, the Escape handlers, the backdrop click and `CloseGenerationDrawer`, and the code never
 * leaves both set. Static helpers test whether a control overlaps a viewport.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AIVideoStudio.Core.Services;
namespace AIVideoStudio.Mac
{
    public sealed partial class MainWindow
    {
        private sealed partial class GarmentLibraryView
        {
            private static readonly string[] Categories = ["MODEL", "TOP", "BOTTOM", "INNER", "SHOES", "BAG", "ACCESSORY", "DRESS"];
            private static readonly string[] SourceRoles = ["PRODUCT_SOURCE", "WEAR_REFERENCE", "DETAIL", "SIZE_CHART", "COMPOSITION_LABEL", "MATERIAL_INFO"];

            /// <summary>
            /// Adds children to `detail` in paint order. The catalog goes across row 0, the sources
            /// in row 1 column 0 and the content in row 1 column 1. The backdrop (ZIndex 10) and
            /// the generation controls (ZIndex 11) go last and span the grid. `catalog` and
            /// `action` may be null, which leaves the catalog row empty or disables the drawer
            /// trigger.
            /// </summary>
            private void ComposeWorkspace(Control sources, Control catalog, Control action, string id)
            {
                // Starting with both drawers closed and `shortWorkspace` false means the first
                // `ApplyWorkspaceLayout` treats a short window as a change. It then saves
                // `catalogCollapsed` before forcing it collapsed.
                drawerOpen = sourceDrawerOpen = false;
                shortWorkspace = false;
                workspaceGenerationControls = action;
                if (catalog is not null)
                {
                    Grid.SetColumnSpan(catalog, 2);
                    detail.Children.Add(catalog);
                }
                workspaceSources = new()
                {
                    Name = "GarmentSourcePanel",
                    Content = new Border
                    {
                        Name = "GarmentSourceCard",
                        Child = sources,
                        Background = Brush.Parse("#12FFFFFF"),
                        BorderBrush = Brush.Parse("#12FFFFFF"),
                        BackgroundSizing = BackgroundSizing.OuterBorderEdge,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(14),
                        Padding = new Thickness(20)
                    },
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                };
                // Escape closes the panel only while it is open as the compact source drawer;
                // otherwise the key is left unhandled.
                workspaceSources.KeyDown += (_, e) =>
                {
                    if (sourceDrawerOpen && e.Key == Key.Escape) { CloseGenerationDrawer(); e.Handled = true; }
                };
                Grid.SetRow(workspaceSources, 1);
                detail.Children.Add(workspaceSources);
                Grid content = new() { Name = "GarmentContentPanel", RowDefinitions = new("Auto,*"), RowSpacing = 12 };
                contentHeader = new Grid
                {
                    Name = "GarmentContentHeader",
                    ColumnDefinitions = new("*,Auto"),
                    RowDefinitions = new("Auto,Auto"),
                    ColumnSpacing = 8,
                    RowSpacing = 8
                };
                contentTabs = new() { Name = "GarmentContentTabs" };
                // Each tab button opens the generated gallery for one kind code: `LOOK_BOARD`,
                // `MODEL_PHOTO` or `VIDEO`.
                foreach (Button button in new[] { Action("GarmentLooks", "搭配方案", () => OpenGeneratedTab("LOOK_BOARD")), Action("GarmentModelPhotos", "模特图", () => OpenGeneratedTab("MODEL_PHOTO")), Action("GarmentVideos", "视频", () => OpenGeneratedTab("VIDEO")) }) contentTabs.Children.Add(button);
                contentHeader.Children.Add(contentTabs);
                contentActions = new() { HorizontalAlignment = HorizontalAlignment.Right };
                // The revision and strip are captured now. The expand callback then refuses to act
                // after the product or catalog strip has been replaced: `CheckOwnership` runs
                // first, and a swapped strip throws `OperationCanceledException`.
                long catalogVersion = detailRevision;
                Border currentStrip = catalogStrip;
                catalogExpand = Action("GarmentCatalogExpand", "展开本次搭配", () =>
                {
                    CheckOwnership(id, catalogVersion);
                    if (!ReferenceEquals(currentStrip, catalogStrip)) throw new OperationCanceledException();
                    catalogCollapsed = false;
                    UpdateCatalogVisibility();
                    return Task.CompletedTask;
                });
                // Opening the source drawer clears `drawerOpen`, and the trigger below does the
                // reverse, so only one drawer is open at a time. The layout is applied before
                // focusing the filter so the panel is visible when it takes focus.
                sourceExpand = Action("GarmentSourceExpand", "展开商品资料", () =>
                {
                    CloseModelPhotoTools();
                    sourceCollapsed = false;
                    sourceDrawerOpen = true;
                    drawerOpen = false;
                    ApplyWorkspaceLayout(detail.Bounds.Width);
                    sourceTypeFilter.Focus();
                    return Task.CompletedTask;
                });
                drawerTrigger = Action("GarmentStyleDrawerOpen", "风格与生成", () =>
                {
                    CloseModelPhotoTools();
                    sourceDrawerOpen = false;
                    drawerOpen = true;
                    ApplyWorkspaceLayout(detail.Bounds.Width);
                    ShowGenerationSettings();
                    return Task.CompletedTask;
                });
                // With no generation controls there is nothing to open, so the trigger stays
                // disabled whatever the layout shows.
                drawerTrigger.IsEnabled = action is not null;
                contentActions.Children.Add(catalogExpand);
                contentActions.Children.Add(sourceExpand);
                contentActions.Children.Add(drawerTrigger);
                contentHeader.Children.Add(contentActions);
                content.Children.Add(contentHeader);
                ComposeModelPhotoChrome(content);
                workspaceResults = new()
                {
                    Name = "GarmentResultsScroll",
                    Content = generatedPanel,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                };
                // Model photo previews are sized from the results viewport, so every resize of the
                // scroll lays them out again.
                workspaceResults.SizeChanged += (_, _) => LayoutModelPhotoPreviews();
                Grid.SetRow(workspaceResults, 1);
                content.Children.Add(workspaceResults);
                Grid.SetColumn(content, 1);
                Grid.SetRow(content, 1);
                detail.Children.Add(content);
                // The backdrop reuses the owner's background at 0.65 opacity and starts hidden.
                // Its ZIndex 10 keeps it below the generation controls (11) and the compact source
                // drawer (12).
                drawerBackdrop = new()
                {
                    Name = "GarmentStyleDrawerBackdrop",
                    Background = owner.Background,
                    Opacity = .65,
                    IsVisible = false,
                    ZIndex = 10
                };
                // Clicking outside the drawer closes whichever drawer is open and consumes the
                // press.
                drawerBackdrop.PointerPressed += (_, e) => { CloseGenerationDrawer(); e.Handled = true; };
                Grid.SetColumnSpan(drawerBackdrop, 3);
                Grid.SetRowSpan(drawerBackdrop, 2);
                detail.Children.Add(drawerBackdrop);
                if (action is not null)
                {
                    Grid.SetRowSpan(action, 2);
                    action.ZIndex = 11;
                    detail.Children.Add(action);
                }
                // If `detail` has not been arranged yet, its width is 0, which counts as compact
                // until a size change queues another pass.
                ApplyWorkspaceLayout(detail.Bounds.Width);
                UpdateCatalogVisibility();
            }

            /// <summary>
            /// `workspaceLayoutQueued` stays set until the posted callback runs, so many size or
            /// text events in one dispatcher turn give a single layout pass. The flag is cleared
            /// before the `Active` check so an inactive view can queue again later.
            /// </summary>
            private void QueueWorkspaceLayout()
            {
                if (!Active || workspaceLayoutQueued) return;
                workspaceLayoutQueued = true;
                Dispatcher.UIThread.Post(() =>
                {
                    workspaceLayoutQueued = false;
                    if (!Active) return;
                    ApplyWorkspaceLayout(detail.Bounds.Width, owner.Bounds.Height);
                });
            }
            private void OwnerWorkspaceSizeChanged(object sender, SizeChangedEventArgs args)
            {
                QueueWorkspaceLayout();
            }
            /// <summary>
            /// Breakpoints are compact below 760, medium below 1000, and short when compact with a
            /// window height of at most 700. For example, at width 1050 the source column is 220
            /// and the generation column is 340, and the trigger is hidden. At width 900 the
            /// generation column is 0, and the controls become a right-aligned drawer 360 wide,
            /// shown only while `drawerOpen` is set.
            /// </summary>
            private void ApplyWorkspaceLayout(double width, double? windowHeight = null)
            {
                // Returns before `ComposeWorkspace` has built the workspace controls.
                if (workspaceSources is null || contentHeader is null || contentTabs is null || contentActions is null) return;
                LayoutPageHeading();
                LayoutModelPhotoTools();
                bool compactHeight = width < 760 && (windowHeight ?? owner.Bounds.Height) <= 700;
                // Acts only when crossing the short boundary. Entering saves the user's catalog
                // state and collapses it, and leaving restores it, so repeated passes in short
                // mode do not overwrite the saved value.
                if (compactHeight != shortWorkspace)
                {
                    shortWorkspace = compactHeight;
                    if (shortWorkspace)
                    {
                        catalogBeforeShortWorkspace = catalogCollapsed;
                        catalogCollapsed = true;
                    }
                    else catalogCollapsed = catalogBeforeShortWorkspace;
                    UpdateCatalogVisibility();
                }
                bool medium = width < 1000, compact = width < 760;
                // The source drawer exists only in compact mode. Once the width grows, the panel
                // returns to its column instead of staying in the overlay.
                if (!compact) sourceDrawerOpen = false;
                detail.ColumnSpacing = compact ? 0 : 16;
                // Source column width: 0 when collapsed or compact, 290 from width 1100, otherwise
                // 220.
                detail.ColumnDefinitions[0].Width = new(sourceCollapsed || compact ? 0 : width >= 1100 ? 290 : 220);
                if (workspaceSources.Content is Border sourceCard)
                {
                    sourceCard.Padding = new(20);
                    sourceCard.Background = Brush.Parse("#12FFFFFF");
                }
                Grid.SetColumnSpan(workspaceSources, compact ? 3 : 1);
                // The compact drawer width is `width - 16`, clamped to 260..340. Width 500 gives
                // min(340, 484) = 340, and width 270 gives max(260, 254) = 260.
                workspaceSources.Width = compact ? Math.Min(340, Math.Max(260, width - 16)) : double.NaN;
                workspaceSources.HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
                workspaceSources.ZIndex = compact ? 12 : 0;
                // Generation column width: 0 in medium widths or for an archived product, 360 from
                // width 1250, otherwise 340.
                detail.ColumnDefinitions[2].Width = new(medium || Archived(product) ? 0 : width >= 1250 ? 360 : 340);
                // In compact mode the panel shows only as the open drawer; otherwise it follows
                // `sourceCollapsed`. `sourceExpand` shows in exactly the opposite cases.
                workspaceSources.IsVisible = compact ? sourceDrawerOpen : !sourceCollapsed;
                sourceExpand.IsVisible = compact ? !sourceDrawerOpen : sourceCollapsed;
                // In a short compact window on the model photo tab (with materials not shown), the
                // header buttons get shorter labels to fit.
                bool modelToolWindow = generatedTab == "MODEL_PHOTO" && !materialsActive && compact && (windowHeight ?? owner.Bounds.Height) <= 700;
                sourceExpand.Content = modelToolWindow ? "资料" : compact ? "商品资料" : "展开商品资料";
                drawerTrigger.Content = modelToolWindow ? "生成设置" : "风格与生成";
                drawerTrigger.IsVisible = medium && !Archived(product);
                if (drawerClose is not null) drawerClose.IsVisible = medium;
                // Below 1000 the header actions move to a second row spanning both columns, under
                // the tabs.
                Grid.SetRow(contentActions, medium ? 1 : 0);
                Grid.SetColumn(contentActions, !medium ? 1 : 0);
                Grid.SetColumnSpan(contentActions, medium ? 2 : 1);
                Grid.SetColumnSpan(contentTabs, medium ? 2 : 1);
                if (!medium) drawerOpen = false;
                // In a short window with the drawer open, the backdrop and generation controls
                // move to `Root` so they cover the whole window rather than only `detail`. There
                // they use a single column and three rows.
                bool overlayRoot = workspaceGenerationControls is not null && medium && drawerOpen && (windowHeight ?? owner.Bounds.Height) <= 700;
                Grid host = overlayRoot ? (Grid)Root : detail;
                // A control can have only one parent, so it is detached before being re-added.
                // Controls already under the right host are left in place.
                foreach (Control overlay in new Control[] { drawerBackdrop, workspaceGenerationControls })
                    if (overlay is not null && !ReferenceEquals(overlay.Parent, host))
                    {
                        Detach(overlay);
                        host.Children.Add(overlay);
                    }
                if (drawerBackdrop is not null)
                {
                    Grid.SetRow(drawerBackdrop, 0);
                    Grid.SetColumn(drawerBackdrop, 0);
                    Grid.SetRowSpan(drawerBackdrop, overlayRoot ? 3 : 2);
                    Grid.SetColumnSpan(drawerBackdrop, overlayRoot ? 1 : 3);
                }
                if (generationControls is not null)
                {
                    Grid.SetRow(generationControls, 0);
                    Grid.SetRowSpan(generationControls, overlayRoot ? 3 : 2);
                    Grid.SetColumn(generationControls, medium ? 0 : 2);
                    Grid.SetColumnSpan(generationControls, overlayRoot ? 1 : medium ? 3 : 1);
                    generationControls.HorizontalAlignment = medium ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
                    // The drawer width is `width - 16`, clamped to 260..360.
                    generationControls.Width = medium ? Math.Min(360, Math.Max(260, width - 16)) : double.NaN;
                    // Archived products never show generation controls. In medium widths the
                    // controls show only while the drawer is open.
                    generationControls.IsVisible = !Archived(product) && (!medium || drawerOpen);
                }
                // The backdrop shows for the compact source drawer, or for the generation drawer
                // in medium widths when the product is not archived.
                if (drawerBackdrop is not null)
                    drawerBackdrop.IsVisible = compact && sourceDrawerOpen || medium && drawerOpen && !Archived(product);
            }

            /// <summary>
            /// Scrolls the settings back to the top, then posts the focus at `Loaded` priority so
            /// it runs after the drawer has become visible and been laid out. If the drawer is not
            /// effectively visible by then, focus is left alone.
            /// </summary>
            private void ShowGenerationSettings()
            {
                if (generationScroll is not null) generationScroll.Offset = default;
                Dispatcher.UIThread.Post(() =>
                {
                    if (Active && generationControls?.IsEffectivelyVisible == true)
                    {
                        if (productColorChoice.IsVisible) productColorChoice.Focus();
                        else stylingGender.Focus();
                    }
                }, DispatcherPriority.Loaded);
            }
            /// <summary>
            /// Remembers which drawer was open so focus returns to the button that opened it after
            /// both are closed.
            /// </summary>
            private void CloseGenerationDrawer()
            {
                bool sources = sourceDrawerOpen;
                drawerOpen = sourceDrawerOpen = false;
                ApplyWorkspaceLayout(detail.Bounds.Width);
                if (sources) sourceExpand?.Focus();
                else drawerTrigger?.Focus();
            }
            /// <summary>
            /// Stops model-photo chrome and pending preview reads before swapping the results
            /// content. `materialsPanel` is detached first because it may still have another
            /// parent.
            /// </summary>
            private void ShowWorkspaceMaterials()
            {
                HideModelPhotoChrome(true);
                CancelModelPhotoPreviewReads();
                if (workspaceResults is null) return;
                Detach(materialsPanel);
                workspaceResults.Content = materialsPanel;
                UpdateCatalogVisibility();
            }
            /// <summary>
            /// Returns true when any part of the control's rectangle overlaps the viewport's. A
            /// `Window` viewport uses its client size and must be visible and the control's visual
            /// root; any other viewport must have a valid arrange. For example, X = -50 with width
            /// 40 ends at -10, so the result is false. A zero-sized viewport gives false.
            /// </summary>
            internal static bool IsControlInViewport(Control control, Control viewport)
            {
                Size viewportSize = viewport is Window framedWindow ? framedWindow.ClientSize : viewport.Bounds.Size;
                if ((viewport is Window window && window.IsVisible && ReferenceEquals(control.GetVisualRoot(), window)
                     || viewport is not Window && viewport.IsArrangeValid)
                    && viewportSize.Width > 0 && viewportSize.Height > 0
                    && control.TranslatePoint(new(), viewport) is { } point)
                    return point.X < viewportSize.Width
                           && point.X + control.Bounds.Width > 0
                           && point.Y < viewportSize.Height
                           && point.Y + control.Bounds.Height > 0;
                return false;
            }
            /// <summary>
            /// Same overlap test, but the frame must also be arranged and have a non-zero height,
            /// so a frame not yet measured never counts as visible.
            /// </summary>
            internal static bool IsFrameInViewport(Control frame, Control viewport)
            {
                Size viewportSize = viewport is Window framedWindow ? framedWindow.ClientSize : viewport.Bounds.Size;
                if ((viewport is Window window && window.IsVisible && ReferenceEquals(frame.GetVisualRoot(), window)
                     || viewport is not Window && viewport.IsArrangeValid)
                    && frame.IsArrangeValid
                    && frame.Bounds.Height > 0
                    && viewportSize.Width > 0 && viewportSize.Height > 0
                    && frame.TranslatePoint(new(), viewport) is { } point)
                    return point.X < viewportSize.Width
                           && point.X + frame.Bounds.Width > 0
                           && point.Y < viewportSize.Height
                           && point.Y + frame.Bounds.Height > 0;
                return false;
            }
            /// <summary>
            /// Reads `sample_board` only when the preview loads, not when the entry is created;
            /// `GetProperty` throws if the property is absent.
            /// </summary>
            private ImagePreviewEntry CreateSampleBoardPreview(JsonElement s) => new(S(s, "name"), ct =>
            {
                JsonElement board = s.GetProperty("sample_board");
                return Original(S(board, "garment_id"), board, ct);
            });
            /// <summary>
            /// Records are replaced only after the fetch returns and the owner check passes, so a
            /// failed or cancelled fetch keeps the old list. The owner is checked again between
            /// steps. `current` is replaced with a copy carrying the flipped `Trash` value before
            /// the later checks and the gallery render, and page and signature are reset so the
            /// gallery rebuilds from page 0.
            /// </summary>
            private async Task ReloadModelRecords(ModelMutationOwner current)
            {
                CheckModelMutation(current);
                List<JsonElement> loaded = await client.ListAsync($"garments/{E(current.Garment)}/records?include_deleted=true", current.Token);
                CheckModelMutation(current);
                records.Clear();
                records.AddRange(loaded);
                SyncModelSelection();
                CheckModelMutation(current);
                lookTrash = !current.Trash;
                modelPhotoPage = 0;
                modelPhotoSignature = null;
                current = current with { Trash = lookTrash };
                CheckModelMutation(current);
                RenderGeneratedGallery();
                current = current with { Trash = lookTrash };
                CheckModelMutation(current);
            }
            private Task OpenProductEditor() => EditProduct(null);
            /// <summary>
            /// Each click raises the visible product limit by 30 and filters again.
            /// </summary>
            private Task ShowMoreProducts()
            {
                displayLimit += 30;
                Filter();
                return Task.CompletedTask;
            }
            private void WorkspaceSizeChanged(object a, SizeChangedEventArgs b) { QueueWorkspaceLayout(); }
            private void HeadingTextChanged(object a, AvaloniaPropertyChangedEventArgs e) { if (e.Property == TextBlock.TextProperty) QueueWorkspaceLayout(); }
            private void ContentSizeChanged(object a, SizeChangedEventArgs b) { QueueWorkspaceLayout(); }
            private void DrawerKeyDown(object a, KeyEventArgs e) { if (e.Key == Key.Escape && drawerOpen) { CloseGenerationDrawer(); e.Handled = true; } }
            /// <summary>
            /// Changing search, category or group resets the limit to the first 30 items. Product
            /// filter changes keep the current limit.
            /// </summary>
            private void SearchTextChanged(object a, TextChangedEventArgs b) { displayLimit = 30; Filter(); }
            private void ProductFilterChanged(object a, SelectionChangedEventArgs b) { Filter(); refreshProductNavigationState?.Invoke(); }
            private void CategoryFilterChanged(object a, SelectionChangedEventArgs b) { displayLimit = 30; Filter(); }
            /// <summary>
            /// Selection changes raised while `renderingGroups` is set are ignored, so repopulating
            /// the group list does not re-filter or reset paging.
            /// </summary>
            private void GroupFilterChanged(object a, SelectionChangedEventArgs b) { if (!renderingGroups) { displayLimit = 30; Filter(); } }
            /// <summary>
            /// Refreshes only while active. Only cancellation is swallowed; any other exception
            /// escapes this `async void` handler.
            /// </summary>
            private async void ViewAttached(object a, VisualTreeAttachmentEventArgs b) { try { if (Active) await Refresh(); } catch (OperationCanceledException) { } }
            /// <summary>
            /// Detaching from the visual tree stops the view.
            /// </summary>
            private void ViewDetached(object a, VisualTreeAttachmentEventArgs b) { Stop(false); }
            /// <summary>
            /// Scroll variant: uses the viewport's `Bounds` with no window handling and requires a
            /// non-zero frame width.
            /// </summary>
            internal static bool IsFrameInScrollViewport(Control frame, Control viewport)
            {
                if (viewport.IsArrangeValid
                    && frame.Bounds.Width > 0
                    && frame.TranslatePoint(new(), viewport) is { } point)
                    return point.Y < viewport.Bounds.Height
                           && point.Y + frame.Bounds.Height > 0
                           && point.X < viewport.Bounds.Width
                           && point.X + frame.Bounds.Width > 0;
                return false;
            }
            /// <summary>
            /// Hides the label while its text is null, empty or whitespace, and keeps that in sync
            /// on every text change for the label's lifetime.
            /// </summary>
            internal static void BindVisibilityToText(TextBlock label)
            {
                label.IsVisible = !string.IsNullOrWhiteSpace(label.Text);
                label.PropertyChanged += (_, args) =>
                {
                    if (args.Property == TextBlock.TextProperty) label.IsVisible = !string.IsNullOrWhiteSpace(label.Text);
                };
            }
        }
    }
}
