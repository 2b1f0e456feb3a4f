/*
 * Drives several MainWindow screens: the creation form's responsive layout and source pickers, the
 * replacement-scope checkbox list, the guided-tour target highlight and its buttons, and the
 * checks on a history task log. Most classes are small holders with public fields set from
 * outside, and their methods are wired up as event handlers that share state through those fields.
 * The guide classes form a chain. GuideLocation finds the target and posts
 * GuideTargetLocator.Highlight, which creates a GuideHighlightPlacement that follows the window's
 * layout. Handlers added on attach or on first render are removed when the control leaves the
 * visual tree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class CreationFormUi
    {
        /// <summary>
        /// At a viewport width of 620 or more the form shows three columns (flexible, a fixed 176,
        /// and a 0.85 share), each as tall as the viewport. The outer scroll bar is off, and the
        /// identity and photography panels scroll on their own. Below 620 the panels stack in three
        /// Auto rows 14 apart, the viewport scrolls and the inner scroll bars are off. NaN heights
        /// return to automatic sizing. Example: an 800×600 viewport gives panels 600 high and
        /// photography 574.
        /// </summary>
        internal void ApplyLayout() { var wide = viewport.Bounds.Width >= 620;
                columns.Height = wide ? viewport.Bounds.Height : double.NaN;
                columns.ColumnDefinitions = new ColumnDefinitions(wide ? "*,176,.85*" : "*");
                columns.RowDefinitions = new RowDefinitions(wide ? "*" : "Auto,Auto,Auto");
                columns.RowSpacing = wide ? 0 : 14;
                photography.Height = wide ? Math.Max(0, viewport.Bounds.Height - 26) : double.NaN;
                viewport.VerticalScrollBarVisibility = wide ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
                foreach (Border p in new[] { clothingPanel, identityPanel, photographyPanel }) p.Height = wide ? viewport.Bounds.Height : double.NaN;
                Grid.SetColumn(identityPanel, wide ? 1 : 0); Grid.SetRow(identityPanel, wide ? 0 : 1);
                Grid.SetColumn(photographyPanel, wide ? 2 : 0); Grid.SetRow(photographyPanel, wide ? 0 : 2);
                foreach (ScrollViewer s in new[] { identityScroll, photographyScroll }) s.VerticalScrollBarVisibility = wide ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
                // Galleries are found by name among clothing's direct Grid children, and a missing
                // one is skipped. They get fixed heights in the stacked layout and automatic
                // heights in the wide one.
                if (clothing.Children.OfType<Grid>().FirstOrDefault(x => x.Name == "CreationSourceGallery") is { } acceptedGallery)
                    acceptedGallery.Height = wide ? double.NaN : 240;
                if (clothing.Children.OfType<Grid>().FirstOrDefault(x => x.Name == "VideoBatchGallery") is { } galleryPage)
                    galleryPage.Height = wide ? double.NaN : 360; }
        internal void OnViewportSizeChanged(object? a, Avalonia.Controls.SizeChangedEventArgs e) { ApplyLayout(); }
        /// <summary>
        /// Only the size handler is removed; the last applied layout stays in place.
        /// </summary>
        internal void OnDetached(object? a, Avalonia.VisualTreeAttachmentEventArgs b) { viewport.SizeChanged -= OnViewportSizeChanged; }
        /// <summary>
        /// Renders once at once, then again only when c raises PropertyChanged for one of names.
        /// The subscription is removed when host leaves the visual tree.
        /// </summary>
        internal void Track(Avalonia.Controls.Control host, System.Action render, params string[] names) { render(); System.ComponentModel.PropertyChangedEventHandler p = (object? _, System.ComponentModel.PropertyChangedEventArgs e) => { if (names.Contains(e.PropertyName)) render(); };
                        c.PropertyChanged += p; host.DetachedFromVisualTree += (object? _, Avalonia.VisualTreeAttachmentEventArgs _) => c.PropertyChanged -= p; }
        /// <summary>
        /// Adds a radio to modeAliases in grid column value, in one shared group. Its check state
        /// follows c.VideoPresentationIndex one way and is checked when the index equals value.
        /// Checks and clicks write value back, but only if the index differs. For value 3 the radio
        /// only mirrors the index and never sets it.
        /// </summary>
        internal void AddModeAlias(string name, string label, int value) { RadioButton radio = new RadioButton { Name = name, Content = Text(label, 12, "#F2F3F5"), GroupName = "VideoPresentationAlias", IsTabStop = false };
                    radio.Bind(Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding("VideoPresentationIndex") { Source = c, Mode = Avalonia.Data.BindingMode.OneWay, Converter = new Avalonia.Data.Converters.FuncValueConverter<int, bool>(index => index == value) });
                    radio.IsCheckedChanged += (object? _, Avalonia.Interactivity.RoutedEventArgs _) => { if (radio.IsChecked == true && value != 3 && c.VideoPresentationIndex != value) c.VideoPresentationIndex = value; };
                    radio.Click += (object? _, Avalonia.Interactivity.RoutedEventArgs _) => { if (value != 3 && c.VideoPresentationIndex != value) c.VideoPresentationIndex = value; };
                    Grid.SetColumn(radio, value); modeAliases.Children.Add(radio); }

        internal Task PickCatalogAsync() { return owner.PickCreationCatalogAsync(form, CatalogPickerTarget.VideoSources); }

        internal Task ChooseImagesAsync() { return owner.VideoChooseImagesAsync(form); }

        /// <summary>
        /// Below 320 pixels the sources grid uses two equal columns and two rows 36 high, and
        /// details moves to the second row across both columns. Otherwise details takes a third
        /// column 104 wide in the single row.
        /// </summary>
        internal void ApplySourcesLayout() { var compact = sources.Bounds.Width < 320;
            sources.ColumnDefinitions = new ColumnDefinitions(compact ? "*,*" : "*,*,104");
            sources.RowDefinitions = new RowDefinitions(compact ? "36,36" : "36");
            Grid.SetColumn(details, compact ? 0 : 2); Grid.SetRow(details, compact ? 1 : 0); Grid.SetColumnSpan(details, compact ? 2 : 1); }
        internal void OnSourcesSizeChanged(object? a, Avalonia.Controls.SizeChangedEventArgs b) { ApplySourcesLayout(); }
        /// <summary>
        /// Group mode is tested before collection mode, so a form flagged as both shows the group
        /// text.
        /// </summary>
        internal void UpdateSubtitle() { subtitle.Text = c.IsVideoGroup ? "每张图是一位出镜人物，至少添加两位。" : c.IsVideoCollection ? "每张图是一套穿搭，至少添加两套。" : "穿搭和商品外观来自这里。"; }
        /// <summary>
        /// CreationVideoPicker, when set, replaces the default picker. WaitAsync stops waiting once
        /// the token is cancelled. owns() is checked again after the dialog returns, so a result
        /// that arrives after the form lost ownership is dropped, as is a null result.
        /// </summary>
        internal async Task PickCreationVideoAsync(System.Threading.CancellationToken token, System.Func<bool> owns) { string? file = await (owner.CreationVideoPicker ?? owner.picker.PickVideoAsync).Invoke().WaitAsync(token); if (owns() && file is not null) await owner.SelectCreationReferenceAsync(file, owns, token); }
        /// <summary>
        /// Batch mode goes straight to the batch reference picker. Otherwise the pick runs inside
        /// VideoOwnedAsync, which supplies the owns check and the token.
        /// </summary>
        internal async Task PickReferenceAsync() { if (c.IsVideoBatch) await owner.PickVideoBatchReferenceAsync(form, null, null); else await owner.VideoOwnedAsync(form, (owns, token) => PickCreationVideoAsync(token, owns)); }
    }

    /// <summary>
    /// boxes[i] stands for values[i], so the two lists must keep the same length and order. changed
    /// holds the handler instance so the same delegate can be removed in OnDetached.
    /// </summary>
    private sealed class ReplacementScopeState
    {
        /// <summary>
        /// True while Refresh writes IsChecked, so ReplacementScopeOption.OnClick ignores changes
        /// made by the code.
        /// </summary>
        public bool updating;
        public AIVideoStudio.App.ViewModels.ComposerViewModel composer;
        public Avalonia.Controls.StackPanel body;
        public Avalonia.Controls.TextBox other;
        public System.Collections.Generic.List<Avalonia.Controls.CheckBox> boxes;
        public AIVideoStudio.Core.Models.VideoReplacementScope[] values;
        public System.ComponentModel.PropertyChangedEventHandler changed;
        /// <summary>
        /// The None box is checked only when the scope is exactly None, because HasFlag(None) is
        /// true for every value; every other box follows its own flag. The text box shows only when
        /// Other is set, and the list is disabled while the composer submits.
        /// </summary>
        internal void Refresh() { body.IsVisible = composer.ShowReplacementScope; body.IsEnabled = !composer.IsSubmitting; other.IsVisible = composer.ReplacementScope.HasFlag(AIVideoStudio.Core.Models.VideoReplacementScope.Other); updating = true; for (int i = 0; i < boxes.Count; i++) boxes[i].IsChecked = values[i] == AIVideoStudio.Core.Models.VideoReplacementScope.None ? composer.ReplacementScope == AIVideoStudio.Core.Models.VideoReplacementScope.None : composer.ReplacementScope.HasFlag(values[i]); updating = false; }
        internal void OnComposerChanged(object? a, System.ComponentModel.PropertyChangedEventArgs b) { Refresh(); }
        /// <summary>
        /// Refreshes right after subscribing, so changes made while detached are shown.
        /// </summary>
        internal void OnAttached(object? a, Avalonia.VisualTreeAttachmentEventArgs b) { composer.PropertyChanged += changed; Refresh(); }
        internal void OnDetached(object? a, Avalonia.VisualTreeAttachmentEventArgs b) { composer.PropertyChanged -= changed; }
    }

    /// <summary>
    /// One checkbox of the scope list: value is its flag, and state is shared with its sibling
    /// boxes.
    /// </summary>
    private sealed class ReplacementScopeOption
    {
        public AIVideoStudio.Core.Models.VideoReplacementScope value;
        public Avalonia.Controls.CheckBox box;
        public MainWindow.ReplacementScopeState state;
        /// <summary>
        /// Clicking None sets the scope to None whether the box ends up checked or not. Auto
        /// toggles only its own bit. Other toggles its bit and keeps Auto. Any other flag clears
        /// Auto and then toggles itself, so from Auto|A, checking B gives A|B.
        /// </summary>
        internal void OnClick(object? a, Avalonia.Interactivity.RoutedEventArgs b) { if (state.updating) return; if (value == AIVideoStudio.Core.Models.VideoReplacementScope.None) state.composer.ReplacementScope = box.IsChecked == true ? value : AIVideoStudio.Core.Models.VideoReplacementScope.None;
                                                else if (value == AIVideoStudio.Core.Models.VideoReplacementScope.Auto) state.composer.ReplacementScope = box.IsChecked == true ? state.composer.ReplacementScope | AIVideoStudio.Core.Models.VideoReplacementScope.Auto : state.composer.ReplacementScope & ~AIVideoStudio.Core.Models.VideoReplacementScope.Auto;
                                                else { var concrete = value == AIVideoStudio.Core.Models.VideoReplacementScope.Other ? state.composer.ReplacementScope : state.composer.ReplacementScope & ~AIVideoStudio.Core.Models.VideoReplacementScope.Auto; state.composer.ReplacementScope = box.IsChecked == true ? concrete | value : concrete & ~value; } }
    }

    /// <summary>
    /// One request to highlight a guide step's target. generation, step and destinationRoute are
    /// snapshots that are compared with the window to spot a stale request.
    /// </summary>
    private sealed class GuideLocation
    {
        public MainWindow window;
        public int generation;
        public AIVideoStudio.Core.Services.GuidedTourStep step;
        public string destinationRoute;
        /// <summary>
        /// Current only while the guide window is open, guideLocateGeneration is unchanged, the
        /// session is still on this step and the window is still on this route.
        /// </summary>
        internal bool IsCurrent() { return window.guideWindow != null && window.guideLocateGeneration == generation && window.guideSession?.CurrentStep == step && window.route == destinationRoute; }
        /// <summary>
        /// A stale request stops before touching any control. Otherwise the target is brought into
        /// view and the highlight is posted at Loaded priority, so it runs after pending layout and
        /// measures the target's new position.
        /// </summary>
        internal void Locate() { var locator = new GuideTargetLocator { location = this }; if (!IsCurrent()) return;
                    locator.target = window.GuideTarget(step.Target); locator.target?.BringIntoView();
                    Dispatcher.UIThread.Post(locator.Highlight, DispatcherPriority.Loaded); }
    }

    private sealed class GuideTargetLocator
    {
        public Avalonia.Controls.Control target;
        public MainWindow.GuideLocation location;
        /// <summary>
        /// Checked again because the post may run after the step, route or generation changed. A
        /// highlight needs a visible target in this window, nonzero size and an adorner layer.
        /// Otherwise guideError is set.
        /// </summary>
        internal void Highlight() { var placement = new GuideHighlightPlacement { locator = this }; if (!location.IsCurrent()) return; var placed = false;
                        if (target is { IsEffectivelyVisible: true } && target.GetVisualRoot() == location.window && target.Bounds.Width > 0 && target.Bounds.Height > 0) {
                            placement.layer = AdornerLayer.GetAdornerLayer(target);
                            if (placement.layer is not null) { placement.highlight = new Border { Name = "GuideTargetHighlight", IsHitTestVisible = false, BorderBrush = Brush.Parse("#C0A6FF"), BorderThickness = new Thickness(3), CornerRadius = new CornerRadius(6) };
                                var overlay = new Canvas { IsHitTestVisible = false, Children = { placement.highlight } };
                                // The overlay and layout handler are stored on the window. The
                                // handler places the highlight again after every window layout
                                // pass.
                                placement.layer.Children.Add(overlay); location.window.guideHighlight = overlay; location.window.guideHighlightLayout = placement.OnLayoutUpdated; location.window.LayoutUpdated += location.window.guideHighlightLayout; placement.Place();
                                location.window.MoveGuideClearOf(target); placed = true; } }
                        if (!placed) location.window.guideError = "当前步骤的控件暂时不可定位，请按上方说明准备后再试。";
                        // guideRenderKey is cleared before RenderGuidedHelp in both outcomes, as
                        // Close also does.
                        location.window.guideRenderKey = null; location.window.RenderGuidedHelp(); }
    }

    private sealed class GuideHighlightPlacement
    {
        public Avalonia.Controls.Primitives.AdornerLayer layer;
        public Avalonia.Controls.Border highlight;
        public MainWindow.GuideTargetLocator locator;
        /// <summary>
        /// Maps the target's top-left corner into layer coordinates and copies the target's size.
        /// If no mapping exists, the border is hidden and keeps its old position.
        /// </summary>
        internal void Place() { var point = locator.target.TranslatePoint(new Point(), layer); highlight.IsVisible = locator.target.IsEffectivelyVisible && point.HasValue; if (point is not { } origin) return;
                                    Canvas.SetLeft(highlight, origin.X); Canvas.SetTop(highlight, origin.Y); highlight.Width = locator.target.Bounds.Width; highlight.Height = locator.target.Bounds.Height; }
        internal void OnLayoutUpdated(object? a, System.EventArgs b) { Place(); }
    }

    /// <summary>
    /// Handlers for the guide's buttons, all on one session. Next saves and relocates only when
    /// Advance accepts the current GuideObservations. Back and Restart always save, relocate and
    /// render. Close clears the located target and drops the session.
    /// </summary>
    private sealed class GuideActions
    {
        public MainWindow window;
        public AIVideoStudio.Core.Services.GuidedTourSession session;
        internal void StartCurrentTour() { window.StartGuidedTour(window.CurrentGuideTour()); }
        internal async Task SignInAsync() { await window.ShowAuthentication(false); window.ApplyClientAccess(); }
        internal async Task RegisterAsync() { await window.ShowAuthentication(true); window.ApplyClientAccess(); }
        internal void Locate() { window.LocateGuidedStep(); window.RenderGuidedHelp(); }
        internal void Next() { if (session.Advance(window.GuideObservations())) { window.SaveGuideProgress(); window.LocateGuidedStep(); window.RenderGuidedHelp(); } }
        internal void Back() { session.Back(); window.SaveGuideProgress(); window.LocateGuidedStep(); window.RenderGuidedHelp(); }
        internal void Restart() { session.Restart(); window.SaveGuideProgress(); window.LocateGuidedStep(); window.RenderGuidedHelp(); }
        internal void Close() { window.ClearGuideLocation(); window.guideSession = null; window.guideRenderKey = null; window.RenderGuidedHelp(); }
    }

    private sealed class GuideVideoAction
    {
        /// <summary>
        /// Binds one guide video to a button handler through the shared actions.
        /// </summary>
        public GuideVideo video;
        public MainWindow.GuideActions actions;
        internal System.Threading.Tasks.Task ShowAsync() { return actions.window.ShowGuideVideoAsync(video); }
    }

    private sealed class GuideTourAction
    {
        /// <summary>
        /// Binds one tour definition so Start launches it by Id.
        /// </summary>
        public AIVideoStudio.Core.Services.GuidedTourDefinition definition;
        public MainWindow.GuideActions actions;
        internal void Start() { actions.window.StartGuidedTour(definition.Id); }
    }

    private sealed partial class HistoryTaskLogScope
    {
        /// <summary>
        /// job, id and item identify the logged task. IsCurrentJob compares them with the window's
        /// live job list.
        /// </summary>
        public AIVideoStudio.Core.Models.JobRecord job;
        public string id;
        public MainWindow window;
        public AIVideoStudio.App.ViewModels.JobItemViewModel item;
        /// <summary>
        /// Only Item1, used as a base address, and Item3, read as a token, are used here.
        /// </summary>
        public (string, string, string, int?) session;
        public Avalonia.Controls.Control originalPage;
        public long generation;
        public MainWindow.HistoryWorkspace workspace;
        public long? selectionVersion;
        public long? membershipVersion;
        public long? filterVersion;
        public long epoch;
        public MainWindow.HistoryTaskLogController controller;
        public System.Threading.Tasks.Task work;
        /// <summary>
        /// True only while job.Id still equals id and this same item is still in vm.Jobs holding
        /// this job record. A job that was replaced or removed fails the check.
        /// </summary>
        internal bool IsCurrentJob() { return job.Id == id && window.vm.Jobs.Any(candidate => candidate == item && candidate.Record == job); }
        /// <summary>
        /// Jobs with no owner key pass. Otherwise the key must equal Item1 without trailing
        /// slashes, then a bar, then the claim's kind and subject joined by a colon. For example,
        /// base "host/", kind "k" and subject "s" give "host|k:s". A null claim fails.
        /// </summary>
        internal bool IsOwnedBySession() { if (string.IsNullOrEmpty(job.CloudOwnerKey)) return true; var claim = CloudTokenClaims.Read(session.Item3); return claim != null && job.CloudOwnerKey == session.Item1.TrimEnd('/') + "|" + claim.Kind + ":" + claim.Subject; }
    }

}
