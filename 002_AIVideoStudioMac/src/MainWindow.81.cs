using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Json;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using SkiaSharp;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.App;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        private void OpenSupplierImporter(ScrollViewer scroll, double top)
        {
            var expectedScope = SupplierScope;
            var expectedRevision = detailRevision;
            {
                var user = new TextBox { Watermark = "巨量千川主账号 ID", Text = S(owner.Settings, "qianchuan_user_id").Trim() };
                var shops = new ComboBox { MinWidth = 320 };
                var reload = new Button { Content = "读取商品" };
                var rows = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Top };
                var note = new TextBlock { Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap };
                var accept = new Button { Content = "下载并核对", IsEnabled = false };
                var close = new Button { Content = "关闭" };
                var selected = new Dictionary<string, QianchuanProduct>();
                SupplierImportPlan? ready = null;
                var ct = new CancellationTokenSource();
                var busy = false;
                var dialog = new Window
                {
                    Title = "从千川商品库导入",
                    Width = 720,
                    Height = 520,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Content = new DockPanel
                    {
                        Margin = new Thickness(14),
                        LastChildFill = true,
                        Children =
                        {
                            new StackPanel
                            {
                                Spacing = 8,
                                Margin = new Thickness(0, 0, 0, 10),
                                Children =
                                {
                                    new TextBlock { Text = "主账号 ID" },
                                    user,
                                    new Grid
                                    {
                                        ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                                        ColumnSpacing = 8,
                                        Children = { new StackPanel { Spacing = 6, Children = { new TextBlock { Text = "店铺" }, shops } }, reload },
                                    },
                                },
                            },
                            new DockPanel
                            {
                                LastChildFill = true,
                                Children =
                                {
                                    new Grid
                                    {
                                        DockPanel.Dock = Dock.Bottom,
                                        ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
                                        ColumnSpacing = 8,
                                        Children =
                                        {
                                            note,
                                            close.At(0, 1),
                                            accept.At(0, 2),
                                        },
                                    },
                                    new ScrollViewer { Padding = new Thickness(0, 0, 4, 0) }.WithContent(new StackPanel
                                    {
                                        Spacing = 8,
                                        Children = { new TextBlock { Text = "选择商品", FontWeight = FontWeight.SemiBold }, rows },
                                    }),
                                },
                            },
                        },
                    },
                };
                // Captures the scope and detail revision at open time; if the user moves to
                // another garment or logs out, every pending callback stops touching the UI and
                // stops setting state.
                bool Active() => this.Active && expectedScope == SupplierScope && expectedRevision == detailRevision
                    && !String.IsNullOrWhiteSpace(SupplierLoginToken());
                void Sync()
                {
                    // One busy flag guards all three async actions, so reload, shop change and
                    // import never overlap; the inputs are greyed out while one is running.
                    reload.IsEnabled = user.IsEnabled = shops.IsEnabled = !busy;
                    accept.IsEnabled = !busy && selected.Count > 0;
                    accept.Content = "下载并核对（" + selected.Count.ToString(CultureInfo.InvariantCulture) + " 款）";
                }
                async void Open(object _, RoutedEventArgs __)
                {
                    if (!Active() || busy || !dialog.IsVisible)
                    {
                        return;
                    }
                    busy = true;
                    Sync();
                    try
                    {
                        var id = user.Text?.Trim() ?? "";
                        if (id.Length == 0)
                        {
                            throw new InvalidOperationException("请填写主账号 ID。");
                        }
                        var result = await new QianchuanPromotionClient(App.Services.HttpClient, null)
                            .GetShopsAsync(id, ct.Token);
                        // The dialog may have been closed or the view changed during the request;
                        // in that case the results are thrown away.
                        if (!Active() || !dialog.IsVisible)
                        {
                            return;
                        }
                        shops.ItemsSource = result.Select(shop => new ComboBoxItem
                        {
                            Content = shop.DisplayName + "（" + shop.SelectedProductCount + " 款）",
                            Tag = shop,
                        }).ToArray();
                        // A new shop list drops the current pick, and with it any product rows and
                        // checked items from the old shop.
                        shops.SelectedIndex = -1;
                        rows.Children.Clear();
                        selected.Clear();
                        note.Text = result.Count == 0 ? "共享池中还没有店铺商品。" : "选择店铺以读取推广商品。";
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception error)
                    {
                        if (Active())
                        {
                            note.Text = error.Message;
                        }
                    }
                    finally
                    {
                        // Sync runs only while the view is active, because a stale view must not
                        // re-enable controls.
                        busy = false;
                        if (Active())
                        {
                            Sync();
                        }
                    }
                }
                async Task Products()
                {
                    // Shop changes made while another request is in flight are ignored rather than
                    // queued.
                    if (busy || shops.SelectedItem is not ComboBoxItem { Tag: QianchuanShop shop })
                    {
                        return;
                    }
                    busy = true;
                    Sync();
                    try
                    {
                        var loaded = await new QianchuanPromotionClient(App.Services.HttpClient, null)
                            .GetAllProductsAsync(user.Text?.Trim() ?? "", shop.Id, null, ct.Token);
                        if (!Active() || !dialog.IsVisible)
                        {
                            return;
                        }
                        rows.Children.Clear();
                        selected.Clear();
                        foreach (var product in loaded.Products)
                        {
                            var pick = new CheckBox
                            {
                                Name = "QianchuanImportProduct-" + product.Id,
                                Content = product.Name + " · " + product.StyleNo + " · "
                                    + product.ImageUrls().Count + " 张",
                            };
                            pick.IsCheckedChanged += (_, _) =>
                            {
                                // Ticks made while busy or after the view went stale leave the
                                // selection unchanged, so it stays in step with the list that was
                                // loaded.
                                if (!Active() || busy || !dialog.IsVisible)
                                {
                                    return;
                                }
                                if (pick.IsChecked == true)
                                {
                                    // Keyed by product ID, so ticking a box twice cannot add the
                                    // same product twice.
                                    selected[product.Id] = product;
                                }
                                else
                                {
                                    selected.Remove(product.Id);
                                }
                                Sync();
                            };
                            rows.Children.Add(pick);
                        }
                        note.Text = "共 " + loaded.Total + " 款，已读取 " + loaded.Products.Count + " 款。图片用途和颜色需要在下一步核对。";
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception error)
                    {
                        if (Active())
                        {
                            note.Text = error.Message;
                        }
                    }
                    finally
                    {
                        busy = false;
                        if (Active())
                        {
                            Sync();
                        }
                    }
                }
                async void PrepareImport(object _, RoutedEventArgs __)
                {
                    // The visual-root check makes sure the accept button still belongs to this
                    // dialog before anything is downloaded.
                    if (!Active() || busy || !dialog.IsVisible
                        || TopLevel.GetTopLevel(accept) != dialog
                        || selected.Count == 0)
                    {
                        return;
                    }
                    busy = true;
                    Sync();
                    try
                    {
                        if (shops.SelectedItem is not ComboBoxItem { Tag: QianchuanShop shop })
                        {
                            return;
                        }
                        var userId = user.Text?.Trim() ?? "";
                        // The folder depends only on the scope and on the user ID plus shop ID, so
                        // reopening the importer for the same account and shop lands in the same
                        // folder, where an earlier plan can be found and resumed.
                        var destination = Path.Combine(AppPaths.RootDirectory,
                            "qianchuan-import", SupplierImportPlan.Digest(expectedScope)[..ModelPhotoPageSize],
                            SupplierImportPlan.Digest(userId + "|" + shop.Id)[..ModelPhotoPageSize]);
                        var built = await QianchuanImportPlan.BuildAsync(
                            App.Services.HttpClient, destination, shop.DisplayName,
                            selected.Values.OrderBy(product => product.Id, StringComparer.Ordinal).ToArray(),
                            message =>
                        {
                            // Progress messages may come from a worker thread, so they are posted
                            // to the UI thread and dropped once the dialog is closed or the view
                            // is no longer current.
                            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            {
                                if (Active() && dialog.IsVisible)
                                {
                                    note.Text = message;
                                }
                            });
                        }, ct.Token);
                        if (!Active() || !dialog.IsVisible)
                        {
                            return;
                        }
                        var existing = LoadSupplierPlan(destination, null);
                        // A saved plan in that folder is kept when the new build accepts it as
                        // resumable, so downloads already made survive; otherwise the new plan
                        // replaces it.
                        ready = existing != null && built.CanResume(existing) ? existing : built;
                        var settings = App.Services.CloneCurrentSettings();
                        settings.QianchuanUserId = userId;
                        App.Services.SaveSettings(settings);
                        if (Active())
                        {
                            dialog.Close();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception error)
                    {
                        if (Active())
                        {
                            note.Text = error.Message;
                        }
                    }
                    finally
                    {
                        busy = false;
                        if (Active())
                        {
                            Sync();
                        }
                    }
                }
                reload.Click += Open;
                shops.SelectionChanged += async (_, _) => await Products();
                accept.Click += PrepareImport;
                close.Click += (_, _) => dialog.Close();
                // Closing the dialog cancels any request still running; the cancellation is then
                // swallowed by the OperationCanceledException handlers.
                dialog.Closed += (_, _) => ct.Cancel();
                Sync();
                dialog.Show(scroll.FindAncestorOfType<Window>()!);
                // Loads the shop list at once, using the account ID saved in settings.
                Open(null!, null!);
            }
        }

        /// <summary>
        /// True only while the view is active and the garment, detail revision and catalogue
        /// generation all still match the values captured when the work began; checked after an
        /// await so stale results are dropped.
        /// </summary>
        private bool CatalogCurrent(string target, long version, long selection) =>
            Active && garment == target && detailRevision == version && catalogGeneration == selection;

        private static bool ChildOf(JsonElement candidate, JsonElement original) =>
            Prepared(candidate) && !Deleted(candidate) && S(candidate, "parent_id") == Id(original);

        /// <summary>
        /// When no crop was made, the preview shows only the original; otherwise it shows the
        /// original and the cropped result side by side.
        /// </summary>
        private static IReadOnlyList<ImagePreviewEntry> CropPreview(string path, string current) =>
            current == path
                ? new[] { ImagePreviewEntry.Local(path) }
                : new[] { ImagePreviewEntry.Local(path), new ImagePreviewEntry("当前裁剪效果", _ => Task.FromResult(current)) };

        /// <summary>
        /// A top of zero means there is nothing to crop, so the original path is returned and no
        /// file is written. Otherwise the rows above top are cut off and the rest is saved as a new
        /// PNG with a unique name in the references cache. For example, a 1000×1500 image with top
        /// 400 gives a 1000×1100 file.
        /// </summary>
        private string CropReference(SKBitmap image, string path, int top)
        {
            if (top == 0)
            {
                return path;
            }
            var folder = Path.Combine(cache, "references");
            Directory.CreateDirectory(folder);
            var cropped = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".png");
            using var subset = new SKBitmap(image.Width, image.Height - top, false);
            // ExtractSubset fails on an empty or out-of-range rectangle, for example when top is
            // at least the image height.
            if (!image.ExtractSubset(subset, new SKRectI(0, top, image.Width, image.Height)))
            {
                throw new InvalidOperationException("裁剪失败。");
            }
            using var encoded = SKImage.FromBitmap(subset);
            using var data = encoded.Encode(SKEncodedImageFormat.Png, 100);
            using var stream = File.Create(cropped);
            data.SaveTo(stream);
            return cropped;
        }

        /// <summary>
        /// The image's source is cleared before the old bitmap is disposed, so the control never
        /// draws a disposed bitmap; the caller must keep the returned bitmap and pass it in on the
        /// next call.
        /// </summary>
        private static Bitmap ShowReference(Image preview, Bitmap? visual, string current)
        {
            preview.Source = null;
            visual?.Dispose();
            var next = new Bitmap(current);
            preview.Source = next;
            return next;
        }

        /// <summary>
        /// When faces were found and the user did not choose to keep the original, the crop must be
        /// at least the minimum, or the save is refused.
        /// </summary>
        private static void RequireFaceCrop(bool retain, decimal crop, IReadOnlyList<FaceBox> faces, int minimum)
        {
            if (!retain && faces.Count > 0 && crop < minimum)
            {
                throw new InvalidOperationException("请裁掉完整人脸，或明确保留原图。");
            }
        }

        private Task CollapseSourceDrawer()
        {
            sourceDrawerOpen = false;
            // Only wide layouts, 760 or more, keep the side panel collapsed; narrower ones just
            // close the drawer.
            if (detail.Bounds.Width >= 760d)
            {
                sourceCollapsed = true;
            }
            ApplyWorkspaceLayout(detail.Bounds.Width, null);
            // Focus goes to the expand button so keyboard users can reopen the panel.
            sourceExpand?.Focus();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Archived products are skipped, and the call completes without uploading.
        /// </summary>
        private Task UploadUnlessArchived(string id) =>
            Archived(product) ? Task.CompletedTask : UploadSources(id);
    }
}
