/*
 * Sends a prompt plus images or videos, encoded as base64 data URIs, to an OpenAI-style chat
 * completions endpoint and returns the text of the first choice. The public WritePromptAsync
 * overloads all reach one method. That method either makes a single analysis call or hands
 * ModelAnalysisReview.RunAsync a producer callback, the ExecutionCheck and a round writer. Each
 * model call runs WriteOnceAsync, which builds the payload, sends it through SendAsync and reads
 * the answer with ExtractContent; SendAsync retries connection failures under a per-attempt
 * timeout. When ImageValidationLog.Current is set, check, normalizer, empty-content and truncation
 * problems are recorded there and work continues instead of throwing. LastUsage and
 * LastResponseBody are instance state reset by every WriteOnceAsync, so concurrent calls on one
 * instance overwrite each other's values.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 视觉模型调用：把素材（data URI）和提示词发给模型，拿回纯文本分析结果。
///
/// 自带独立的请求超时（<see cref="RequestTimeout"/>）：分析请求若迟迟不返回，
/// 会被收成可读的失败，而不是让整个流水线静悄悄地挂死。
/// </summary>
public sealed class VisionModelClient
{
    /// <summary>
    /// HttpClient used by every request in SendAsync; this class never disposes it, so its lifetime
    /// belongs to the caller.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Optional progress and diagnostics sink; every use is null-conditional, so passing null
    /// silences all messages without changing behaviour.
    /// </summary>
    private readonly Action<string>? _log;

    /// <summary>图片素材的缺省上限（8 MB）。</summary>
    public const long DefaultMaxImageBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Sent as max_tokens only when greater than zero. It is raised to at least 32768 for the two
    /// models matched in WriteOnceAsync. ProbeAsync never sends it and uses it only for diagnostic
    /// text.
    /// </summary>
    public int MaxOutputTokens { get; set; } = 16000;
    public long MaxImageBytes { get; set; } = DefaultMaxImageBytes;
    public long MaxVideoBytes { get; set; } = 32 * 1024 * 1024;
    /// <summary>
    /// Caps the length of the encoded data URI string. BuildDataUrlAsync also derives the raw byte
    /// limit from it. With the defaults, (20971520 − 256) / 4 × 3 = 15728448 bytes, about 15 MB, so
    /// a 20 MB video is compressed even though MaxVideoBytes is 32 MB.
    /// </summary>
    public long MaxDataUriBytes { get; set; } = 20 * 1024 * 1024;
    /// <summary>
    /// Number of extra sends after a connection failure: with 2, SendAsync tries at most three
    /// times; 0 disables retrying.
    /// </summary>
    public int ConnectRetryCount { get; set; } = 2;
    /// <summary>
    /// Wait between connection retries; the caller's cancellation token cuts it short.
    /// </summary>
    public TimeSpan ConnectRetryDelay { get; set; } = TimeSpan.FromSeconds(3);
    /// <summary>逐次尝试的超时。</summary>
    public TimeSpan? RequestTimeout { get; set; } = TimeSpan.FromMinutes(10);
    /// <summary>为 false 时只做一次分析，不走复核轮次。</summary>
    public bool ReviewOutput { get; set; } = true;

    /// <summary>
    /// The two optional review strings seed PreviousReviewResult and PreviousReviewFeedback, which
    /// take precedence over the matching options fields when non-null.
    /// </summary>
    public VisionModelClient(HttpClient http, Action<string>? log = null,
        string? previousResult = null, string? previousFeedback = null)
    {
        _http = http;
        _log = log;
        PreviousReviewResult = previousResult;
        PreviousReviewFeedback = previousFeedback;
    }

    /// <summary>最近一次成功请求的 token 消耗。</summary>
    public AnalysisTokenUsage? LastUsage { get; private set; }
    /// <summary>最近一次成功请求的原始响应体，只供明确的诊断通道读取。</summary>
    public string? LastResponseBody { get; private set; }

    /// <summary>分析服务临时性失败：可在用户主动重试时识别为有限恢复。</summary>
    public static bool IsTransientFailure(string errorCode)
        => errorCode is not null && (errorCode.Equals("AnalysisUnreachable", StringComparison.OrdinalIgnoreCase)
            || errorCode.Equals("ServiceUnavailable", StringComparison.OrdinalIgnoreCase)
            || errorCode.Equals("RateLimited", StringComparison.OrdinalIgnoreCase)
            || errorCode.Equals("UpstreamTimeout", StringComparison.OrdinalIgnoreCase)
            || errorCode.Equals("Http408", StringComparison.OrdinalIgnoreCase)
            || errorCode.Equals("Http429", StringComparison.OrdinalIgnoreCase)
            || errorCode.StartsWith("Http5", StringComparison.OrdinalIgnoreCase));

    /// <summary>对模型输出做程序校验：返回问题说明，返回 null 表示通过。</summary>
    public Func<string, string>? ExecutionCheck { get; set; }
    /// <summary>对模型输出做规范化，结果交给下游。</summary>
    public Func<string, string>? OutputNormalizer { get; set; }
    /// <summary>任务侧锁定的分析与违规记录目录；为空时沿用临时目录（兼容既有调用方）。</summary>
    public string? ReviewDirectory { get; set; }

    /// <summary>复核轮次使用的额外说明。</summary>
    public string? ReviewInstructions { get; set; }

    /// <summary>上一次评估结论与建议；为空时回退到选项里的字段（兼容既有调用方）。</summary>
    public string? PreviousReviewResult { get; set; }
    /// <summary>
    /// Same fallback rule as PreviousReviewResult: null means the options field is used.
    /// </summary>
    public string? PreviousReviewFeedback { get; set; }
    /// <summary>复核至少调用的次数。</summary>
    public int MinimumReviewCalls { get; set; } = 1;

    /// <summary>
    /// 把素材和提示词发给模型，返回纯文本正文。
    /// 开启复核时由 ModelAnalysisReview 组织分析与复核轮次；每一轮的输出都经过程序校验，
    /// 轮次的原文与反馈写入诊断目录。
    /// </summary>
    public Task<string> WritePromptAsync(VisionModelOptions options, string systemPrompt,
        string userText, IReadOnlyList<string> imagePaths,
        CancellationToken cancellationToken = default)
        => WritePromptAsync(options, systemPrompt, userText,
            imagePaths.Select(p => AnalysisMedia.Image(p, "reference image")).ToList(),
            "video_url", cancellationToken, false);

    /// <summary>
    /// 完全无媒材的文本分析。
    /// </summary>
    public Task<string> WriteTextPromptAsync(VisionModelOptions options, string systemPrompt, string userText, CancellationToken cancellationToken = default)
        => WritePromptAsync(options, systemPrompt, userText, Array.Empty<AnalysisMedia>(), cancellationToken: cancellationToken, allowEmptyMedia: true);

    /// <summary>
    /// Builds the labelled user text once and reuses it for every round. The local functions below
    /// capture options, media, the diagnostics directory and the call counter, so each invocation
    /// has its own round numbering. The reviewOutput argument overrides the ReviewOutput property
    /// for this call only.
    /// </summary>
    public Task<string> WritePromptAsync(VisionModelOptions options, string systemPrompt,
        string userText, IReadOnlyList<AnalysisMedia> media,
        string videoContentType = "video_url", CancellationToken cancellationToken = default,
        bool allowEmptyMedia = false, bool? reviewOutput = null)
    {
        // 每一条素材带上它的传输位置与角色；传输位置不是 @Image 下标。
        string labeledUser = userText
            + "\nFixed media transport order/roles (transport_position is NOT an @Image index; the label alone defines execution references):\n"
            + System.Text.Json.JsonSerializer.Serialize(media.Select((m, i) => new { transport_position = i + 1, kind = m.Kind.ToString(), name = m.Name }));
        // Without ReviewDirectory, each call gets a fresh GUID-named folder under the logs
        // directory, so two calls never mix their round files; the folder is created only when
        // something is written.
        string directory = ReviewDirectory
            ?? Path.Combine(AppPaths.RootDirectory, "logs", "model-review-" + Guid.NewGuid().ToString("N"));
        // Counts model calls across all rounds; the first call becomes round 1 and is labelled
        // analysis, later ones review.
        int callNumber = 0;
        // A present validation log forces the single pass even when review is enabled, so recorded
        // problems never trigger review rounds.
        if (!(reviewOutput ?? ReviewOutput) || ImageValidationLog.Current is not null)
            return WriteSingleAsync();
        // ModelAnalysisReview calls WriteProducerReviewerAsync for each model call and
        // WriteRoundAsync to persist each round; the previous result and feedback fall back to the
        // options fields when the properties are null.
        return ModelAnalysisReview.RunAsync(systemPrompt, labeledUser,
            WriteProducerReviewerAsync, ExecutionCheck,
            WriteRoundAsync, cancellationToken, PreviousReviewResult ?? options.PreviousReviewResult,
            PreviousReviewFeedback ?? options.PreviousReviewFeedback, ReviewInstructions,
            MinimumReviewCalls);

        // Single pass: one model call, one check, one round file, then the answer or a
        // ModelAnalysisInvalid error.
        async Task<string> WriteSingleAsync()
        {
            string answer = await WriteProducerReviewerAsync(systemPrompt, labeledUser,
                cancellationToken).ConfigureAwait(false);
            string? checkError;
            // A throwing check is absorbed only when a validation log exists and IsCheckFailure
            // accepts the exception; otherwise it propagates before any round file is written.
            try { checkError = ExecutionCheck?.Invoke(answer); }
            catch (Exception ex) when (ImageValidationLog.Current is not null && ImageValidationLog.IsCheckFailure(ex))
            {
                checkError = ex.Message;
            }
            // The round is saved before the check result is acted on, so a rejected answer stays
            // on disk next to its feedback.
            await WriteRoundAsync(1, "analysis", answer, checkError, cancellationToken).ConfigureAwait(false);
            if (checkError is not null)
            {
                // With a validation log, the failed check is recorded and the unchecked answer is
                // still returned.
                if (ImageValidationLog.Current is { } log)
                    log.Record("execution_check", checkError);
                else
                    throw new VideoStudioException("分析结果未通过程序校验：" + checkError, "ModelAnalysisInvalid");
            }
            return answer;
        }

        // Writes round-{n}-{stage}.txt and round-{n}-feedback.txt, where the feedback is "PASS"
        // when there is no error; round 1 also saves the full task and a media manifest.
        async Task WriteRoundAsync(int round, string stage, string answer, string? error, CancellationToken token)
        {
            // The denominator is 3 when review is on and 1 otherwise; the outcome text depends on
            // whether the error will be recorded or must be corrected.
            _log?.Invoke($"分析内容{stage} {round}/{(ReviewOutput ? 3 : 1)}，模型={options.Model}，结果={(error is null ? "完成" : ImageValidationLog.Current is null ? "待修正" : "问题已记录，继续执行")}");
            try
            {
                Directory.CreateDirectory(directory);
                await File.WriteAllTextAsync(Path.Combine(directory, $"round-{round}-{stage}.txt"),
                    answer, token).ConfigureAwait(false);
                await File.WriteAllTextAsync(Path.Combine(directory, $"round-{round}-feedback.txt"),
                    error ?? "PASS", token).ConfigureAwait(false);
                if (round == 1)
                {
                    await File.WriteAllTextAsync(Path.Combine(directory, "original-task.txt"),
                        systemPrompt + "\n" + labeledUser, token).ConfigureAwait(false);
                    // Enumerated lazily during serialization. Each media file is read fully and
                    // synchronously to hash it. A missing file raises FileNotFoundException, an
                    // IOException, which the catch below turns into a log line and no manifest.
                    IEnumerable<object> manifest = media.Select(m => new
                    {
                        m.Name,
                        Kind = m.Kind.ToString(),
                        Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(m.Path)))
                    });
                    await File.WriteAllTextAsync(Path.Combine(directory, "source-manifest.json"),
                        System.Text.Json.JsonSerializer.Serialize(manifest), token).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only I/O and access errors are swallowed here; a cancelled token still
                // propagates out of the round write.
                _log?.Invoke($"分析复核诊断写入失败：{ex.GetType().Name}");
            }
        }

        // The counter increment and the start log run synchronously at call time, before the
        // returned task is awaited, so round numbers follow call order.
        Task<string> WriteProducerReviewerAsync(string system, string user,
            CancellationToken token)
        {
            int attempt = Interlocked.Increment(ref callNumber);
            // GetLeftPart keeps only scheme, host, port and path, so the logged endpoint drops any
            // query string; an unparseable BaseUrl is logged as invalid while WriteOnceAsync still
            // uses it as given.
            string endpoint = Uri.TryCreate(options.BaseUrl, UriKind.Absolute, out Uri? uri)
                ? uri.GetLeftPart(UriPartial.Path) : "invalid endpoint";
            _log?.Invoke($"分析请求开始：model={options.Model} round={attempt}/{(ReviewOutput ? 3 : 1)} endpoint={endpoint} media={media.Count} diagnostics={directory}");
            return WriteOutputAsync();
            async Task<string> WriteOutputAsync()
            {
                try
                {
                    string answer = await WriteOnceAsync(options, system, user, media,
                        videoContentType, token, allowEmptyMedia).ConfigureAwait(false);
                    // The validation log receives the raw answer before any normalization.
                    ImageValidationLog.Current?.Answer(answer);
                    // 诊断不能改变用户的恢复机会：原始文件写入失败只记告警，
                    // 规范化与最终交付判断继续由真实分析结果单独决定。
                    if (!ReviewOutput && OutputNormalizer is not null)
                    {
                        // The raw answer is saved only when review is off and a normalizer will
                        // replace it, so the unnormalized text survives for diagnosis; a write
                        // failure never changes the returned result.
                        try
                        {
                            Directory.CreateDirectory(directory);
                            await File.WriteAllTextAsync(Path.Combine(directory,
                                $"round-{attempt}-model-output.txt"), answer, token).ConfigureAwait(false);
                        }
                        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
                        {
                            _log?.Invoke($"分析原文诊断写入失败：{error.GetType().Name}");
                        }
                    }
                    // A normalizer failure is absorbed only with a validation log and an accepted
                    // check failure, returning the raw answer. Any other failure reaches the outer
                    // catch, which logs it as a request failure and rethrows.
                    try { return OutputNormalizer is null ? answer : OutputNormalizer(answer); }
                    catch (Exception error) when (ImageValidationLog.Current is { } log && ImageValidationLog.IsCheckFailure(error))
                    {
                        log.Record("output_normalizer", error.Message);
                        return answer;
                    }
                }
                catch (Exception ex)
                {
                    // Combines model, attempt, stage and endpoint with
                    // AnalysisFailureDiagnostics.Describe, which is given the API key.
                    string detail = $"model={options.Model} round={attempt}/3 stage={(attempt == 1 ? "analysis" : "review")} endpoint={endpoint}\n"
                        + AnalysisFailureDiagnostics.Describe(ex, options.ApiKey);
                    _log?.Invoke("分析请求失败：" + detail);
                    try
                    {
                        Directory.CreateDirectory(directory);
                        // Uses CancellationToken.None so the exception file is still written when
                        // the failure was itself a cancellation.
                        await File.WriteAllTextAsync(Path.Combine(directory,
                            $"round-{attempt}-exception.txt"), detail, CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                    catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
                    {
                        _log?.Invoke($"分析失败诊断写入失败：{error.GetType().Name}");
                    }
                    // Rethrows the original exception with its stack, so callers see the real
                    // error, not a diagnostics wrapper.
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// One request: validate inputs, build the message parts, assemble and adjust the payload, send
    /// it (with one JSON-mode fallback), map HTTP errors to codes, then record usage and extract
    /// the answer.
    /// </summary>
    private async Task<string> WriteOnceAsync(VisionModelOptions options, string systemPrompt,
        string userText, IReadOnlyList<AnalysisMedia> media,
        string videoContentType,
        CancellationToken cancellationToken, bool allowEmptyMedia = false)
    {
        if (string.IsNullOrWhiteSpace(options.ApiKey))
            throw new VideoStudioException("还没有配置分析用的 API Key。", "MissingApiKey");

        // Cleared before sending, so a failed call never leaves the previous call's usage or body
        // looking current.
        LastUsage = null;
        LastResponseBody = null;
        // Empty media is allowed only when the caller opts in, as WriteTextPromptAsync does.
        if (media.Count == 0 && !allowEmptyMedia)
            throw new VideoStudioException("没有可分析的素材。", "NoMedia");

        // A blank value falls back to "video_url". The value is both the part type and the key
        // that holds the URL: "video" yields {type: "video", video: {url: …}}.
        string videoType = string.IsNullOrWhiteSpace(videoContentType)
            ? "video_url" : videoContentType.Trim();
        // The first part is the user text; each media part follows a text part naming its role, so
        // the model can pair each name with its media.
        var content = new List<object> { new { type = "text", text = userText } };
        foreach (AnalysisMedia item in media)
        {
            // Media are encoded one after another and held fully in memory; oversized files are
            // compressed inside BuildDataUrlAsync first.
            string dataUri = await BuildDataUrlAsync(item.Path, item.Kind, item.DurationSeconds,
                cancellationToken).ConfigureAwait(false);
            content.Add(new { type = "text", text = "The immediately following media has fixed role: " + item.Name });
            if (item.Kind == AnalysisMediaKind.Video)
                content.Add(new Dictionary<string, object?> { ["type"] = videoType, [videoType] = new { url = dataUri } });
            else content.Add(new { type = "image_url", image_url = new { url = dataUri } });
        }

        // deepseek-flash / deepseek-v4-pro 默认开启思考：这里显式关闭，
        // 并把输出上限提到至少 32768。
        bool disableReasoning = options.Model.Equals("deepseek-flash", StringComparison.OrdinalIgnoreCase)
            || options.Model.Equals("deepseek-v4-pro", StringComparison.OrdinalIgnoreCase);
        // With the default 16000, the two matched models get 32768; a configured 40000 stays 40000
        // for them.
        int completionBudget = disableReasoning ? Math.Max(MaxOutputTokens, 32768) : MaxOutputTokens;
        var payload = new Dictionary<string, object?>
        {
            ["model"] = options.Model,
            ["messages"] = new object[]
            {
                new { role = "system", content = systemPrompt },
                new { role = "user", content }
            }
        };
        // A zero or negative budget omits max_tokens, leaving the limit to the server.
        if (completionBudget > 0) payload["max_tokens"] = completionBudget;
        if (disableReasoning) payload["thinking"] = new { type = "disabled" };
        // extra_body 由使用者配置，覆盖前面的默认值。
        var toUnlock = options.ExtraBody;
        // ExtraBody entries overwrite any earlier key, including model, messages, max_tokens and
        // thinking.
        if (toUnlock is { Count: > 0 })
            foreach (var (key, value) in toUnlock) payload[key] = value;
        // This runs after ExtraBody. For models whose name starts with "qwen", it removes any
        // thinking switches ExtraBody set and applies its own.
        DisableQwenThinking(payload);
        // An explicit response_format from ExtraBody is kept; JSON mode is only added when none is
        // present.
        if (options.JsonObject && !payload.ContainsKey("response_format"))
            payload["response_format"] = new { type = "json_object" };

        // Appends the path to BaseUrl after trimming slashes, so a base ending in "/v1" or "/v1/"
        // both give ".../v1/chat/completions".
        string url = options.BaseUrl.TrimEnd('/') + "/chat/completions";
        // JsonObject 模式被个别线路拒掉时，去掉 response_format 再试一次
        var (response, body) = await SendPayloadAsync().ConfigureAwait(false);
        // Retries once without response_format when a 400 or 422 body mentions JSON mode, even if
        // ExtraBody supplied that key; the payload itself is changed, so later reads of it see the
        // removal.
        if (!response.IsSuccessStatusCode && payload.ContainsKey("response_format")
            && IsJsonModeUnsupported((int)response.StatusCode, body))
        {
            // The rejected first response is disposed before resending; the response actually kept
            // is disposed by the using block below.
            response.Dispose();
            payload.Remove("response_format");
            _log?.Invoke("分析线路不接受 JSON 模式（" + Truncate(body, 120) + "），改用普通返回并本地解析。");
            (response, body) = await SendPayloadAsync().ConfigureAwait(false);
        }

        // The body was already read into a string, so disposing the response here does not affect
        // the usage and content parsing that follows.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                int status = (int)response.StatusCode;
                // Codes feed IsTransientFailure. For example, 502 becomes "Http502", which matches
                // the Http5 prefix and counts as transient, while 401 becomes InvalidApiKey and
                // does not.
                string code = status switch
                {
                    401 or 403 => "InvalidApiKey",
                    404 => "ModelNotFound",
                    413 => "PayloadTooLarge",
                    429 => "RateLimited",
                    503 => "ServiceUnavailable",
                    524 => "UpstreamTimeout",
                    _ => $"Http{status}"
                };
                // HTTP 状态码 → 人话的对照表。body 里的真实原因照旧附在详情里 —— 对照表只负责「下一步做什么」
                throw new VideoStudioException(DescribeStatus(status) + "：" + Truncate(body, 400), code);
            }
        }

        // 诊断里报告的输出上限以实际发出的 max_tokens 为准（extra_body 可能覆盖它）。
        int configuredOutputLimit = payload.TryGetValue("max_tokens", out object? configured)
            && int.TryParse(configured?.ToString(), out int parsed) ? parsed : completionBudget;
        // Null when the body has no usage object or all three counts are zero.
        LastUsage = ParseUsage(body);
        LastResponseBody = body;

        // The reported limit follows the max_tokens actually sent: an ExtraBody max_tokens of 8192
        // reports 8192 instead of 16000. A value that does not parse as an integer falls back to
        // the computed budget.
        return ExtractContent(body, configuredOutputLimit);

        // Serializes the payload at call time, so the JSON-mode retry sends the payload without
        // response_format. The factory builds a new request for every connection attempt because a
        // sent HttpRequestMessage cannot be sent again.
        async Task<(HttpResponseMessage Response, string Body)> SendPayloadAsync()
        {
            string serialized = System.Text.Json.JsonSerializer.Serialize(payload);
            HttpResponseMessage sent = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(serialized, System.Text.Encoding.UTF8, "application/json"),
                Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", options.ApiKey) }
            }, cancellationToken).ConfigureAwait(false);
            string text = await sent.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return (sent, text);
        }
    }

    /// <summary>
    /// Returns null for invalid JSON, a missing or non-object usage, or all-zero counts; a single
    /// missing field counts as 0 through JsonInt.
    /// </summary>
    internal static AnalysisTokenUsage? ParseUsage(string body)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(body);
            System.Text.Json.JsonElement usage;
            if (!document.RootElement.TryGetProperty("usage", out usage)
                || usage.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            int prompt = JsonInt(usage, "prompt_tokens");
            int completion = JsonInt(usage, "completion_tokens");
            int total = JsonInt(usage, "total_tokens");
            return prompt == 0 && completion == 0 && total == 0
                ? null : new AnalysisTokenUsage(prompt, completion, total);
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// Matches only 400 and 422 responses whose lowercased body mentions response_format,
    /// json_object or json mode.
    /// </summary>
    private static bool IsJsonModeUnsupported(int status, string body)
    {
        if (status is not (400 or 422)) return false;
        string lower = body.ToLowerInvariant();
        return lower.Contains("response_format", StringComparison.Ordinal)
            || lower.Contains("json_object", StringComparison.Ordinal)
            || lower.Contains("json mode", StringComparison.Ordinal);
    }

    /// <summary>
    /// POST 发送方：连接类的瞬时失败按 ConnectRetryCount 重试，用户取消不重试，
    /// 逐次尝试受 RequestTimeout 限制。
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> createRequest, CancellationToken cancellationToken)
    {
        // The loop ends only by returning a response or throwing.
        for (int attempt = 0; ; attempt++)
        {
            using var request = createRequest();
            using CancellationTokenSource? requestLimit = RequestTimeout is { } limit ? new CancellationTokenSource(limit) : null;
            // Links the caller's token with the per-attempt limit; with no RequestTimeout, the
            // caller's token is used alone.
            using var linked = requestLimit is null ? null : CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, requestLimit.Token);
            CancellationToken token = linked?.Token ?? cancellationToken;
            Exception? failure;
            // Catch order matters. A fired per-attempt limit without caller cancellation becomes
            // ModelRequestTimeout and is not retried. Caller cancellation is rethrown. Connection
            // failures retry until attempt reaches ConnectRetryCount, then become
            // AnalysisUnreachable. Any other exception propagates unchanged.
            try { return await _http.SendAsync(request, token).ConfigureAwait(false); }
            catch (Exception) when (requestLimit?.IsCancellationRequested == true && !cancellationToken.IsCancellationRequested)
                { throw RequestTimedOut(request.RequestUri, RequestTimeout!.Value); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                { throw; }   // 用户中止——不是线路问题，绝不重试
            catch (Exception ex) when (IsConnectionFailure(ex) && attempt < ConnectRetryCount)
                { failure = ex; }
            catch (Exception ex) when (IsConnectionFailure(ex))
                { throw DescribeConnectionFailure(request.RequestUri, ex); }
            // The wait honours the caller's token, so cancelling between attempts throws instead
            // of retrying.
            await Task.Delay(ConnectRetryDelay, cancellationToken).ConfigureAwait(false);
            // failure is set only by the retrying catch, the only path that reaches this line;
            // attempt + 1 makes the first failure read as number 1.
            _log?.Invoke($"分析线路第 {attempt + 1} 次连接失败（{failure.Message}），{ConnectRetryDelay.TotalSeconds:F0} 秒后重试…");
        }
    }

    /// <summary>分析服务长时间不返回，收成可读的失败（不可归因于用户）。</summary>
    private static VideoStudioException RequestTimedOut(Uri? uri, TimeSpan limit)
    {
        // Only the host goes into the message, not the path or query.
        string endpoint = uri?.Host ?? "模型线路";
        return new VideoStudioException(
            $"模型线路 {limit.TotalSeconds:F0} 秒内没有响应（{endpoint}）。" +
            "可能是网络、代理/VPN 或安全软件（如 360）拦截；请检查后重试，本次尚未产生图片费用。",
            "ModelRequestTimeout");
    }

    /// <summary>判断异常链里是否有「根本没能把请求发出去」的典型征兆。</summary>
    private static bool IsConnectionFailure(Exception ex)
    {
        // A SocketException anywhere in the inner chain counts, and so does any top-level
        // HttpRequestException, whatever its cause.
        for (Exception? cur = ex; cur is not null; cur = cur.InnerException)
            if (cur is System.Net.Sockets.SocketException) return true;
        return ex is HttpRequestException;
    }

    /// <summary>
    /// 把「连不上」的真实原因讲清楚：报出本机解析到的 IP，
    /// 并识别代理客户端的 fake-ip。
    /// </summary>
    private VideoStudioException DescribeConnectionFailure(Uri? uri, Exception failure)
    {
        // Without a URI, the message shows a placeholder host and port 443.
        string host = uri?.Host ?? "(未知主机)";
        int port = uri?.Port ?? 443;
        // A synchronous DNS lookup runs at failure time; the list is empty when the lookup fails.
        List<string> resolved = ResolveHostIps(host);

        var detail = new System.Text.StringBuilder();
        detail.Append($"[诊断] 连不上分析接口主机 {host}:{port}");
        if (resolved.Count > 0) detail.Append($"（本机把它解析到 {string.Join(", ", resolved)}）");
        detail.Append('。');

        // Any resolved address in the proxy fake-ip range switches both the logged detail and the
        // user message to the proxy variant.
        bool fakeIp = resolved.Exists(IsProxyFakeIp);
        if (fakeIp)
            detail.Append($"这个地址在 198.18.0.0/15 里，是 VPN/代理客户端的 fake-ip —— 流量必须穿过代理隧道才通，隧道一断就是现在这样。把 {host} 设成直连（代理里加 DIRECT 规则）会更快也更稳。");
        else
            detail.Append("请求根本没有发出去（TCP 连接都没建立），所以与模型名、接口路径、API Key 都无关，先查网络与代理。");
        detail.Append($" 原始错误：{failure.Message}");

        // The full diagnosis goes only to the log; the thrown message stays short, and its
        // AnalysisUnreachable code counts as transient.
        _log?.Invoke(detail.ToString());
        return new VideoStudioException(
            fakeIp
                ? "连不上服务器，请求没有发出去。检测到本机在用 VPN/代理 —— 请确认它处于已连接状态，然后重试。"
                : "连不上服务器，请求没有发出去。请检查网络（或在用的 VPN/代理）后重试。",
            "AnalysisUnreachable");
    }

    private static List<string> ResolveHostIps(string host)
    {
        var ips = new List<string>();
        try
        {
            // Any lookup error is swallowed and yields an empty list, so diagnosis never throws a
            // second error.
            foreach (System.Net.IPAddress addr in System.Net.Dns.GetHostAddresses(host))
                ips.Add(addr.ToString());
        }
        catch { }
        return ips;
    }

    /// <summary>198.18.0.0/15 是 RFC 2544 的基准测试段，Clash/Mihomo 等代理客户端
    /// 把域名解析到这里作为 fake-ip。</summary>
    internal static bool IsProxyFakeIp(string ip)
    {
        if (!System.Net.IPAddress.TryParse(ip, out System.Net.IPAddress? addr)) return false;
        byte[] b = addr.GetAddressBytes();
        return b.Length == 4 && b[0] == 198 && (b[1] == 18 || b[1] == 19);
    }

    /// <summary>把 HTTP 状态码翻译成「它是什么意思」。</summary>
    private static string DescribeStatus(int status) => status switch
    {
        400 => "分析接口认为请求有问题（HTTP 400）",
        401 or 403 => $"分析接口鉴权失败（HTTP {status}）",
        404 => "分析接口找不到这个模型或地址（HTTP 404）—— 检查地址与模型名",
        413 => "请求体太大（HTTP 413）—— 换用抽帧，或换更短的视频",
        429 => "分析接口限流（HTTP 429）—— 稍后再试",
        503 => "分析服务暂时不可用（HTTP 503）—— 稍后再试",
        524 => "分析接口上游超时（HTTP 524）—— 素材太多或上游太慢，可以试试减少抽帧数",
        _ => $"分析接口返回 HTTP {status}"
    };

    /// <summary>
    /// 发一个最小请求（一句话，不带素材）验证连通与 Key。
    /// 用于「测试分析接口」—— 让端口写错这类情况在这里报出来，
    /// 而不是等做分析时才以一个看不出门道的错误出现。
    /// </summary>
    public async Task<string> ProbeAsync(VisionModelOptions options,
        CancellationToken cancellationToken = default)
    {
        // The key is checked before any network traffic, matching WriteOnceAsync.
        if (string.IsNullOrWhiteSpace(options.ApiKey))
            throw new VideoStudioException("还没有填写 API Key。", "MissingApiKey");

        // A fixed 200-token, system-less request without media; MaxOutputTokens, ExtraBody and
        // JsonObject are not applied here.
        var payload = new Dictionary<string, object?>
        {
            ["model"] = options.Model,
            ["max_tokens"] = 200,
            ["messages"] = new object[]
            {
                new { role = "user", content = "Reply with exactly the two characters: OK" }
            }
        };
        DisableQwenThinking(payload);

        string url = options.BaseUrl.TrimEnd('/') + "/chat/completions";
        string serialized = System.Text.Json.JsonSerializer.Serialize(payload);
        using HttpResponseMessage response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(serialized, System.Text.Encoding.UTF8, "application/json"),
            Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", options.ApiKey) }
        }, cancellationToken).ConfigureAwait(false);

        // Read before the status check so the server's reason can go into the error.
        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            int status = (int)response.StatusCode;
            // Unlike WriteOnceAsync, there is no 413 mapping, so that status surfaces as Http413.
            string code = status switch
            {
                401 or 403 => "InvalidApiKey",
                404 => "ModelNotFound",
                429 => "RateLimited",
                503 => "ServiceUnavailable",
                524 => "UpstreamTimeout",
                _ => $"Http{status}"
            };
            throw new VideoStudioException(
                DescribeStatus(status) + "：" + Truncate(body, 300), code);
        }
        // Uses the same extraction as analysis, so an empty or truncated reply fails the probe
        // unless a validation log is active.
        return ExtractContent(body, MaxOutputTokens);
    }

    /// <summary>
    /// 按模型关掉深度思考：qwen 系列若开着思考会先吐推理再吐答案，
    /// 最容易吃满上限、给下游解析造成故障。</summary>
    private static void DisableQwenThinking(Dictionary<string, object?> payload)
    {
        // A missing model value becomes an empty name and is left untouched.
        string model = payload.GetValueOrDefault("model")?.ToString() ?? "";
        if (!model.StartsWith("qwen", StringComparison.OrdinalIgnoreCase)) return;

        // All four thinking keys are cleared first so exactly one switch remains: reasoning_effort
        // "none" for the qwen3.8-omni prefix, enable_thinking false for other qwen names.
        payload.Remove("thinking");
        payload.Remove("thinking_budget");
        payload.Remove("enable_thinking");
        payload.Remove("reasoning_effort");
        if (model.StartsWith("qwen3.8-omni", StringComparison.OrdinalIgnoreCase))
            payload["reasoning_effort"] = "none";
        else payload["enable_thinking"] = false;
    }

    /// <summary>
    /// Passes 0, which omits the output limit from any diagnostic text.
    /// </summary>
    internal static string ExtractContent(string body) => ExtractContent(body, 0);

    /// <summary>
    /// 从响应里取出正文（choices[0].message.content）。
    /// 正文为空或被输出上限截断时抛出带诊断信息的异常；
    /// 有出图校验日志时只记录问题并继续。
    /// </summary>
    internal static string ExtractContent(string body, int maxOutputTokens)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(body);
            System.Text.Json.JsonElement root = document.RootElement;
            if (!root.TryGetProperty("choices", out System.Text.Json.JsonElement choices)
                || choices.ValueKind != System.Text.Json.JsonValueKind.Array || choices.GetArrayLength() == 0)
                throw new VideoStudioException("分析接口的响应里没有 choices：" + Truncate(body, 300), "BadAnalysisResponse");

            System.Text.Json.JsonElement choice = choices[0];
            // A missing message leaves a default element whose kind is Undefined, so the checks
            // below yield null instead of throwing.
            System.Text.Json.JsonElement message = choice.TryGetProperty("message", out var m) ? m : default;
            // Content that is absent or not a string, such as an array of parts, counts as empty.
            string? content = message.ValueKind == System.Text.Json.JsonValueKind.Object
                && message.TryGetProperty("content", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.String
                ? c.GetString() : null;

            if (string.IsNullOrWhiteSpace(content))
            {
                if (ImageValidationLog.Current is { } routeLog)
                {
                    routeLog.Record("analysis_empty", "分析模型返回了空正文，保留原任务要求继续出图。");
                    // With a validation log, empty content is recorded and an empty string is
                    // returned, never null.
                    return content ?? "";
                }
                string? reasoning = message.ValueKind == System.Text.Json.JsonValueKind.Object
                    && message.TryGetProperty("reasoning_content", out var r) && r.ValueKind == System.Text.Json.JsonValueKind.String
                    ? r.GetString() : null;
                // Reasoning without content selects the hint about output limits or unsupported
                // input instead of the generic one.
                bool thoughtOnly = !string.IsNullOrWhiteSpace(reasoning);
                var detail = new System.Text.StringBuilder();
                AppendDiagnosticDetail(detail, choices[0], reasoning, maxOutputTokens);
                string hint = thoughtOnly
                    ? "分析模型只输出了推理过程、正文为空。通常是输出上限太小或该模型不支持这种输入 —— 换一个支持视觉的模型，或调大输出上限。"
                    : "分析模型返回了空内容。请确认所选模型支持这种输入（图片或视频）。";
                throw new VideoStudioException(hint + detail, "EmptyAnalysisContent");
            }

            // finish_reason == "length" 意味着 max_tokens 截断了输出。
            if (choice.TryGetProperty("finish_reason", out var finish)
                && finish.ValueKind == System.Text.Json.JsonValueKind.String
                && string.Equals(finish.GetString(), "length", StringComparison.OrdinalIgnoreCase))
            {
                if (ImageValidationLog.Current is { } routeLog)
                {
                    routeLog.Record("analysis_truncated", "分析模型输出被截断，原文保留并继续出图。");
                    // With a validation log, truncated text is recorded and returned trimmed
                    // instead of rejected.
                    return content.Trim();
                }
                string? reasoning = message.TryGetProperty("reasoning_content", out var r) && r.ValueKind == System.Text.Json.JsonValueKind.String
                    ? r.GetString() : null;
                var detail = new System.Text.StringBuilder();
                AppendDiagnosticDetail(detail, choices[0], reasoning, maxOutputTokens);
                string hint = "分析模型的输出被上限截断，不能作为完整方案使用。";
                throw new VideoStudioException(hint + detail, "AnalysisOutputTruncated");
            }

            // Complete content is returned trimmed of surrounding whitespace.
            return content.Trim();
        }
        catch (System.Text.Json.JsonException)
        {
            // Any JSON parse error becomes BadAnalysisResponse with at most the first 300
            // characters of the body.
            throw new VideoStudioException("分析接口返回的不是 JSON：" + Truncate(body, 300), "BadAnalysisResponse");
        }
    }

    /// <summary>
    /// 空内容/截断两条失败的共用诊断：finish_reason、思考长度、输出上限与思考开头。
    /// </summary>
    private static void AppendDiagnosticDetail(System.Text.StringBuilder target, System.Text.Json.JsonElement choice, string? reasoning, int maxOutputTokens)
    {
        // Produces one line holding finish_reason, or a missing marker, plus a note when it is
        // "length", then the reasoning length, the output limit when positive, and the first 200
        // reasoning characters.
        target.Append("\n[诊断] ");
        if (choice.ValueKind == System.Text.Json.JsonValueKind.Object
            && choice.TryGetProperty("finish_reason", out System.Text.Json.JsonElement finish)
            && finish.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            string reason = finish.GetString() ?? "";
            target.Append($"finish_reason={reason}");
            if (string.Equals(reason, "length", StringComparison.OrdinalIgnoreCase))
                target.Append("（被输出上限截断了：思考 + 正文共用 max_tokens）");
        }
        else
        {
            target.Append("finish_reason=(缺失)");
        }
        target.Append($"；思考长度={reasoning?.Length ?? 0} 字符");
        // The limit is left out when it is 0, as with the single-argument ExtractContent.
        if (maxOutputTokens > 0) target.Append($"，本次输出上限={maxOutputTokens}");
        if (!string.IsNullOrWhiteSpace(reasoning))
            target.Append($"；思考开头：{Truncate(reasoning, 200)}");
    }

    // 超出上限的素材先在发送侧压小：视频走 VideoCompressor，图片走 ImageCompressor。
    private async Task<string> BuildDataUrlAsync(string path, AnalysisMediaKind kind,
        double durationSeconds, CancellationToken cancellationToken)
    {
        // A missing file fails with MediaNotFound before any size check or compression.
        if (!File.Exists(path))
            throw new VideoStudioException("找不到要分析的素材：" + path, "MediaNotFound");

        // The raw limit is the smaller of the per-kind cap and the bytes whose base64 fits in
        // MaxDataUriBytes after 256 characters of header room. With the defaults, images keep 8 MB
        // and videos drop to about 15 MB.
        long sectionLimit = kind == AnalysisMediaKind.Video ? MaxVideoBytes : MaxImageBytes;
        long limit = Math.Min(sectionLimit, Math.Max(0, (MaxDataUriBytes - 256L) / 4L * 3L));
        var info = new FileInfo(path);
        string uploadPath = path;
        byte[]? compressed = null;
        // An oversized video goes to VideoCompressor and, if it cannot fit, fails with
        // VideoTooLarge; otherwise the compressed file's path replaces the original.
        if (info.Length > limit && kind == AnalysisMediaKind.Video)
        {
            VideoCompressor.Result result = await VideoCompressor.FitForAnalysisAsync(path, limit,
                durationSeconds, _log, cancellationToken).ConfigureAwait(false);
            if (!result.Fits)
                throw new VideoStudioException(
                    $"视频太大（{info.Length / 1024.0 / 1024:F1} MB，上限 {limit / 1024.0 / 1024:F0} MB），" +
                    $"自动压缩也没能压进上限。{result.Note} " +
                    "可以改用「截图解析」，或先把视频裁短一点再试。",
                    "VideoTooLarge");
            uploadPath = result.Path;
            info = new FileInfo(uploadPath);
        }
        else if (info.Length > limit)
        {
            // 图片超出上限时，先压小再编码 —— 详见 ImageCompressor。
            cancellationToken.ThrowIfCancellationRequested();
            // An oversized image is compressed into memory; those bytes are always labelled as
            // JPEG below.
            compressed = ImageCompressor.CompressForAnalysisUpload(path, limit, _log);
            cancellationToken.ThrowIfCancellationRequested();
        }

        // The extension picks the MIME type; unknown video extensions default to MP4 and unknown
        // image extensions to JPEG.
        string ext = compressed is null ? Path.GetExtension(uploadPath).ToLowerInvariant() : ".jpg";
        string mime = kind == AnalysisMediaKind.Video
            ? ext switch { ".mov" => "video/quicktime", ".webm" => "video/webm", _ => "video/mp4" }
            : ext switch { ".png" => "image/png", ".webp" => "image/webp", ".bmp" => "image/bmp", _ => "image/jpeg" };
        byte[] bytes = compressed ?? await File.ReadAllBytesAsync(uploadPath, cancellationToken).ConfigureAwait(false);
        // Base64 grows the data by 4/3, which is why the byte limit above is derived with ×3/4.
        string dataUri = "data:" + mime + ";base64," + Convert.ToBase64String(bytes);

        // A final guard on the encoded length, checked after any compression.
        if (dataUri.Length > MaxDataUriBytes)
            throw new VideoStudioException("分析素材编码后超过上传上限，请压缩后重试。", "MediaDataUriTooLarge");

        return dataUri;
    }

    private static string Describe(AnalysisMediaKind kind) => kind == AnalysisMediaKind.Video ? "视频" : "图片";

    /// <summary>
    /// Null or empty values become the "(空)" placeholder; a 500-character body with max 300 becomes
    /// its first 300 characters plus an ellipsis.
    /// </summary>
    private static string Truncate(string value, int max)
        => string.IsNullOrEmpty(value) ? "(空)" : value.Length <= max ? value : value[..max] + "…";

    /// <summary>
    /// Returns 0 when the property is missing, not a number, or outside the int range.
    /// </summary>
    internal static int JsonInt(System.Text.Json.JsonElement element, string name)
        => element.TryGetProperty(name, out var value)
           && value.ValueKind == System.Text.Json.JsonValueKind.Number
           && value.TryGetInt32(out var number) ? number : 0;
}
