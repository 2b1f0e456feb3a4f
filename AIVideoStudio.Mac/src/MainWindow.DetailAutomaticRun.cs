/*
 * Prepares and exports selected products in an automatic detail-page run, and builds the editable
 * rows of a product facts editor. Inside RunAutomaticAsync, PrepareItemAsync reads each row,
 * decides whether analysis and a quote are needed, and turns the row into a work item.
 * ExportLocalAsync takes a work item plus finished facts and writes output back onto the matching
 * row. BuildFactsEditor keeps parallel lists of text boxes beside the panels that display them, so
 * a row's inputs can later be read back in display order.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class DetailProductionView : IDisposable
    {
        private async Task RunAutomaticAsync(IReadOnlyList<Product> selected, long version)
        {
            // A count of one means only one product is read and quoted at a time, even if several
            // PrepareItemAsync calls run at once.
            var quoteGate = new SemaphoreSlim(1);

            async Task<DetailProductionAutomaticWorkItem> PrepareItemAsync(Product row)
            {
                // The gate is taken before anything else, and the finally block releases it on
                // success, on throw and on cancellation alike.
                await quoteGate.WaitAsync(token);
                try
                {
                    Check(version, token);
                    await Read(row, version, token);
                    if (row.Input is not { IsComplete: true })
                        throw new InvalidOperationException($"请处理未读取文件后再继续：{Path.GetFileName(row.Folder)}");
                    // In analyze-only mode the blank template is ignored, so the product is always
                    // analyzed.
                    var blank = row.TemplateId == "blank-detail-v1" && !analyzeOnly;
                    // Saved facts are reused only when their covered IDs equal the current
                    // document and image IDs exactly, with ordinal comparison. For example,
                    // documents {a, b} against covered {a} fails, so the product is analyzed
                    // again.
                    var factsComplete = !analyzeOnly && row.Facts is { } savedFacts &&
                        row.Input.Documents.Select(y => y.FileId).ToHashSet(StringComparer.Ordinal).SetEquals(savedFacts.CoveredDocuments) &&
                        row.Input.Images.Select(y => y.ImageId).ToHashSet(StringComparer.Ordinal).SetEquals(savedFacts.CoveredImages);
                    DetailProductionAutomaticPreparation? prepared = null;
                    // Only a product that is neither blank nor already covered needs a plan and
                    // quote. That path refuses the "local" scope.
                    if (!blank && !factsComplete)
                    {
                        if (scope == "local")
                            throw new InvalidOperationException("请先登录，再确认资料分析费用。");
                        status.Text = "正在核对分析范围与费用…";
                        prepared = await DetailProductionAutomaticWorkflow.PrepareAsync(service, row.Input, row.Work, token, null);
                        Check(version, token);
                        // Analyze-only runs replace the quote with a product-facts quote built
                        // from the same plan.
                        if (analyzeOnly) prepared = prepared with { Quote = await service.QuoteProductFactsAsync(null, prepared.Plan, token) };
                    }
                    row.Preparation = prepared;
                    // A blank item carries no template. Saved facts and the input fingerprint are
                    // passed only when the coverage check above succeeded.
                    return new(Path.GetFileName(row.Folder), row.Work, OutputRoot(row), blank ? "blank-detail-v1" : row.TemplateId, scope, prepared?.Quote.AccountScope ?? "", row.Input, prepared?.Plan, prepared?.Quote,
                        blank ? null : ResolveTemplate(row.TemplateId) ?? Yep, factsComplete ? row.Facts : null, null, factsComplete ? row.Input.Fingerprint : null, analyzeOnly, row.Facts);
                }
                finally { quoteGate.Release(); }
            }

            async Task ExportLocalAsync(DetailProductionAutomaticWorkItem item, DetailProductionFacts facts, CancellationToken ct)
            {
                Check(version, ct);
                // Single throws if no selected row, or more than one, has this work directory.
                var row = selected.Single(x => x.Work == item.WorkDirectory);
                if (item.TemplateId == "blank-detail-v1")
                {
                    // The blank export runs on the thread pool, and its result is written back
                    // only after the version and token are checked again.
                    var export = await Task.Run(() => DetailProductionBlankExporter.Export(Blank, item.OutputDirectory, ct), ct);
                    Check(version, ct);
                    row.OutputDirectory = export.OutputDirectory;
                    row.Message = "空白详情已导出 · 免费";
                    return;
                }
                // The facts are stored on the row and saved before rendering starts, so they are
                // kept even if a later step fails.
                row.Facts = facts;
                await SaveFacts(row, ct);
                Check(version, ct);
                var recipe = DetailProductionAutomaticRecipeBuilder.Build(item.Template ?? ResolveTemplate(item.TemplateId) ?? Yep, row.Input, facts);
                var settings = DetailProductionMediaSettingsStore.Load(Path.Combine(Data, "settings.json"));
                // A footer is rendered only when the settings hold non-blank footer text.
                var footer = string.IsNullOrWhiteSpace(settings.FooterText) ? null : DetailProductionFooterRenderer.Render(settings.FooterText, Path.Combine(row.Work, "footer"), settings.LogoPath);
                var privateTemplate = item.Template is { IsPrivate: true } ? item.Template.TemplateDirectory : null;
                // The private template directory and its account root are set together, and only
                // for a template marked private.
                var privateRoot = privateTemplate == null ? null : PrivateDetailTemplateStore.RootFor(item.UserAccountScope);
                // Paged images are keyed to their analysis path and other images to their source
                // path. A repeated ImageId makes ToDictionary throw.
                var images = row.Input.Images.ToDictionary(x => x.ImageId, x => x.PageNumber.HasValue ? x.AnalysisPath : x.SourcePath);
                var rendered = await new LocalDetailPageRenderer((string?)null).RenderAsync(recipe, images, settings.LogoPath, row.Work, ct, footer, privateTemplate, privateRoot);
                Check(version, ct);
                var output = await DetailProductionRenderedOutput.CreateAsync(rendered, row.Work, ct);
                output = await DetailProductionFactsExporter.ExportAsync(output, row.Input, facts, item.OutputDirectory, ct, item.TaskName);
                Check(version, ct);
                row.OutputDirectory = output.Root;
                row.FactsPath = output.FactsPath;
                // Any main image files from an earlier output are cleared, because this export
                // writes only detail slices and facts.
                row.MainImageFiles = Array.Empty<MainImageFile>();
                row.Message = "详情切片与商品资料已导出";
            }
        }

        private void BuildFactsEditor(Product row, string[] keys, DetailProductionImage[] imageList)
        {
            var body = new StackPanel();
            var sizeRows = new List<(TextBox Size, Dictionary<string, TextBox> Values)>();
            var sizes = new StackPanel();
            var attributeInputs = new List<(TextBox Key, TextBox Value)>();
            var attributes = new StackPanel();
            var colorInputs = new List<(TextBox Name, ComboBox Image, CheckBox Use)>();
            var colors = new StackPanel();

            // Each button handler checks this before changing anything, so clicks on an editor
            // that has been detached, superseded or moved to another scope do nothing.
            bool Alive() => !disposed && row.OwnerEpoch == epoch && scope == Scope() && products.Contains(row) && ReferenceEquals(body.GetVisualRoot(), owner);

            // A raw draft wins over saved values. With neither, the fields start empty.
            void AddSizeRow(DetailProductionSizeRow? saved, SizeDraft? raw = null)
            {
                var line = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
                var size = new TextBox
                {
                    Text = raw is not null ? raw.Size : saved?.Size.Value,
                    Name = "DetailSize-" + sizeRows.Count,
                    Width = 74,
                    Watermark = "M"
                };
                line.Children.Add(Column(Text("尺码", 12, "#F2F3F5"), size));
                var values = new Dictionary<string, TextBox>();
                // Each size row gets one box per measurement key, in the order of keys.
                foreach (var key in keys)
                {
                    var value = new TextBox
                    {
                        Text = raw is null ? saved?.Measurements.GetValueOrDefault(key)?.Value : raw.Values.GetValueOrDefault(key),
                        Width = 84,
                        Watermark = "cm"
                    };
                    values[key] = value;
                    line.Children.Add(Column(Text(key, 12, "#F2F3F5"), value));
                }
                sizeRows.Add((size, values));
                sizes.Children.Add(line);
            }

            void AddSizeClicked(object? sender, RoutedEventArgs e)
            {
                // Clicks stop adding rows at six and add none while an operation is running.
                // Direct calls to AddSizeRow are not capped.
                if (Alive() && operation == null && sizeRows.Count < 6)
                    AddSizeRow(null);
            }

            void AddAttribute(string name, string value)
            {
                var key = new TextBox { Text = name, Watermark = "属性名", Width = 130 };
                var input = new TextBox { Text = value, Watermark = "属性值", MinWidth = 150 };
                // The key and value boxes are stored as a pair, so an attribute is read back from
                // both boxes together.
                attributeInputs.Add((key, input));
                attributes.Children.Add(new WrapPanel { ItemSpacing = 6, LineSpacing = 6, Children = { key, input } });
            }

            void AddAttributeClicked(object? sender, RoutedEventArgs e)
            {
                if (Alive() && operation == null)
                    AddAttribute("", "");
            }

            void AddColorRow(DetailProductionColor? saved, ColorDraft? raw = null)
            {
                var name = new TextBox { Text = raw is null ? saved?.Name.Value : raw.Name, Watermark = "颜色名称", Width = 110 };
                var image = new ComboBox
                {
                    ItemsSource = imageList.Select(x => Path.GetFileName(x.SourcePath) + (x.PageNumber is { } page ? $" · 第 {page} 页" : "")).ToArray(),
                    SelectedIndex = raw?.Image ?? Math.Max(0, Array.FindIndex(imageList, x => x.ImageId == saved?.ImageId)),
                    MinWidth = 140,
                    MaxWidth = 230
                };
                // Without a draft, a color is used by the template only if it was saved as
                // selected.
                var use = new CheckBox { Content = "用于详情模板", IsChecked = raw is null ? saved?.SelectedForTemplate ?? false : raw.Selected };
                colorInputs.Add((name, image, use));
                colors.Children.Add(new WrapPanel { ItemSpacing = 6, LineSpacing = 6, Children = { name, image, use } });
            }

            void AddColorClicked(object? sender, RoutedEventArgs e)
            {
                if (Alive() && operation == null)
                    AddColorRow(null);
            }
        }
    }
}
