/*
 * Holds the photo-shoot settings of the composer: three manual fixed-action slots, an
 * action-library match count, the model-versus-product capture mode, the identity source, the
 * aspect ratio, and the summary and help strings the UI binds to. Setters clamp their input and
 * pass it through SetProperty, which returns false when nothing changed. Only on a change do they
 * raise notifications for every computed property that depends on them and call RefreshReadiness,
 * so a new derived property must be added to those lists. The Capture methods turn the current
 * state into settings objects for a job. Style-shoot preparations and submission feedback are
 * tracked per job id.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Core.Batch;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AIVideoStudio.App.ViewModels;

public sealed partial class ComposerViewModel
{
    /// <summary>
    /// Splits ImageGenerationCount as manual slots first, then library matches, then the system for
    /// the rest. Example: 6 images, 2 manual slots, match count 5, capacity 3 gives library 3 and
    /// system 6-2-3 = 1.
    /// </summary>
    public string PhotoFixedActionAllocationText
    {
        get
        {
            var manual = ManualFixedActionCount;
            // With the library preference off or in director mode, every non-manual image goes to
            // the system; Math.Max keeps it at 0 when there are more manual slots than images.
            if (!PreferLibraryActions || UseImageDirectorMode)
                return $"手动 {manual} 张 · 系统 {Math.Max(0, ImageGenerationCount - manual)} 张";
            // An action library with no categories yields no library share, even when the
            // preference is on.
            if (PhotoWhiteModelStore.LibraryCategories().Count == 0)
                return $"动作库未导入 · 手动 {manual} 张 · 系统 {Math.Max(0, ImageGenerationCount - manual)} 张";
            var library = Math.Clamp(LibraryActionMatchCount, 0, LibraryActionCapacity);
            var remaining = Math.Max(0, ImageGenerationCount - manual - library);
            return $"手动 {manual} 张 · 动作库 {library} 张 · 系统 {remaining} 张";
        }
    }

    /// <summary>
    /// Writes the backing field directly, so any logic in the property setter is skipped. The
    /// capacity and text notifications fire even when the count did not change, so each call
    /// refreshes the capacity-dependent UI.
    /// </summary>
    public void ClampLibraryActionMatchCount()
    {
        var clamped = Math.Clamp(_libraryActionMatchCount, 0, LibraryActionCapacity);
        if (clamped != _libraryActionMatchCount)
        {
            _libraryActionMatchCount = clamped;
            OnPropertyChanged(nameof(LibraryActionMatchCount));
        }

        OnPropertyChanged(nameof(LibraryActionCapacity));
        OnPropertyChanged(nameof(LibraryActionCapacityForUi));
        OnPropertyChanged(nameof(PhotoFixedActionAllocationText));
        OnPropertyChanged(nameof(PhotoFixedActionsSummary));
    }

    /// <summary>
    /// Fixed actions apply only to person shots with pose controls, and not when the pose is copied
    /// from references.
    /// </summary>
    public bool ShowPhotoFixedActions => ShowPhotoPoseControls && !ImageReplicatePose;
    public bool PhotoFixedActionsEnabled => ShowPhotoFixedActions;
    public bool ShowLibraryActionPreference => ShowPhotoFixedActions && !UseImageDirectorMode;

    public string PhotoFixedActionsHint
    {
        get
        {
            if (!UseImageDirectorMode)
                return "槽位 1/2/3 按张指定动作。开启动作库并填写匹配数量后，品类选「自动」时按商品分析结果匹配，选具体分类时直接使用；手动槽位优先，动作库补足，剩余由系统方案分配。\n动作参考图只提供朝向和肢体动作，不改变景别、背景、光线、身份或商品来源；半身等景别只保留取景内可见动作，不会为了露动作改成全身。";
            return "槽位 1/2/3 按张指定动作；导演模式暂不启用动作库自动匹配，剩余张数由导演方案分配。动作参考图只提供朝向和肢体动作。";
        }
    }

    /// <summary>
    /// Uses the same split as PhotoFixedActionAllocationText, but with short labels: a count of
    /// manual slots, or "not set" when there are none.
    /// </summary>
    public string PhotoFixedActionsSummary
    {
        get
        {
            var manual = ManualFixedActionCount;
            if (!PreferLibraryActions || UseImageDirectorMode)
                return manual == 0 ? "未设置" : $"已设置 {manual} 个";
            if (PhotoWhiteModelStore.LibraryCategories().Count == 0)
                return "动作库未导入";
            var library = Math.Clamp(LibraryActionMatchCount, 0, LibraryActionCapacity);
            var remaining = Math.Max(0, ImageGenerationCount - manual - library);
            return $"手动 {manual} 个 · 动作库 {library} 张 · 系统 {remaining} 张";
        }
    }

    /// <summary>
    /// A null id becomes an empty string, which clears the slot. Slot numbers other than 1–3 are
    /// ignored without error.
    /// </summary>
    public void SetImageFixedAction(int slot, string? id)
    {
        var normalized = id?.Trim() ?? "";
        switch (slot)
        {
            case 1: ImageFixedAction1 = normalized; return;
            case 2: ImageFixedAction2 = normalized; return;
            case 3: ImageFixedAction3 = normalized; return;
            default: return;
        }
    }

    public void ClearImageFixedAction(int slot) => SetImageFixedAction(slot, "");

    /// <summary>
    /// Always returns three entries in slot order, with empty strings for unset slots, so each
    /// index keeps matching its slot number.
    /// </summary>
    public IReadOnlyList<string> CaptureFixedActions() =>
        new[]
        {
            HasImageFixedAction1 ? _imageFixedAction1 : "",
            HasImageFixedAction2 ? _imageFixedAction2 : "",
            HasImageFixedAction3 ? _imageFixedAction3 : ""
        };

    /// <summary>
    /// Returns 0 whenever the library is out of play, so a captured job never carries a library
    /// count in director mode. Otherwise the stored value is clamped to the current capacity.
    /// </summary>
    public int CaptureLibraryActionMatchCount()
    {
        if (!PreferLibraryActions || UseImageDirectorMode)
            return 0;
        return Math.Clamp(_libraryActionMatchCount, 0, LibraryActionCapacity);
    }

    /// <summary>
    /// Builds property names from the slot number, so the per-slot properties must be named
    /// HasImageFixedActionN, ImageFixedActionPreviewN and ImageFixedActionNameN.
    /// ShowImageCaptureLook is raised here because any filled slot hides it.
    /// </summary>
    private void OnFixedActionSlotChanged(int slot)
    {
        OnPropertyChanged("HasImageFixedAction" + slot);
        OnPropertyChanged("ImageFixedActionPreview" + slot);
        OnPropertyChanged("ImageFixedActionName" + slot);
        ClampLibraryActionMatchCount();
        OnPropertyChanged(nameof(PhotoFixedActionsSummary));
        OnPropertyChanged(nameof(ShowImageCaptureLook));
        OnFixedActionsChanged();
    }

    /// <summary>
    /// Called at the end of every slot change, so a changed fixed action always re-runs the
    /// readiness check.
    /// </summary>
    private void OnFixedActionsChanged()
    {
        RefreshReadiness();
    }

    /// <summary>
    /// Returns null outside director mode. In director mode the director decides the wearing and
    /// the agent derives the reference.
    /// </summary>
    private PhotoCreativeOptions? CaptureDirectorOptions()
    {
        if (!UseImageDirectorMode)
            return null;
        return new PhotoCreativeOptions
        {
            Wearing = PhotoWearingMode.DirectorDecides,
            Reference = PhotoReferenceMode.AgentDerives
        };
    }

    /// <summary>
    /// The setter compares by reference, so setting the same delegate again raises no notification.
    /// </summary>
    public Func<Task<bool>>? ClientShootSubmitRequested
    {
        get => _clientShootSubmitRequested;
        set
        {
            if (ReferenceEquals(_clientShootSubmitRequested, value))
                return;
            _clientShootSubmitRequested = value;
            OnPropertyChanged(nameof(PhotoReferenceHelp));
        }
    }

    /// <summary>
    /// The style-shoot contract applies only with a submit handler set, a photo style reference, a
    /// person shot, and no photo batch.
    /// </summary>
    private bool UsesClientStyleShootContract
        => ClientShootSubmitRequested != null
           && HasPhotoStyleReference
           && IsPersonPhoto
           && !HasPhotoBatch;

    /// <summary>
    /// Allows one preparation per job id. A second registration for the same id throws instead of
    /// replacing the first token source.
    /// </summary>
    public void RegisterClientShootPreparation(
        JobRecord record,
        CancellationTokenSource cancellation)
    {
        if (!_preparations.TryAdd(record.Id, cancellation))
            throw new InvalidOperationException("任务准备已登记。");
    }

    /// <summary>
    /// Removes the entry only if it holds this exact token source, so a late unregister from an
    /// earlier attempt cannot drop a newer registration for the same job.
    /// </summary>
    public void UnregisterClientShootPreparation(
        JobRecord record,
        CancellationTokenSource cancellation)
    {
        if (_preparations.TryGetValue(record.Id, out var current) &&
            ReferenceEquals(current, cancellation))
        {
            _preparations.Remove(record.Id);
        }
    }

    /// <summary>
    /// A null feedback is ignored. Otherwise the job id is stamped on it and it replaces any
    /// earlier feedback stored for that job.
    /// </summary>
    public void RegisterClientShootFeedback(
        JobRecord record,
        SubmissionFeedbackViewModel? feedback)
    {
        if (feedback == null)
            return;
        feedback.JobId = record.Id;
        _submissionFeedbackByJob[record.Id] = feedback;
    }

    /// <summary>
    /// Sets completed equal to total first, so the bar reports full. Only after that is total reset
    /// to 0, which lets HasSubmissionProgress hide it.
    /// </summary>
    public void EndSubmissionProgress()
    {
        _submissionCompleted = _submissionTotal;
        OnPropertyChanged(nameof(SubmissionProgressValue));
        OnPropertyChanged(nameof(SubmissionProgressText));
        _submissionTotal = 0;
        OnPropertyChanged(nameof(HasSubmissionProgress));
    }

    /// <summary>
    /// While submitting, the inputs stay unlocked only if submission feedback is on and the job is
    /// not a video batch, not a batched image task and not a product photo.
    /// </summary>
    public bool IsComposerInputLocked
        => IsSubmitting && (!EnableSubmissionFeedback || IsVideoBatch ||
                            (IsImageTask && HasPhotoBatch) ||
                            IsProductPhoto);

    public bool ShowPhotoPhotographyParams => IsPersonPhoto && !ImageReplicatePose && !UseImageDirectorMode;
    public bool HasPhotoBatchWorkspace => HasPhotoBatch || HasPhotoBatchCatalogProgress || HasReferenceBatch;
    /// <summary>
    /// WaitAsync ends only the wait on cancellation; the underlying timestamp check keeps running.
    /// </summary>
    public Task<bool> CheckSelectedVideoTimestampAsync(CancellationToken token)
        => CheckSelectedVideoTimestampAsync().WaitAsync(token);

    /// <summary>
    /// ConfigureAwait(true) resumes on the captured context before owns() runs. The result is true
    /// only if the timestamp is valid and the caller still owns the operation.
    /// </summary>
    public async Task<bool> CheckSelectedVideoTimestampAsync(CancellationToken token, Func<bool> owns)
    {
        var valid = await CheckSelectedVideoTimestampAsync()
            .WaitAsync(token)
            .ConfigureAwait(true);
        return valid && owns();
    }
    /// <summary>
    /// True only while a preparation task is still running, it was started for the current
    /// selection version, and its path matches the selected video ignoring case. A preparation left
    /// over from an earlier selection reads as false.
    /// </summary>
    public bool IsPreparingReferenceVideo => _videoPreparationTask is { IsCompleted: false } &&
                                             _videoPreparationVersion == _videoSelectionVersion &&
                                             string.Equals(
                                                 _videoPreparationPath,
                                                 Video.Path,
                                                 StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Forwards only the first preview path, or null when the list is empty, along with a null
    /// final argument.
    /// </summary>
    public void SelectPhotoStyle(
        PhotoStyleReference style,
        IReadOnlyList<string> paths,
        IReadOnlyList<string> previewPaths)
        => SelectPhotoStyle(style, paths, previewPaths.FirstOrDefault(), null);

    /// <summary>
    /// Checks that the backgrounds belong to the current style (same id and same public flag), and
    /// that the normalized paths are non-empty and every file exists. Both checks run before any
    /// state changes, so a throw leaves the selection as it was.
    /// </summary>
    public void SelectPhotoBackgrounds(StyleShootSelection selection, IEnumerable<string> paths)
    {
        if (_photoStyleReference == null || _photoStyleReference.StyleId != selection.StyleId ||
            _photoStyleReference.IsPublic != selection.IsPublic)
            throw new InvalidOperationException("背景不属于当前风格。");

        var normalized = BackgroundPlateRotation.Normalize(paths).ToArray();
        if (normalized.Length == 0 || normalized.Any(path => !File.Exists(path)))
            throw new InvalidOperationException("请选择可读取的拍摄背景。");

        // Copies the selection, setting Backgrounds from its own SelectedBackgrounds.
        ActiveStyleShootSelection = selection with
        {
            Backgrounds = selection.SelectedBackgrounds.ToArray()
        };
        _photoStyleBackgroundPaths = normalized;
        OnPropertyChanged(nameof(PhotoStyleBackgroundPaths));
        OnPropertyChanged(nameof(PhotoStyleBackgroundLabel));
    }

    /// <summary>
    /// A counter that MarkInputMutation increments. Callers can compare two reads to see whether
    /// the workspace inputs changed in between.
    /// </summary>
    public long InputRevision => inputRevision;

    /// <summary>
    /// 标记工作区输入已变化。
    /// </summary>
    internal void MarkInputMutation() => inputRevision++;
    public bool ProductPhotoFlatLayOnly { get; set; }

    /// <summary>
    /// Takes a snapshot for a catalog batch. Aspect index 0 passes a null ratio, which means follow
    /// each reference. The accessory source counts only when replicating pose. Director mode is
    /// passed as 1 or 0. A missing PhotoFinish setting is replaced with defaults before Snapshot is
    /// taken.
    /// </summary>
    public CatalogPhotoBatchSettings CaptureCatalogPhotoBatchSettings()
    {
        return new CatalogPhotoBatchSettings(
            ModelPhotoBatchSettings.Capture(
                ImageGenerationCount,
                ImageReplicatePose,
                (ModelPhotoIdentitySource)ImageIdentityModeIndex,
                AppearanceImage.Path,
                Array.Empty<string>(),
                SelectedImageResolution,
                ImageAspectRatioIndex == 0 ? null : ImageRatios[ImageAspectRatioIndex],
                ImageReplicatePose ? SelectedImageAccessorySource : ModelPhotoAccessorySource.None,
                (Services.Settings.PhotoFinish ?? new PhotoFinishSettings()).Snapshot(),
                UseImageDirectorMode ? 1 : 0,
                CaptureDirectorOptions(),
                CaptureFixedActions()),
            ImageAspectRatioIndex,
            IsProductPhoto ? PhotoCaptureMode.ProductStill : PhotoCaptureMode.ModelStill,
            _photoStyleReference);
    }

    public int PhotoCaptureModeIndex
    {
        get => _photoCaptureModeIndex;
        set
        {
            // Clamps to the range of the two capture-mode values. If SetProperty reports no
            // change, none of the side effects below run.
            value = Math.Clamp(value, (int)PhotoCaptureMode.ModelStill, (int)PhotoCaptureMode.ProductStill);
            if (!SetProperty(ref _photoCaptureModeIndex, value, nameof(PhotoCaptureModeIndex)))
                return;
            // Product stills force a single image and move identity mode 2 back to mode 0.
            if (value == (int)PhotoCaptureMode.ProductStill)
            {
                ImageGenerationCount = 1;
                if (ImageIdentityModeIndex == 2) ImageIdentityModeIndex = 0;
            }

            // Any mode switch drops the chosen line set.
            _photoLineSetIndex = null;
            OnPropertyChanged(nameof(PhotoLineSetIndex));
            OnPropertyChanged(nameof(PhotoLineSetValue));
            foreach (var name in new[]
                     {
                         nameof(IsProductPhoto),
                         nameof(IsPersonPhoto),
                         nameof(PhotoReferenceHeading),
                         nameof(PhotoReferenceHelp),
                         nameof(PhotoInputHelp),
                         nameof(PhotoWorkspaceHelp),
                         nameof(ShowPhotoPoseControls),
                         nameof(ShowPhotoFramingSettings),
                         nameof(ImagePreserveReferencePortrait),
                         nameof(CanUsePhotographyIdentity),
                         nameof(ReferenceBatchReplicateAvailable),
                         nameof(ReferenceBatchInputsReady),
                         nameof(ReferenceBatchSummary),
                         nameof(ReferenceBatchHint)
                     })
            {
                OnPropertyChanged(name);
            }
            // Runs after the flag notifications, so the count, readiness and default title are
            // computed for the new mode.
            RaiseImageCountChanged();
            RefreshReadiness();
            ApplyDefaultTitleIfUntouched();
        }
    }

    /// <summary>
    /// Setting false does nothing. To switch back, set IsPersonPhoto to true.
    /// </summary>
    public bool IsProductPhoto
    {
        get => PhotoCaptureModeIndex == (int)PhotoCaptureMode.ProductStill;
        set
        {
            if (value) PhotoCaptureModeIndex = (int)PhotoCaptureMode.ProductStill;
        }
    }

    public bool IsPersonPhoto
    {
        get => !IsProductPhoto;
        set
        {
            if (value) PhotoCaptureModeIndex = (int)PhotoCaptureMode.ModelStill;
        }
    }

    public string PhotoInputHelp => IsProductPhoto
        ? "提供商品图，可用随拍、平铺、单品或模特穿着图"
        : "提供服装与完整穿搭 / 平铺图";

    public string PhotoWorkspaceHelp => IsProductPhoto
        ? "保留商品设计，参考展示方式与摄影效果"
        : "明确人物、穿搭和摄影来源";

    public bool ShowPhotoPoseControls => IsPersonPhoto && !HasPhotoStyleReference;
    public bool ShowPhotoFramingSettings => IsPersonPhoto && !ImageReplicatePose;

    public int ImageCaptureLookIndex
    {
        get => _imageCaptureLookIndex;
        set
        {
            // Clamps to the list of choices, so an out-of-range index settles on the nearest end.
            if (!SetProperty(
                    ref _imageCaptureLookIndex,
                    Math.Clamp(value, 0, ImageCaptureLookChoices.Count - 1)))
                return;
            OnPropertyChanged(nameof(SelectedImageCaptureLook));
        }
    }

    /// <summary>
    /// Index 0 and any index not listed map to null, meaning no capture look is applied.
    /// </summary>
    public CaptureLook? SelectedImageCaptureLook
        => _imageCaptureLookIndex switch
        {
            1 => CaptureLook.CameraStudio,
            2 => CaptureLook.CameraEditorial,
            3 => CaptureLook.CameraFilm,
            4 => CaptureLook.PhoneSelfie,
            5 => CaptureLook.PhoneInfluencer,
            6 => CaptureLook.PhoneSnapshot,
            _ => null
        };

    /// <summary>
    /// Only stores the flag; no property-changed event is raised.
    /// </summary>
    public void SetIdentityLookActive(bool active)
    {
        if (_identityLookActive == active)
            return;
        _identityLookActive = active;
    }

    /// <summary>
    /// The capture look is offered only when nothing else dictates the shot. A style reference,
    /// reference images, a batch, pose replication or any filled fixed-action slot hides it.
    /// </summary>
    public bool ShowImageCaptureLook
        => IsPersonPhoto
           && !HasPhotoStyleReference
           && !HasStyleReferenceImages
           && !HasPhotoBatch
           && !ImageReplicatePose
           && !HasImageFixedAction1
           && !HasImageFixedAction2
           && !HasImageFixedAction3;

    public string PhotoReferenceHeading => IsProductPhoto ? "02  怎么拍" : "03  怎么拍";
    /// <summary>
    /// Picks the help text in priority order: product, then style reference (one image or a group),
    /// then pose replication, then director mode, then the default.
    /// </summary>
    public string PhotoReferenceHelp => IsProductPhoto
        ? "跟随参考的平铺、悬浮或立体展示，以及光影、色调与背景。优先匹配商品大类，保留原商品设计。"
        : HasPhotoStyleReference
            ? StyleReferenceImages.Count == 1
                ? "沿用这张参考图的场景、光影和摄影风格，设计新动作并变化机位与景别。"
                : "每张从所选风格组随机取两张参考，结合整组分析设计新动作。"
            : ImageReplicatePose
                ? "复刻对应参考图的动作、机位与构图，半身或全身跟随参考。"
            : UseImageDirectorMode
                ? "导演模式：按单张摄影参考分析风格，由导演统筹构图、视角、穿法与模特表现，再逐张拍摄。"
                : "参考摄影图的风格、构图与光线设计新动作，无需手动提示词。";

    public int ImageIdentityModeIndex
    {
        get => _imageIdentityModeIndex;
        set
        {
            // Clamps the mode to 0–3. Any mode other than random generation discards the stored
            // rerun identity, so it cannot leak into another identity source.
            if (!SetProperty(ref _imageIdentityModeIndex, Math.Clamp(value, 0, 3)))
                return;
            if (_imageIdentityModeIndex != (int)ModelPhotoIdentitySource.RandomGenerated)
                ClearRerunRandomIdentity();
            OnPropertyChanged(nameof(ImagePreserveReferencePortrait));
            OnPropertyChanged(nameof(IsImageIdentityOutfit));
            OnPropertyChanged(nameof(IsImageIdentitySpecified));
            OnPropertyChanged(nameof(IsImageIdentityRandom));
            OnPropertyChanged(nameof(ImageIdentityPreviewPath));
            OnPropertyChanged(nameof(ImageIdentitySourceLabel));
            OnPropertyChanged(nameof(ImageIdentitySummary));
            OnPropertyChanged(nameof(RandomIdentitySummary));
            OnPropertyChanged(nameof(CanUseRandomIdentity));
            OnPropertyChanged(nameof(CanUsePhotographyIdentity));
            RaiseImageCountChanged();
            RefreshReadiness();
        }
    }

    public int ImageOutfitIdentityIndex
    {
        // Clamps against the current image list, so a stored index stays valid after images are
        // removed. Example: 3 images and a stored 5 read as 2; an empty list reads as 0.
        get => Math.Clamp(_imageOutfitIdentityIndex, 0, Math.Max(0, AllImagePaths.Count - 1));
        set
        {
            // Negative values are ignored rather than clamped. A real change bumps the choice
            // revision and re-checks readiness.
            if (value < 0)
                return;
            if (SetProperty(ref _imageOutfitIdentityIndex, Math.Clamp(value, 0, Math.Max(0, AllImagePaths.Count - 1))))
            {
                _outfitIdentityChoiceRevision++;
                RefreshReadiness();
            }
        }
    }

    public IReadOnlyList<ModelPhotoIdentityChoice> ImageOutfitIdentityChoices
    {
        get
        {
            var paths = AllImagePaths;
            // Rebuilds the cached list only when the sequence of paths differs, ignoring case.
            // Otherwise bindings keep getting the same list instance.
            if (_imageOutfitIdentityChoices == null ||
                !_imageOutfitIdentityChoices.Select(choice => choice.Path)
                    .SequenceEqual(paths, StringComparer.OrdinalIgnoreCase))
            {
                _imageOutfitIdentityChoices = paths
                    .Select((path, index) => new ModelPhotoIdentityChoice(path, $"服装图 {index + 1}"))
                    .ToList();
            }
            return _imageOutfitIdentityChoices;
        }
    }

    public bool IsImageIdentityOutfit => IsPersonPhoto && ImageIdentityModeIndex == 0;
    public bool IsImageIdentitySpecified => IsPersonPhoto && ImageIdentityModeIndex == 1;
    public bool IsImageIdentityRandom => IsPersonPhoto && ImageIdentityModeIndex == (int)ModelPhotoIdentitySource.RandomGenerated;
    public bool CanUseRandomIdentity => IsPersonPhoto;

    public int RandomIdentityGenderIndex
    {
        get => Math.Clamp(_randomIdentityGenderIndex, 0, 2);
        set
        {
            // Clamps to 0–2. Changing the gender discards the stored rerun identity.
            if (!SetProperty(ref _randomIdentityGenderIndex, Math.Clamp(value, 0, 2)))
                return;
            ClearRerunRandomIdentity();
            OnPropertyChanged(nameof(RandomIdentityGenderLabel));
            OnPropertyChanged(nameof(RandomIdentitySummary));
        }
    }

    public string RandomIdentityGenderLabel => RandomIdentityGenderIndex switch
    {
        1 => "女装",
        2 => "男装",
        _ => "自动"
    };

    public string RerunRandomIdentityProfile => _rerunRandomIdentityProfile;
    public string RerunRandomIdentitySummary => _rerunRandomIdentitySummary;
    public string RerunRandomIdentityGender => _rerunRandomIdentityGender;
    public string RerunRandomIdentitySeed => _rerunRandomIdentitySeed;
    /// <summary>
    /// Depends only on the profile; the summary, gender and seed alone do not count.
    /// </summary>
    public bool HasRerunRandomIdentity => !string.IsNullOrWhiteSpace(_rerunRandomIdentityProfile);

    /// <summary>
    /// Trims each value and turns null into an empty string. All five notifications fire even when
    /// nothing changed.
    /// </summary>
    public void SetRerunRandomIdentity(
        string? profile,
        string? summary,
        string? gender,
        string? seed)
    {
        _rerunRandomIdentityProfile = profile?.Trim() ?? "";
        _rerunRandomIdentitySummary = summary?.Trim() ?? "";
        _rerunRandomIdentityGender = gender?.Trim() ?? "";
        _rerunRandomIdentitySeed = seed?.Trim() ?? "";
        OnPropertyChanged(nameof(RerunRandomIdentityProfile));
        OnPropertyChanged(nameof(RerunRandomIdentitySummary));
        OnPropertyChanged(nameof(RerunRandomIdentityGender));
        OnPropertyChanged(nameof(RerunRandomIdentitySeed));
        OnPropertyChanged(nameof(HasRerunRandomIdentity));
    }

    public void ClearRerunRandomIdentity()
    {
        // Returns early when no profile is stored, so clearing an empty identity raises no
        // notifications.
        if (!HasRerunRandomIdentity)
            return;
        _rerunRandomIdentityProfile = "";
        _rerunRandomIdentitySummary = "";
        _rerunRandomIdentityGender = "";
        _rerunRandomIdentitySeed = "";
        OnPropertyChanged(nameof(RerunRandomIdentityProfile));
        OnPropertyChanged(nameof(RerunRandomIdentitySummary));
        OnPropertyChanged(nameof(RerunRandomIdentityGender));
        OnPropertyChanged(nameof(RerunRandomIdentitySeed));
        OnPropertyChanged(nameof(HasRerunRandomIdentity));
    }

    /// <summary>
    /// Outfit mode uses ElementAtOrDefault, so it yields null when there are no images. Random mode
    /// has no preview.
    /// </summary>
    public string? ImageIdentityPreviewPath => ImageIdentityModeIndex switch
    {
        1 => AppearanceImage.Path,
        (int)ModelPhotoIdentitySource.ReferencePortrait => StyleReferenceImages.FirstOrDefault()?.Path,
        (int)ModelPhotoIdentitySource.RandomGenerated => null,
        _ => AllImagePaths.ElementAtOrDefault(ImageOutfitIdentityIndex)
    };

    public string ImageIdentitySourceLabel => ImageIdentityModeIndex switch
    {
        1 => "指定模特",
        (int)ModelPhotoIdentitySource.ReferencePortrait => "沿用摄影参考人物",
        (int)ModelPhotoIdentitySource.RandomGenerated => "随机模特（AI生成）",
        _ => "沿用服装图人物"
    };

    /// <summary>
    /// In outfit mode the label is one-based, while ImageOutfitIdentityIndex is zero-based.
    /// </summary>
    public string ImageIdentitySummary => ImageIdentityModeIndex switch
    {
        1 => !HasAppearanceImage ? "请选择模特或上传形象图" : _imageIdentityName ?? "已上传形象图",
        (int)ModelPhotoIdentitySource.ReferencePortrait => "每张沿用本张摄影参考人物",
        (int)ModelPhotoIdentitySource.RandomGenerated => "随机模特（AI生成）· " + RandomIdentityGenderLabel,
        _ => Image.HasFile ? $"服装图 {ImageOutfitIdentityIndex + 1}" : "请先选择人物清晰的服装图"
    };

    public string RandomIdentitySummary
        => ImageIdentityModeIndex == (int)ModelPhotoIdentitySource.RandomGenerated
            ? "不生成额外身份肖像，只在正常出图时按档案生成；同一任务固定同一人。"
            : "";

    public string ImageGenerationSummary
        => IsProductPhoto
            ? $"商品 {AllImagePaths.Count} 张 · 展示参考 {StyleReferenceImages.Count} 张 · {ImageGenerationCount} 张 · {ImageAspectRatioSummary} · {SelectedImageResolution}"
            : $"人物：{ImageIdentitySummary}｜穿搭：{(HasImportedOutfit ? ImageImportedOutfitSummary : "服装参考图")}｜摄影：{StyleReferenceImages.Count}张参考｜动作：{(ImageReplicatePose ? "复刻" : UseImageDirectorMode ? "导演模式" : "新动作")}｜生成{ImageGenerationCount}张";

    /// <summary>
    /// Creates one item per image and cycles through the references by modulo. Example: 5 images
    /// and 2 references use references 0,1,0,1,0. With a style reference on a person shot the path
    /// is empty and the label reports a random pick of up to two.
    /// </summary>
    public IReadOnlyList<ModelPhotoShotScheduleItem> ImageShotSchedule
        => StyleReferenceImages.Count > 0
            ? Enumerable.Range(0, ImageGenerationCount).Select(i => new ModelPhotoShotScheduleItem(
                HasPhotoStyleReference && IsPersonPhoto
                    ? ""
                    : StyleReferenceImages[i % StyleReferenceImages.Count].Path,
                HasPhotoStyleReference && IsPersonPhoto
                    ? $"第{i + 1}张 · 随机选取{Math.Min(2, StyleReferenceImages.Count)}张风格参考"
                    : $"第{i + 1}张 · {StyleReferenceImages[i % StyleReferenceImages.Count].FileName}")).ToList()
            : new List<ModelPhotoShotScheduleItem>();

    /// <summary>
    /// The hint is chosen in the same priority order as the help text. Without a style reference it
    /// compares the image count with the reference count to describe cycling, truncation or
    /// one-to-one use.
    /// </summary>
    public string ImageShotScheduleHint
        => IsProductPhoto
            ? "先识别商品版型与展示效果，每张按对应参考出图；参考不足时循环使用。"
            : HasPhotoStyleReference
                ? StyleReferenceImages.Count == 1
                    ? "单图风格：固定同一场景并变化动作与机位；重试沿用本张已选素材。"
                    : "每张随机取两张不同风格参考。重试沿用本张已选素材。"
            : ImageGenerationCount > StyleReferenceImages.Count && HasStyleReferenceImages
                ? "数量超过摄影参考数，按顺序循环使用参考图。"
            : ImageGenerationCount < StyleReferenceImages.Count
                ? "只使用前几张摄影参考图。"
                : "每张依次使用对应摄影参考图。";

    public int ImageAspectRatioIndex
    {
        get => _imageAspectRatioIndex;
        set
        {
            // Clamps to the ImageRatios array, so later ImageRatios[ImageAspectRatioIndex] reads
            // stay within bounds.
            if (!SetProperty(ref _imageAspectRatioIndex, Math.Clamp(value, 0, ImageRatios.Length - 1)))
                return;
            OnPropertyChanged(nameof(ImageAspectRatioSummary));
            OnPropertyChanged(nameof(ShowImageAspectPreview));
            OnPropertyChanged(nameof(ImageAspectPreviewWidth));
            OnPropertyChanged(nameof(ImageAspectPreviewHeight));
        }
    }

    public bool ShowImageAspectPreview => ImageAspectRatioIndex > 0;
    /// <summary>
    /// Gives the width of the preview box for each index; index 0 gets 0 because no preview is
    /// shown.
    /// </summary>
    public double ImageAspectPreviewWidth
        => ImageAspectRatioIndex switch
        {
            1 => 36,
            2 => 27,
            3 => 64,
            4 => 48,
            5 => 64,
            6 => 38,
            _ => 0
        };

    /// <summary>
    /// Index 3 uses a height of 36 with a width of 64. Every other index uses a height of 48.
    /// </summary>
    public double ImageAspectPreviewHeight => ImageAspectRatioIndex == 3 ? 36 : 48;

    public string ImageAspectRatioSummary
    {
        get
        {
            var aspect = ImageRatios[ImageAspectRatioIndex];
            if (aspect == null)
            {
                // Lists one entry per reference, up to the image count. Example: 2 images and 3
                // references give two entries.
                if (StyleReferenceImages.Count > 0)
                    return string.Join("；", StyleReferenceImages.Take(Math.Min(ImageGenerationCount, StyleReferenceImages.Count)).Select((reference, i) =>
                    {
                        var cacheKey = AspectCacheKey(reference.Path);
                        // If the file cannot be keyed (missing or unreadable), the entry falls
                        // back to 9:16. A key not yet in the cache shows as still loading. A
                        // cached null value also shows as 9:16.
                        if (cacheKey == null)
                            return $"参考{i + 1}：默认9:16 · {ImageSizeRule.ResolveSize(SelectedImageResolution, null)}";
                        string? value = null;
                        var known = _imageAspectCache != null && _imageAspectCache.TryGetValue(cacheKey, out value);
                        return !known ? $"参考{i + 1}：画幅读取中" : $"参考{i + 1}：{value ?? "9:16"} · {ImageSizeRule.ResolveSize(SelectedImageResolution, value)}";
                    }));
                return "跟随每张摄影参考图，自动转换为支持的画幅。";
            }
            return $"全部按 {aspect} · {ImageSizeRule.ResolveSize(SelectedImageResolution, aspect)} 生成。";
        }
    }

    public string? ImageAspectRatioValue => ImageRatios[ImageAspectRatioIndex];

    /// <summary>
    /// The key joins path, length and last-write ticks, so a file edited at the same path gets a
    /// new key. A missing file or any exception yields null.
    /// </summary>
    private static string? AspectCacheKey(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? $"{path}|{info.Length}|{info.LastWriteTimeUtc.Ticks}" : null;
        }
        catch { return null; }
    }
}
