/*
 * Drives previous/next stepping between products of the current group in the garment detail view.
 * Refresh recomputes the neighbour pair when the sort selection changes and sets both buttons'
 * enabled state. Navigate opens the neighbour, reapplies the tab or materials view the user had,
 * and then clears the busy flag. IsCurrent rejects a navigator left over from an earlier product
 * or revision, and IsCurrentTarget checks each step after an await against any newer navigation.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using AIVideoStudio.Core.Services;
using System.Text.Json;
using PictureBox = Avalonia.Controls.Image;
using SkiaSharp;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class GarmentLibraryView
    {
        internal sealed class ProductNavigator
        {
            public TextBlock count = null!;
            public GarmentProductNavigation neighbours;
            public GarmentLibraryView view = null!;
            public string id = null!;
            public long version;
            public Button previous = null!;
            public Button next = null!;
            /// <summary>
            /// Sort index the neighbours were last computed for; index 1 is passed to Select as
            /// true.
            /// </summary>
            public int cachedSort;

            internal void UpdateCount()
            {
                // A Position of zero or less shows the plain group label; Position 3 with Count 10
                // shows 分组内 3 / 10 款.
                count.Text = neighbours.Position > 0
                    ? $"分组内 {neighbours.Position} / {neighbours.Count} 款"
                    : "当前分组";
            }

            /// <summary>
            /// False once the view shows another garment or revision, or once either button has
            /// left the navigation panel.
            /// </summary>
            internal bool IsCurrent() => view.Active && view.garment == id && view.detailRevision == version
                && view.productNavigation.IsVisible && view.productNavigation.Children.Contains(previous)
                && view.productNavigation.Children.Contains(next);

            internal void Refresh()
            {
                // Neighbours are recomputed only after a sort change, for example when cachedSort
                // is 0 and the selected index is now 1.
                if (IsCurrent() && cachedSort != view.sort.SelectedIndex)
                {
                    cachedSort = view.sort.SelectedIndex;
                    neighbours = GarmentProductNavigation.Select(view.products, id, view.navigationGroupId,
                        Archived(view.product), cachedSort == 1);
                    UpdateCount();
                }
                var enabled = IsCurrent() && !view.ProductNavigationBlocked;
                previous.IsEnabled = enabled && neighbours.Previous.HasValue;
                next.IsEnabled = enabled && neighbours.Next.HasValue;
            }

            internal async Task Navigate(bool forward)
            {
                if (!IsCurrent() || view.ProductNavigationBlocked)
                    return;
                Refresh();
                var target = forward ? neighbours.Next : neighbours.Previous;
                if (target is not { } selected)
                    return;
                // Tab and materials state are captured before OpenProduct so they can be reapplied
                // to the new product afterwards.
                var originalTab = view.generatedTab;
                var materials = view.materialsActive;
                var targetId = S(selected, "garment_id");
                var opening = view.OpenProduct(selected, null);
                // The revision and operation read right after OpenProduct starts form the identity
                // that every later check compares against.
                var targetVersion = view.detailRevision;
                var operation = view.navigationOperation;
                view.navigationBusy = true;
                // Runs again with navigationBusy set so both buttons are re-evaluated.
                Refresh();
                try
                {
                    await opening;
                    // If a newer navigation or view change has taken over, this one stops without
                    // touching the UI.
                    if (!IsCurrentTarget(targetId, targetVersion, operation))
                        return;
                    if (materials)
                        await view.OpenMaterials(targetId);
                    else if (view.generatedTab != originalTab)
                        await view.OpenGeneratedTab(originalTab);
                    view.CheckOwnership(targetId, targetVersion);
                }
                catch (OperationCanceledException) { }
                catch (Exception e)
                {
                    if (IsCurrentTarget(targetId, targetVersion, operation))
                        view.status.Text = e.Message + " 可刷新或重试。";
                }
                finally
                {
                    // Only the navigation that still owns the view clears the busy flag.
                    if (IsCurrentTarget(targetId, targetVersion, operation))
                    {
                        view.navigationBusy = false;
                        view.refreshProductNavigationState?.Invoke();
                    }
                }
            }

            internal bool IsCurrentTarget(string targetId, long targetVersion, object? expectedOperation)
                => view.Active && Equals(view.navigationOperation, expectedOperation)
                    && view.garment == targetId && view.detailRevision == targetVersion;

            internal async void OnPrevious(object s, RoutedEventArgs e) => await Navigate(false);
            internal async void OnNext(object s, RoutedEventArgs e) => await Navigate(true);
        }
    }
}
