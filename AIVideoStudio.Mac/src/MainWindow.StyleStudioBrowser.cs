/*
 * Builds and manages the style cards of the style studio browser and holds window helpers for the
 * composer's reference video and materials. Each card is a button keyed in cardsByKey and placed
 * in the cards panel, and its cover loads in the background. ShowStatus and UpdateControls tie the
 * status line, the buttons and the selected mark to the studio's Active, Working, StyleBusy and
 * StyleKey state. The window helpers re-check the selected video's timestamp when the composer's
 * mode changes, clear a reference video whose selection has gone stale, look up material positions
 * and remove image slots.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using static AIVideoStudio.App.Services;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    // BindStyleStudio, another build's left/right-panel layout of the style studio (AddLeftPanel,
    // AddRightPanel, _left/_right, StudioStage, its own Regrid), is cut: the page stands in MainWindow.VideoBatchSetup.cs
    // StyleStudioPage with MainWindow.QuickStyleWorkspace.cs's quick workspace. Its card builder, status line and command
    // state are the page's closure StyleStudioBrowser (MainWindow.StyleStudioLoading.cs, MainWindow.StyleCardInfo.cs) members below.
    private sealed partial class StyleStudioBrowser
    {
        internal void AddCard(StyleStudioCard card, CloudStyleLibraryClient client)
        {
            // A card whose key is already registered is ignored, so the first card for a key stays
            // and is never updated.
            if (cardsByKey.ContainsKey(card.Key)) return;
            var image = new ContentControl { Height = 210, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch, Content = Text("加载封面…", 11, "#B2B9C9") };
            var name = Text(card.Title, 12, "#F2F3F5");
            name.FontWeight = FontWeight.SemiBold;
            name.TextWrapping = TextWrapping.NoWrap;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            var summary = Text(card.Summary, 10, "#B2B9C9");
            summary.MaxLines = 2;
            summary.TextTrimming = TextTrimming.CharacterEllipsis;
            summary.Height = 30;
            summary.IsVisible = !string.IsNullOrWhiteSpace(card.Summary);
            var label = new StackPanel { Spacing = 3, Margin = new Thickness(4,5,4,0), Children = { name, summary } };
            // The first row is fixed at 210 to match the cover's height, and the label fills the
            // rest of the 270-high button.
            var body = new Grid{RowDefinitions=new RowDefinitions("210,*"),Children={image}};
            Grid.SetRow(label,1);
            body.Children.Add(label);
            var button = new Button
            {
                Name = "StyleStudioCard-" + card.Key.Replace('/', '-'),
                Width = 122,
                Height = 270,
                Content = body,
                Padding = new Thickness(),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                ClipToBounds = true
            };
            button.Classes.Add("studio-style");
            AutomationProperties.SetName(button, "选择风格：" + card.Title);
            ToolTip.SetTip(button, string.IsNullOrWhiteSpace(card.Summary) ? card.Title : card.Title + "\n" + card.Summary);
            button.Click += async (_,_) =>
            {
                // While the studio is working a click only shows the style's info; otherwise it
                // applies this card's style.
                if (studio.Working) await OpenStyleStudioCardAsync(card);
                else await ApplyStyleAsync(card, client);
            };
            var detail = new MenuItem { Header = "查看风格说明" };
            detail.Click += async (_,_) => await OpenStyleStudioCardAsync(card);
            button.ContextMenu = new ContextMenu { Items = { detail } };
            // Public cards open their info on double-tap, Enter or Space. Other cards get an image
            // preview of their private photos instead.
            if (card.Public != null)
            {
                button.Focusable = true;
                button.DoubleTapped += async (_,e) => { e.Handled = true; await OpenStyleStudioCardAsync(card); };
                // Keys already handled elsewhere are skipped, and handling the key here stops the
                // button from also treating it as a click.
                button.KeyDown += async (_,e) => { if(!e.Handled&&(e.Key==Key.Enter||e.Key==Key.Space)){e.Handled=true;await OpenStyleStudioCardAsync(card);} };
            }
            else window.AttachImagePreview(button,()=>card.Private!.Photos.Select(p=>new ImagePreviewEntry(card.Title,ct=>client.PhotoAsync(card.Id,p,false,ct))).ToArray(),()=>studio.Active&&cardsByKey.TryGetValue(card.Key,out var entry)&&ReferenceEquals(entry.Button,button),null);
            cardsByKey.Add(card.Key, (card, button));
            if(card.Private is { } style)
            {
                // Keeps private cards newest first by counting the leading buttons whose private
                // card was created at or after this one. With existing cards created at 5 and 3, a
                // new card at 4 passes 5, stops at 3 and is inserted at 1. A card with an equal
                // time goes after the existing one, and the count stops at the first public card.
                int insertAt=cards.Children.OfType<Button>().TakeWhile(existing=>cardsByKey.Values.Any(entry=>ReferenceEquals(entry.Button,existing)&&entry.Card.Private is {} s&&s.CreatedAt>=style.CreatedAt)).Count();
                cards.Children.Insert(insertAt,button);
            }
            else cards.Children.Add(button);
            // The card sizes follow the wrap panel's item width (the page's LayoutCards, MainWindow.VideoBatchSetup.cs).
            // The cover loads in the background; the placeholder text shows until then.
            _=LoadPreviewAsync(card,client,image);
        }
        /// <summary>
        /// Calls are ignored while the studio is inactive, and blank text hides the status line.
        /// </summary>
        internal void ShowStatus(string? text){if(!studio.Active)return;status.Text=text;status.IsVisible=!string.IsNullOrWhiteSpace(text);}
        internal void UpdateControls()
        {
            // Refresh and more share one state, so both are disabled while loading, while a style
            // is busy or while the studio is inactive.
            refresh.IsEnabled=more.IsEnabled=studio.Active&&!loading&&!studio.StyleBusy;
            foreach(var entry in cardsByKey.Values){entry.Button.IsEnabled=studio.Active;entry.Button.Classes.Set("selected",entry.Card.Key==studio.StyleKey);}
        }
    }

    /// <summary>
    /// Re-checks the selected video's timestamp while owner is in the visual tree. The mode string
    /// combines four composer properties, and only a change in it schedules a check.
    /// </summary>
    private void WatchSelectedVideoTimestamp(Control owner, ComposerViewModel c)
    {
        string? mode = null;
        bool attached = false;
        string Mode() => $"{c.TaskKind}|{c.VideoPresentationIndex}|{c.VideoCaptureIndex}|{c.IsCompilationMode}";
        void Schedule()
        {
            // The mode and path are captured now, so a posted check is dropped if either has
            // changed by the time it runs.
            var expected = mode;
            var expectedPath = c.Video.Path;
            Dispatcher.UIThread.Post(() =>
            {
                // The check also needs the owner to be attached and a video task with a file that
                // is not still preparing.
                if (attached && expected == Mode() && expectedPath == c.Video.Path && c.IsVideoTask && c.Video.HasFile && !c.IsPreparingReferenceVideo)
                    _ = VideoOwnedAsync(owner, async (owns, token) => await c.CheckSelectedVideoTimestampAsync(token, owns));
            });
        }
        void OnComposerChanged(object? sender, PropertyChangedEventArgs args)
        {
            var next = Mode();
            if (next == mode) return;
            mode = next;
            Schedule();
        }
        owner.AttachedToVisualTree += (_, _) =>
        {
            // The guard prevents a second subscription if the attach event repeats. The first
            // attach also runs an initial check.
            if (attached) return;
            attached = true;
            mode = Mode();
            c.PropertyChanged += OnComposerChanged;
            Schedule();
        };
        owner.DetachedFromVisualTree += (_, _) =>
        {
            // Clearing attached turns any check still queued into a no-op, and unsubscribing stops
            // changes after the owner leaves.
            attached = false;
            c.PropertyChanged -= OnComposerChanged;
        };
    }

    /// <summary>
    /// Prepares the reference video into a folder under the app root, passing Logger.Write and the
    /// caller's token.
    /// </summary>
    private static Task<PreparedReferenceVideo> PrepareSelectedReferenceVideoAsync(string path, CancellationToken token) =>
        ReferenceVideoPreparation.PrepareAsync(path, Path.Combine(AppPaths.RootDirectory, "selected-reference-videos"), 0, default(VideoTimestampRepairMode), Logger.Write, token);

    private void ClearStaleReferenceVideo(ComposerViewModel c, string selected, int version, long generation, (string, string, string, int?) session, long epoch)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // The call applies only while the selection version and the path are still the ones it
            // was made for.
            if (version != referenceSelectionVersion || c.Video.Path != selected) return;
            // The video path is cleared only if the creation generation, the batch session or the
            // session epoch has changed since then.
            if (generation == Interlocked.Read(ref creationOperationGeneration) && session == PhotoBatchSession() && epoch == Interlocked.Read(ref photoBatchSessionEpoch)) return;
            c.SetVideoPath(null);
        });
    }

    private static int MaterialPosition(QuickStudioSession studio, Func<IReadOnlyCollection<string>> materials, string path) =>
        Math.Max(0, (studio.Results.Count > 0 ? studio.Results : materials()).ToList().IndexOf(path));

    private static int MaterialSourceIndex(Func<IReadOnlyCollection<string>> materials, string path) =>
        Math.Max(0, materials().ToList().IndexOf(path));

    private static void RemoveMaterial(QuickStudioSession studio, ComposerViewModel c, object item)
    {
        // Nothing is removed unless the studio is editable. The primary slot has its own removal
        // path, and items that are not image slots are ignored.
        if (!studio.Editable) return;
        if (item is ExtraImageSlot { IsPrimary: true })
        {
            c.RemovePrimaryImage();
            return;
        }
        if (item is ExtraImageSlot slot) c.RemoveImageSlot(slot);
    }
}
