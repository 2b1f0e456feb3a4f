/*
 * Builds three pieces of the creation page, all driven by the shared vm.Composer view model: a
 * notice overlay shown after a submission, the fixed footer under the composer, and the live-video
 * workspace. The footer picks its form from the composer's task kind. Live video gets a hidden
 * placeholder, non-image tasks get CreationVideoFooter, and image tasks get the grid built here.
 * Most controls bind to composer properties, so state lives in the view model rather than in the
 * controls. The live workspace creates its own LiveVideoViewModel and redraws its reference panel
 * on each change. It then hands a finished JobRecord to vm.EnqueueLiveVideo.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Avalonia.Threading;
using AIVideoStudio.App.ViewModels;
using PhotoLineSets = AIVideoStudio.Core.Services.PhotoLineSets;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window {
    // The 拍摄风格 choices, each at the index Core saves for it (PhotoLineSets: 0 偏写实, 1 偏风格化).
    private static readonly string[] PhotoLineSetLabels = [PhotoLineSets.LabelOf(PhotoLineSets.FromIndex(0)), PhotoLineSets.LabelOf(PhotoLineSets.FromIndex(1))];
    /// <summary>
    /// Builds a card pinned to the top-right corner with ZIndex 1000, so it draws above the page
    /// content. It is built once and shows or hides through bindings on the composer, not by being
    /// added or removed.
    /// </summary>
    private Border CreationSubmissionLayer() {
        var c = vm.Composer;
        var taskTitle = BoundText(c, "SubmissionLayerTaskTitle", 12, "#8EF7FF"); taskTitle.Name = "SubmissionLayerTaskTitle"; taskTitle.MaxLines = 2;
        var title = BoundText(c, "SubmissionLayerTitle", 15, "#FFFFFF"); title.FontWeight = FontWeight.SemiBold; title.Name = "SubmissionLayerTitle";
        var message = BoundText(c, "SubmissionLayerMessage", 13, "#C8F7FB"); message.Name = "SubmissionLayerMessage";
        var progress = new ProgressBar { Name = "SubmissionLayerProgress", IsIndeterminate = true, Height = 3, MinHeight = 3 };
        progress.Bind(IsVisibleProperty, new Binding("HasSubmissionLayerProgress") { Source = c });
        // The view-task button first navigates to the task-history page and then dismisses the
        // layer, so one click does both.
        var view = Button("查看任务进度", () => { Navigate("任务历史"); c.DismissSubmissionLayer(); }); view.Name = "SubmissionLayerViewTask";
        var close = Button("关闭提示", c.DismissSubmissionLayer); close.Name = "SubmissionLayerDismiss";
        var actions = new WrapPanel { ItemSpacing = 8, LineSpacing = 6, Children = { view, close } };
        var result = new Border {
            Name = "SubmissionLayer", DataContext = c, MaxWidth = 420, MinWidth = 0,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(16, 80, 16, 16), Padding = new Thickness(16), ZIndex = 1000,
            Background = Brush.Parse("#101827"), BorderBrush = Brush.Parse("#58D6F7"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Child = Column(taskTitle, title, new ScrollViewer { MaxHeight = 100, Content = message, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }, progress, actions)
        };
        // Visibility follows HasSubmissionLayer, and the progress bar separately follows
        // HasSubmissionLayerProgress, so a notice can appear without a spinner.
        result.Bind(IsVisibleProperty, new Binding("HasSubmissionLayer") { Source = c });
        return result;
    }

    /// <summary>
    /// A settable slot for an async callback that yields a string or null. The slot itself may also
    /// be left null.
    /// </summary>
    public System.Func<System.Threading.Tasks.Task<string>?>? CreationOwnVoicePicker { get; set; }


    /// <summary>
    /// Returns one of three footers depending on the composer's task kind. Only the image-task
    /// footer is assembled in this method.
    /// </summary>
    private Border CreationFooter() {
        // Puts a small label over the control with zero spacing. It clears MinWidth and sets
        // Stretch so star-sized grid columns can shrink the control instead of being pushed wider
        // by it.
        StackPanel Field(string label, Control control) {
            var p = Column(Text(label, 12, "#A2A7B0"), control);
            p.Spacing = 0;
            control.MinWidth = 0;
            control.HorizontalAlignment = HorizontalAlignment.Stretch;
            return p;
        }
        var c = vm.Composer;
        // A choice bound both ways to one of the composer's index properties.
        ComboBox Choice(string name, string property, params string[] items)
        {
            var box = new ComboBox { Name = name, ItemsSource = items, HorizontalAlignment = HorizontalAlignment.Stretch };
            // TwoWay, so a user's pick writes the selected index back to the composer. The order
            // of items must match the index values that property expects.
            box.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding(property) { Source = c, Mode = BindingMode.TwoWay });
            return box;
        }
        // A flyout button's summary line, bound to one of the composer's summary properties.
        TextBlock Summary(string property) => BoundText(c, property, 13, "#F2F3F5");
        // Live video still gets a Border, but it is invisible and zero-height, so the footer slot
        // takes no space. That workspace has its own submit button in LiveReferencePanel.
        if (c.IsLiveVideo) {
            return new Border { Name = "CreationLiveFooter", IsVisible = false, Height = 0 };
        }
        if (!c.IsImageTask) return CreationVideoFooter();
        // Column 0 holds the fields and column 1 holds the cost and submit actions. Rows are 0 for
        // the main fields, 1 for the photography mix row, 2 for the cost warning and 3 for the
        // submit error.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"), ColumnSpacing = 16 };
        // Five weighted columns sharing 6.1 star units: title, resolution, count, style and
        // aspect. The title column, for example, gets 1.55/6.1, or about a quarter of the width
        // left after spacing.
        var fields = new Grid { ColumnDefinitions = new ColumnDefinitions("1.55*,0.8*,0.9*,1.15*,1.7*"), ColumnSpacing = 10, RowSpacing = 8 };
        var title = Input(c, nameof(ComposerViewModel.Title)); title.Name = "CreationTitle"; title.MinWidth = 0; title.MaxLength = 50;
        var titleField = Field("名称", title); fields.Children.Add(titleField);
        var quality = Choice("ImageResolutionChoice", nameof(ComposerViewModel.ImageResolutionIndex), "2K", "4K");
        // The count input is clamped between the JobRecord minimum and maximum. Width NaN means
        // auto, so the grid column sets the real width.
        var count = Number(c, nameof(ComposerViewModel.ImageGenerationCount), AIVideoStudio.Core.Models.JobRecord.MinImageGenerationCount, AIVideoStudio.Core.Models.JobRecord.MaxImageGenerationCount); count.Name = "ImageCountChoice"; count.Width = double.NaN; count.MinWidth = 0;
        var aspectRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 6 };
        // Index 0 is the follow-reference option and the next four are fixed ratios.
        aspectRow.Children.Add(Choice("ImageAspectChoice", nameof(ComposerViewModel.ImageAspectRatioIndex), "跟随参考", "3:4", "9:16", "16:9", "1:1"));
        var aspectBox = new Border { BorderBrush = Brush.Parse("#B39C8DF6"), Background = Brush.Parse("#339C8DF6"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(3) };
        // The composer supplies the preview rectangle's width and height. The Viewbox below scales
        // it uniformly into 42×32, so only the ratio shows.
        aspectBox.Bind(Layoutable.WidthProperty, new Binding("ImageAspectPreviewWidth") { Source = c });
        aspectBox.Bind(Layoutable.HeightProperty, new Binding("ImageAspectPreviewHeight") { Source = c });
        var aspect = new Viewbox { Name = "ImageAspectPreview", Child = aspectBox, Width = 42, Height = 32, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Bottom };
        aspect.Bind(IsVisibleProperty, new Binding("ShowImageAspectPreview") { Source = c });
        Grid.SetColumn(aspect, 1); aspectRow.Children.Add(aspect);
        // Unlike the other choices, the style box is not bound: its selection is read from
        // vm.Settings once when the footer is built.
        var style = new ComboBox { Name = "PhotoFooterLineSet", ItemsSource = PhotoLineSetLabels, HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 36, SelectedIndex = vm.Settings.PhotoLineSetIndex };
        // Each selection change writes the index straight into settings, not into the composer.
        style.SelectionChanged += (_, __) => vm.Settings.PhotoLineSetIndex = style.SelectedIndex;
        var qualityField = Field("清晰度", quality); Grid.SetColumn(qualityField, 1); fields.Children.Add(qualityField);
        var countField = Field("张数", count); Grid.SetColumn(countField, 2); fields.Children.Add(countField);
        var style_field = Field("风格", style); Grid.SetColumn(style_field, 3); fields.Children.Add(style_field);
        var aspectField = Field("比例", aspectRow); Grid.SetColumn(aspectField, 4); fields.Children.Add(aspectField);
        layout.Children.Add(fields);
        // The framing panel lives inside a flyout, and the button itself only shows the composer's
        // one-line mix summary.
        var height = PhotoFramingSettings(c);
        var framing = new Button { Name = "PhotoFramingSummary", Height = 36, MinHeight = 36, Padding = new Thickness(8, 2), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Content = Summary("ImageFramingMixSummary"), Flyout = new Flyout { Content = new ScrollViewer { Content = height, MaxHeight = 560 } } };
        ToolTip.SetTip(framing, "景别分配");
        var shotScript = PhotoShotScriptSettings(c);
        var shotScriptButton = new Button { Name = "PhotoFooterShotScript", Height = 36, MinHeight = 36, Padding = new Thickness(8, 2), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Content = Summary("PhotoShotScriptSummary"), Flyout = new Flyout { Content = new ScrollViewer { Content = shotScript, MaxHeight = 600 } } };
        ToolTip.SetTip(shotScriptButton, "镜头脚本：机位角度、机位高度和走位");
        var secondary = new Grid { Name = "PhotoFooterMixRow", ColumnDefinitions = new ColumnDefinitions("1*,1.4*"), ColumnSpacing = 10, Margin = new Thickness(0, 8, 0, 0) };
        secondary.Children.Add(Field("景别", framing)); { var shotScriptField = Field("镜头脚本", shotScriptButton); Grid.SetColumn(shotScriptField, 1); secondary.Children.Add(shotScriptField); }
        // The framing and shot-script row sits in row 1 across both columns. It appears only while
        // ShowPhotoPhotographyParams is true.
        secondary.Bind(IsVisibleProperty, new Binding("ShowPhotoPhotographyParams") { Source = c }); Grid.SetRow(secondary, 1); Grid.SetColumnSpan(secondary, 2); layout.Children.Add(secondary);
        var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto"), ColumnSpacing = 12, VerticalAlignment = VerticalAlignment.Bottom };
        var totalStack = Column(Text("预计合计", 12, "#A2A7B0"), BoundText(c, nameof(ComposerViewModel.CostTotalAmount), 18, "#F2F3F5")); totalStack.Spacing = 0;
        ToolTip.SetTip(totalStack, BoundText(c, nameof(ComposerViewModel.CostStatusText), 12, "#A2A7B0"));
        actions.Children.Add(totalStack);
        // Clicking runs the composer's RunCommand, so the button's enabled state follows that
        // command. Its label comes from SubmitButtonText, and its tooltip shows the composer's
        // readiness message.
        var submit = new Button { Name="CreationSubmit", Command=c.RunCommand, Height=36, MinHeight=36, MinWidth=132, Padding=new Thickness(16,4), VerticalAlignment = VerticalAlignment.Bottom }; submit.Bind(ContentControl.ContentProperty, new Binding("SubmitButtonText") { Source = c }); submit.Classes.Add("primary"); ToolTip.SetTip(submit, BoundText(c, nameof(ComposerViewModel.ReadinessMessage), 12, "#A2A7B0")); Grid.SetColumn(submit, 1); actions.Children.Add(submit);
        Grid.SetColumn(actions, 1); layout.Children.Add(actions);
        var warning = BoundText(c, nameof(ComposerViewModel.CostWarning), 12, "#D9A641"); Grid.SetRow(warning, 2); Grid.SetColumnSpan(warning, 2); layout.Children.Add(warning);
        // The converter hides the warning line whenever CostWarning is null or empty, so row 2
        // collapses when there is nothing to say.
        warning.Bind(IsVisibleProperty, new Binding("CostWarning") { Source = c, Converter = new Avalonia.Data.Converters.FuncValueConverter<string, bool>(v => !string.IsNullOrEmpty(v)) });
        var error = BoundText(c, nameof(ComposerViewModel.SubmitError), 13, "#F1706F"); error.Name = "CreationSubmitError"; error.Bind(IsVisibleProperty, new Binding("HasSubmitError") { Source = c }); Grid.SetRow(error, 3); Grid.SetColumnSpan(error, 2); layout.Children.Add(error);
        // The finished grid is wrapped in a card with tighter vertical padding and no margin.
        var geo = Card(layout); geo.Name="CreationFixedFooter"; geo.Padding = new Thickness(16, 8); geo.Margin = new Thickness(0); return geo;
    }


    /// <summary>
    /// Lays out product, identity and live-reference panels in three columns, the middle one fixed
    /// at 176. A new LiveVideoViewModel is created on each call, so reference picks are not carried
    /// over when the workspace is rebuilt. galleryHost is shared by the product gallery and the
    /// identity section.
    /// </summary>
    private Control CreationLiveVideoWorkspace() {
        var c = vm.Composer; var live = new LiveVideoViewModel(); var galleryHost = new Grid();
        var sources = new Grid { Name="LiveVideoWorkspaceColumns", ColumnDefinitions=new ColumnDefinitions("*,176,.85*"), ColumnSpacing=14 };
        var product = ShootingPanel("LiveVideoProductPanel", new StackPanel { Spacing=8, Children={ Text("01 目标商品 / 穿搭",18,"#F2F3F5"), Text("沿用拍视频的商品与搭配入口；LIVE 只把它们用于复刻静帧。",12,"#F2F3F5"), VideoGallery(galleryHost) } });
        var identity = ShootingPanel("LiveVideoIdentityPanel", new StackPanel { Spacing=8, Children={ CreationVideoIdentity(galleryHost) } });
        var livePanel = LiveReferencePanel(c, live);
        sources.Children.Add(product); Grid.SetColumn(identity,1); sources.Children.Add(identity);
        Grid.SetColumn(livePanel,2); sources.Children.Add(livePanel);
        // Only margins change on resize; the three columns stay. Below 1012 wide, for example at
        // 900, single is true: side gaps drop to 0 and the product and identity panels get a 12
        // bottom margin instead. At 1200 the product panel keeps a right margin of 10.
        sources.SizeChanged += (_,__) => { var single=sources.Bounds.Width<1012; product.Margin=new Thickness(0,0,single?0:10,single?12:0); identity.Margin=new Thickness(single?0:8,0,single?0:8,single?12:0); livePanel.Margin=new Thickness(single?0:10,0,0,0); };
        return new ScrollViewer { Name="LiveVideoWorkspaceViewport", HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled, VerticalScrollBarVisibility=ScrollBarVisibility.Auto, Content=sources };
    }

    /// <summary>
    /// Shows the picked reference images with a preview, cost line, thumbnails and submit button.
    /// Picking adds paths to live, and submitting builds the job from live's references plus the
    /// composer's images and identity choice.
    /// </summary>
    private Control LiveReferencePanel(ComposerViewModel c, LiveVideoViewModel live) {
        var title = new TextBlock { Text="03 参考图片", FontSize=18, FontWeight=FontWeight.SemiBold };
        var hint = new TextBlock { Text="优先使用真实手机竖版照片；每张参考图生成 1 条 3 秒实况图。", FontSize=12, Foreground=Brush.Parse("#A9AFBD"), TextWrapping=Avalonia.Media.TextWrapping.Wrap };
        var count = new TextBlock { FontSize=12, Foreground=Brush.Parse("#C9B8FF") };
        var preview = new Image { Height=300, Stretch=Avalonia.Media.Stretch.Uniform };
        var pick = new Button { Content="从文件夹选择参考图", MinHeight=38 };
        var submit = new Button { Content="生成 LIVE", MinHeight = 38, HorizontalAlignment=HorizontalAlignment.Stretch };
        var thumbs = new WrapPanel { ItemSpacing=6, LineSpacing=6 };
        // Picked items without a local file path are skipped; the view model keeps at most 5.
        pick.Click += async (_,__) => { var files=await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions{AllowMultiple=true,FileTypeFilter=new[]{new FilePickerFileType("图片"){Patterns=new[]{"*.jpg","*.jpeg","*.png","*.webp"}}}}); live.AddPaths(files.Select(f=>f.TryGetLocalPath()).Where(p=>!string.IsNullOrWhiteSpace(p)).Cast<string>()); };
        // The appearance photo is sent as identity only when the second identity option is chosen;
        // with no composer images the first reference stands in as the product image.
        submit.Click += (_,__) => {
            // Does nothing when live has no references.
            if (!live.HasReferences) return;
            string? identityPath=c.VideoIdentityIndex==1&&c.AppearanceImage.IsValid?c.AppearanceImage.Path:null;
            // Only references whose files still exist on disk are sent.
            var referencePaths=live.References.Select(x=>x.Path).Where(File.Exists).ToList();
            var productPaths=c.AllImagePaths.Where(File.Exists).ToList();
            // The button is enabled only when the composer lists at least one image path. This
            // fallback covers the case where it lists paths but none of those files exist.
            if(productPaths.Count==0)productPaths=referencePaths.Take(1).ToList();
            // The title adds the local time as month-day hour:minute, so jobs submitted in
            // different minutes are told apart.
            vm.EnqueueLiveVideo(new AIVideoStudio.Core.Models.JobRecord{TaskKind=AIVideoStudio.Core.Models.JobTaskKind.LiveVideo,Title=$"Live视频生成-{DateTime.Now:MM-dd HH:mm}",LiveVideo=new AIVideoStudio.Core.Models.LiveVideoSpec{ReferencePaths=referencePaths,ProductPaths=productPaths,IdentityPath=identityPath}});
        };
        // Redraws the whole panel from the current state of live and the composer. Thumbnails are
        // rebuilt from scratch rather than updated.
        void Refresh() {
            // Loads the preview bitmap from disk only when the file exists; otherwise the image is
            // cleared.
            preview.Source = File.Exists(live.PreviewPath) ? new Avalonia.Media.Imaging.Bitmap(live.PreviewPath) : null;
            // TotalCent is in cents, so 1500 shows as ¥15.00.
            count.Text = live.Count == 0 ? "当前没有参考图" : $"参考图 {live.Count}/{LiveVideoViewModel.MaxReferenceImages} · 预计 ¥{live.TotalCent/100m:0.00}";
            submit.Content = live.Count == 0 ? "生成 LIVE" : $"生成 {live.Count} 条 LIVE";
            thumbs.Children.Clear();
            // Each thumbnail loads its own bitmap from the item's path, and clicking it calls
            // live.Select for that item.
            foreach (var item in live.References) { var b=new Button{Width=52,Height=52,Padding=new Thickness(0),Content=new Image { Source=new Avalonia.Media.Imaging.Bitmap(item.Path), Stretch=Avalonia.Media.Stretch.UniformToFill }}; b.Click+=(_,_)=>live.Select(item); thumbs.Children.Add(b); }
            // Submitting needs at least one reference and at least one composer image path.
            submit.IsEnabled=live.HasReferences&&c.AllImagePaths.Count>0;
        }
        // Any property change on live, whatever its name, triggers a full redraw.
        live.PropertyChanged += (_,_) => Refresh();
        // Only these composer properties feed the preview and submit state.
        c.PropertyChanged += (_,e) => { if (e.PropertyName is "AllImagePaths" or "VideoIdentityIndex") Refresh(); };
        // Called once up front so the panel shows the starting state before any change event
        // fires.
        Refresh();
        return new Border { Name="LiveReferencePanel", Padding=new Thickness(14), Background=Brush.Parse("#14202A35"), CornerRadius=new CornerRadius(14),
            Child=new StackPanel { Spacing=10, Children={ title, hint, count, pick, preview, thumbs, submit } } };
    }

}
