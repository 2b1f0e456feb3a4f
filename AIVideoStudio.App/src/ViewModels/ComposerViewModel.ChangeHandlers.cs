/*
 * Keeps the composer's derived and bound state consistent when one of its observable properties
 * changes. Most members here are partial hooks that the toolkit's generated setters call after a
 * value changes. They raise change notifications for dependent properties, adjust related fields,
 * and refresh readiness and command availability. Some handlers assign other observable
 * properties, so those properties' own handlers run next. A static helper finds the first input
 * group whose label matches and returns its paths that exist on disk.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers.Generic;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AIVideoStudio.App.ViewModels;

public sealed partial class ComposerViewModel : ObservableObject
{
    /// <summary>
    /// Ratio strings in width:height form, with a null entry first in the list.
    /// </summary>
    private static readonly string?[] ImageRatios = [null, "3:4", "9:16", "16:9", "1:1", "4:3", "4:5"];
    private static readonly string[] FramingShortLabels = ["自动", "全身", "七分身", "半身", "上半身", "特写"];

    /// <summary>
    /// Every accessory-removal toggle and the custom text feed one shared refresh, so any of these
    /// changes recomputes the same state.
    /// </summary>
    partial void OnRemoveVideoHatChanged(bool value) => VideoAccessoryRemovalChanged();
    partial void OnRemoveVideoGlassesChanged(bool value) => VideoAccessoryRemovalChanged();
    partial void OnRemoveVideoEarringsChanged(bool value) => VideoAccessoryRemovalChanged();
    partial void OnRemoveVideoNecklaceChanged(bool value) => VideoAccessoryRemovalChanged();
    partial void OnRemoveVideoScarfChanged(bool value) => VideoAccessoryRemovalChanged();
    partial void OnRemoveVideoBagChanged(bool value) => VideoAccessoryRemovalChanged();
    partial void OnRemoveVideoAccessoryCustomChanged(string? value) => VideoAccessoryRemovalChanged();

    partial void OnTaskKindChanged(JobTaskKind value)
    {
        OnPropertyChanged(nameof(ShowVideoAccessoryRemoval));
        OnPropertyChanged(nameof(IsImageTask));
        OnPropertyChanged(nameof(IsVideoTask));
        OnPropertyChanged(nameof(ShowStandardVideoWorkspace));
        OnPropertyChanged(nameof(IsImageMode));

        // The long-video workspace stays on only for the ImageEdit kind; any other kind turns it
        // off through its own setter.
        if (value != JobTaskKind.ImageEdit)
        {
            IsLongVideoWorkspace = false;
        }

        OnPropertyChanged(nameof(IsProductVideo));
        OnPropertyChanged(nameof(ShowCompilationCard));
        OnPropertyChanged(nameof(TaskKindHint));
        OnPropertyChanged(nameof(LedgerUnitHint));
        OnPropertyChanged(nameof(CostCardTitle));
        OnPropertyChanged(nameof(CostGenerationLabel));
        OnPropertyChanged(nameof(ProductCardTitle));
        OnPropertyChanged(nameof(ProductHint));
        OnPropertyChanged(nameof(CostStatusText));
        OnPropertyChanged(nameof(CostPriceLine));
        OnPropertyChanged(nameof(HasCostNotes));
        OnPropertyChanged(nameof(HasCostWarning));
        // Readiness is recomputed after the notifications above, and the default title is
        // reapplied for the new kind only if the user has not edited it.
        RefreshReadiness();
        ApplyDefaultTitleIfUntouched();
    }

    partial void OnImageGenerationCountChanged(int value)
    {
        // An out-of-range count is written back as its clamped value. That assignment runs this
        // handler again with an in-range value, and the return ends the first pass. The
        // notifications and persistence therefore run once, for the clamped value. For example, a
        // value above MaxImageGenerationCount becomes MaxImageGenerationCount.
        var clamped = Math.Clamp(value, JobRecord.MinImageGenerationCount, JobRecord.MaxImageGenerationCount);
        if (clamped != value)
        {
            ImageGenerationCount = clamped;
            return;
        }

        OnPropertyChanged(nameof(ImageGenerationHint));
        OnPropertyChanged(nameof(ImageFramingPlanSummary));
        ClampLibraryActionMatchCount();
        RefreshReadiness();
        PersistImageGenerationCount(clamped);
    }
    partial void OnIsCompilationModeChanged(bool value)
    {
        // Turning compilation on clears self-directed video and forces original mode off. If
        // original mode was on, that triggers its handler, which clears Prompt. Turning
        // compilation off moves presentation index 1 back to 0.
        if (value) _selfDirectedVideo = false;
        if (!value && _videoPresentationIndex == 1) _videoPresentationIndex = 0;
        if (value) IsOriginalMode = false;
        RaiseVideoChanged();
        // When the active provider accepts at most one reference image, leftover extra images are
        // dropped.
        if (Services.ActiveMaxReferenceImages <= 1 && ExtraImages.Count > 0) ClearExtraImages();
        OnPropertyChanged(nameof(ImagePickButtonText));
        OnPropertyChanged(nameof(AssignmentPreview));
        OnPropertyChanged(nameof(ShowOriginalSwitch));
        RefreshReadiness();
    }

    partial void OnIsOriginalModeChanged(bool value)
    {
        // Original mode is refused for a video task that is not single. Writing false runs this
        // handler again with false, so Prompt is still cleared and video state is still raised.
        if (IsVideoTask && value && !IsVideoSingle)
        {
            IsOriginalMode = false;
            return;
        }

        if (value) _selfDirectedVideo = false;
        // Prompt is cleared whenever the mode flips, in either direction.
        Prompt = string.Empty;
        RaiseVideoChanged();
        RefreshReadiness();
    }
    partial void OnTitleChanged(string value)
    {
        OnPropertyChanged(nameof(TitleCounterText));
    }

    partial void OnIsAnalyzingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanAnalyze));
        AnalyzeCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedModelOptionChanged(ModelDefinition? value)
    {
        OnPropertyChanged(nameof(SelectedModelNotes));
        OnPropertyChanged(nameof(HasSelectedModelNotes));
    }

    partial void OnSelectedAspectRatioChanged(string value)
    {
        OnPropertyChanged(nameof(ReferenceRatioText));
        OnPropertyChanged(nameof(OutputDurationText));
        OnPropertyChanged(nameof(AudioTrackHint));
        OnPropertyChanged(nameof(ReferenceHasAudio));
        OnPropertyChanged(nameof(HasOutputDurationHint));
    }

    partial void OnSubmitNoticeChanged(string? value)
    {
        OnPropertyChanged(nameof(HasSubmitNotice));
        NotifySubmissionLayerChanged();
    }

    partial void OnSubmissionStageChanged(string? value) =>
        OnPropertyChanged(nameof(SubmissionLayerMessage));

    partial void OnIsSubmittingChanged(bool value)
    {
        // Starting a submission shows the submission layer. Ending one resets the completed and
        // total counters to zero so the progress display starts empty next time.
        if (value) ShowSubmissionLayer();
        else { _submissionCompleted = 0; _submissionTotal = 0; OnPropertyChanged(nameof(SubmissionProgressValue)); OnPropertyChanged(nameof(SubmissionProgressText)); }

        // Batch items are locked while submitting and unlocked afterwards; either collection may
        // be null.
        if (PhotoBatchItems is not null)
            foreach (var item in PhotoBatchItems) item.SetLocked(value);
        if (VideoBatchItems is not null)
            foreach (var item in VideoBatchItems) item.SetLocked(value);
        OnPropertyChanged(nameof(CanRestartPhotoBatch));
        OnPropertyChanged(nameof(IsSubmitActionAvailable));
        OnPropertyChanged(nameof(SubmitButtonText));
        OnPropertyChanged(nameof(HasSubmissionProgress));
        NotifySubmissionLayerChanged();
        RunCommand.NotifyCanExecuteChanged();
    }

    partial void OnSubmitErrorChanged(string? value)
    {
        OnPropertyChanged(nameof(HasSubmitError));
        NotifySubmissionLayerChanged();
    }

    partial void OnVideoThumbnailPathChanged(string? value)
    {
        OnPropertyChanged(nameof(HasVideoThumbnail));
    }

    partial void OnIsPhotoBatchCatalogPreparingChanged(bool value)
    {
        OnPropertyChanged(nameof(HasPhotoBatchCatalogProgress));
        OnPropertyChanged(nameof(HasPhotoBatchWorkspace));
    }

    private void SetAnalysisModelInfo(string display, bool supportsWholeVideo)
    {
        // The fields are set before the notifications so that bound getters read the new values.
        _analysisModelName = display;
        _analysisSupportsWholeVideo = supportsWholeVideo;
        OnPropertyChanged(nameof(AnalysisModelName));
        OnPropertyChanged(nameof(AnalysisSupportsWholeVideo));
        OnPropertyChanged(nameof(AnalyzeHint));
    }

    /// <summary>
    /// Returns an empty string when no display path was recorded for the path.
    /// </summary>
    private string GetStyleReferenceDisplayPath(string path) =>
        _styleReferenceDisplayPaths.TryGetValue(path, out var display) ? display : "";

    internal static IReadOnlyList<string> FindExistingGroupPaths(IReadOnlyList<ClientShootInputGroup> source, params string[] labels)
    {
        // Only the first group whose label starts with any given label (ignoring case) is used,
        // even if none of its files exist. For example, the label "front" matches a group labelled
        // "Front view". Blank or missing paths are filtered out. When no group matches or its
        // Paths is null, the result is an empty array.
        var group = source.FirstOrDefault(item =>
            labels.Any(label => item.Label.StartsWith(label, StringComparison.OrdinalIgnoreCase)));
        return group?.Paths?
                   .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
                   .ToArray()
               ?? Array.Empty<string>();
    }
}
