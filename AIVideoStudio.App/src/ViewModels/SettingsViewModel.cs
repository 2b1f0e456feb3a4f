/*
 * Backs a settings page by copying the persisted application settings into observable properties
 * and writing edits back. Every save clones the current settings, changes only the affected fields
 * and hands the copy to Services.SaveSettings. Some fields save as soon as their change hook runs:
 * resolution tiers, image count, both concurrency limits, photo style, analysis option and the
 * update toggles. The rest wait for Apply, which runs from the Save command and at the start of
 * the connection check. Load sets _loadingSettings while it restores values so that the
 * immediate-save hooks skip saving. The selected provider decides the model list, and cloud
 * queries report back through the status strings.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Core.Providers;
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Core.Providers.Generic;

namespace AIVideoStudio.App.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Starts as null! and can become null again when ReloadProviderChoices finds no choices, so
    /// the members that read it use null checks.
    /// </summary>
    [ObservableProperty]
    private ProviderChoice _activeProvider = null!;

    [ObservableProperty]
    private ModelDefinition? _selectedModelOption;

    [ObservableProperty]
    private ServiceMode _defaultMode = ServiceMode.Cloud;

    [ObservableProperty]
    private bool _defaultCheckImage = true;

    [ObservableProperty]
    private bool _defaultWatermark;

    [ObservableProperty]
    private GenerationMode _defaultGenerationMode = GenerationMode.Video;

    [ObservableProperty]
    private string _defaultVideoResolution = "720P";

    [ObservableProperty]
    private string _defaultImageResolution = "2K";

    [ObservableProperty]
    private int _defaultImageGenerationCount = 5;

    [ObservableProperty]
    private int _boardConcurrency = 3;

    [ObservableProperty]
    private int _detailProductionConcurrency = 3;

    /// <summary>
    /// This text is shown until RefreshResolutionPricesAsync replaces it with a result or an error
    /// line.
    /// </summary>
    [ObservableProperty]
    private string _resolutionPriceStatus = "（点「查询云端价格」看当前两档的价）";

    public ObservableCollection<ProviderChoice> ProviderChoices { get; } = new();
    public ObservableCollection<ModelDefinition> ModelOptions { get; } = new();

    /// <summary>
    /// Load runs without an account guard here, so any analysis query it starts has no owner check
    /// beyond reference equality with a null _analysisConfigOwner.
    /// </summary>
    public SettingsViewModel()
    {
        Load();
    }

    public bool HasAnyProvider => ProviderChoices.Count > 0;
    public bool HasNoProvider => !HasAnyProvider;
    public string ActiveProviderName => ActiveProvider?.DisplayName ?? "(未选择接入)";

    /// <summary>当前接入的服务有没有模型可选。</summary>
    public bool HasModelChoice => ModelOptions.Count > 0;

    /// <summary>当前模型的说明 —— 名字带代号看不出该选哪个，说明告诉用户它最适合干什么、速度大概多久。</summary>
    public string SelectedModelNotes => SelectedModelOption?.Notes ?? string.Empty;

    /// <summary>
    /// Changes to SelectedModelOption and ReloadModels both raise this by hand, because it is
    /// derived and has no notification of its own.
    /// </summary>
    public bool HasSelectedModelNotes => !string.IsNullOrWhiteSpace(SelectedModelNotes);

    /// <summary>
    /// Rebuilds ModelOptions from the active provider's definition. The selected model comes from
    /// the definition's own choice, then the first listed model, and stays null when there is no
    /// definition.
    /// </summary>
    private void ReloadModels()
    {
        // A null Id is passed through when no provider is active, and a null definition just
        // leaves the list empty.
        var definition = Services.Providers.FindDefinition(ActiveProvider?.Id);
        ModelOptions.Clear();
        if (definition != null)
        {
            foreach (var model in definition.Models)
                ModelOptions.Add(model);
        }
        // Setting this fires OnSelectedModelOptionChanged only when the value actually differs.
        SelectedModelOption = definition?.ResolveSelectedModel() ?? ModelOptions.FirstOrDefault();
        // Clearing or adding to an ObservableCollection does not notify HasModelChoice, so each
        // derived flag is raised explicitly here.
        OnPropertyChanged(nameof(HasModelChoice));
        OnPropertyChanged(nameof(SelectedModelNotes));
        OnPropertyChanged(nameof(HasSelectedModelNotes));
    }

    partial void OnActiveProviderChanged(ProviderChoice value)
    {
        OnPropertyChanged(nameof(ActiveProviderName));
        // 换接入 —— 模型表跟着换。
        ReloadModels();
        // CanTestConnection reads ActiveProvider, so the command's enabled state has to be
        // re-evaluated whenever the provider changes.
        TestConnectionCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedModelOptionChanged(ModelDefinition? value)
    {
        OnPropertyChanged(nameof(SelectedModelNotes));
        OnPropertyChanged(nameof(HasSelectedModelNotes));
    }

    /// <summary>把当前选中的模型写进该接入的选择（持久化）。</summary>
    [RelayCommand]
    private void UseSelectedModel()
    {
        // Persists the model chosen in the drop-down for the active provider by replacing that
        // provider's definition with an edited clone.
        var definition = Services.Providers.FindDefinition(ActiveProvider?.Id);
        if (definition == null || SelectedModelOption == null) return;

        // The stored definition is not edited in place: a clone carries the new SelectedModel, and
        // Replace swaps it in.
        var next = AIVideoStudio.Core.Providers.Generic.ProviderDefinitionSerializer.Clone(definition);
        next.SelectedModel = SelectedModelOption.Id;
        // The copy handed to Replace carries no ApiKey value.
        next.ApiKey = null;
        Services.Providers.Replace(next);
        SetStatus($"已切换模型：{SelectedModelOption.Label}" +
                  (string.IsNullOrWhiteSpace(SelectedModelOption.Notes) ? "" : "\n" + SelectedModelOption.Notes), false, true);
        // Other listeners are told after the replace and the status line, so they see the new
        // selection.
        Services.NotifySettingsChanged();
    }

    /// <summary>
    /// Maps a check box onto DefaultGenerationMode: true means OriginalOutfit and false means
    /// Video. DefaultGenerationMode has no change hook, so this setter raises its own notification
    /// and Load raises it after restoring settings.
    /// </summary>
    public bool IsOriginalMode
    {
        get => DefaultGenerationMode == GenerationMode.OriginalOutfit;
        set
        {
            var mode = value ? GenerationMode.OriginalOutfit : GenerationMode.Video;
            if (DefaultGenerationMode != mode)
            {
                DefaultGenerationMode = mode;
                OnPropertyChanged(nameof(IsOriginalMode));
            }
        }
    }

    /// <summary>
    /// The maximum depends on the current settings, so it is re-read on every access rather than
    /// cached.
    /// </summary>
    public int BoardConcurrencyMaximum => BoardConcurrencyPolicy.MaximumFor(Services.Settings);

    public string BoardConcurrencyHelp =>
        $"1–{BoardConcurrencyMaximum} 路，默认 3；修改后对下一批搭配图生效。";

    /// <summary>
    /// Fixed upper bound shared by the change hook, Load and Apply when they clamp
    /// DetailProductionConcurrency.
    /// </summary>
    public int DetailProductionConcurrencyMaximum => 6;

    // ---- 默认清晰度：换一种显示格式，不多一个状态 ----

    /// <summary>视频画质 720P/1080P 两档，用 0/1 的索引。</summary>
    public int VideoResolutionIndex
    {
        // Any stored string that QualityTiers recognises as 1080P maps to index 1, and every other
        // value maps to 0.
        get => QualityTiers.IsVideo1080P(DefaultVideoResolution) ? 1 : 0;
        set
        {
            // Only index 1 selects 1080P, so 0, 2 or -1 all fall back to 720P. Assigning
            // DefaultVideoResolution then runs its hook, which saves.
            var tier = value == 1 ? "1080P" : "720P";
            if (!string.Equals(DefaultVideoResolution, tier, StringComparison.Ordinal))
            {
                DefaultVideoResolution = tier;
                OnPropertyChanged(nameof(VideoResolutionIndex));
            }
        }
    }

    /// <summary>图片清晰度 2K/4K 同上。</summary>
    public int ImageResolutionIndex
    {
        // Same two-way mapping as the video index: recognised 4K gives 1 and anything else gives
        // 0.
        get => QualityTiers.IsImage4K(DefaultImageResolution) ? 1 : 0;
        set
        {
            // Index 1 gives 4K and any other value gives 2K, which triggers
            // OnDefaultImageResolutionChanged and its immediate save.
            var tier = value == 1 ? "4K" : "2K";
            if (!string.Equals(DefaultImageResolution, tier, StringComparison.Ordinal))
            {
                DefaultImageResolution = tier;
                OnPropertyChanged(nameof(ImageResolutionIndex));
            }
        }
    }

    // ---- 全局拍摄风格：直接改底板题材集，影响后续新跑的一批 ----

    /// <summary>设置页里的「全局拍摄风格」索引。</summary>
    public int PhotoLineSetIndex
    {
        // Alias for PhotoStyleIndex, so two bindings can share one implementation with no second
        // state.
        get => PhotoStyleIndex;
        set => PhotoStyleIndex = value;
    }

    /// <summary>
    /// Has no backing field: the getter reads Services.Settings each time, and the setter saves
    /// straight away instead of waiting for Apply.
    /// </summary>
    public int PhotoStyleIndex
    {
        get => PhotoLineSets.IndexOf(Services.Settings.PhotoLineSet);
        set
        {
            var selected = PhotoLineSets.FromIndex(value);
            // The stored value is normalised before the comparison, so picking the style that is
            // already in effect causes no save and no status message.
            if (PhotoLineSets.Normalize(Services.Settings.PhotoLineSet) == selected) return;
            try
            {
                var next = Services.CloneCurrentSettings();
                next.PhotoLineSet = selected;
                Services.SaveSettings(next);
                // Raised only after a successful save. On failure the getter still returns the
                // stored style, so the control snaps back the next time it reads the property.
                OnPropertyChanged(nameof(PhotoStyleIndex));
                SetStatus($"已切换拍摄风格：{PhotoLineSets.LabelOf(selected)}（对新任务生效）。", false, true);
            }
            catch (Exception ex)
            {
                SetStatus($"保存拍摄风格失败：{ex.Message}", true);
            }
        }
    }

    /// <summary>当前这两档的画布与计价方式。</summary>
    public string ResolutionTierDisplay =>
        $"当前档位：视频 {QualityTiers.NormalizeVideo(DefaultVideoResolution)}（{DescribeVideoTier()}），" +
        $"图片 {QualityTiers.NormalizeImage(DefaultImageResolution)}（{DescribeImageTier()}）。";

    /// <summary>
    /// Descriptions for the ResolutionTierDisplay text, chosen by the same 1080P and 4K tests that
    /// the index properties use.
    /// </summary>
    private string DescribeVideoTier() => QualityTiers.IsVideo1080P(DefaultVideoResolution)
        ? "1920×1080，按 1080P 计价"
        : "1280×720，按现有价计价";

    private string DescribeImageTier() => QualityTiers.IsImage4K(DefaultImageResolution)
        ? "2160×3840（9:16）/ 3840×2160（16:9）/ 3264×2448（4:3），按 4K 计价"
        : "1728×3072（9:16）等 2K 画布";

    public bool HasResolutionPriceStatus => !string.IsNullOrWhiteSpace(ResolutionPriceStatus);

    /// <summary>
    /// Saves both resolution tiers together whenever either one changes. It does nothing during
    /// Load, and it skips saving when the normalised values equal the stored ones, for example
    /// after selecting a tier that is already stored.
    /// </summary>
    private void SaveResolutionTiers()
    {
        if (_loadingSettings) return;
        try
        {
            var next = Services.CloneCurrentSettings();
            next.DefaultVideoResolution = QualityTiers.NormalizeVideo(DefaultVideoResolution);
            next.DefaultImageResolution = QualityTiers.NormalizeImage(DefaultImageResolution);
            // 值没变就不算改动 —— 不重复保存。
            if (string.Equals(next.DefaultVideoResolution, Services.Settings.DefaultVideoResolution, StringComparison.Ordinal) &&
                string.Equals(next.DefaultImageResolution, Services.Settings.DefaultImageResolution, StringComparison.Ordinal)) return;

            Services.SaveSettings(next);
            SetStatus($"已保存默认清晰度：视频 {next.DefaultVideoResolution} · 图片 {next.DefaultImageResolution}" +
                      "（对下一个任务生效）。", false, true);
        }
        catch (Exception ex)
        {
            SetStatus($"保存默认清晰度失败：{ex.Message}", true);
        }
    }

    partial void OnDefaultVideoResolutionChanged(string value)
    {
        OnPropertyChanged(nameof(VideoResolutionIndex));
        OnPropertyChanged(nameof(ResolutionTierDisplay));
        SaveResolutionTiers();
    }

    partial void OnDefaultImageResolutionChanged(string value)
    {
        OnPropertyChanged(nameof(ImageResolutionIndex));
        OnPropertyChanged(nameof(ResolutionTierDisplay));
        SaveResolutionTiers();
    }

    /// <summary>拉一次云端价格 —— 两档各查一次（图片档用一个固定的 image-2.5-* 型号探价，型号只用来归到那条价目上）。</summary>
    [RelayCommand]
    private async Task RefreshResolutionPricesAsync()
    {
        // With no billing service there is nothing to query, so the status explains this and no
        // busy state is set.
        if (Services.Billing == null)
        {
            ResolutionPriceStatus = "未启用云端计费，看不到云端价格。";
            return;
        }
        if (!Services.CanUseCloudBilling)
        {
            ResolutionPriceStatus = "尚未登录 —— 登录后这里会显示云端当前价。";
            return;
        }

        // IsBusy also disables the connection-check command while the price query runs, through
        // OnIsBusyChanged.
        IsBusy = true;
        ResolutionPriceStatus = "正在向云端查价…";
        try
        {
            var videoTier = QualityTiers.NormalizeVideo(DefaultVideoResolution);
            var imageTier = QualityTiers.NormalizeImage(DefaultImageResolution);
            var providerId = Services.Settings.ActiveProviderId;
            var modelId = Services.ResolveModelId(providerId);
            // One 12-second budget covers both price requests, so a slow video query leaves less
            // time for the image query.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));

            var lines = new System.Collections.Generic.List<string>();
            // A failure here is not caught locally, so it reaches the outer catch and the whole
            // status becomes a single failure line.
            var video = await Services.Billing.GetUnitPriceAsync(providerId, modelId, cts.Token, videoTier).ConfigureAwait(true);
            lines.Add($"视频 {videoTier}：{DescribeUnit(video)}{TierNote(video, videoTier, "秒")}");

            // 图片档取一个固定型号 —— 只用来凑出 (provider, model) 这把查价键。
            UnitPrice? image = null;
            try
            {
                image = await Services.Billing.GetUnitPriceAsync("aiimage-shot", "image-2.5-sunburst", cts.Token, imageTier)
                    .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // 图片这档没查到不影响视频那行 —— 别因为一档的事把另一档也顶回"失败"。
                Services.Logger.Write($"查价：图片档位没取到（{ex.Message}）");
            }

            // When the image query failed, its line is left out and only the video line and the
            // closing note are shown.
            if (image is not null)
                lines.Add($"图片 {imageTier}：{DescribeUnit(image)}{TierNote(image, imageTier, "张")}");
            lines.Add("价格由云端后台设定，改价不用升级客户端。");
            ResolutionPriceStatus = string.Join('\n', lines);
        }
        catch (VideoStudioException ex)
        {
            ResolutionPriceStatus = $"云端查价失败：{ex.Message}";
        }
        catch (Exception ex)
        {
            ResolutionPriceStatus = $"云端查价失败：{ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static string DescribeUnit(UnitPrice price) =>
        $"{BatchCostBreakdown.Yuan(price.UnitCent)} 元/{price.UnitLabel}";

    /// <summary>云端实际给出的档 —— 如实把档位标出来，避免云端回退到旧单价时用户看不出这一点。</summary>
    private static string TierNote(UnitPrice price, string wantedTier, string unitLabel)
    {
        // A match ignores case, so a wanted tier of 1080P matches a returned 1080p and adds no
        // note.
        if (string.Equals(price.Tier, wantedTier, StringComparison.OrdinalIgnoreCase)) return string.Empty;
        // A non-empty tier that differs, such as 720P returned for a 1080P request, is shown as
        // the tier actually billed.
        if (price.Tier.Length > 0) return $"　（云端实际按 {price.Tier} 档算）";
        // An empty tier means no tier-specific price exists, and the note names the per-second or
        // per-image unit of the untiered price.
        return $"　⚠ 云端还没配这一档的价，暂按不分档的老价（× {unitLabel}）算";
    }

    /// <summary>
    /// Index 1 means Local and any other index means Cloud. The same value and OnDefaultModeChanged
    /// both notify DefaultModeIndex, so bindings stay in step in either direction.
    /// </summary>
    public int DefaultModeIndex
    {
        get => DefaultMode == ServiceMode.Local ? 1 : 0;
        set
        {
            var mode = value == 1 ? ServiceMode.Local : ServiceMode.Cloud;
            if (DefaultMode != mode)
            {
                DefaultMode = mode;
                OnPropertyChanged(nameof(DefaultModeIndex));
            }
        }
    }

    partial void OnDefaultModeChanged(ServiceMode value)
    {
        OnPropertyChanged(nameof(DefaultModeIndex));
    }

    partial void OnDefaultImageGenerationCountChanged(int value)
    {
        // Out-of-range input is corrected by assigning the clamped value back. That assignment
        // runs this hook again, and the second pass does the save while the first one returns.
        var clamped = Math.Clamp(value, JobRecord.MinImageGenerationCount, JobRecord.MaxImageGenerationCount);
        if (clamped != value) { DefaultImageGenerationCount = clamped; return; }
        // Clamping still applies during Load, but saving is skipped then and also when the stored
        // count already equals the new one.
        if (_loadingSettings || Services.Settings.DefaultImageGenerationCount == clamped) return;

        try
        {
            var next = Services.CloneCurrentSettings();
            next.DefaultImageGenerationCount = clamped;
            Services.SaveSettings(next);
            SetStatus($"已保存默认图片张数：{clamped} 张（对新任务生效）。", false, true);
        }
        catch (Exception ex)
        {
            SetStatus($"保存默认图片张数失败：{ex.Message}", true);
        }
    }

    /// <summary>
    /// Works like the image-count hook, but the upper bound comes from BoardConcurrencyPolicy for
    /// the current settings. For example, 0 is corrected to 1 and then saved on the second pass.
    /// </summary>
    partial void OnBoardConcurrencyChanged(int value)
    {
        var clamped = Math.Clamp(value, 1, BoardConcurrencyPolicy.MaximumFor(Services.Settings));
        if (clamped != value) { BoardConcurrency = clamped; return; }
        if (_loadingSettings || Services.Settings.BoardConcurrency == clamped) return;

        try
        {
            var next = Services.CloneCurrentSettings();
            next.BoardConcurrency = clamped;
            Services.SaveSettings(next);
            SetStatus($"已保存搭配图并发数：{clamped} 路（对下一批生效）。", false, true);
        }
        catch (Exception ex)
        {
            SetStatus($"保存搭配图并发数失败：{ex.Message}", true);
        }
    }

    /// <summary>
    /// Clamps to 1 through 6. Entering 9 reassigns 6, and the re-entered hook then saves 6 and
    /// reports it.
    /// </summary>
    partial void OnDetailProductionConcurrencyChanged(int value)
    {
        var clamped = Math.Clamp(value, 1, DetailProductionConcurrencyMaximum);
        if (clamped != value) { DetailProductionConcurrency = clamped; return; }
        if (_loadingSettings || Services.Settings.DetailProductionConcurrency == clamped) return;

        try
        {
            var next = Services.CloneCurrentSettings();
            next.DetailProductionConcurrency = clamped;
            Services.SaveSettings(next);
            SetStatus($"已保存详情页并发数：{clamped} 路（对下一批生效）。", false, true);
        }
        catch (Exception ex)
        {
            SetStatus($"保存详情页并发数失败：{ex.Message}", true);
        }
    }

    partial void OnResolutionPriceStatusChanged(string value)
    {
        OnPropertyChanged(nameof(HasResolutionPriceStatus));
    }

    [ObservableProperty]
    private string _outputDirectory = string.Empty;

    [ObservableProperty]
    private string _analysisModelDisplay = "（尚未从云端获取）";

    /// <summary>当前账号可选的分析方式 —— 设置页的下拉就绑这个。</summary>
    public ObservableCollection<AnalysisOptionChoice> AnalysisOptions { get; } = new();

    /// <summary>下拉里的一项分析方式 —— 按 OptionId 区分，显示 Display。</summary>
    public sealed record AnalysisOptionChoice(AnalysisOption Option)
    {
        public string OptionId => Option.OptionId;
        public string Display => Option.Display;
    }

    [ObservableProperty]
    private AnalysisOptionChoice? _selectedAnalysisOption;

    [ObservableProperty]
    private bool _analysisSupportsWholeVideo;

    [ObservableProperty]
    private bool _analysisUseVideoFrames = true;

    [ObservableProperty]
    private double _analysisFrameCount = 4;

    [ObservableProperty]
    private bool _analysisSendWholeVideo;

    [ObservableProperty]
    private bool _analysisHasKey;

    [ObservableProperty]
    private string _analysisVideoContentType = "video_url";

    [ObservableProperty]
    private string _analysisStatus = string.Empty;

    /// <summary>
    /// Held as a double for the control binding. Apply clamps it to 1 through 8 and truncates it,
    /// so 2.7 is saved as 2.
    /// </summary>
    [ObservableProperty]
    private double _maxConcurrentJobs = 2;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isStatusError;

    [ObservableProperty]
    private bool _isStatusSuccess;

    /// <summary>本次设置读取所属的账号守卫 —— 由 <see cref="Load(Func{bool})"/> 记下，
    /// <see cref="CancelAnalysisConfigLoad"/> 清空。</summary>
    private Func<bool>? _analysisConfigOwner;

    /// <summary>
    /// True only while Load restores values. The immediate-save hooks check it so that restoring
    /// values is not saved back as an edit.
    /// </summary>
    private bool _loadingSettings;

    /// <summary>云端账号是否已登录。</summary>
    [ObservableProperty]
    private bool _cloudIsLoggedIn;

    [ObservableProperty]
    private string _cloudStatus = string.Empty;

    [ObservableProperty]
    private string _cloudAccountLabel = string.Empty;

    [ObservableProperty]
    private string _cloudSubaccountLabel = string.Empty;

    [ObservableProperty]
    private bool _requireCloudBilling = true;

    [ObservableProperty]
    private bool _autoCheckUpdates = true;

    [ObservableProperty]
    private bool _autoUpdate = true;

    [ObservableProperty]
    private string _updateStatus = string.Empty;

    [ObservableProperty]
    private bool _isCheckingUpdates;

    /// <summary>分析模型的接入方式提示 —— 按当前选中的方式来说。</summary>
    public string AnalysisModeDisplay
    {
        get
        {
            if (AnalysisSupportsWholeVideo)
                return "送整段参考视频（模型直接看视频）";
            if (!AnalysisUseVideoFrames)
                return "只看模特图（不读参考视频）";
            // The frame count is clamped to 1 through 8 and then truncated, so 0.5 shows as 1, 3.9
            // as 3 and 12 as 8.
            return $"抽帧 {(int)Math.Clamp(AnalysisFrameCount, 1d, 8d)} 张 + 模特图";
        }
    }

    /// <summary>
    /// True when the selected option cannot take a whole video, so the page can disable that
    /// switch.
    /// </summary>
    public bool AnalysisWholeVideoDisabled => !AnalysisSupportsWholeVideo;

    public bool HasAnalysisStatus => !string.IsNullOrWhiteSpace(AnalysisStatus);

    partial void OnAnalysisSupportsWholeVideoChanged(bool value)
    {
        OnPropertyChanged(nameof(AnalysisModeDisplay));
        OnPropertyChanged(nameof(AnalysisWholeVideoDisabled));
    }

    partial void OnAnalysisUseVideoFramesChanged(bool value) => OnPropertyChanged(nameof(AnalysisModeDisplay));
    partial void OnAnalysisFrameCountChanged(double value) => OnPropertyChanged(nameof(AnalysisModeDisplay));
    partial void OnAnalysisStatusChanged(string value) => OnPropertyChanged(nameof(HasAnalysisStatus));
    /// <summary>
    /// TestConnection is disabled while busy, and every operation that toggles IsBusy refreshes it
    /// through this hook.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => TestConnectionCommand.NotifyCanExecuteChanged();

    [RelayCommand]
    private void SaveAnalysisSettings()
    {
        try
        {
            var next = Services.CloneCurrentSettings();
            next.AnalysisUseVideoFrames = AnalysisUseVideoFrames;
            // Saved with the same clamp and truncation as the display, so what is shown and what
            // is saved agree.
            next.AnalysisFrameCount = (int)Math.Clamp(AnalysisFrameCount, 1d, 8d);
            next.AnalysisSendWholeVideo = AnalysisSendWholeVideo;
            // A blank content type is stored as video_url, the same default that Load uses when
            // the stored value is empty.
            next.AnalysisVideoContentType = string.IsNullOrWhiteSpace(AnalysisVideoContentType) ? "video_url" : AnalysisVideoContentType.Trim();
            Services.SaveSettings(next);
            AnalysisStatus = "已保存。";
        }
        catch (Exception ex)
        {
            AnalysisStatus = $"保存失败：{ex.Message}";
        }
    }

    /// <summary>
    /// Runs when the drop-down changes and also when CheckAnalysisConfigAsync selects the resolved
    /// option. In both cases the option's settings are applied first, and then its id and
    /// whole-video flag are saved.
    /// </summary>
    partial void OnSelectedAnalysisOptionChanged(AnalysisOptionChoice? value)
    {
        // A null selection, as when no listed option matches the stored id, changes nothing and
        // saves nothing.
        if (value is null) return;
        ApplySelectedAnalysisOption(value.Option);
        try
        {
            var next = Services.CloneCurrentSettings();
            next.AnalysisOptionId = value.OptionId;
            // 选上的这一项自己带着「发不发整段视频」—— 保存下来下次开机直接沿用，
            // 省得每次都重新点一下开关。
            next.AnalysisSendWholeVideo = AnalysisSendWholeVideo;
            Services.SaveSettings(next);
        }
        catch (Exception ex)
        {
            AnalysisStatus = $"保存分析方式失败：{ex.Message}";
        }
    }

    /// <summary>
    /// Starts a fresh analysis query when cloud analysis is available. Otherwise it clears the key
    /// flag and shows a login hint without making a network call.
    /// </summary>
    private void RefreshAnalysisStatusLine()
    {
        if (!Services.CanUseCloudAnalysis)
        {
            AnalysisHasKey = false;
            AnalysisStatus = "分析模型由云端下发 —— 请先登录云端账号并选择子账号。";
            return;
        }
        AnalysisStatus = "正在向云端获取当前分析模型…";
        // Not awaited. CheckAnalysisConfigAsync catches its own exceptions and writes them to
        // AnalysisStatus.
        _ = CheckAnalysisConfigAsync();
    }

    /// <summary>
    /// Lists the analysis options the cloud offers, selects the one matching the stored id and
    /// applies its capabilities. It also works as a command for manual refreshes.
    /// </summary>
    [RelayCommand]
    private async Task CheckAnalysisConfigAsync()
    {
        // 云端是唯一来源 —— 只有子账号登录态能换取分析配置。
        if (string.IsNullOrWhiteSpace(Services.Settings.CloudSubaccountToken))
        {
            AnalysisStatus = "请先在「云端账号与计费」里登录并选择子账号。";
            AnalysisHasKey = false;
            return;
        }
        // The guard is captured before the await so that the result can be checked afterward
        // against whichever account the page belongs to by then.
        var owner = _analysisConfigOwner;
        AnalysisStatus = "正在向云端查询…";
        IsBusy = true;
        try
        {
            try
            {
                var set = await Services.AnalysisOptionsAsync(CancellationToken.None).ConfigureAwait(true);
                // The result is dropped when CancelAnalysisConfigLoad or a later Load has replaced
                // the guard, or when the guard itself returns false. The finally block still
                // clears IsBusy.
                if (!ReferenceEquals(owner, _analysisConfigOwner) || (owner != null && !owner())) return;
                AnalysisOptions.Clear();
                foreach (var o in set.Options)
                    AnalysisOptions.Add(new AnalysisOptionChoice(o));

                // Resolve picks the option for the stored id. Its fallback when the id is missing
                // or unknown is decided inside Resolve.
                var current = set.Resolve(Services.Settings.AnalysisOptionId);
                // Ids are matched ignoring case. Assigning a new selection runs
                // OnSelectedAnalysisOptionChanged, which saves that option.
                SelectedAnalysisOption = AnalysisOptions.FirstOrDefault(c => string.Equals(c.OptionId, current?.OptionId, StringComparison.OrdinalIgnoreCase));
                ApplySelectedAnalysisOption(current);
            }
            catch (VideoStudioException ex)
            {
                AnalysisModelDisplay = "（未取到）";
                AnalysisHasKey = false;
                AnalysisSupportsWholeVideo = false;
                AnalysisStatus = $"云端查询失败：{ex.Message}";
            }
            catch (Exception ex)
            {
                AnalysisHasKey = false;
                AnalysisStatus = $"云端查询失败：{ex.Message}";
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Copies one option's capabilities into the page state, or, when there is none, resets
    /// everything to a no-option state.
    /// </summary>
    private void ApplySelectedAnalysisOption(AnalysisOption? option)
    {
        if (option is null)
        {
            AnalysisModelDisplay = "（云端没有可用选项）";
            AnalysisHasKey = false;
            AnalysisSupportsWholeVideo = false;
            AnalysisSendWholeVideo = false;
            AnalysisStatus = "云端没有配置任何分析方式 —— 请让管理员在后台配置。";
            return;
        }
        AnalysisModelDisplay = option.Display;
        AnalysisHasKey = option.HasApiKey;
        AnalysisSupportsWholeVideo = option.SupportsWholeVideo;
        // Sending the whole video is turned on exactly when the option supports it, overriding
        // whatever was loaded from settings.
        AnalysisSendWholeVideo = option.SupportsWholeVideo;

        AnalysisStatus = option.HasApiKey
            ? $"当前使用「{option.Label}」（{option.ProviderId} / {option.ModelId}）。" +
              (option.SupportsWholeVideo
                  ? "它支持整段视频输入，本次会把整段参考视频交给它。"
                  : "它只吃图片，所以本次抽帧分析（不送整段视频）。")
            : $"「{option.Label}」还没配 API Key —— 请让管理员在后台补上。";
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>
    /// Limits how much of the first status line can appear in the headline position.
    /// </summary>
    private const int HeadlineLimit = 160;

    /// <summary>状态首行 —— 长报错只把第一行当标题，免得一句话在标题位置撑出半屏。</summary>
    public string StatusHeadline
    {
        get
        {
            if (string.IsNullOrWhiteSpace(StatusMessage)) return string.Empty;
            // Only the text before the first newline counts. A 200-character first line becomes
            // its first 160 characters plus an ellipsis.
            var firstLine = StatusMessage.Split('\n')[0];
            return firstLine.Length <= HeadlineLimit
                ? firstLine
                : firstLine[..HeadlineLimit] + "…";
        }
    }

    /// <summary>完整状态文本 —— 可能有多行，宽度由页面决定。</summary>
    public string StatusDetails => StatusMessage;

    /// <summary>状态栏用这个决定配色。</summary>
    public MessageSeverity StatusSeverity
        => IsStatusError ? MessageSeverity.Error
            : IsStatusSuccess ? MessageSeverity.Success
            : MessageSeverity.Informational;

    /// <summary>本机数据目录。</summary>
    public string DataDirectory => AppPaths.RootDirectory;

    /// <summary>运行日志位置。</summary>
    public string LogFilePath => AppPaths.LogFile;

    /// <summary>
    /// Connection checks need an active provider and no operation in progress. This predicate is
    /// re-evaluated through NotifyCanExecuteChanged from the IsBusy and ActiveProvider hooks, and
    /// from Load.
    /// </summary>
    private bool CanTestConnection() => !IsBusy && ActiveProvider is not null;

    /// <summary>
    /// 读取本机账号的设置，并记下 <paramref name="analysisConfigOwner"/>。
    /// </summary>
    public void Load(Func<bool> analysisConfigOwner)
    {
        // Set before Load runs, so the analysis query that Load starts captures this guard and not
        // the previous one.
        _analysisConfigOwner = analysisConfigOwner;
        Load();
    }

    /// <summary>
    /// Invalidates any analysis query in flight, because its captured guard no longer matches, and
    /// releases the busy state at once instead of waiting for that query.
    /// </summary>
    public void CancelAnalysisConfigLoad()
    {
        _analysisConfigOwner = null;
        IsBusy = false;
    }

    /// <summary>
    /// Restores every field from Services.Settings, starts the analysis refresh, rebuilds the
    /// provider list and clears the status bar.
    /// </summary>
    public void Load()
    {
        var settings = Services.Settings;

        // 赋值这些只是把控件调回已保存的状态，不该被记成"设置已改、上次保存时间变了"。
        _loadingSettings = true;
        try
        {
            // Every assignment in this block targets a property whose hook would otherwise save.
            // Clamping hooks still correct values here, but they do not save.
            AutoCheckUpdates = settings.AutoCheckUpdates;
            AutoUpdate = settings.AutoUpdate;
            DefaultVideoResolution = QualityTiers.NormalizeVideo(settings.DefaultVideoResolution);
            DefaultImageResolution = QualityTiers.NormalizeImage(settings.DefaultImageResolution);
            DefaultImageGenerationCount = Math.Clamp(settings.DefaultImageGenerationCount, JobRecord.MinImageGenerationCount, JobRecord.MaxImageGenerationCount);
            // A stored value of 0 or less becomes 3, which is then clamped to the policy maximum,
            // so a maximum below 3 lowers it further.
            BoardConcurrency = Math.Clamp(settings.BoardConcurrency <= 0
                ? 3
                : settings.BoardConcurrency,
                1, BoardConcurrencyPolicy.MaximumFor(settings));
            DetailProductionConcurrency = Math.Clamp(settings.DetailProductionConcurrency <= 0
                ? 3
                : settings.DetailProductionConcurrency,
                1, DetailProductionConcurrencyMaximum);
        }
        finally { _loadingSettings = false; }

        UpdateStatus = string.Empty;
        OnPropertyChanged(nameof(AppVersion));
        // These properties have no saving hooks, so they are assigned after the guard is cleared.
        DefaultMode = settings.DefaultMode;
        DefaultCheckImage = settings.DefaultCheckImage;
        DefaultWatermark = settings.DefaultWatermark;
        DefaultGenerationMode = settings.DefaultGenerationMode;
        OnPropertyChanged(nameof(ResolutionTierDisplay));
        OnPropertyChanged(nameof(PhotoStyleIndex));
        OnPropertyChanged(nameof(IsOriginalMode));
        // An empty stored directory is shown as AppPaths.DefaultOutputDirectory. Because of that,
        // a later Apply stores that path text instead of null.
        OutputDirectory = string.IsNullOrWhiteSpace(settings.OutputDirectory)
            ? AppPaths.DefaultOutputDirectory
            : settings.OutputDirectory;
        MaxConcurrentJobs = settings.MaxConcurrentJobs;
        AnalysisUseVideoFrames = settings.AnalysisUseVideoFrames;
        // The stored integer is clamped to 1 through 8 before it goes into the double-valued
        // property.
        AnalysisFrameCount = Math.Clamp(settings.AnalysisFrameCount, 1, 8);
        AnalysisSendWholeVideo = settings.AnalysisSendWholeVideo;
        AnalysisVideoContentType = string.IsNullOrWhiteSpace(settings.AnalysisVideoContentType)
            ? "video_url"
            : settings.AnalysisVideoContentType;
        AnalysisHasKey = Services.HasAnalysisKey;
        // Runs after the analysis fields are restored. Because it comes from Load, the query it
        // starts captures the guard that Load(Func<bool>) just set.
        RefreshAnalysisStatusLine();
        // Rebuilding the provider list sets ActiveProvider, which in turn reloads the model list.
        ReloadProviderChoices();
        StatusMessage = string.Empty;
        IsStatusError = false;
        IsStatusSuccess = false;
        RaiseStatusChanged();
        OnPropertyChanged(nameof(DefaultModeIndex));
        TestConnectionCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Refills the provider list and reselects the stored active provider, matched by id ignoring
    /// case, or else the first choice. With no choices, ActiveProvider becomes null.
    /// </summary>
    public void ReloadProviderChoices()
    {
        var activeId = Services.Settings.ActiveProviderId;
        ProviderChoices.Clear();
        foreach (var choice in Services.Providers.Choices()) ProviderChoices.Add(choice);
        ActiveProvider = ProviderChoices.FirstOrDefault(c =>
                             string.Equals(c.Id, activeId, StringComparison.OrdinalIgnoreCase))
                         ?? ProviderChoices.FirstOrDefault()!;
        OnPropertyChanged(nameof(HasAnyProvider));
        OnPropertyChanged(nameof(HasNoProvider));
        OnPropertyChanged(nameof(ActiveProviderName));
    }

    /// <summary>
    /// Writes every form-bound value in one save. Fields without immediate-save hooks, such as the
    /// default mode, output directory and maximum concurrent jobs, reach settings only through this
    /// method.
    /// </summary>
    public void Apply()
    {
        var next = Services.CloneCurrentSettings();
        // With no provider selected, the previously stored provider id is kept.
        next.ActiveProviderId = ActiveProvider?.Id ?? next.ActiveProviderId;
        next.DefaultMode = DefaultMode;
        next.DefaultCheckImage = DefaultCheckImage;
        next.DefaultWatermark = DefaultWatermark;
        next.DefaultGenerationMode = DefaultGenerationMode;
        next.DefaultVideoResolution = QualityTiers.NormalizeVideo(DefaultVideoResolution);
        next.DefaultImageResolution = QualityTiers.NormalizeImage(DefaultImageResolution);
        next.DefaultImageGenerationCount = DefaultImageGenerationCount;
        // The limit is computed from the settings being saved, not from Services.Settings, so it
        // matches the values that are about to be stored.
        next.BoardConcurrency = Math.Clamp(BoardConcurrency, 1,
            BoardConcurrencyPolicy.MaximumFor(next));
        next.DetailProductionConcurrency = Math.Clamp(DetailProductionConcurrency, 1, DetailProductionConcurrencyMaximum);
        ApplyOutputDirectory(next);
        next.MaxConcurrentJobs = (int)Math.Clamp(MaxConcurrentJobs, 1, 8);
        next.AutoCheckUpdates = AutoCheckUpdates;
        next.AutoUpdate = AutoUpdate;
        Services.SaveSettings(next);
    }

    public void SaveOutputDirectory()
    {
        var next = Services.CloneCurrentSettings();
        ApplyOutputDirectory(next);
        Services.SaveSettings(next);
        SetStatus("成片保存目录已保存。", false, true);
    }

    /// <summary>
    /// A blank directory is stored as null and anything else is stored trimmed, so the
    /// default-directory fallback in Load applies again after the next load.
    /// </summary>
    private void ApplyOutputDirectory(AppSettings next)
    {
        next.OutputDirectory = string.IsNullOrWhiteSpace(OutputDirectory)
            ? null
            : OutputDirectory.Trim();
    }

    [RelayCommand]
    private void Save()
    {
        Apply();
        SetStatus("设置已保存。", false, true);
    }

    /// <summary>
    /// Saves only the provider id. Other pending form edits are not written by this command.
    /// </summary>
    [RelayCommand]
    private void UseSelectedProvider()
    {
        if (ActiveProvider is null) return;
        var next = Services.CloneCurrentSettings();
        next.ActiveProviderId = ActiveProvider.Id;
        Services.SaveSettings(next);
        SetStatus($"已切换到「{ActiveProvider.DisplayName}」。", false, true);
    }

    [RelayCommand(CanExecute = nameof(CanTestConnection))]
    private async Task TestConnectionAsync()
    {
        // 先把表单落盘，这样下面查的是「点下去的这一刻」选中的那份配置。
        Apply();
        // Apply has already saved the form by this point. From here, IsBusy keeps the command
        // disabled until the finally block runs.
        IsBusy = true;
        SetStatus("正在检查接入配置…", false, false);
        try
        {
            await Task.CompletedTask.ConfigureAwait(true);

            // The definition is looked up by ActiveProvider after Apply, so it is the same
            // provider that was just saved.
            var definition = Services.Providers.FindDefinition(ActiveProvider?.Id);
            if (definition is null)
            {
                SetStatus("还没有可用的生成服务，请联系管理员配置。", true);
                return;
            }

            var lines = new System.Collections.Generic.List<string>
            {
                definition.SupportsPrompt
                    ? "提示词：会随任务一起发送"
                    : "提示词：只作为本地备注（这一项不发送）"
            };

            // 这里只查「配得完整不完整」—— 能不能真的用得跑一次才知道。
            var missing = definition.Validate();
            // The missing item names go only to the log. The user sees one generic message.
            if (missing.Count > 0)
            {
                Services.Logger.Write($"设置自检：生成服务配置不完整（{missing.Count} 项）—— {string.Join(" | ", missing)}");
                SetStatus(
                    $"生成服务配置不完整，暂时不能生成。请联系管理员。",
                    true);
                return;
            }
            lines.Add("✓ 必填项已填齐。");

            // 这里只反映密钥是否就绪 —— 真实可用性要跑一次任务才知道，自检跑不了这个。
            var hasKey = !string.IsNullOrWhiteSpace(Services.GetProviderApiKey(definition.Id)) ||
                         !string.IsNullOrWhiteSpace(definition.ApiKey);
            // A key is required only when the auth kind is something other than none, null or
            // empty. The key may come from the per-provider store or from the definition itself.
            if (definition.Auth.Kind is not ("none" or null or "") && !hasKey)
            {
                SetStatus("生成服务还没有配置好，暂时不能生成。请联系管理员。", true);
                return;
            }
            // With no auth required and no key present, the check still passes, just without the
            // ready line.
            if (hasKey) lines.Add("✓ 生成服务已就绪。");

            // The blank entry puts an empty line between the check results and the closing advice
            // when the lines are joined with newlines.
            lines.Add(string.Empty);
            lines.Add("真实可用性需要跑一次任务才能确认 —— 用一个 2-5 秒的短素材试跑最省。");
            SetStatus(string.Join("\n", lines), false, true);
        }
        catch (Exception ex)
        {
            SetStatus($"检查失败：{ex.Message}", true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenDataDirectory()
    {
        // 直接定位 —— 行为和"结果目录"这一格一致。
        OpenInExplorer(AppPaths.RootDirectory);
    }

    [RelayCommand]
    private void OpenOutputDirectory() => OpenInExplorer(Services.ResolveOutputDirectory());

    [RelayCommand]
    private void OpenLogFile() => OpenPath(AppPaths.LogFile, "日志文件尚未生成。");

    /// <summary>
    /// Opens a file with its default associated program. A missing file produces an informational
    /// status instead of an exception.
    /// </summary>
    private void OpenPath(string path, string missingMessage)
    {
        try
        {
            if (File.Exists(path)) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            else SetStatus(missingMessage);
        }
        catch (Exception ex)
        {
            SetStatus($"无法打开：{ex.Message}", true);
        }
    }

    /// <summary>
    /// Creates the folder first so that Explorer opens an existing location. The path is quoted so
    /// spaces inside it survive the argument string.
    /// </summary>
    private static void OpenInExplorer(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Both flags default to false, which gives the informational severity. Passing both as true is
    /// shown as an error, because StatusSeverity tests the error flag first.
    /// </summary>
    private void SetStatus(string message, bool error = false, bool success = false)
    {
        StatusMessage = message;
        IsStatusError = error;
        IsStatusSuccess = success;
        RaiseStatusChanged();
    }

    /// <summary>状态栏是一条绑定好的控件，只改三个源属性它不知道要刷新四个派生值。</summary>
    private void RaiseStatusChanged()
    {
        OnPropertyChanged(nameof(HasStatusMessage));
        OnPropertyChanged(nameof(StatusHeadline));
        OnPropertyChanged(nameof(StatusDetails));
        OnPropertyChanged(nameof(StatusSeverity));
    }

    public bool HasCloudStatus => !string.IsNullOrWhiteSpace(CloudStatus);

    /// <summary>计费开关：关掉后生成不再向云端请求授权。
    /// 这里没有 Apply/应用按钮 —— 开关一拉就落盘。</summary>
    [RelayCommand]
    private void SaveCloudBillingMode()
    {
        // RequireCloudBilling has no change hook, so this command must be invoked for the toggle
        // to be saved.
        try
        {
            var next = Services.CloneCurrentSettings();
            next.RequireCloudBilling = RequireCloudBilling;
            Services.SaveSettings(next);
            CloudStatus = RequireCloudBilling
                ? "已启用：生成前必须获得云端费用授权（未登录或余额不足会直接拒绝）。"
                : "已关闭云端计费：将按本地配置生成。仅建议调试时这样用。";
        }
        catch (Exception ex)
        {
            CloudStatus = $"保存失败：{ex.Message}";
        }
    }

    /// <summary>当前版本号。</summary>
    public string AppVersion => UpdateService.CurrentVersion;

    /// <summary>
    /// Lets callers refresh the displayed version after it changes outside this view model.
    /// </summary>
    public void RefreshAppVersion() => OnPropertyChanged(nameof(AppVersion));

    [RelayCommand]
    private async Task CheckUpdatesAsync()
    {
        // Works as a re-entry guard: a second click during a check returns immediately.
        if (IsCheckingUpdates) return;
        IsCheckingUpdates = true;
        UpdateStatus = $"正在检查更新（当前 {AppVersion}）…";
        try
        {
            // The continuation resumes on the captured context, so UpdateStatus is set on the same
            // context that started the check.
            var result = await Services.CheckForUpdatesAsync(CancellationToken.None);
            UpdateStatus = result.Succeeded
                ? result.Message
                : result.Message + "（不影响使用，稍后可再试）";
            // 检查发现新版本一律提示，不论「发现更新后自动下载」开关是开还是关。
            if (result.HasUpdate) Services.NotifyUpdateAvailable(result);
        }
        catch (Exception ex)
        {
            UpdateStatus = $"检查更新失败：{ex.Message}";
        }
        finally
        {
            IsCheckingUpdates = false;
        }
    }

    /// <summary>打开当前更新服务器配置的发布页。</summary>
    [RelayCommand]
    private void OpenDownloadPage()
    {
        try
        {
            Services.OpenDownloadPage();
            UpdateStatus = "已在浏览器里打开发布页。";
        }
        catch (Exception ex)
        {
            UpdateStatus = $"打不开浏览器：{ex.Message}";
        }
    }

    partial void OnCloudStatusChanged(string value) => OnPropertyChanged(nameof(HasCloudStatus));

    partial void OnAutoCheckUpdatesChanged(bool value)
    {
        // Ignored while Load restores the toggle. Otherwise the stored value is compared first, so
        // re-setting the same state does not save again or change the message.
        if (_loadingSettings) return;
        try
        {
            var next = Services.CloneCurrentSettings();
            if (next.AutoCheckUpdates == value) return;
            next.AutoCheckUpdates = value;
            Services.SaveSettings(next);
            UpdateStatus = value ? "已开启：启动时会自动检查更新。" : "已关闭自动检查更新，仍可随时手动检查。";
        }
        catch (Exception ex)
        {
            UpdateStatus = $"保存失败：{ex.Message}";
        }
    }

    /// <summary>
    /// Same pattern as the auto-check toggle: skipped during Load, no save when unchanged, and a
    /// message describing the new behaviour after saving.
    /// </summary>
    partial void OnAutoUpdateChanged(bool value)
    {
        if (_loadingSettings) return;
        try
        {
            var next = Services.CloneCurrentSettings();
            if (next.AutoUpdate == value) return;
            next.AutoUpdate = value;
            Services.SaveSettings(next);
            UpdateStatus = value
                ? "已开启：发现新版本会自动下载、校验并重装。"
                : "已关闭自动安装，发现新版本只提示，由你手动更新。";
        }
        catch (Exception ex)
        {
            UpdateStatus = $"保存失败：{ex.Message}";
        }
    }
}
