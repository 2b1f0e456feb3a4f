/*
 * Small holder classes nested in the garment library view carry the state that event handlers,
 * predicates and async callbacks need, so each callback can be a plain method instead of a
 * closure. Most hold a reference back to the view and, before changing it, check that the view
 * still shows the garment and detail revision they were created for. The client board scope runs
 * in two steps: Register records a job and syncs its pending entry, then Execute runs it and
 * refreshes. The style picker types share one session whose chosen list, semaphore and
 * cancellation token are used by every row.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SkiaSharp;

namespace AIVideoStudio.Mac;
public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        internal sealed class CatalogStripScope
        {
            public GarmentLibraryView view;
            public string id;
            public long version;
            public Border strip;
            public Grid products;

            /// <summary>
            /// Runs view.CheckOwnership(id, version) and then throws OperationCanceledException
            /// when the view's catalogStrip has been replaced, so an action bound to an old strip
            /// stops before it touches view state.
            /// </summary>
            internal void EnsureCurrent()
            {
                view.CheckOwnership(id, version);
                if (view.catalogStrip != strip)
                    throw new OperationCanceledException();
            }
            internal Task ChooseCompanion()
            {
                EnsureCurrent();
                return view.ChooseCompanion();
            }
            /// <summary>
            /// The catalog is invalidated and all three companion fields and the photo are cleared
            /// before RenderCompanion runs, so the render sees the emptied state.
            /// </summary>
            internal Task RemoveCompanions()
            {
                EnsureCurrent();
                view.InvalidateCatalog();
                view.companionPrimary = default;
                view.companion = default;
                view.companionSources = Array.Empty<string>();
                view.ClearCatalogCompanionPhoto();
                view.RenderCompanion();
                return Task.CompletedTask;
            }
            internal Task CollapseCatalog()
            {
                EnsureCurrent();
                view.catalogCollapsed = true;
                view.UpdateCatalogVisibility();
                return Task.CompletedTask;
            }
            /// <summary>
            /// An event handler, so it repeats the ownership checks inline and returns quietly
            /// instead of throwing. At width 600 the products grid moves to row 1, column 0,
            /// spanning 2 columns; at width 800 it sits in row 0, column 1 with span 1.
            /// </summary>
            internal void OnSizeChanged(object? sender, SizeChangedEventArgs e)
            {
                if (!view.Active || view.garment != id || view.detailRevision != version || view.catalogStrip != strip) return;
                var narrow = e.NewSize.Width < 650;
                Grid.SetRow(products, narrow ? 1 : 0);
                Grid.SetColumn(products, narrow ? 0 : 1);
                Grid.SetColumnSpan(products, narrow ? 2 : 1);
            }
        }

        internal sealed class ClientBoardScope
        {
            public GarmentLibraryView view;
            public SemaphoreSlim gate;
            public HttpClient http;
            public AppSettings settings;

            internal bool IsActive() => view.Active;

            /// <summary>
            /// Item2 and Item5 go only to RegisterClientBoard, while Item3 and Item6 are passed
            /// through untouched. The returned tuple is laid out exactly as Execute expects, with
            /// the new JobRecord in second place.
            /// </summary>
            internal (PendingRequest, JobRecord, string[], LibraryModel, ClientBoardCompanionInput[]) Register((PendingRequest, string[], string[], LibraryModel, string, ClientBoardCompanionInput[]) item)
            {
                var request = item.Item1;
                var record = view.owner.RegisterClientBoard(request.Garment, request.Style, item.Item5, item.Item2, item.Item4, request.Gender, request.Target, request.VariantIndex, request.VariantCount, request.Key, request.Companions, null);
                view.SyncClientBoardPending(request, record);
                return (request, record, item.Item3, item.Item4, item.Item6);
            }
            /// <summary>
            /// ExecuteClientBoard receives the gate, HttpClient and settings held by this scope. If
            /// the view went inactive during the await, nothing is synced; generated records are
            /// reloaded only if the view still shows the request's garment.
            /// </summary>
            internal async Task Execute((PendingRequest, JobRecord, string[], LibraryModel, ClientBoardCompanionInput[]) item)
            {
                await view.owner.ExecuteClientBoard(item.Item2, item.Item3, item.Item4, item.Item1.Gender, item.Item1.SelectedColor, gate, http, settings, item.Item5);
                if (!view.Active) return;
                view.SyncClientBoardPending(item.Item1, item.Item2);
                if (view.garment == item.Item1.Garment)
                    await view.ReloadGeneratedRecords(item.Item1.Garment);
            }
        }

        internal sealed class RequestScope
        {
            public PendingRequest request;

            /// <summary>
            /// The job id is compared with request.Operation, or with request.Key when Operation is
            /// null.
            /// </summary>
            internal bool IsRequestJob(JobItemViewModel x) => x.Id == (request.Operation ?? request.Key);
            internal bool IsRequestStyle(JsonElement x) => Id(x) == request.Style;
        }

        internal sealed class BoardReferenceScope
        {
            public CloudGarmentClient.BoardModelReference reference;
            public RequestScope requestScope;

            /// <summary>
            /// ModelId must match exactly, while the SHA-256 text is compared ignoring case, so the
            /// same digest written in upper-case or lower-case hex still matches.
            /// </summary>
            internal bool Matches(LibraryModel x) => x.ModelId == reference.ModelId && string.Equals(x.Sha256, reference.PhotoSha256, StringComparison.OrdinalIgnoreCase);
        }

        internal sealed class SourceMatch
        {
            public string source;

            internal bool Matches(JsonElement x) => Id(x) == source;
        }

        internal sealed class CompanionScope
        {
            public CloudGarmentClient.CatalogCompanion companion;
            public BoardReferenceScope boardScope;
        }

        internal sealed class GarmentSourceMatch
        {
            public string source;
            public CompanionScope companionScope;

            /// <summary>
            /// The element's id must equal source. When S(x, "garment_id") is empty the element is
            /// accepted for any garment; otherwise it must equal the request's garment, reached
            /// through the companion, board and request scopes.
            /// </summary>
            internal bool MatchesRequest(JsonElement x) => Id(x) == source && (S(x, "garment_id").Length == 0 || S(x, "garment_id") == companionScope.boardScope.requestScope.request.Garment);
            /// <summary>
            /// Same rule as MatchesRequest, but a non-empty garment id is checked against the
            /// companion's GarmentId.
            /// </summary>
            internal bool MatchesCompanion(JsonElement x) => Id(x) == source && (S(x, "garment_id").Length == 0 || S(x, "garment_id") == companionScope.companion.GarmentId);
        }

        /// <summary>
        /// One open style picker. The chosen list is shared by every row, and the gate serialises
        /// thumbnail loads. IsOpen turns false once the picker is closed, its token is cancelled,
        /// the view goes inactive, or the detail revision moves past version.
        /// </summary>
        internal sealed class StylePickerSession
        {
            public GarmentLibraryView view;
            public long version;
            public string id;
            public StyleLibraryItem[] items;
            public CloudStyleLibraryClient styleClient;
            public bool closed;
            public CancellationTokenSource cancellation;
            public List<StyleLibraryItem> chosen;
            public TextBlock message;
            public SemaphoreSlim gate;
            public List<(Image, Bitmap)> images;

            internal IReadOnlyList<ImagePreviewEntry> PreviewEntries() => items.Select(PreviewEntry).ToArray();

            /// <summary>
            /// The photo is not fetched here; the delegate downloads it only when the preview asks,
            /// using the token the preview supplies.
            /// </summary>
            internal ImagePreviewEntry PreviewEntry(StyleLibraryItem entry) =>
                new ImagePreviewEntry(entry.Name, ct => styleClient.AccessoryPhotoAsync(entry, false, ct));

            internal bool IsOpen() => !closed && !cancellation.IsCancellationRequested && view.Active && view.detailRevision == version;
        }

        internal sealed class StylePickerItem
        {
            public StyleLibraryItem item;
            public StylePickerSession session;

            /// <summary>
            /// Matches by ItemId and returns -1 when the item is missing from the session. It
            /// builds a new list on every call.
            /// </summary>
            internal int IndexInSession() => session.items.ToList().FindIndex(entry => entry.ItemId == item.ItemId);
        }

        internal sealed class StylePickerRow
        {
            public CheckBox box;
            public Image image;
            public StylePickerItem entry;

            /// <summary>
            /// When checked, StylingBatchReview.CanLockItem decides whether the item may join the
            /// chosen list; if not, the box is unchecked and the limit message is shown. Unchecking
            /// removes every entry with the same ItemId and does nothing if none was added.
            /// </summary>
            internal void OnToggled(object? sender, RoutedEventArgs e)
            {
                var session = entry.session;
                if (box.IsChecked.GetValueOrDefault())
                {
                    if (!StylingBatchReview.CanLockItem(session.chosen, entry.item))
                    {
                        box.IsChecked = false;
                        session.message.Text = "最多8件，同类鞋、包等只能锁定一件。";
                        return;
                    }
                    session.chosen.Add(entry.item);
                }
                else
                {
                    session.chosen.RemoveAll(i => i.ItemId == entry.item.ItemId);
                }
                session.message.Text = $"已锁定 {session.chosen.Count} 件搭配品，将使用实际裁剪图。";
            }

            /// <summary>
            /// The entered flag makes the finally block release the gate only if WaitAsync
            /// succeeded, because a cancelled wait never acquired it. After the download, ownership
            /// and closed are checked again before the file is decoded to width 100. The Image and
            /// its bitmap are recorded in session.images.
            /// </summary>
            internal async Task LoadThumbnailAsync()
            {
                var session = entry.session;
                var entered = false;
                try
                {
                    await session.gate.WaitAsync(session.cancellation.Token);
                    entered = true;
                    var path = await session.styleClient.ThumbnailAsync(entry.item, session.cancellation.Token);
                    session.view.CheckOwnership(session.id, session.version);
                    if (session.closed) return;
                    using var stream = File.OpenRead(path);
                    var bitmap = Bitmap.DecodeToWidth(stream, 100, BitmapInterpolationMode.HighQuality);
                    image.Source = bitmap;
                    session.images.Add((image, bitmap));
                }
                catch (OperationCanceledException) { }
                catch (Exception)
                {
                    if (!session.closed) ToolTip.SetTip(image, "预览暂不可用");
                }
                finally
                {
                    if (entered) session.gate.Release();
                }
            }
        }

        internal sealed class DirectorPlanView
        {
            public ComboBox choice;
            public JsonElement[] looks;
            public JsonElement[] children;
            public TextBlock details;
            public List<Button> cards;
            public Grid planGrid;
            public JsonElement selected;

            internal void UpdateDetails()
            {
                // SelectedIndex is -1 when nothing is selected, and indexing looks with it would
                // throw.
                if (choice.SelectedIndex < 0) return;
                var look = looks[choice.SelectedIndex];
                // LastOrDefault picks the latest child for this look. With no match it returns a
                // default element whose ValueKind is Undefined, which the next line shows as "not
                // yet generated".
                var child = children.LastOrDefault(c => S(c, "look_index") == S(look, "index"));
                details.Text = ReadableDirectorValue(look) + "\n图片状态：" + (child.ValueKind == JsonValueKind.Object ? S(child, "state") : "尚未出图");
            }
            internal void OnChoiceChanged(object? sender, SelectionChangedEventArgs e) => UpdateDetails();

            internal void UpdateCards()
            {
                // Every card gets the same thickness, and only the card at SelectedIndex gets the
                // highlight colour; with index -1 no card is highlighted.
                for (var i = 0; i < cards.Count; i++)
                {
                    cards[i].BorderThickness = new Thickness(1);
                    cards[i].BorderBrush = Brush.Parse(i == choice.SelectedIndex ? "#B19CF4" : "#3D444F");
                }
            }
            internal void OnCardChoiceChanged(object? sender, SelectionChangedEventArgs e) => UpdateCards();

            internal void LayoutCards()
            {
                // Uses two columns from a width of 600. For example, 5 cards at width 700 give 2
                // columns and (5 + 1) / 2 = 3 Auto rows, and card 4 lands in column 0, row 2. At
                // width 500 the same cards fill 1 column and 5 rows.
                var columns = planGrid.Bounds.Width >= 600 ? 2 : 1;
                planGrid.ColumnDefinitions = new ColumnDefinitions(columns == 2 ? "*,*" : "*");
                planGrid.RowDefinitions = new RowDefinitions(string.Join(",", Enumerable.Repeat("Auto", (cards.Count + columns - 1) / columns)));
                for (var i = 0; i < cards.Count; i++)
                {
                    Grid.SetColumn(cards[i], i % columns);
                    Grid.SetRow(cards[i], i / columns);
                }
            }
            internal void OnGridSizeChanged(object? sender, SizeChangedEventArgs e) => LayoutCards();

            /// <summary>
            /// Matches children of the selected look's index that DirectorChildBlocks also accepts.
            /// </summary>
            internal bool IsSelectedChild(JsonElement c) => S(c, "look_index") == S(selected, "index") && DirectorChildBlocks(c);
        }

        internal sealed class DirectorPlanCard
        {
            public JsonElement look;
            public int index;
            public DirectorPlanView plan;

            internal bool IsLookChild(JsonElement c) => S(c, "look_index") == S(look, "index");
            /// <summary>
            /// A click only sets the ComboBox index, so the ComboBox stays the single holder of the
            /// selection.
            /// </summary>
            internal void OnClick(object? sender, RoutedEventArgs e) => plan.choice.SelectedIndex = index;
        }

        internal sealed partial class DirectorLookForm
        {
            public GarmentLibraryView view;
            public DirectorSessionDraft draft;
            public long version;
            public bool saving;
            public Dictionary<string, TextBox> fields;
            public JsonObject baseline;
            public TextBox text;
            public JsonElement original;
            public ComboBox background;
            public ComboBox framing;
            public string[] backgrounds;
            public string[] framings;
            public CheckBox flat;
            public JsonElement presentation;
            public StackPanel form;
            public int index;
            public int revision;
            public TextBlock note;

            /// <summary>
            /// A request counts as open for this look when it belongs to the draft's operation and
            /// this look index and its state is neither FAILED nor CANCELLED.
            /// </summary>
            private bool IsOpenLookRequest(PendingRequest p) =>
                p.ParentSession == draft.Operation && p.LookIndex == index && p.State is not ("FAILED" or "CANCELLED");

            /// <summary>
            /// look_index is compared as text, so index 2 matches "2". The child must also pass
            /// DirectorChildBlocks.
            /// </summary>
            internal bool IsLookChild(JsonElement c) => S(c, "look_index") == index.ToString() && DirectorChildBlocks(c);
        }
    }
}
