/*
 * Builds a prompt from a reference video's analysis JSON and the final segment timeline, asks a
 * cloud text model for a timed narration script, and turns the reply into joined narration text
 * plus per-line timings. GenerateAsync picks a model route, authorizes one billed call, and sends
 * SystemPrompt and BuildUserText to the model. It voids the usage if the call throws and settles
 * it otherwise, then hands the raw reply to Parse. Parse uses ExtractJson to cut the JSON object
 * out of fenced or chatty replies, and ReadDouble to accept numeric or string timestamps. A second
 * class filters job subjects to those with an existing image that apply to a given segment.
 */
using System.Text;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Text is every kept line joined with Chinese commas and ended with a full stop. LinesJson is the
/// line array with times rounded to two decimals. TotalChars is the summed length of the kept line
/// texts. ChargedCent is the per-call price passed through unchanged.
/// </summary>
public sealed record LongVideoNarrationScriptResult(
    string Text,
    string LinesJson,
    string Rhythm,
    int TotalChars,
    int ChargedCent);

public static class LongVideoNarrationScript
{
    /// <summary>
    /// The reply shape asks for rhythm, lines and total_chars, but Parse reads only rhythm and
    /// lines and computes the character total itself.
    /// </summary>
    public const string SystemPrompt = """
你是抖音女装穿搭短视频的编导。先学习原片口播的节奏和内容方式，再为一条新成片写整条画外音文案。

原片节奏/内容特征：
- 14–18 个短句，每句 1–2.5 秒，句与句之间几乎不停，像导购在镜头前快速讲货。
- 开头 1–2 句先给人群或结论，再落到具体款式/颜色。
- 中段按画面顺序一句一个可见卖点（颜色、版型、帽子/拉链/口袋、裤型、裤脚、配饰）。
- 多用“是那种…”“非常标准的…”“可以很好地…”这类口语判断句。
- 结尾用“搭配…”“完全是…来的”收束，给穿搭场景和身份感。

硬性要求：
- 只写画面/原片事实里能看见的东西；不要编造面料成分、克重、价格、正品/防伪、显瘦十斤等不可验证表述。
- 严格按给定分段的时间顺序，不要跳段；每句 start/end 必须落在该段范围内，且覆盖整条成片。
- 每句 10–20 个汉字；总字数按目标时长约 6.5–7.2 字/秒控制（目标字数会写在用户消息里）。
- 句与句之间只用一个逗号连接，最后一句用句号；**不要在句间换行或空行**，不要输出换行符。
- 输出严格 JSON，不要 markdown 代码块：
{"rhythm":"60字以内总结","lines":[{"start":0,"end":2,"text":"..."}],"total_chars":0}
""";

    public static string BuildUserText(
        string referenceAnalysisJson,
        IReadOnlyList<LongVideoNarrationSegment> segments,
        double targetSeconds)
    {
        // When the reference has no subtitles, a placeholder instruction replaces the spoken
        // block, and the facts block is left out entirely when it is empty.
        var (spoken, facts) = ExtractReferenceFacts(referenceAnalysisJson);
        var builder = new StringBuilder();
        builder.AppendLine("【原片口播/字幕（学它的节奏和卖点顺序，不要抄词）】");
        builder.AppendLine(spoken.Length > 0 ? spoken : "（原片没有可用字幕；只按画面分段写，不要编造原片内容。）");
        if (facts.Length > 0)
        {
            builder.AppendLine();
            builder.AppendLine("【原片画面/服装事实】");
            builder.AppendLine(facts);
        }

        builder.AppendLine();
        builder.AppendLine($"【新成片最终分段（总长 {targetSeconds:0.0} 秒，按此顺序写）】");
        // Segments are listed by Index whatever their input order, with each prompt cut to 320
        // characters.
        foreach (var segment in segments.OrderBy(item => item.Index))
        {
            builder.AppendLine($"{segment.Index}. {segment.Start:0.0}-{segment.End:0.0} 秒，成片片段约 {segment.FinalSeconds:0.0} 秒，look={segment.Look}；画面/提示词：{Trim(segment.Prompt, 320)}");
        }

        // The character target is 6.7 per second. For 30 seconds it is 201, giving a range of
        // 191–216. For 10 seconds it is 67, so the lower bound is lifted to 80 and the range
        // becomes 80–82.
        var target = (int)Math.Round(targetSeconds * 6.7);
        builder.AppendLine();
        builder.AppendLine(
            $"按上面的分段写 14–18 句短口播，每句 start/end 必须落在对应分段内，覆盖 0 到目标时长；" +
            $"总字数约 {Math.Max(80, target - 10)}–{target + 15} 字（{targetSeconds:0.0} 秒 × 6.7 字/秒）。" +
            "句间只用一个逗号连接，最后一句用句号，不要换行；只写新成片能看见的事实；不要提原片的颜色/款式。");
        return builder.ToString();
    }

    public static async Task<LongVideoNarrationScriptResult> GenerateAsync(
        System.Net.Http.HttpClient http,
        CloudBillingClient billing,
        string referenceAnalysisJson,
        IReadOnlyList<LongVideoNarrationSegment> segments,
        double targetSeconds,
        string jobId,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        // Input is checked before any billing call, so bad input never authorizes a usage.
        if (segments.Count == 0)
        {
            throw new InvalidOperationException("没有可写口播的分段。");
        }
        if (targetSeconds <= 0)
        {
            throw new InvalidOperationException("成片时长无效。");
        }

        var options = await billing.GetAnalysisOptionsAsync(cancellationToken).ConfigureAwait(false);
        // The first keyed option whose model id contains the fixed substring is preferred.
        // Otherwise ResolveForUsage picks one, and that fallback is not filtered by key, which is
        // why HasApiKey is checked again below.
        var candidate = options.Options.FirstOrDefault(option =>
                            option.HasApiKey &&
                            option.ModelId.Contains("qwen3.8", StringComparison.OrdinalIgnoreCase)) ??
                        options.ResolveForUsage(isCompilation: false) ??
                        throw new InvalidOperationException("云端还没有可用的文案生成线路，请先在后台配置分析模型。");
        if (!candidate.HasApiKey)
        {
            throw new InvalidOperationException("文案生成线路没有 API Key，请先在后台配置分析模型。");
        }

        // Authorization must come first because the provider key used for the model call is taken
        // from its result.
        var authorization = await billing.AuthorizeAsync(
            new BillingAuthorizeRequest(candidate.ProviderId, candidate.ModelId, 1, jobId),
            cancellationToken).ConfigureAwait(false);
        log?.Invoke($"长视频口播文案：{candidate.ProviderId}/{candidate.ModelId}，usage={authorization.UsageId}，{authorization.PricePerCallCent} 分。");

        string raw;
        try
        {
            // Temperature defaults to 0.6. Route ExtraBody entries overwrite it, and keys compare
            // case-insensitively, so a "Temperature" entry replaces it.
            var extra = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["temperature"] = 0.6
            };
            if (candidate.ExtraBody is { Count: > 0 })
            {
                foreach (var item in candidate.ExtraBody)
                {
                    extra[item.Key] = item.Value;
                }
            }

            // JsonObject asks the model for a JSON object, and output is capped at 3000 tokens.
            var client = new VisionModelClient(http, log) { ReviewOutput = false, MaxOutputTokens = 3000 };
            raw = await client.WriteTextPromptAsync(
                new VisionModelOptions(candidate.BaseUrl, candidate.ModelId, authorization.ProviderApiKey, extra)
                {
                    JsonObject = true
                },
                SystemPrompt,
                BuildUserText(referenceAnalysisJson, segments, targetSeconds),
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None lets a cancelled job still release its usage, and the bare
            // throw keeps the original exception.
            await billing.VoidAsync(authorization.UsageId, CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        // Settlement happens before Parse, so a reply that Parse rejects is still billed.
        await billing.SettleAsync(authorization.UsageId, 1, cancellationToken).ConfigureAwait(false);
        return Parse(raw, targetSeconds, authorization.PricePerCallCent);
    }

    public static LongVideoNarrationScriptResult Parse(string raw, double targetSeconds, int chargedCent)
    {
        var json = ExtractJson(raw);
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("文案模型返回的格式异常，请重新生成。");
        }

        using (document)
        {
            var root = document.RootElement;
            // A missing or non-string rhythm becomes an empty string rather than an error.
            var rhythm = root.TryGetProperty("rhythm", out var rhythmElement) && rhythmElement.ValueKind == JsonValueKind.String
                ? rhythmElement.GetString()?.Trim() ?? ""
                : "";

            if (!root.TryGetProperty("lines", out var linesElement) || linesElement.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidOperationException("文案模型没有返回 lines，请重新生成。");
            }

            var lines = new List<LongVideoNarrationLine>();
            foreach (var item in linesElement.EnumerateArray())
            {
                // Non-object items and lines whose text is empty after trimming are skipped
                // silently.
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                var text = item.TryGetProperty("text", out var textElement) && textElement.ValueKind == JsonValueKind.String
                    ? textElement.GetString()?.Trim() ?? ""
                    : "";
                if (text.Length == 0)
                {
                    continue;
                }
                // Clamping example: start -1 and end 0 become 0 and 1.5, and with a 1.0-second
                // target the end is then cut to 1.0. A line starting at 12 with a 10-second target
                // has its end clamped first and is then dropped by the start check.
                var start = ReadDouble(item, "start");
                var end = ReadDouble(item, "end");
                if (start < 0)
                {
                    start = 0;
                }
                if (end <= start)
                {
                    end = start + 1.5;
                }
                if (end > targetSeconds)
                {
                    end = targetSeconds;
                }
                if (start >= targetSeconds)
                {
                    continue;
                }
                lines.Add(new LongVideoNarrationLine(start, end, text));
            }

            // Only an empty result after filtering is an error; partly bad replies keep their
            // usable lines.
            if (lines.Count == 0)
            {
                throw new InvalidOperationException("文案模型返回了空口播，请重新生成。");
            }

            // Lines are reordered by start time, because the joined text and LinesJson both follow
            // this order.
            lines.Sort((left, right) => left.Start.CompareTo(right.Start));
            // Trailing punctuation is stripped from each line before joining, so "A。" and "B，"
            // become "A，B。". LinesJson keeps the texts as they were.
            var joined = string.Join("，", lines.Select(line => line.Text.Trim().TrimEnd('。', '，', '；', ';', '、'))) + "。";
            var inner = JsonSerializer.Serialize(lines.Select(line => new
            {
                start = Math.Round(line.Start, 2),
                end = Math.Round(line.End, 2),
                text = line.Text
            }));
            // The count uses the untrimmed texts, including any trailing punctuation.
            var total = lines.Sum(line => line.Text.Length);
            return new LongVideoNarrationScriptResult(joined, inner, rhythm, total, chargedCent);
        }
    }

    /// <summary>
    /// A missing property, null, boolean or unparsable string yields 0. String values are parsed
    /// with the current culture.
    /// </summary>
    private static double ReadDouble(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var element))
        {
            return 0;
        }
        return element.ValueKind switch
        {
            JsonValueKind.Number when element.TryGetDouble(out var value) => value,
            JsonValueKind.String when double.TryParse(element.GetString(), out var value) => value,
            _ => 0
        };
    }

    private static string ExtractJson(string raw)
    {
        var value = raw.Trim();
        // For a fenced reply, the first line (the fence and any language tag) is dropped, along
        // with everything from the last fence onward.
        if (value.StartsWith("```", StringComparison.Ordinal))
        {
            var firstBreak = value.IndexOf('\n');
            if (firstBreak >= 0)
            {
                value = value[(firstBreak + 1)..];
            }
            var closing = value.LastIndexOf("```", StringComparison.Ordinal);
            if (closing >= 0)
            {
                value = value[..closing];
            }
        }
        // The slice runs from the first '{' to the last '}', so "Sure: {...} done" becomes
        // "{...}". A reply with no braces, or with '}' before '{', is rejected.
        var start = value.IndexOf('{');
        var end = value.LastIndexOf('}');
        if (start < 0 || end <= start)
        {
            throw new InvalidOperationException("文案模型没有返回 JSON，请重新生成。");
        }
        return value[start..(end + 1)];
    }

    private static (string Spoken, string Facts) ExtractReferenceFacts(string json)
    {
        // Blank or malformed analysis JSON yields two empty strings, so the prompt falls back to
        // its placeholder instead of failing.
        if (string.IsNullOrWhiteSpace(json))
        {
            return ("", "");
        }
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var spoken = new StringBuilder();

            if (root.TryGetProperty("reference_structure", out var structure) &&
                structure.TryGetProperty("overlays", out var overlays) &&
                overlays.ValueKind == JsonValueKind.Array)
            {
                foreach (var overlay in overlays.EnumerateArray())
                {
                    if (overlay.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    // ToString keeps non-string values as their JSON text, and each overlay
                    // becomes one "start-end text" line.
                    var text = overlay.TryGetProperty("text", out var textElement) ? textElement.ToString().Trim() : "";
                    if (text.Length == 0)
                    {
                        continue;
                    }
                    var start = ReadDouble(overlay, "start");
                    var end = ReadDouble(overlay, "end");
                    spoken.AppendLine($"{start:0.0}-{end:0.0} {text}");
                }
            }

            var facts = new StringBuilder();
            if (root.TryGetProperty("intent", out var intent) && intent.ValueKind == JsonValueKind.String)
            {
                facts.AppendLine("替换意图：" + Trim(intent.GetString() ?? "", 600));
            }
            if (root.TryGetProperty("supplied_images", out var supplied) && supplied.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in supplied.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    var image = item.TryGetProperty("image", out var imageElement) ? imageElement.ToString() : "";
                    var role = item.TryGetProperty("role", out var roleElement) ? roleElement.ToString() : "";
                    var notes = item.TryGetProperty("notes", out var notesElement) ? notesElement.ToString() : "";
                    // An image gets a line only when it has a role or notes; a bare image name is
                    // omitted.
                    if (role.Length > 0 || notes.Length > 0)
                    {
                        facts.AppendLine($"- {image} role={role} {Trim(notes, 180)}");
                    }
                }
            }
            if (root.TryGetProperty("reference_structure", out structure) &&
                structure.TryGetProperty("looks", out var looks) &&
                looks.ValueKind == JsonValueKind.Array)
            {
                foreach (var look in looks.EnumerateArray())
                {
                    if (look.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    var outfit = look.TryGetProperty("reference_outfit", out var outfitElement) ? outfitElement.ToString() : "";
                    var bags = look.TryGetProperty("bags", out var bagsElement) ? bagsElement.ToString() : "";
                    var shoes = look.TryGetProperty("shoes", out var shoesElement) ? shoesElement.ToString() : "";
                    // Looks without a reference outfit are skipped even if bags or shoes are
                    // present.
                    if (outfit.Length > 0)
                    {
                        facts.AppendLine($"- 原片 look：{Trim(outfit, 220)} 包={Trim(bags, 120)} 鞋={Trim(shoes, 120)}");
                    }
                }
            }

            return (spoken.ToString().Trim(), facts.ToString().Trim());
        }
        catch (JsonException)
        {
            return ("", "");
        }
    }

    /// <summary>
    /// Line breaks become spaces so each value stays on one prompt line. Over-long values are cut
    /// and followed by an ellipsis, so the result can be one character longer than maximum.
    /// </summary>
    private static string Trim(string value, int maximum)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }
        var normalized = value.Trim().Replace('\r', ' ').Replace('\n', ' ');
        return normalized.Length > maximum ? normalized[..maximum] + "…" : normalized;
    }
}

public static class LongVideoSubjectRouting
{
    /// <summary>
    /// A subject is kept when at least one non-blank image path passes the existence check
    /// (File.Exists unless another predicate is given). It must also either have no SegmentIndexes,
    /// meaning it applies to every segment, or list this index. Clone() results are returned rather
    /// than the input objects.
    /// </summary>
    public static IReadOnlyList<JobSubject> ActiveForSegment(
        IEnumerable<JobSubject> subjects,
        int segmentIndex,
        Func<string, bool>? imageExists = null)
    {
        imageExists ??= System.IO.File.Exists;
        return subjects
            .Where(subject => subject.ImagePaths.Any(path => !string.IsNullOrWhiteSpace(path) && imageExists(path)))
            .Where(subject => subject.SegmentIndexes.Count == 0 || subject.SegmentIndexes.Contains(segmentIndex))
            .Select(subject => subject.Clone())
            .ToList();
    }
}
