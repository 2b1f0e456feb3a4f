/*
 * Turns the composer's current selection into a queued job record, copies its reference assets
 * into the job store, and drives the submit command together with its feedback layer. RunAsync
 * hands batch and multi-video submissions to their own handlers. Otherwise it sets IsSubmitting
 * and the stage text, optionally creates a feedback item, and awaits SubmitOnceAsync. The
 * submission layer shares state across several members: the visibility flag, the expiry time and
 * LatestSubmissionFeedback. ExpireSubmissionLayer has to be called repeatedly with the current
 * time to hide the layer, and NotifySubmissionLayerChanged re-raises the four derived display
 * properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.Input;

namespace AIVideoStudio.App.ViewModels
{
	/// <summary>
	/// 生成与提交相关的部分：建任务记录、导入素材、提交层反馈。由 <see cref="RunAsync"/> 调度。
	/// </summary>
	public sealed partial class ComposerViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
	{
		/// <summary>把当前选择整理成一个待入队的任务记录。<br />
		/// <c>skipAssetImport</c> 为真时不导入参考素材，只建任务记录；
		/// <paramref name="timestampRepairMode"/> 记录本次参考视频时间戳修复的方式。
		/// </summary>
		public JobRecord BuildJobRecord(bool skipAssetImport = false, int? videoSourceCount = null, VideoTimestampRepairMode timestampRepairMode = VideoTimestampRepairMode.None)
		{
			// Settings are read once, so every field below comes from the same snapshot.
			var settings = Services.Settings;
			// Only video tasks have a prepared copy. When it exists, import below runs with
			// maxVideoSeconds 0 and timestamp repair NotRequired, and the imported copy's hash is
			// checked against its Sha256 afterwards.
			var preparedVideo = IsVideoTask ? PreparedVideoForCurrentSelection() : null;
			// Framing applies to image tasks that are product photos or are not replicating a
			// pose. Otherwise the record gets PhotoFraming.Any and an empty plan.
			var showsFraming = IsImageTask && (IsProductPhoto || !ImageReplicatePose);
			var references = StyleReferenceImagePaths.ToList();
			// This list stays parallel to references. A path with no entry in the dictionary
			// yields "", so both lists always have the same count.
			var referenceIntents = references.Select(path => _styleReferenceDisplayPaths.TryGetValue(path, out var intent) ? intent : "").ToList();
			var captureMode = IsImageTask && IsProductPhoto ? PhotoCaptureMode.FlatLay : PhotoCaptureMode.Person;
			var lineSet = IsImageTask ? PhotoLineSetFor(captureMode) : "";
			// The joint-video fields share one test: they are kept only for a video task whose
			// trimmed Prompt equals the trimmed prompt the analysis was built for. For example,
			// "walk " matches a stored "walk"; any edit drops them to null, 0 or empty. Prompt
			// itself keeps the stored joint prompt only in that matching case, and only if
			// analysis JSON or a positive execution-contract version exists. Otherwise the trimmed
			// text is used. ImageIdentityPerReference needs a pose-replicating person photo, more
			// than one reference, an identity mode index other than 1 or 3, and no outfit identity
			// among the images.
			var record = new JobRecord
			{
				// 本次创建用的校验器版本与它对正式参考语（非「其他文本」目标）实际生成的全部值：
				// 随任务入库，执行器据此投递 —— 校验、编译产物、展示的版本一致。
				VideoPromptSnapshot = VideoConstraintPrompts.CaptureNew(settings.CloudBaseUrl),
				RemovedVideoAccessories = CaptureVideoAccessoryRemoval(),
				RemovedVideoAccessoriesCustom = CaptureVideoAccessoryRemovalCustom(),
				// 运动模板 = 视频分析文本 + 本次提示词（无素材、无图像侧），随任务入库以复用。
				JointVideoAnalysisJson = IsImageTask || Prompt.Trim() != _jointVideoPrompt?.Trim() ? null : _jointVideoAnalysisJson,
				AuthoredPrompt = IsImageTask || Prompt.Trim() != _jointVideoPrompt?.Trim() ? null : _jointVideoAuthoredPrompt,
				JointVideoSourceHashes = IsImageTask || Prompt.Trim() != _jointVideoPrompt?.Trim() ? [] : _jointVideoSourceHashes.ToList(),
				VideoExecutionContractVersion = IsImageTask || Prompt.Trim() != _jointVideoPrompt?.Trim() ? 0 : _videoExecutionContractVersion,
				VideoContractVersion = IsImageTask || Prompt.Trim() != _jointVideoPrompt?.Trim() ? 0 : _videoContractVersion,
				VideoExecutionPrepared = !IsImageTask && Prompt.Trim() == _jointVideoPrompt?.Trim() && _videoExecutionPrepared,
				VideoExecutionInputContract = IsImageTask || Prompt.Trim() != _jointVideoPrompt?.Trim() ? null : _videoExecutionInputContract,
				ReplacementScope = IsVideoTask && !IsCompilationMode ? ReplacementScope : VideoReplacementScope.VisibleBody,
				ReplacementScopeOther = IsVideoTask && !IsCompilationMode ? ReplacementScopeOther : "",
				PhotoTextCompanions = IsImageTask ? PhotoTextCompanions : "",
				PhotoShotScript = IsImageTask ? PhotoShotScriptIndex : 0,
				CatalogSource = CaptureCatalogSource(), QianchuanSource = _qianchuanSource,
				Title = IsImageTask
					? (string.IsNullOrWhiteSpace(Title) ? DefaultImageTaskTitle() : Title.Trim()) : (string.IsNullOrWhiteSpace(Title) ? DefaultTitle() : Title.Trim()),
				TaskKind = TaskKind,
				IsSelfDirectedVideo = IsSelfDirectedVideo,
				// 样片参考 = 抽屉里唯一的视频。
				UseLookbookReferenceVideo = IsSelfDirectedVideo && Video.HasFile,
				SelfDirectedSeconds = SelfDirectedSeconds,
				StyleReferenceImagePaths = references,
				// 与路径一一对应，从 _styleReferenceDisplayPaths 成对取出来随任务入库。
				StyleReferenceDisplayPaths = referenceIntents,
				// 拍摄环境：仅人物照且显示背景输入时入库；产品照从不带。
				PhotoBackgroundPaths = IsImageTask && !IsProductPhoto && ShowPhotoBackgroundInput
					? PhotoBackgrounds.Select(item => item.Path).ToList() : [],
				PhotoStyleReference = IsImageTask ? _photoStyleReference : null,
				PhotoCreativeVersion = UseImageDirectorMode ? 1 : 0,
				PhotoCreativeOptions = CaptureDirectorOptions(),
				ImageFixedActions = CaptureFixedActions().ToList(), PreferLibraryActions = IsImageTask && ShowPhotoFixedActions && !UseImageDirectorMode && PreferLibraryActions,
				LibraryActionMatchCount = IsImageTask && ShowPhotoFixedActions && !UseImageDirectorMode ? CaptureLibraryActionMatchCount() : 0,
				ActionLibraryCategory = IsImageTask && ShowPhotoFixedActions && !UseImageDirectorMode ? CaptureActionLibraryCategory() : "",
				ImageGenerationCount = IsImageTask ? ImageGenerationCount : 0, ImageFraming = showsFraming ? (PhotoFraming) ImageFramingIndex : PhotoFraming.Any, ImageFramingPlan = showsFraming ? BuildFramingPlan(ImageGenerationCount).ToList() : [],
				PhotoFinish = IsImageTask ? (settings.PhotoFinish ?? new PhotoFinishSettings()).Snapshot() : null,
				PhotoLineSet = lineSet, ImageGenerationContractVersion = IsImageTask ? 2 : 0,
				SelectedLibraryModel = CaptureLibraryModel(), SelectedLibraryAssets = CaptureLibraryAssets(), PhotoCaptureMode = captureMode,
				ProductPhotoFlatLayOnly = IsImageTask && IsProductPhoto && ProductPhotoFlatLayOnly,
				ImageIdentitySource = IsProductPhoto ? ModelPhotoIdentitySource.FreeModel : (ModelPhotoIdentitySource) ImageIdentityModeIndex,
				ImageIdentityPerReference = IsImageTask && !IsProductPhoto && ImageReplicatePose && references.Count > 1 && ImageIdentityModeIndex is not (1 or 3)
					&& ModelPhotoBatchSettings.FindOutfitIdentity(AllImagePaths) == null,
				ImageOutfitIdentityIndex = IsImageTask ? ImageOutfitIdentityIndex : 0,
				IsCompilation = IsCompilationMode,
				ImagePath = Image.Path,
				VideoPath = Video.Path,
				Prompt = string.IsNullOrWhiteSpace(Prompt) ? null
					: IsImageTask || _jointVideoAnalysisJson == null && _videoExecutionContractVersion <= 0 || Prompt.Trim() != _jointVideoPrompt?.Trim()
						? Prompt.Trim() : _jointVideoPrompt,
				Mode = settings.DefaultMode,
				CheckImage = settings.DefaultCheckImage,
				Watermark = settings.DefaultWatermark,
				// 自制动作/写实模式走写实管线；图片任务沿用设置，其余视频走常规管线。
				GenerationMode = (IsSelfDirectedVideo || IsOriginalMode) && !IsCompilationMode
					? GenerationMode.Original
					: IsImageTask
						? settings.DefaultGenerationMode
						: GenerationMode.Normal,
				ReferenceWidth = Video.Info?.Width ?? 0,
				ReferenceHeight = Video.Info?.Height ?? 0,
				// 来自本次归一化检查；仅靠参考帧不足以整段重建这一决定。
				ReferenceVideoTimestampRepairMode = timestampRepairMode,
				PreparedReferenceVideoSha256 = preparedVideo?.Sha256,
				AspectRatioOverride = IsImageTask ? ImageRatios[ImageAspectRatioIndex] : null,
				ImageAccessoryFromReference = ImageAccessoryFromReference,
				ImageOutfitProductIndex = ImportedOutfitIndex,
				// 图片任务与单主体视频才带饰品索引。
				SelectedAccessoryProductIndices = IsImageTask || IsVideoSingle ? SelectedAccessoryProductIndices : [],
				ImageReplicatePose = IsProductPhoto || ImageReplicatePose,
				ImageAccessorySource = IsProductPhoto || !ImageReplicatePose ? ModelPhotoAccessorySource.DoNotCopyAdvice : SelectedImageAccessorySource,
				ImagePreserveReferencePortrait = IsImageTask && ImagePreserveReferencePortrait,
				ReferenceSeconds = Video.Info?.DurationSeconds ?? 0,
				OverlayReferenceAudio = ReferenceHasAudio && (OverlayReferenceAudio || IsReferenceReshoot),
				// 仅单人复刻重拍的视频任务在上传前去掉参考音频。
				StripReferenceAudioBeforeUpload = IsVideoTask && IsVideoSingle && !IsVideoBatch && !IsProductVideo && !IsLiveVideo && IsReferenceReshoot,
				ProviderId = settings.ActiveProviderId,
				VideoModelId = IsVideoTask && !IsProductVideo && !IsLiveVideo
					? IsMagiVideo ? "magi-2"
					: IsReferenceReshoot ? ReferenceReshootModelId
					: VideoEdition.ForModel(Services.ResolveModelId(settings.ActiveProviderId),
						QualityTiers.NormalizeVideo(settings.DefaultVideoResolution), VideoEdition.IsFast(VideoEditionIndex))
					: "",
			};
			if (IsImageTask)
			{
				// Records which line set the capture mode chose, so an image task's style route
				// can be traced in the log.
				Services.Logger.Write($"拍摄风格线路：{record.PhotoLineSet}（{(captureMode == PhotoCaptureMode.FlatLay ? "平铺/立体图 → 偏写实" : "人像 → 设置/本任务选择")}）");
			}
			// 按当前生成方式与设置定下配置快照；仅随任务入库。
			OriginalModeProfile.Apply(record, settings);
			// Holds the path of a temporary head crop made in this call, so it can be deleted
			// after import if the record no longer points at it.
			string? repairedAppearanceIdentityImage = null;
			// Recreation-only fields are set here, before the generation-mode checks below read
			// record.GenerationMode.
			if (record.TaskKind == JobTaskKind.VideoRecreation)
			{
				record.VideoPresentation = VideoPresentation;
				record.WhiteBoardTarget = IsWhiteBoardTarget;
				record.WhiteBoardStyling = IsWhiteBoardStyling;
				if (IsWhiteBoardTarget) record.OutfitIsCompleteLook = true;
				// A group takes one person per image path, a single subject counts as 1, and any
				// other presentation counts as 0.
				record.OurPersonCount = IsVideoGroup ? AllImagePaths.Count : (IsVideoSingle ? 1 : 0);
				record.DeriveHeadCrop = false;
				// 单主体常规复刻且未给身份图：沿用 01 人物，裁出头像作为身份图。
				if (!skipAssetImport && !record.IsSelfDirectedVideo && record.GenerationMode == GenerationMode.Normal
					&& IsVideoSingle && !VideoUsesSpecifiedModel && !VideoPreservesReferenceIdentity && string.IsNullOrWhiteSpace(record.AppearanceImagePath)
					&& !string.IsNullOrWhiteSpace(Image.Path) && System.IO.File.Exists(Image.Path))
				{
					// The crop goes to a temp path named after record.Id. A blank result leaves
					// AppearanceImagePath unset, and the job continues without an identity image.
					var cropped = VideoHeadReference.DeriveIdentityCrop(Image.Path, System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"aivideo-identity-{record.Id}"), Services.Logger.Write);
					if (!string.IsNullOrWhiteSpace(cropped))
					{
						repairedAppearanceIdentityImage = cropped;
						record.AppearanceImagePath = cropped;
						Services.Logger.Write($"任务 {record.Id}：沿用 01 人物，已裁出头像作为身份图 → {cropped}");
					}
				}
				// Assigned after the crop block. The crop condition already excludes
				// VideoPreservesReferenceIdentity, so the clearing below never discards a fresh
				// crop.
				record.PreserveVideoIdentity = VideoPreservesReferenceIdentity;
				record.PreserveReferenceOutfit = PreserveReferenceOutfit;
				if (record.PreserveVideoIdentity) record.AppearanceImagePath = null;   // 沿用样片原帧时，身份图留空
				// Validation sees no identity image when original frames are kept. Otherwise it
				// sees the record's path, or the appearance image if that is in use.
				var referenceIdentityImagesForValidation = record.PreserveVideoIdentity
					? null : record.AppearanceImagePath ?? (UsesAppearanceImage ? AppearanceImage.Path : null);
				// Runs before any file import below, so a selection it rejects never copies
				// assets.
				VideoPresentationContract.Validate(
					VideoPresentation, videoSourceCount ?? AllImagePaths.Count,
					referenceIdentityImagesForValidation, record.GenerationMode, record.PreserveReferenceOutfit);
				// 常规模式：不送首帧与关键帧，改送主体照与参考视频
				if (record.GenerationMode == GenerationMode.Normal)
				{
					// Normal mode sends subject photos and the reference video instead of
					// first-frame or keyframe images.
					record.SendFirstFrame = false; record.SendKeyframes = false; 
					record.SendSubjectPhotos = true; // 把参考人像作主体底图喂视频模型
					record.SendReferenceVideo = true; // 把用户的参考视频原文件喂视频模型
				}
			}
			// Self-directed videos also get GenerationMode.Original, but fusion timing is applied
			// only when original mode is actually selected.
			if (record.GenerationMode == GenerationMode.Original && IsOriginalMode)
			{
				OriginalModeProfile.ApplyFusion(record, settings.OriginalFusionFrameSeconds);
			}
			// 自制动作视频：入队即把「参考图 → 导演分镜 → 逐段附件」写进任务工作目录，
			// 省得用户先预览才看得见真实附件列表与槽位数。
			if (record.IsSelfDirectedVideo)
			{
				// Self-directed jobs override earlier choices: identity preservation is off, the
				// first image is the protagonist and the rest are extras, and the prompt is
				// cleared.
				record.PreserveVideoIdentity = false;                               // 槽位规则禁止出现
				record.ExtraImagePaths = AllImagePaths.Skip(1).ToList();            // 主人公之外的同款衣服者
				record.ProductImagePaths = ProductImagePaths.Select(p => p).ToList();
				record.AppearanceImagePath = UsesAppearanceImage ? AppearanceImage.Path : null;
				record.Prompt = null;
				// Style references are emptied here, after the record was built with them.
				record.StyleReferenceImagePaths.Clear();                            // 样片绝不作素材参考
				// With skipAssetImport the record is queued as is; the director/attachment import
				// only happens otherwise.
				if (skipAssetImport)
				{
					record.Status = JobStatus.Queued;
					record.StatusDetail = "等待执行";
					return record;
				}
				SelfDirectedVideo.ImportAssets(
					record,
					Services.JobStore.GetWorkDirectory(record.Id));
				// Status is set after ImportAssets returns, so a failing import leaves no queued
				// record.
				record.Status = JobStatus.Queued;
				record.StatusDetail = "等待执行";
				return record;
			}
			// Image generation reuses the shared fields above and imports through ImageTaskAssets
			// instead of the video import path.
			if (TaskKind == JobTaskKind.ImageGeneration)
			{
				if (!skipAssetImport) ImportImageTaskAssets(record);
				record.Status = JobStatus.Queued;
				record.StatusDetail = "等待执行";
				return record;
			}
			var allImagePaths = AllImagePaths;
			// Prefers the record's identity image, which may be the crop made above, before
			// falling back to the composer's appearance image.
			var identityImagePath = record.AppearanceImagePath ?? (UsesAppearanceImage ? AppearanceImage.Path : null);
			// 视频复刻只在单主体时带上已选产品图。
			var requiredProductImagePaths = IsVideoSingle
				? ProductImagePaths.ToList() : [];
			// This early return leaves Status at the record's initial value, unlike the
			// self-directed and image branches, which set Queued before returning.
			if (skipAssetImport) return record;
			// Several images or any product image take the list overload. For example, one image
			// and no products go through the single Image.Path overload.
			if (allImagePaths.Count > 1 || requiredProductImagePaths.Count > 0)
				Services.JobStore.ImportAssets(record, allImagePaths, Video.Path,
					maxVideoSeconds: preparedVideo is not null ? 0 : Services.ActiveInputLimits.VideoMaxSeconds,
					appearanceImagePath: identityImagePath,
					productImagePaths: requiredProductImagePaths,
					timestampRepairMode: preparedVideo is not null
						? VideoTimestampRepairMode.NotRequired
						: timestampRepairMode);
			else
				Services.JobStore.ImportAssets(record, Image.Path, Video.Path,
					maxVideoSeconds: preparedVideo is not null ? 0 : Services.ActiveInputLimits.VideoMaxSeconds,
					appearanceImagePath: identityImagePath,
					productImagePaths: requiredProductImagePaths,
					timestampRepairMode: preparedVideo is not null
						? VideoTimestampRepairMode.NotRequired
						: timestampRepairMode);
			// 临时裁出的身份图若未被任务引用，导入后即删除。
			if (!string.IsNullOrWhiteSpace(repairedAppearanceIdentityImage)
				&& File.Exists(repairedAppearanceIdentityImage)
				&& !string.Equals(
					record.AppearanceImagePath,
					repairedAppearanceIdentityImage,
					StringComparison.OrdinalIgnoreCase))
			{
				// A failed delete is swallowed, so cleanup of the temporary crop never fails the
				// submission.
				try { File.Delete(repairedAppearanceIdentityImage); }
				catch { }
			}
			// The copy is hashed after import. If it differs from the prepared video's Sha256, the
			// exception carries the code "PreparedVideoChanged" and the record never reaches
			// Queued.
			if (preparedVideo is not null &&
				ReferenceVideoPreparation.Hash(record.VideoPath) != preparedVideo.Sha256)
			{
				throw new VideoStudioException(
					"任务视频副本与选入时准备的素材不同，尚未开始分析。", "PreparedVideoChanged");
			}
			// 单主体复刻：全部产品图都标为必需。
			if (record.TaskKind == JobTaskKind.VideoRecreation && IsVideoSingle
				&& record.ProductImagePaths.Count > 0)
			{
				// Marks every product index as required: three product images give [0, 1, 2].
				record.RequiredProductImageIndices = Enumerable.Range(0, record.ProductImagePaths.Count).ToList();
			}
			record.Status = JobStatus.Queued;
			record.StatusDetail = "等待执行";
			return record;
		}
		// —— 图片任务的默认标题。
		private string DefaultImageTaskTitle()
		{
			// Local month-day hour:minute, appended to a title chosen by photo type and pose
			// replication.
			var dateTime = DateTimeOffset.Now.ToString("MM-dd HH:mm");
			if (!IsPersonPhoto) return "拍照任务 " + dateTime;
			return ImageReplicatePose ? "复刻参考 " + dateTime : "拍摄 · 设计新动作 " + dateTime;
		}
		// 把图片任务的素材导入任务工作目录。
		private void ImportImageTaskAssets(JobRecord record)
		{
			// The work directory is stored on the record before ImageTaskAssets.Import runs.
			record.WorkDirectory = Services.JobStore.GetWorkDirectory(record.Id);
			ImageTaskAssets.Import(record, AllImagePaths,
				StyleReferenceImages.Select(i => i.Path).Where(p => !string.IsNullOrWhiteSpace(p)).ToList(), ProductImagePaths.ToList(),
				record.ImageIdentityPerReference ? null : UsesAppearanceImage ? AppearanceImage.Path : null,
				preparedHeadCrop: null,
				count: ImageGenerationCount,
				log: Services.Logger.Write,
				resolution: SelectedImageResolution,
				styleDisplayPaths: record.StyleReferenceDisplayPaths);
		}
		/// <summary>
		/// Copies non-blank paths into directory as prefix-1, prefix-2 and so on. Blank entries are
		/// skipped without using a number: ["a.png", "", "b.JPG"] with prefix "ref" gives ref-1.png
		/// and ref-2.jpg.
		/// </summary>
		private static List<string> CopyImages(IEnumerable<string> paths, string directory, string prefix)
		{
			var copied = new List<string>();
			var index = 0;
			foreach (var path in paths)
			{
				if (string.IsNullOrWhiteSpace(path)) continue;
				index++;
				copied.Add(CopyOne(path, directory, $"{prefix}-{index}"));
			}
			return copied;
		}
		private static string CopyOne(string source, string directory, string nameWithoutExtension)
		{
			// A source without an extension is saved as .jpg. The extension is lowercased, and an
			// existing target is overwritten.
			var extension = Path.GetExtension(source);
			if (string.IsNullOrWhiteSpace(extension)) extension = ".jpg";
			var target = Path.Combine(directory, nameWithoutExtension + extension.ToLowerInvariant());
			File.Copy(source, target, true);
			return target;
		}

		#region 对外命令

		/// <summary>提交生成。</summary>
		[RelayCommand(CanExecute = nameof(CanRunCommand), AllowConcurrentExecutions = true)]
		private async Task RunAsync()
		{
			// A single task is a person-photo or video submission with no video batch and no photo
			// batch. Only these may bypass the IsSubmitting gate below.
			var singleTask = !IsVideoBatch && !(IsImageTask && HasPhotoBatch) && (IsPersonPhoto || IsVideoTask);
			// 只有批量入口需要并发闸门；单任务提交不因 IsSubmitting 被拦下。
			if (IsSubmitting && !singleTask) return;
			// 1.2 秒内的重复触发（双击 / 回车）直接忽略，避免同一批素材被叠两轮分析与导入。
			var now = Environment.TickCount64; if (now - _lastRunTick < 1200) return; _lastRunTick = now;
			// When no handler is attached, batch submissions just return without doing anything.
			if (IsVideoBatch) { if (VideoBatchSubmitRequested is { } videoBatch) await videoBatch(); return; }
			if (IsImageTask && (HasPhotoBatch || HasReferenceBatch)) { if (PhotoBatchSubmitRequested is { } photoBatch) await photoBatch(); return; }
			// 单视频任务带多个参考视频 → 一视频一任务，走列表提交
			if (IsVideoTask && IsVideoSingle && !IsVideoBatch && !IsSelfDirectedVideo && HasMultipleReferenceVideos) { await SubmitReferenceVideoListAsync().ConfigureAwait(true); return; }
			// Stage and messages are reset before any await, so the layer shows fresh text for
			// this submission.
			IsSubmitting = true;
			SubmissionStage = "正在准备本次任务的素材…";
			SubmitError = string.Empty;
			SubmitNotice = string.Empty;
			SubmissionFeedbackViewModel? feedback = null;
			// New feedback goes to index 0, so SubmissionFeedbacks lists the newest first.
			if (EnableSubmissionFeedback)
			{
				feedback = new SubmissionFeedbackViewModel(Title);
				SubmissionFeedbacks.Insert(0, feedback);
				LatestSubmissionFeedback = feedback;
			}
			else
			{
				LatestSubmissionFeedback = null;
			}
			try
			{
				// Yielding lets the UI render the busy state before snapshotting and importing
				// start.
				await Task.Yield();
				await SubmitOnceAsync(feedback).ConfigureAwait(true);
			}
			catch (Exception exception)
			{
				// Errors go to the feedback item when one exists; otherwise they go to the
				// page-level error.
				if (feedback != null) feedback.Fail("没能开始生成：" + exception.Message);
				else Fail("没能开始生成：" + exception.Message);
				Services.Logger.Write($"提交生成失败：{exception}");
			}
			finally
			{
				// A single task leaves IsSubmitting set while any single-image submission is still
				// counted as active. The counter is read with Volatile because other code updates
				// it.
				if (!singleTask || System.Threading.Volatile.Read(ref _activeSingleImageSubmissions) == 0)
					IsSubmitting = false;
			}
		}
		#endregion
		/// <summary>
		/// A plain submit is a snapshot submission with no preset snapshot and the flag off.
		/// </summary>
		private Task SubmitOnceAsync(SubmissionFeedbackViewModel? feedback) =>
			SubmitSnapshotAsync(feedback, null, false);

		private void PublishSubmittedNotice(JobRecord record)
		{
			// Image jobs state how many images were requested; other jobs get only the title and
			// the queue notice.
			SubmitNotice = record.TaskKind == JobTaskKind.ImageGeneration
				? $"{record.Title}\n本次生成 {record.ImageGenerationCount} 张图片，已加入生成队列。无需重复提交，完成后会自动下载。"
				: record.Title + "\n已加入生成队列。无需重复提交，完成后会自动下载。";
		}
		/// <summary>是否有提交成功后的提示文本。</summary>
		public bool HasSubmitNotice => !string.IsNullOrWhiteSpace(SubmitNotice);

		// —— 提交层跟着进度 / 成功 / 失败走：通过校验就只见进度动画与「正在提交」，
		// 这一刻起要一直看到产物落地 / 报错才撤。
		private bool _submissionLayerVisible;
		/// <summary>
		/// Absolute UTC time after which ExpireSubmissionLayer may hide the layer.
		/// </summary>
		private DateTimeOffset _submissionLayerExpiresAt;

		public bool HasSubmissionLayer => _submissionLayerVisible;

		/// <summary>层内进度条：正在提交或最新反馈仍在忙时显示。</summary>
		public bool HasSubmissionLayerProgress => IsSubmitting || (LatestSubmissionFeedback?.IsBusy ?? false);

		/// <summary>
		/// Each show restarts the 8-second window from now.
		/// </summary>
		private void ShowSubmissionLayer()
		{
			_submissionLayerVisible = true;
			_submissionLayerExpiresAt = DateTimeOffset.UtcNow.AddSeconds(8);
			NotifySubmissionLayerChanged();
		}
		/// <summary>失败或需关注时常驻直到用户关；否则 8s 后自动收回。</summary>
		public void ExpireSubmissionLayer(DateTimeOffset now)
		{
			// Error or attention feedback keeps the layer open no matter how much time has passed,
			// until DismissSubmissionLayer clears it.
			if (!_submissionLayerVisible) return;
			var feedback = LatestSubmissionFeedback;
			if (feedback is { IsError: true } or { IsAttention: true }) return;
			if (now < _submissionLayerExpiresAt) return;
			_submissionLayerVisible = false;
			NotifySubmissionLayerChanged();
		}
		/// <summary>层内一句话状态：有反馈时取反馈，否则按提交阶段给出。</summary>
		public string SubmissionLayerTitle => LatestSubmissionFeedback?.StatusTitle
			?? (IsSubmitting ? "正在提交任务" : HasSubmitError ? "任务未提交" : "任务已提交");

		/// <summary>
		/// Feedback text wins. Without feedback, the stage text is shown while submitting, then the
		/// error, then the success notice.
		/// </summary>
		public string SubmissionLayerMessage => LatestSubmissionFeedback?.Message
			?? (IsSubmitting ? (string.IsNullOrWhiteSpace(SubmissionStage) ? "正在准备本次任务…" : SubmissionStage) : HasSubmitError ? SubmitError : SubmitNotice);
		public SubmissionFeedbackViewModel? LatestSubmissionFeedback
		{
			get => _latestSubmissionFeedback;
			private set
			{
				// The handler is removed from the old feedback before attaching to the new one, so
				// changes on replaced items no longer refresh the layer.
				if (ReferenceEquals(_latestSubmissionFeedback, value)) return;
				if (_latestSubmissionFeedback != null) _latestSubmissionFeedback.PropertyChanged -= OnLatestSubmissionFeedbackChanged;
				_latestSubmissionFeedback = value;
				if (value != null) value.PropertyChanged += OnLatestSubmissionFeedbackChanged;
				OnPropertyChanged(nameof(LatestSubmissionFeedback));
				NotifySubmissionLayerChanged();
			}
		}
		private void OnLatestSubmissionFeedbackChanged(object? sender, PropertyChangedEventArgs e)
		{
			// A hidden layer reopens when the latest feedback turns to error or attention. The
			// layer properties are refreshed on every change either way.
			if (!_submissionLayerVisible && sender is SubmissionFeedbackViewModel item &&
				((e.PropertyName == nameof(SubmissionFeedbackViewModel.IsError) && item.IsError)
				 || (e.PropertyName == nameof(SubmissionFeedbackViewModel.IsAttention) && item.IsAttention)))
				ShowSubmissionLayer();
			NotifySubmissionLayerChanged();
		}
		/// <summary>
		/// All four layer properties derive from shared state, so they are always raised together.
		/// </summary>
		private void NotifySubmissionLayerChanged()
		{
			OnPropertyChanged(nameof(HasSubmissionLayer));
			OnPropertyChanged(nameof(HasSubmissionLayerProgress));
			OnPropertyChanged(nameof(SubmissionLayerTitle));
			OnPropertyChanged(nameof(SubmissionLayerMessage));
		}
		/// <summary>
		/// Dismissing also clears the notice and error text, so the layer's fallback text is empty
		/// until the next submission.
		/// </summary>
		public void DismissSubmissionLayer()
		{
			_submissionLayerVisible = false;
			var feedback = LatestSubmissionFeedback;
			if (feedback != null) DismissSubmissionFeedback(feedback);
			SubmitNotice = string.Empty;
			SubmitError = string.Empty;
			NotifySubmissionLayerChanged();
		}
		/// <summary>由视图读取：是否走全局弹层反馈。
		/// false = 本页内联跟进度。默认 true。</summary>
		public bool EnableSubmissionFeedback { get; set; } = true;
	}
}
