/*
 * Runs one cloud video workflow job from submission or recovery through to a local MP4, recording
 * its state on the job record. RunAsync first finishes the job from an existing output file if
 * there is one. Otherwise it checks the account owner, confirms the remote workflow still matches
 * the saved configuration, and posts produce once; every later request posts recover. Each
 * response's video, delivery and composition states become job status, progress and detail text,
 * and the persist callback runs after each change. On success DownloadAsync fetches the file into
 * the work directory, and PublishLocalFile copies it into the configured output folder.
 */
using AIVideoStudio.Core.Models;
using System.Net.Http.Json;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// The runner never saves the job itself; it calls persist after each batch of changes to the job
/// record.
/// </summary>
public sealed class VideoWorkflowTaskRunner(HttpClient http,
    AppSettings settings,
    Action persist) {
  private readonly HttpClient _http = http;
  private readonly AppSettings _settings = settings;
  private readonly Action _persist = persist;

  /// <summary>
  /// Returns true with the job once output exists or a download finishes. Otherwise it returns
  /// false, with a third value of true when the remote result is still pending and can be queried
  /// again. With waitForCompletion false it handles one response and returns; with true it polls
  /// every 20 seconds for up to 60 minutes.
  /// </summary>
  public async Task<JobExecutionOutcome> RunAsync(JobRecord job, CancellationToken token, bool waitForCompletion = false) {
    var config = job.OriginalVideoWorkflow ?? throw new InvalidOperationException("缺少原创配置。");
    // A usable output file lets the job finish with no network call. If the job is not yet marked
    // succeeded, it is published and completed from that file.
    if (JobRunner.HasUsableOutput(job)) {
      if (job.Status != JobStatus.Succeeded) {
        job.OutputVideoPath = PublishLocalFile(job, job.OutputVideoPath);
        job.Status = JobStatus.Succeeded;
        job.Progress = 100;
        job.CompletedAt ??= DateTimeOffset.Now;
        // The ??= keeps any billed value already recorded. Otherwise the bill is the quoted sum:
        // 300 video cents with null audio gives 300.
        job.BilledCent ??= config.ExpectedVideoCent + (config.ExpectedAudioCent ?? 0);
        job.CloudUsageClosed = true;
        if (job.OutputDurationSeconds is null) {
          try {
            // A probe failure or a non-positive duration leaves the duration null.
            var existingDuration = MediaProbe.Probe(job.OutputVideoPath).DurationSeconds;
            if (existingDuration > 0) job.OutputDurationSeconds = existingDuration;
          } catch { }
        }
        job.StatusDetail = "本机成片已恢复" + SaveNote(job);
        job.ErrorMessage = null;
        _persist();
      }
      return new(true, job);
    }
    // A non-blank subaccount token wins; the account token may be null, which is why later calls
    // pass login ?? "".
    var login = string.IsNullOrWhiteSpace(_settings.CloudSubaccountToken) ? _settings.CloudAccountToken : _settings.CloudSubaccountToken;
    var endpoint = Environment.GetEnvironmentVariable("AIVIDEO_CLOUD_BASE_URL") ?? _settings.CloudBaseUrl;
    var owner = CloudTokenClaims.Read(login);
    // The same token subject on another endpoint gives a different key. The key is empty when the
    // token claims can't be read.
    var currentOwner = owner is null ? "" : endpoint.TrimEnd('/') + "|" + owner.Kind + ":" + owner.Subject;
    var client = new CloudVideoWorkflowClient(_http, endpoint, login ?? "");
    var id = Uri.EscapeDataString(config.WorkflowId);
    try {
      // A job with an empty stored owner key skips this check.
      if (job.CloudOwnerKey.Length > 0 && !CloudOwnerKey.Same(job.CloudOwnerKey, currentOwner))
        throw new InvalidOperationException("请切回创建本任务的账号后继续查询。");
      // The directory is created only before submission; a resumed job just records the path.
      var outputDir = MediaOutputDirectories.ForVideoTask(string.IsNullOrWhiteSpace(_settings.OutputDirectory) ? AppPaths.DefaultOutputDirectory : _settings.OutputDirectory, job);
      if (!config.SubmissionStarted)
        Directory.CreateDirectory(outputDir);
      job.VideoOutputDirectory = outputDir;
      _persist();
      JsonElement d;
      if (!config.SubmissionStarted) {
        // Reconfirm the selected option and, for measured speech, the text and
        // voice immediately before spending credit.
        if (!string.IsNullOrEmpty(job.PreparedReferenceVideoSha256))
          ReferenceVideoPreparation.ValidateHash(job.VideoPath ?? string.Empty, job.PreparedReferenceVideoSha256!);
        var current = await client.SendAsync(HttpMethod.Get, id, null, token).ConfigureAwait(false);
        // All four values must still match the saved configuration, or the user must reconfigure
        // before any produce request is sent.
        if (!VideoWorkflowPresentation.CanGenerate(current)
            || Models.VideoWorkflowSubmission.Read(current, "revision").GetInt32() != config.Revision
            || Models.VideoWorkflowSubmission.Text(current, "selectedRecommendationId") != config.RecommendationId
            || Models.VideoWorkflowSubmission.Text(current, "prompt") != config.Prompt)
          throw new InvalidOperationException("原创方案或素材已变化，请重新配置后从主窗口生成。");
        if (config.RequiresMeasuredSpeech && !VideoWorkflowSpeech.Ready(current, config.SpeechText!, config.VoiceId!))
          throw new InvalidOperationException("口播文案或音色已变化，请重新试听测时并确认报价。");
        // For replica voices, the saved audio mode must be "original" when the workflow uses
        // original audio, and "native" otherwise.
        if (VideoWorkflowSpeech.Replica(current) && config.AudioMode != (VideoWorkflowSpeech.Original(current) ? "original" : "native"))
          throw new InvalidOperationException("声音来源已变化，请重新确认后生成。");
        // The flag is set and persisted before the POST. If the POST fails or the process stops,
        // later runs send /recover instead of another produce request.
        config.SubmissionStarted = true;
        job.RemoteTaskId = config.WorkflowId;
        job.Status = JobStatus.Uploading;
        job.StatusDetail = "正在提交已选原创方案…";
        _persist();
        d = await client.SendAsync(HttpMethod.Post, id + "/produce", new {
          revision = config.Revision,
          expectedVideoCent = config.ExpectedVideoCent,
          expectedAudioCent = config.ExpectedAudioCent,
          audioMode = config.AudioMode,
          idempotencyKey = config.WorkflowId + "-produce"
        }, token).ConfigureAwait(false);
      } else
        d = await client.SendAsync(HttpMethod.Post, id + "/recover", new { }, token).ConfigureAwait(false);
      // The deadline only matters when waitForCompletion is true.
      var deadline = DateTimeOffset.UtcNow + TimeSpan.FromMinutes(60);
      while (true) {
        var video = Models.VideoWorkflowSubmission.Read(d, "video");
        var delivery = Models.VideoWorkflowSubmission.Read(d, "delivery");
        var composition = Models.VideoWorkflowSubmission.Read(d, "composition");
        var usage = Models.VideoWorkflowSubmission.Read(video, "usageId");
        // The usage id is stored only when it is an integer-valued JSON number.
        if (usage.ValueKind == JsonValueKind.Number && usage.TryGetInt64(out var uid)) job.CloudUsageId = uid;
        if (Models.VideoWorkflowSubmission.Text(video, "taskId").Length > 0) job.RemoteTaskId = Models.VideoWorkflowSubmission.Text(video, "taskId");
        // Success needs a succeeded video and a delivery state that is either empty or succeeded.
        if (Models.VideoWorkflowSubmission.Text(video, "state") == "succeeded"
            && Models.VideoWorkflowSubmission.Text(delivery, "state") is "" or "succeeded") {
          // A succeeded composition's URL takes precedence over the raw video URL.
          var url = Models.VideoWorkflowSubmission.Text(composition, "state") == "succeeded"
              ? Models.VideoWorkflowSubmission.Text(composition, "resultUrl")
              : Models.VideoWorkflowSubmission.Text(video, "resultUrl");
          job.RemoteVideoUrl = url;
          await DownloadAsync(job, url, endpoint, login ?? "", token).ConfigureAwait(false);
          job.Status = JobStatus.Succeeded;
          job.Progress = 100;
          job.CompletedAt = DateTimeOffset.Now;
          job.StatusDetail = "原创视频已完成" + SaveNote(job);
          job.ErrorMessage = null;
          job.BilledCent = config.ExpectedVideoCent + (config.ExpectedAudioCent ?? 0);
          job.CloudUsageClosed = true;
          _persist();
          return new(true, job);
        }
        // This is a terminal failure. The message is the first non-empty value among the delivery
        // message, the video reason and the video message, then a generic text. The catch below
        // marks the job Failed.
        if (Models.VideoWorkflowSubmission.Text(d, "state") == "cancelled" || Models.VideoWorkflowSubmission.Text(video, "state") is "failed" or "blocked"
            || Models.VideoWorkflowSubmission.Text(delivery, "state") == "attention")
          throw new InvalidOperationException(!string.IsNullOrEmpty(Models.VideoWorkflowSubmission.Text(delivery, "message")) ? Models.VideoWorkflowSubmission.Text(delivery, "message") :
            !string.IsNullOrEmpty(Models.VideoWorkflowSubmission.Text(video, "reason")) ? Models.VideoWorkflowSubmission.Text(video, "reason") :
            !string.IsNullOrEmpty(Models.VideoWorkflowSubmission.Text(video, "message")) ? Models.VideoWorkflowSubmission.Text(video, "message") : "原创任务未完成，请在原任务中核对结果。");
        // The provider status tells whether the operation is still queued or
        // has advanced to running. An unknown status without progress is
        // shown as queued.
        var providerStatus = Models.VideoWorkflowSubmission.Text(video, "providerStatus");
        var progressValue = Models.VideoWorkflowSubmission.Read(video, "progress");
        var providerProgress = 0d;
        var hasProgress = progressValue.ValueKind == JsonValueKind.Number
            && progressValue.TryGetDouble(out providerProgress)
            && double.IsFinite(providerProgress)
            && providerProgress is >= 0 and <= 100;
        // TryGetDouble may have written an out-of-range or non-finite value, so it is reset to 0.
        if (!hasProgress) providerProgress = 0;
        var providerQueued = providerStatus is "queued" or "pending" or "submitted" or "waiting";
        var providerRunning = Models.VideoWorkflowSubmission.Text(video, "state") == "running"
            || providerStatus is "in_progress" or "running" or "processing" or "generating";
        // With an empty status and progress 35, the job counts as advanced and shows Running. With
        // status "queued" and progress 35, it stays Queued, although Progress still shows 35.
        var providerAdvanced = providerRunning || (!providerQueued && hasProgress && providerProgress > 0);
        var localComposing = Models.VideoWorkflowSubmission.Text(d, "state") == "composing";
        var recoveryUnknown = Models.VideoWorkflowSubmission.Text(video, "state") == "result_unknown";
        job.Status = localComposing || providerAdvanced || recoveryUnknown ? JobStatus.Running : JobStatus.Queued;
        job.Progress = providerProgress;
        job.ErrorMessage = null;
        job.StatusDetail = localComposing ? "正在合成完整原创视频…" :
            recoveryUnknown ? "查询暂不可用，正在继续查询原任务…" :
            providerAdvanced ? hasProgress ? $"原创视频生成中（{providerProgress:0.#}%）" : "原创视频生成中…" :
            providerQueued ? "原创视频正在云端排队…" : "原创视频已提交，正在查询云端状态…";
        _persist();
        // The deadline is checked after persisting, so the last status is saved before the pending
        // result returns.
        if (!waitForCompletion || DateTimeOffset.UtcNow >= deadline) return new(false, job, true);
        await Task.Delay(TimeSpan.FromSeconds(20), token).ConfigureAwait(false);
        // Later polls always use recover, never produce.
        d = await client.SendAsync(HttpMethod.Post, id + "/recover", new { }, token).ConfigureAwait(false);
      }
    } catch (Exception ex) {
      // After submission, a network error or a cancellation (which includes HttpClient timeouts)
      // leaves the remote result unknown. The job goes back to Queued so it can be queried again
      // rather than produced twice. Before submission no produce was sent, so any error fails the
      // job.
      var unknown = config.SubmissionStarted && ex is HttpRequestException or OperationCanceledException;
      job.Status = unknown ? JobStatus.Queued : JobStatus.Failed;
      job.StatusDetail = unknown ? "提交结果待核对，将继续查询原任务，不重复生成。" : "原创任务未完成";
      // A cancellation clears the error message instead of showing it.
      job.ErrorMessage = ex is OperationCanceledException ? null : ex.Message;
      _persist();
      return new(false, job, unknown);
    }
  }

  private async Task DownloadAsync(JobRecord job, string url, string endpoint, string login, CancellationToken token) {
    // Only absolute http or https URLs are accepted.
    if (!Uri.TryCreate(url, UriKind.Absolute, out var absolute) || absolute.Scheme is not ("http" or "https"))
      throw new InvalidOperationException("成片地址尚未准备好，请续查原任务。");
    var dir = job.WorkDirectory ?? throw new InvalidOperationException("任务目录尚未准备好。");
    Directory.CreateDirectory(dir);
    var output = Path.Combine(dir, "original-video.mp4");
    // The body is written to a .download file and checked before it is moved, so the final path
    // never holds a partial or non-MP4 file.
    var partial = output + ".download";
    using var request = new HttpRequestMessage(HttpMethod.Get, absolute);
    // The token is attached only when the URL has the same scheme, host and port as the endpoint
    // and a path under it. With endpoint path "/api", the prefix is "/api/", so "/apix" gets no
    // header.
    var trusted = new Uri(endpoint.TrimEnd('/') + "/");
    if (absolute.Scheme == trusted.Scheme && absolute.Authority == trusted.Authority
        && absolute.AbsolutePath.StartsWith(trusted.AbsolutePath, StringComparison.Ordinal))
      request.Headers.Authorization = new("Bearer", login);
    // ResponseHeadersRead lets the body stream to disk instead of being buffered in memory.
    using var r = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
    r.EnsureSuccessStatusCode();
    try {
      await using (var f = File.Create(partial)) await r.Content.CopyToAsync(f, token).ConfigureAwait(false);
      await using (var f = File.OpenRead(partial)) {
        var h = new byte[12];
        // The file passes if bytes 4 to 7 of its first 12 bytes spell "ftyp". Files shorter than
        // 12 bytes are rejected.
        if (f.Read(h) != 12 || System.Text.Encoding.ASCII.GetString(h, 4, 4) != "ftyp")
          throw new InvalidOperationException("下载结果不是有效MP4文件，请续查原任务。");
      }
      // Any earlier output from a previous download is overwritten.
      File.Move(partial, output, true);
      output = PublishLocalFile(job, output);
      job.OutputVideoPath = output;
      try {
        var duration = MediaProbe.Probe(output).DurationSeconds;
        job.OutputDurationSeconds = duration > 0 ? duration : null;
      } catch { job.OutputDurationSeconds = null; }
    } finally { if (File.Exists(partial)) File.Delete(partial); }
  }

  /// <summary>
  /// Copies the output into the settings output folder under the job's video file name and returns
  /// that path. The copy is skipped when both full paths match, ignoring case. On IO, access,
  /// argument or unsupported-path errors it records the message and returns the original path, so
  /// the job still points at an existing file.
  /// </summary>
  private string PublishLocalFile(JobRecord job, string output) {
    try {
      var outputDir = MediaOutputDirectories.ForVideoTask(string.IsNullOrWhiteSpace(_settings.OutputDirectory) ? AppPaths.DefaultOutputDirectory : _settings.OutputDirectory, job);
      Directory.CreateDirectory(outputDir);
      job.VideoOutputDirectory = outputDir;
      var final = Path.Combine(outputDir, MediaOutputDirectories.VideoFileName(job));
      if (!string.Equals(Path.GetFullPath(output), Path.GetFullPath(final), StringComparison.OrdinalIgnoreCase))
        File.Copy(output, final, true);
      job.VideoOutputSaveError = null;
      return final;
    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) {
      job.VideoOutputSaveError = ex.Message;
      return output;
    }
  }

  /// <summary>
  /// Appends the save-failure suffix only when a save error was recorded; otherwise it adds
  /// nothing.
  /// </summary>
  private static string SaveNote(JobRecord job) => string.IsNullOrEmpty(job.VideoOutputSaveError) ? "" : "；成片保留在工作目录，保存到设置目录失败：" + job.VideoOutputSaveError;
}
