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
    /// <summary>
    /// Lays out the style cards, which are rebuilt by Regrid into a single-column row layout when
    /// the window is narrower than 1000 or shorter than 520, and into two fixed columns otherwise.
    /// </summary>
    private void BindStyleStudio(Grid root, ScrollViewer cardScroll, WrapPanel cards, Dictionary<string, (StyleStudioCard Card, Button Button)> cardsByKey, TextBlock subtitle, Border stageBar)
    {
        Panel AddPanel() => !_advancedMode ? AddLeftMode(Text("风格库", 25, "#F2F3F5", true)) : AddLeftPanel("风格库", Text("浏览风格案例，也可以加工或导入你的参考风格", 12, "#B2B9C9"));
        AddPanel().Children.Add(StudioStage("拍照片", () => Navigate("拍照片"), "选定风格", dim: true));
        ToolTip.SetTip(_left.Parent as Control ?? _left, "选择参考照片的照片质感、色彩气质、光线与镜头感，再回到“拍照片”生成或修改照片。这里不选择照片内容、寻宝目的或任务模式。");
        cardScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        void Regrid()
        {
            bool row = false;
            double w=root.Bounds.Width;
            // A zero size means the control is not measured yet, so it does not count as narrow or
            // short.
            bool narrow=w>0 && w<1000;
            if(!narrow){double h=root.Bounds.Height;narrow=h>0&&h<520;}
            row=narrow;
            int columns=row?1:2;
            // Two-column width example: scroll width 260 and spacing 8 give floor((260-8)/2)=126,
            // capped at 122. A single row fills the scroll width, but is never under 96.
            double width = row ? Math.Max(96, cardScroll.Bounds.Width) : Math.Min(122, Math.Floor((cardScroll.Bounds.Width - (columns-1)*cards.ItemSpacing) / columns));
            // Row height stays within 1..104, and is 104 until the scroll area has a height.
            double targetHeight=cardScroll.Bounds.Height>0 ? Math.Min(104, Math.Max(1, Math.Floor(cardScroll.Bounds.Height))) : 104;
            // The row thumbnail leaves 16 below the row height, with a minimum of 1.
            double image = row ? Math.Max(1, targetHeight - 16) : 217;
            cards.ItemWidth = width;
            cards.ItemHeight = row ? targetHeight : 272;
            foreach (var entry in cardsByKey.Values)
            {
                entry.Button.Width = width;
                entry.Button.Height = cards.ItemHeight;
                // These casts depend on the structure AddStudioVisual builds: a Grid whose child 0
                // is the media ContentControl and child 1 is the label StackPanel, so that add
                // order must not change.
                var body=(Grid)entry.Button.Content;
                body.ColumnDefinitions = new ColumnDefinitions(row ? "96,*" : "*");
                body.RowDefinitions = new RowDefinitions(row ? "*" : $"{image},*");
                var mediaArea = (ContentControl)body.Children[0];
                var label = (StackPanel)body.Children[1];
                mediaArea.Height = image;
                mediaArea.VerticalAlignment = row ? VerticalAlignment.Center : VerticalAlignment.Top;
                Grid.SetRow(label, row ? 0 : 1);
                Grid.SetColumn(label, row ? 1 : 0);
                label.Margin = row ? new Thickness(8,6,4,6) : new Thickness(4,5,4,0);
                label.VerticalAlignment = row ? VerticalAlignment.Center : VerticalAlignment.Top;
                if (label.Children.Count > 1) label.Children[1].IsVisible = !string.IsNullOrWhiteSpace(entry.Card.Summary);
            }
        }
        cardScroll.SizeChanged += (_,_) => Regrid();
        root.SizeChanged += (_,_) =>
        {
            double height=root.Bounds.Height;
            bool shortWindow=height>0 && height<520;
            subtitle.IsVisible=!shortWindow;stageBar.IsVisible=!shortWindow;
            Regrid();
        };
        var studio = new QuickStudioSession();
        void AddStudioVisual(StyleStudioCard card, CloudStyleLibraryClient client)
        {
            // A duplicate key is ignored, so the Add below never throws on a repeated card.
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
                // While the studio is working a click only selects the style; otherwise it starts
                // the studio with this card.
                if (studio.Working) await SelectStyleAsync(card);
                else await StartStyleStudioAsync(card, client);
            };
            var detail = new MenuItem { Header = "查看风格说明" };
            detail.Click += async (_,_) => await SelectStyleAsync(card);
            button.ContextMenu = new ContextMenu { Items = { detail } };
            if (card.Public != null)
            {
                button.Focusable = true;
                button.DoubleTapped += async (_,e) => { e.Handled = true; await SelectStyleAsync(card); };
                button.KeyDown += async (_,e) => { if(!e.Handled&&(e.Key==Key.Enter||e.Key==Key.Space)){e.Handled=true;await SelectStyleAsync(card);} };
            }
            else AttachImagePreview(button,()=>card.Private!.Photos.Select(p=>new ImagePreviewEntry(card.Title,ct=>client.PhotoAsync(card.Id,p,false,ct))).ToArray(),()=>studio.Active&&cardsByKey.TryGetValue(card.Key,out var entry)&&ReferenceEquals(entry.Button,button),null);
            cardsByKey.Add(card.Key, (card, button));
            if(card.Private is { } style)
            {
                // Private cards stay newest first: count the leading buttons that are private with
                // a CreatedAt not older than this one, stopping at the first public or older card.
                // For example, with leading private cards created at 5 and 3 and a new one at 4,
                // insertAt is 1. On equal times the new card goes after the existing ones.
                int insertAt=cards.Children.OfType<Button>().TakeWhile(existing=>cardsByKey.Values.Any(entry=>ReferenceEquals(entry.Button,existing)&&entry.Card.Private is {} s&&s.CreatedAt>=style.CreatedAt)).Count();
                cards.Children.Insert(insertAt,button);
            }
            else cards.Children.Add(button);
            // Before the scroll is measured, its SizeChanged handler does the layout instead.
            if(cardScroll.Bounds.Width>0)Regrid();
            // The cover loads in the background; the placeholder text shows until then.
            _=AttachCachedStylePreviewAsync(card,client,image);
        }
        int offset = 0;
        bool loading = false;
        bool infoOpen = false;
        var studioPanel = AddLeftPanel("风格工作台", null, "workbench-card");
        var studioHeader = new Grid{ColumnDefinitions=new ColumnDefinitions("*,Auto"),ColumnSpacing=8};
        studioPanel.Children.Add(studioHeader);
        studioHeader.Children.Add(new Button{Content="返回风格库",Height=32,HorizontalAlignment=HorizontalAlignment.Left}
            .Also(b=>{b.Click += (_,_)=>Navigate("风格库");Classes(b,"ghost");}));
        var countGroup = new StackPanel{Orientation=Orientation.Horizontal,Spacing=6};
        var count=Text("当前显示0个风格",10,"#8F98AA");
        var refresh=new Button{Content="刷新",Height=30,MinWidth=58};
        var more=new Button{Content="更多",Height=30,MinWidth=64};
        var backgroundChoice=new Button{Content="选背景",Height=30,MinWidth=64};
        countGroup.Children.Add(count);countGroup.Children.Add(refresh);countGroup.Children.Add(more);countGroup.Children.Add(backgroundChoice);
        Grid.SetColumn(countGroup,1);studioHeader.Children.Add(countGroup);
        var (c, activeEdit, activeDetail, activeLibrary, activeLibraryTools, activeScroll, activeToggle, selectionProbeEdit, selectionProbeScroll, selectionProbeSelector) = AddRightPanel(
            "未选择风格，再次点击风格从头开始（右侧会保留当前照片）。");
        activeEdit.Editable = false;
        var status=activeDetail.Children.OfType<TextBlock>().Last();
        var panel=_right.Parent as Border;
        // Null when nothing is selected or the selected key has no card.
        StyleStudioCard? SelectedCard()=>studio.StyleKey is { } key&&cardsByKey.TryGetValue(key,out var entry)?entry.Card:null;
        Task PickBackgrounds()=>PickPhotoBackgroundsAsync(root);
        void RefreshBackgroundChoice()
        {
            backgroundChoice.IsEnabled=studio.Editable&&c.HasPhotoStyleReference;
            backgroundChoice.Content=c.PhotoStyleBackgroundPaths.Count>0?$"背景{c.PhotoStyleBackgroundPaths.Count}":"选背景";
            ToolTip.SetTip(backgroundChoice,c.PhotoStyleBackgroundLabel);
        }
        backgroundChoice.Click+=async(_,_)=>{await PickBackgrounds();RefreshBackgroundChoice();};
        RefreshBackgroundChoice();
        // Ignored while the studio is inactive, so stale text is not written.
        void SetContinue(string? text){if(!studio.Active)return;status.Text=text;status.IsVisible=!string.IsNullOrWhiteSpace(text);}
        void RefreshCommands()
        {
            // Refresh and more stay disabled during a load or while a style is busy.
            refresh.IsEnabled=more.IsEnabled=studio.Active&&!loading&&!studio.StyleBusy;
            panel!.IsVisible=studio.Active;
            foreach(var entry in cardsByKey.Values){entry.Button.IsEnabled=studio.Active;entry.Button.Classes.Set("selected",entry.Card.Key==studio.StyleKey);}
        }
        RefreshCommands();
    }

    /// <summary>
    /// Re-checks the selected video's timestamp whenever the mode key changes, but only while the
    /// owner is in the visual tree.
    /// </summary>
    private void WatchSelectedVideoTimestamp(Control owner, ComposerViewModel c)
    {
        string? mode = null;
        bool attached = false;
        // Only these four values trigger a check; other property changes are ignored.
        string Mode() => $"{c.TaskKind}|{c.VideoPresentationIndex}|{c.VideoCaptureIndex}|{c.IsCompilationMode}";
        void Schedule()
        {
            // Mode and path are captured now, so the posted check is dropped if either changed,
            // the owner detached, or a reference video is being prepared.
            var expected = mode;
            var expectedPath = c.Video.Path;
            Dispatcher.UIThread.Post(() =>
            {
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
            // Guards against subscribing twice on repeated attach.
            if (attached) return;
            attached = true;
            mode = Mode();
            c.PropertyChanged += OnComposerChanged;
            Schedule();
        };
        owner.DetachedFromVisualTree += (_, _) =>
        {
            // Clearing the flag also cancels checks that are already posted.
            attached = false;
            c.PropertyChanged -= OnComposerChanged;
        };
    }

    private static Task<PreparedReferenceVideo> PrepareSelectedReferenceVideoAsync(string path, CancellationToken token) =>
        ReferenceVideoPreparation.PrepareAsync(path, Path.Combine(AppPaths.RootDirectory, "selected-reference-videos"), 0, default(VideoTimestampRepairMode), Logger.Write, token);

    /// <summary>
    /// Clears the video only if the same selection still stands (version and path) and the creation
    /// generation, batch session or epoch has since moved.
    /// </summary>
    private void ClearStaleReferenceVideo(ComposerViewModel c, string selected, int version, long generation, (string, string, string, int?) session, long epoch)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (version != referenceSelectionVersion || c.Video.Path != selected) return;
            if (generation == Interlocked.Read(ref creationOperationGeneration) && session == PhotoBatchSession() && epoch == Interlocked.Read(ref photoBatchSessionEpoch)) return;
            c.SetVideoPath(null);
        });
    }

    /// <summary>
    /// Uses the results when there are any; an unknown path gives -1, which is clamped to 0.
    /// </summary>
    private static int MaterialPosition(QuickStudioSession studio, Func<IReadOnlyCollection<string>> materials, string path) =>
        Math.Max(0, (studio.Results.Count > 0 ? studio.Results : materials()).ToList().IndexOf(path));

    private static int MaterialSourceIndex(Func<IReadOnlyCollection<string>> materials, string path) =>
        Math.Max(0, materials().ToList().IndexOf(path));

    /// <summary>
    /// Does nothing unless the studio is editable. The primary slot needs its own removal, and
    /// items that are not slots are ignored.
    /// </summary>
    private static void RemoveMaterial(QuickStudioSession studio, ComposerViewModel c, object item)
    {
        if (!studio.Editable) return;
        if (item is ExtraImageSlot { IsPrimary: true })
        {
            c.RemovePrimaryImage();
            return;
        }
        if (item is ExtraImageSlot slot) c.RemoveImageSlot(slot);
    }
}
