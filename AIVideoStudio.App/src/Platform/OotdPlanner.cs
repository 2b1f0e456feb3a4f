/*
 * Builds a validated outfit-and-video plan for a short clip. PlanAsync first draws one video plan
 * per look (format, scene, hook, actions, text, audio) with a seeded weighted sampler over a
 * bundled entry library and fixed per-format tables, steering away from IDs used in recent runs on
 * the same product images and duration. It then sends the reference images and a prompt to a
 * vision model over a billed route and parses the JSON reply. Each look's video_plan is
 * overwritten with the program's picks before validation; one repair reply may be requested, and
 * looks that still fail are marked skipped. Only a run that passes writes the last-recipe file and
 * appends to the history file that later runs read. Shared static state is the lazily loaded
 * library and a two-minute cache of analysis options, kept behind a lock so concurrent callers
 * share one fetch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App.Platform;

public static partial class OotdPlanner
{
    /// <summary>
    /// Purpose tag used in two places: route selection in AuthorPromptAsync prefers options
    /// carrying it, and it is sent as PlatformPurpose on every billing authorization.
    /// </summary>
    const string AuthorPurpose = "outfit-author";
    /// <summary>
    /// Only this many of the newest matching history records feed RecentCounts, so IDs from older
    /// runs stop being penalised.
    /// </summary>
    const int PlanHistoryWindow = 3;

    /// <summary>
    /// Guards _configFlight, _configValue and _configAt together. The flight is the fetch that
    /// concurrent callers share; the value and timestamp are the last successful result.
    /// </summary>
    static readonly object ConfigGate = new();
    static Task<AnalysisOptionSet>? _configFlight;
    static AnalysisOptionSet? _configValue;
    static DateTimeOffset _configAt;
    /// <summary>
    /// A cached option set is reused for two minutes after it was stored; after that the next
    /// caller starts a new fetch.
    /// </summary>
    static readonly TimeSpan ConfigTtl = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Validates the request, picks plans, calls the model, validates and repairs the reply, then
    /// persists it. Any exception thrown here leaves history and the last-recipe file untouched,
    /// because both are written only after validation passes.
    /// </summary>
    public static async Task<OotdPlanningResult> PlanAsync(
        OotdPlanningRequest request, Action<string>? log, CancellationToken cancellationToken)
    {
        // The identity path is required in every mode, including fixed-scene mode, where the
        // identity image itself is never sent to the model.
        if (request.SkuPaths.Count == 0) throw new InvalidOperationException("先添加商品图。");
        if (string.IsNullOrWhiteSpace(request.IdentityPath))
            throw new InvalidOperationException("先选择出镜人物。");
        if (request.LookCount is < 1 or > 10) throw new InvalidOperationException("生成套数必须是 1-10。");
        // First access loads and parses the embedded library. A missing resource or malformed
        // library throws here, before any model call or billing.
        var library = Library.Value;
        var catalog = library.CatalogText;
        var logLines = new List<string>();

        // Every message goes three ways: into logLines (returned in the result), to the app logger
        // with an [OOTD] prefix, and to the optional caller callback.
        void Log(string message)
        {
            logLines.Add(message);
            Services.Logger.Write("[OOTD] " + message);
            log?.Invoke(message);
        }

        // The whole history file is read, then narrowed to records whose key equals the hash of
        // these exact image contents and this duration. Novelty and recent-use penalties therefore
        // only compare against earlier runs on the same products.
        var history = LoadHistory();
        var historyKey = HistoryKey(request.SkuPaths, request.DurationSeconds);
        var historyForPick = history.Where(record => string.Equals(Text(record, "key"), historyKey, StringComparison.Ordinal)).ToList();
        // A nonzero request seed makes the picks reproducible for the same history; zero draws a
        // random positive seed. The seed is logged so it can be reused.
        var seed = request.Seed != 0 ? request.Seed : Random.Shared.Next(1, int.MaxValue);
        // May re-pick with derived seeds to raise the novelty score; the winning score comes back
        // through novelty.
        var picked = PickWithWow(
            library, request.DurationSeconds, seed, historyForPick, request.LookCount, out var novelty,
            request.FixedScene);
        // 固定场景：场景由每个 LOOK 的参考图本身决定，统一标记为 S00。
        if (request.FixedScene)
            picked = picked.Select(plan => plan with { SceneId = "S00" }).ToList();
        // The log line reports the seed, so a plan can be reproduced by passing that seed back in.
        Log($"OOTD 方案：{request.LookCount} 套 / {request.DurationSeconds}s，seed={seed}，WOW={novelty.Score}。");
        List<AnalysisMedia> media;
        // The image numbering here must match the @ImageN references that BuildUserText and
        // BuildRepairText write. In fixed-scene mode the SKU paths are the scene images, starting
        // at @Image1. Otherwise the identity photo is @Image1 and product images start at @Image2.
        if (request.FixedScene)
            media =
            [
                ..request.SkuPaths.Select((path, index) => AnalysisMedia.Image(
                    path, $"@Image{index + 1} 现有场景图（按 look-{index + 1} 对应；最终造型和背景都以它为准）")),
            ];
        else
        {
            // Identity photo is deliberately first, so product image i is labelled @Image{i+2}.
            media =
            [
                AnalysisMedia.Image(request.IdentityPath, "@Image1 身份照"),
            ];
            // With PreserveOutfit the labels tell the model each image is a finished outfit rather
            // than a bare product shot.
            for (var i = 0; i < request.SkuPaths.Count; i++)
                media.Add(AnalysisMedia.Image(
                    request.SkuPaths[i],
                    request.PreserveOutfit
                        ? $"@Image{i + 2} 最终造型参考图（整套搭配，服装/下装/鞋/包/配饰以图为准，不得重新搭配）"
                        : $"@Image{i + 2} 商品图"));
        }

        // The user text carries the picked plans, so the model writes outfits around IDs it is not
        // allowed to change.
        var userText = BuildUserText(request, picked, catalog);
        // The first model call. Its raw text is kept in raw so the repair prompt and the saved
        // recipe can quote it.
        var raw = await AuthorPromptAsync(SystemPrompt, userText, media, Log, cancellationToken).ConfigureAwait(false);
        var errors = new List<string>();
        JsonObject? recipe = null;
        // At most two validations and one repair call. Attempt 0 checks the first reply; on
        // failure a repair prompt is sent and attempt 1 checks that reply, whose errors are kept
        // without a third call. A reply that ParseObject cannot turn into a JSON object throws out
        // of PlanAsync instead of triggering a repair.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            recipe = ParseObject(raw);
            // Must run before Validate: it replaces the model's video_plan with the program's
            // picks and fills capture_look, which the S02 and capture_look checks then see.
            ApplyFixedPlans(recipe, picked);
            errors = Validate(recipe, request.LookCount, request.SkuPaths.Count, preserveOutfit: request.PreserveOutfit);
            if (errors.Count == 0) break;
            Log($"OOTD 方案校验未通过（{errors.Count} 项），自动修复：" + string.Join("；", errors.Take(6)));
            // On the second attempt the loop stops here, so errors holds the repaired reply's
            // problems for the per-look skipping below.
            if (attempt == 1) break;
            // The repair prompt quotes the previous raw JSON and the exact error list, and
            // restates the fixed plans.
            var repair = BuildRepairText(raw, errors, request.SkuPaths.Count, catalog, picked,
                request.FixedScene, preserveOutfit: request.PreserveOutfit);
            raw = await AuthorPromptAsync(SystemPrompt, repair, media, Log, cancellationToken).ConfigureAwait(false);
        }

        if (recipe == null)
            throw new InvalidOperationException("搭配方案未通过校验：" + ("没有生成有效方案"));
        // Leftover errors are sorted by look. Messages starting with "looks[n]" mark look n as
        // skipped; recipe-level messages (sku, identity_read, look count, diversity) get number 0
        // and survive, so they still fail below. Example: with LookCount 3 and errors
        // "looks[2].hook 为空" and "looks[2].bag ...", index 1 is skipped with both reasons joined,
        // and revalidation then passes if nothing else is wrong.
        if (errors.Count > 0)
        {
            // indexes holds zero-based positions in ascending order for MarkSkipped and the logs.
            // reasons is keyed by the one-based number from the message, hence reasons[index + 1]
            // below.
            var indexes = new SortedSet<int>();
            var reasons = new Dictionary<int, List<string>>();
            foreach (var error in errors)
            {
                // Returns 0 for messages without a valid look prefix, including "looks[n]" where n
                // is larger than LookCount.
                var number = LookErrorNumber(error, request.LookCount);
                if (number == 0) continue;
                indexes.Add(number - 1);
                if (!reasons.TryGetValue(number, out var values)) reasons[number] = values = [];
                values.Add(error);
            }
            // If looks is not an array, nothing can be skipped and the errors stay as they are.
            if (indexes.Count > 0 && recipe["looks"] is JsonArray looks)
            {
                foreach (var index in indexes)
                {
                    var reason = string.Join("；", reasons[index + 1]);
                    MarkSkipped(looks, index, reason);
                    Log($"OOTD LOOK {index + 1} 未通过校验，已跳过：{reason}");
                }
                // The rerun skips the marked indexes. Passing a non-empty set also turns off the
                // cross-look diversity checks, so dropping a look cannot fail on diversity.
                errors = Validate(recipe, request.LookCount, request.SkuPaths.Count, indexes,
                    request.PreserveOutfit);
            }
        }
        // Only the first four remaining messages go into the exception text.
        if (errors.Count > 0)
            throw new InvalidOperationException("搭配方案未通过校验：" + string.Join("；", errors.Take(4)));
        // 所有 look 都被跳过时直接报错，否则会构建出 0 片段的工程。
        if (recipe["looks"] is JsonArray allLooks && allLooks.Count > 0
            && allLooks.OfType<JsonObject>().All(IsSkipped))
            throw new InvalidOperationException("搭配方案未通过校验：" + "所有搭配方案都未通过");
        // Flag read from the saved recipe by code that consumes it; set only after validation
        // passes.
        if (request.FixedScene) recipe["fixed_scene"] = true;
        // Written before the history append. Both helpers swallow IOException, so a disk problem
        // does not fail a plan that has already been paid for.
        SaveLastRecipe(recipe, picked, novelty, raw);
        // The record stores the key that later runs filter on and the plans array whose format_id,
        // scene_id and hook_id RecentCounts counts.
        var record = new JsonObject
        {
            ["key"] = historyKey,
            ["duration"] = request.DurationSeconds,
            ["at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["plans"] = new JsonArray([.. picked.Select(PlanNode)]),
            ["looks"] = recipe["looks"] is JsonArray recipeLooks
                ? new JsonArray([..recipeLooks.OfType<JsonObject>().Select(look => (JsonNode)new JsonObject
                {
                    // Only persona and scene text are kept per look. Skipped looks still add an
                    // entry, with empty strings if they carry no such fields.
                    ["persona"] = Text(look, "persona"),
                    ["scene"] = Text(look, "scene"),
                })]) : new JsonArray(),
        };
        // History grows by one line per successful run and is never trimmed here; RecentCounts
        // only reads its tail.
        AppendHistory(record);
        // Counts the looks that carry skipped=true after the skipping above.
        var skipped = recipe["looks"] is JsonArray evaluated
            ? evaluated.OfType<JsonObject>().Count(IsSkipped) : 0;
        Log($"OOTD 方案完成：{request.LookCount} 套" + (skipped > 0 ? $"（{skipped} 套未通过校验，已跳过）" : "")
            + $"，本次新鲜点 新场景 {JoinOrNone(novelty.NewScenes)} / 新格式 {JoinOrNone(novelty.NewFormats)} / 新钩子 {JoinOrNone(novelty.NewHooks)}。");
        // The recipe is returned with its skipped flags in place, so callers must check IsSkipped
        // per look.
        return new OotdPlanningResult(recipe, picked, novelty, raw, logLines);
    }

    /// <summary>
    /// Display name for an ID. The lookup ignores case because ById uses OrdinalIgnoreCase; unknown
    /// IDs come back unchanged.
    /// </summary>
    public static string Describe(string id) =>
        Library.Value.ById.TryGetValue(id, out var entry) ? entry.Name : id;

    /// <summary>编排器拿来写进提示词的那一行：编号 + 名称 + 说明 + 写法。</summary>
    internal static string EntrySummary(string id)
    {
        // S00 is the fixed-scene marker that PlanAsync writes. It is not a library entry, so it
        // gets a built-in description instead of a lookup.
        if (id == "S00")
            return "S00 固定场景；说明：严格沿用本 LOOK 参考图里的现有空间（背景/墙面/陈设/光线），不换地点；"
                 + "写法：所有镜头都在同一空间完成，禁止出现海边、街道、地铁、车辆、路人等图里没有的地点/元素。";
        // Joins "Id Name", then "说明：Desc" and "写法：Prompt" with full-width semicolons, dropping the
        // parts whose text is empty. An entry with an empty Desc yields "Id Name；写法：Prompt"; an
        // unknown ID yields the ID itself.
        return Library.Value.ById.TryGetValue(id, out var entry)
            ? string.Join("；", new List<string?> { $"{entry.Id} {entry.Name}", entry.Desc.Length > 0 ? $"说明：{entry.Desc}" : null,
                entry.Prompt.Length > 0 ? $"写法：{entry.Prompt}" : null }.Where(value => value != null))
            : id;
    }

    /// <summary>条目名及其关键子串：名称按常见分隔符拆开，两个字以上的片段各算一个。</summary>
    internal static IEnumerable<string> MatchTokens(string id)
    {
        // Unknown IDs and entries with an empty name yield no tokens, so callers get nothing to
        // match against.
        if (!Library.Value.ById.TryGetValue(id, out var entry) || entry.Name.Length == 0) return [];
        // Splits on ASCII and full-width separators, brackets and dashes, trimming and dropping
        // empty pieces.
        var parts = entry.Name.Split(['/', '／', '·', '、', '，', ',', ' ', '（', '）', '(', ')', '+', '-', '—'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // One-character pieces are discarded, the full name is put first, and repeats are removed.
        // Example: a name "街拍/城市漫步" gives ["街拍/城市漫步", "街拍", "城市漫步"].
        return parts.Where(part => part.Length >= 2).Prepend(entry.Name).Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>只取某条编号对应条目的 prompt 一列。</summary>
    internal static string PromptOf(string id) =>
        Library.Value.ById.TryGetValue(id, out var entry) ? entry.Prompt : "";

    /// <summary>把一个 OOTD 方案翻译成人/模型看得懂的执行脚本。</summary>
    internal static string ResolvePlanText(OotdPlan plan)
    {
        // summary 自带「编号 + 名称」，这里只读它就够了。
        var actions = string.Join("\n", plan.Actions.Select(action => "  - " + EntrySummary(action)));
        // Text overlays are shown by name only; every other field uses the full EntrySummary.
        var overlays = string.Join("、", plan.TextOverlay.Select(Describe));
        // Fixed section order; S00 scenes get the built-in fixed-scene wording from EntrySummary.
        return $"[结构] {EntrySummary(plan.FormatId)}\n" +
               $"[场景] {EntrySummary(plan.SceneId)}\n" +
               $"[钩子] {EntrySummary(plan.HookId)}\n" +
               $"[动作]\n{actions}\n" +
               $"[文字] {overlays}\n" +
               $"[声音] {EntrySummary(plan.AudioId)}";
    }

    // ----- 基础库 --------------------------------------------------------

    sealed record OotdEntry(string Id, string Category, string Name, string Desc, string Prompt);

    /// <summary>
    /// Parsed library: entries in resource order, a case-insensitive ID index, and the catalog text
    /// given to the model.
    /// </summary>
    sealed class OotdLibrary
    {
        public required IReadOnlyList<OotdEntry> Entries { get; init; }
        public required IReadOnlyDictionary<string, OotdEntry> ById { get; init; }
        public required string CatalogText { get; init; }
        /// <summary>
        /// Scenes and Hooks build a new list on every access, in resource order. EnsureMinDistinct
        /// takes replacement candidates in this order.
        /// </summary>
        public List<string> Scenes => Entries.Where(e => e.Category == "scene").Select(e => e.Id).ToList();
        public List<string> Hooks => Entries.Where(e => e.Category == "hook").Select(e => e.Id).ToList();
    }

    /// <summary>
    /// Loaded once, on first access from any thread. With the default thread-safety mode, an
    /// exception from LoadLibrary is cached and rethrown on every later access.
    /// </summary>
    static readonly Lazy<OotdLibrary> Library = new(LoadLibrary);

    static OotdLibrary LoadLibrary()
    {
        // The embedded resource name must match ResourceName exactly; otherwise the stream is null
        // and a clear error is thrown.
        using var stream = typeof(OotdPlanner).Assembly
            .GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("OOTD 基础库未打包进客户端。");
        using var document = JsonDocument.Parse(stream);
        var entries = new List<OotdEntry>();
        // The root must have an "entries" array, or GetProperty throws. Each missing field becomes
        // an empty string.
        foreach (var item in document.RootElement.GetProperty("entries").EnumerateArray())
        {
            var id = item.TryGetProperty("id", out var idNode) ? idNode.GetString() ?? "" : "";
            var category = item.TryGetProperty("category", out var categoryNode) ? categoryNode.GetString() ?? "" : "";
            var name = item.TryGetProperty("name", out var nameNode) ? nameNode.GetString() ?? "" : "";
            var desc = item.TryGetProperty("desc", out var descNode) ? descNode.GetString() ?? "" : "";
            var prompt = item.TryGetProperty("prompt", out var promptNode) ? promptNode.GetString() ?? "" : "";
            // Entries without an ID are dropped, so they are neither looked up nor listed in the
            // catalog.
            if (id.Length > 0) entries.Add(new OotdEntry(id, category, name, desc, prompt));
        }
        (string Category, string Label)[] orderedCategories =
        [
            ("scene", "场景"), ("hook", "开场钩子"), ("action", "动作"),
            ("format", "结构/节奏"), ("text", "文字"), ("audio", "声音"),
        ];
        // The catalog lists only the six categories above, in that order, each under its label
        // with one "Id Name — Desc" line per entry. Empty groups are left out. Entries of any
        // other category stay in ById but never reach the model's catalog.
        var catalog = new StringBuilder();
        foreach (var (category, label) in orderedCategories)
        {
            var group = entries.Where(entry => entry.Category == category).ToList();
            if (group.Count == 0) continue;
            catalog.Append('[').Append(label).AppendLine("]");
            foreach (var entry in group)
                catalog.Append(entry.Id).Append(' ').Append(entry.Name).Append(" — ").AppendLine(entry.Desc);
        }
        // ToDictionary throws on duplicate IDs, and with OrdinalIgnoreCase "a01" and "A01" count
        // as duplicates. Such a library fails to load at all.
        return new OotdLibrary
        {
            Entries = entries,
            ById = entries.ToDictionary(entry => entry.Id, StringComparer.OrdinalIgnoreCase),
            CatalogText = catalog.ToString().Trim(),
        };
    }

    /// <summary>
    /// Manifest name of the embedded library JSON read by LoadLibrary.
    /// </summary>
    const string ResourceName = "AIVideoStudio.App.Ootd.ootd_library.json";

    // ----- 确定性编排 -------------------------------------------------------

    static readonly Dictionary<int, string[]> FormatTiers = new()
    {
        [10] = ["F01", "F02", "F03", "F04", "F13"],
        [15] = ["F01", "F02", "F03", "F04"],
        [30] = ["F02", "F03", "F04"],
    };

    /// <summary>加权采样的基础权重（见 PickPlans）。</summary>
    static readonly Dictionary<string, int> FormatWeights = new()
    {
        ["F01"] = 2, ["F02"] = 3, ["F03"] = 4, ["F04"] = 2, ["F05"] = 2, ["F06"] = 1,
        ["F07"] = 2, ["F08"] = 1, ["F09"] = 2, ["F10"] = 2, ["F12"] = 1, ["F13"] = 3,
    };

    /// <summary>
    /// Scene pool per format. Formats missing from this map fall back to every library scene
    /// through ScenePoolFor.
    /// </summary>
    static readonly Dictionary<string, string[]> FormatScenes = new()
    {
        ["F01"] = ["S02"],
        ["F02"] = ["S01", "S03", "S07", "S10", "S13", "S14", "S17", "S19", "S20", "S21", "S23"],
        ["F03"] = ["S10", "S11", "S12", "S13", "S14", "S07", "S15", "S17", "S19",
                    "S20", "S21", "S22", "S23"],
        ["F04"] = ["S10", "S12", "S13", "S14", "S15", "S16", "S17", "S19", "S20", "S22", "S23"],
        ["F05"] = ["S01", "S04", "S14", "S17", "S19"],
        ["F06"] = ["S01", "S04", "S07", "S14", "S17", "S19"],
        ["F07"] = ["S01", "S04", "S14", "S17"],
        ["F08"] = ["S01", "S04", "S14", "S17"],
        ["F09"] = ["S01", "S04", "S05", "S09", "S19", "S21"],
        ["F10"] = ["S01", "S04", "S05", "S10", "S14", "S17", "S20", "S21"],
        ["F12"] = ["S05", "S08", "S12", "S18", "S21"],
        // F13：固定机位一镜到底的定点 fitcheck，不用 S02。
        ["F13"] = ["S10", "S11", "S13", "S14", "S17", "S19", "S20", "S21", "S23"],
    };

    /// <summary>
    /// Hook pool per format; a format missing here falls back to every library hook in PickPlans.
    /// </summary>
    static readonly Dictionary<string, string[]> FormatHooks = new()
    {
        ["F01"] = ["H03", "H09"], ["F02"] = ["H01", "H04", "H09"],
        ["F03"] = ["H01", "H02", "H04", "H09"], ["F04"] = ["H01", "H04", "H09"],
        ["F05"] = ["H08", "H03", "H07"], ["F06"] = ["H08", "H07", "H04"],
        ["F07"] = ["H08", "H07"], ["F08"] = ["H08", "H07"],
        ["F09"] = ["H07", "H10"], ["F10"] = ["H07", "H10"], ["F12"] = ["H09", "H03", "H07"],
        ["F13"] = ["H01", "H04", "H09"],
    };

    /// <summary>
    /// One audio ID per format. A format missing here gets M02 in PickPlans.
    /// </summary>
    static readonly Dictionary<string, string> FormatAudio = new()
    {
        ["F01"] = "M02", ["F02"] = "M02", ["F03"] = "M02", ["F04"] = "M03",
        ["F05"] = "M01", ["F06"] = "M01", ["F07"] = "M01", ["F08"] = "M01",
        ["F09"] = "M01", ["F10"] = "M01", ["F12"] = "M03", ["F13"] = "M02",
    };

    /// <summary>
    /// Text overlay pool per format. PickPlans keeps the first two IDs, and a missing format gets
    /// just T03.
    /// </summary>
    static readonly Dictionary<string, string[]> FormatText = new()
    {
        ["F01"] = ["T03", "T05"], ["F02"] = ["T03", "T05"], ["F03"] = ["T03", "T05"],
        ["F04"] = ["T03", "T06"], ["F05"] = ["T02", "T03", "T04"], ["F06"] = ["T02", "T04"],
        ["F07"] = ["T02", "T07"], ["F08"] = ["T02", "T07"],
        ["F09"] = ["T01", "T06", "T07"], ["F10"] = ["T01", "T06", "T07"], ["F12"] = ["T03", "T07"],
        ["F13"] = ["T03", "T05"],
    };

    /// <summary>
    /// Action pools per format. Their order only seeds the shuffle in PickPlans, and A04 is removed
    /// there before use. EnsureHeroActions draws replacements from the hero actions in these lists.
    /// </summary>
    static readonly Dictionary<string, string[]> FormatActions = new()
    {
        ["F01"] = ["A05", "A07", "A11", "A06", "A15", "A10"],
        ["F02"] = ["A01", "A03", "A02", "A04", "A07", "A11", "A21"],
        ["F03"] = ["A01", "A03", "A02", "A04", "A07", "A08", "A10"],
        ["F04"] = ["A01", "A03", "A02", "A08", "A11", "A14", "A04", "A07", "A21"],
        ["F05"] = ["A20", "A05", "A07", "A01", "A03", "A11", "A21"],
        ["F06"] = ["A20", "A01", "A05", "A07", "A11", "A03", "A21"],
        ["F07"] = ["A20", "A03", "A05", "A07", "A01", "A11", "A21"],
        ["F08"] = ["A20", "A01", "A03", "A07", "A05", "A11", "A21"],
        ["F09"] = ["A20", "A05", "A07", "A21", "A11", "A08"],
        ["F10"] = ["A20", "A01", "A05", "A07", "A21", "A08"],
        ["F12"] = ["A12", "A11", "A07", "A01", "A05", "A08"],
        ["F13"] = ["A05", "A03", "A06", "A07", "A11", "A12", "A14", "A10"],
    };

    /// <summary>按视频时长决定每套 look 的动作数。</summary>
    static readonly Dictionary<int, int> ActionCount = new() { [10] = 5, [15] = 6, [30] = 8 };

    /// <summary>代表「新东西」的主角动作。</summary>
    static readonly HashSet<string> HeroActions = ["A07", "A08", "A10", "A13", "A15", "A17", "A19", "A21"];

    /// <summary>动作 → 肢体通道。</summary>
    static readonly Dictionary<string, string> ActionFamilies = new()
    {
        ["A01"] = "walk", ["A02"] = "walk",
        ["A03"] = "turn", ["A04"] = "lookback",
        ["A05"] = "stand", ["A06"] = "stand", ["A14"] = "stand",
        ["A09"] = "interact", ["A19"] = "interact", ["A21"] = "interact",
        ["A10"] = "adjust", ["A11"] = "adjust", ["A12"] = "adjust",
        ["A15"] = "adjust", ["A20"] = "adjust",
        ["A07"] = "prop", ["A08"] = "prop", ["A22"] = "prop",
        ["A13"] = "walk", ["A16"] = "walk", ["A17"] = "walk", ["A18"] = "walk",
    };

    /// <summary>场景 → 室内/街头/户外等氛围分类。</summary>
    static readonly Dictionary<string, string> SceneMood = new()
    {
        ["S01"] = "indoor", ["S02"] = "indoor", ["S03"] = "indoor", ["S04"] = "indoor",
        ["S05"] = "indoor", ["S06"] = "indoor", ["S07"] = "mixed", ["S08"] = "indoor",
        ["S09"] = "indoor", ["S10"] = "street", ["S11"] = "street", ["S12"] = "street",
        ["S13"] = "street", ["S14"] = "street", ["S15"] = "outdoor", ["S16"] = "street",
        ["S17"] = "indoor", ["S18"] = "outdoor", ["S19"] = "indoor", ["S20"] = "indoor",
        ["S21"] = "outdoor", ["S22"] = "indoor",
    };

    /// <summary>
    /// Actions without a family give an empty string, which PickPlans treats as having no family.
    /// </summary>
    internal static string ActionFamilyOf(string action) =>
        ActionFamilies.TryGetValue(action, out var family) ? family : "";

    /// <summary>
    /// Picks once with the given seed and stops if there is no history or the NoveltyReport score
    /// is already at least 60. Otherwise it tries up to three more seeds (seed + 7919, + 15838, +
    /// 23757). A candidate replaces the current pick only on a strictly higher score, and the
    /// search stops as soon as one reaches 60. The result is the same for the same seed and
    /// history.
    /// </summary>
    static List<OotdPlan> PickWithWow(
        OotdLibrary library, int duration, int seed, List<JsonObject> history, int lookCount, out OotdNovelty novelty,
        bool fixedScene = false)
    {
        var picked = PickPlans(library, duration, seed, history, lookCount, fixedScene); novelty = NoveltyReport(picked, history);
        // With empty history there is nothing to compare novelty against, so the first pick is
        // kept.
        if (history.Count == 0 || novelty.Score >= 60) return picked;
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            var candidate = PickPlans(library, duration, seed + attempt * 7919, history, lookCount, fixedScene);
            var candidateWow = NoveltyReport(candidate, history);
            if (candidateWow.Score > novelty.Score)
            {
                picked = candidate;
                novelty = candidateWow;
                if (candidateWow.Score >= 60) break;
            }
        }
        return picked;
    }

    /// <summary>格式允许的场景池；未配置时用全部场景。</summary>
    internal static IReadOnlyList<string> ScenePoolFor(string formatId) =>
        FormatScenes.TryGetValue(formatId, out var pool) ? pool : Library.Value.Scenes;

    /// <summary>
    /// Builds one plan per look. Format comes first and constrains the scene, hook, action, text
    /// and audio pools; after the loop, batch-wide passes enforce scene and hook variety and a
    /// distinct hero action per look.
    /// </summary>
    static List<OotdPlan> PickPlans(OotdLibrary library, int duration, int seed, IReadOnlyList<JsonObject> history, int lookCount, bool fixedScene = false)
    {
        // Only durations that are keys of FormatTiers (10, 15, 30) are accepted. ActionCount uses
        // the same keys, so its default of 5 is not reached.
        if (!FormatTiers.TryGetValue(duration, out var tier))
            throw new InvalidOperationException($"不支持的视频时长：{duration}。");
        // 固定场景：只用手机自拍类格式
        if (fixedScene)
        {
            // Fixed-scene mode narrows the tier to F02, F03 and F13. For 30 seconds that leaves
            // F02 and F03; if nothing remained, the full tier would be kept.
            var phoneTier = tier.Where(f => f is "F02" or "F03" or "F13").ToArray();
            if (phoneTier.Length > 0) tier = phoneTier;
        }
        // A single Random drives every draw in a fixed order. Changing the number or order of
        // draws shifts every later pick for the same seed.
        var random = new Random(seed);
        // Counts from the last three matching runs; each count divides that ID's weight by 1 + 3 ×
        // count in WeightedPick.
        var lastFormats = RecentCounts(history, "format_id");
        var lastScenes = RecentCounts(history, "scene_id");
        var lastHooks = RecentCounts(history, "hook_id");
        var scenes = library.Scenes;
        var hooks = library.Hooks;
        var actionCount = ActionCount.GetValueOrDefault(duration, 5);
        var plans = new List<OotdPlan>();
        // These sets span the whole batch, so later looks are pushed away from formats, scenes and
        // hooks that earlier looks already took.
        var usedFormats = new HashSet<string>();
        var usedScenes = new HashSet<string>();
        var usedHooks = new HashSet<string>();
        // 同一批 look 尽量不重复主肢体通道。
        var usedPrimaryFamilies = new HashSet<string>();
        for (var index = 0; index < lookCount; index++)
        {
            // Only the format draw uses base weights. Scenes and hooks pass an empty map, so each
            // of them starts at weight 1 before the history decay.
            var formatId = WeightedPick(random, tier, FormatWeights, lastFormats, usedFormats);
            // 格式决定场景池和钩子池。
            var sceneCandidates = ScenePoolFor(formatId);
            var sceneId = WeightedPick(random, sceneCandidates, new Dictionary<string, int>(), lastScenes, usedScenes);
            // Formats without a hook pool draw from all library hooks.
            var hookPool = FormatHooks.GetValueOrDefault(formatId) ?? hooks.ToArray();
            var hookId = WeightedPick(random, hookPool, new Dictionary<string, int>(), lastHooks, usedHooks);
            // A04 is removed from the primary pool. No fallback or hero list contains it either,
            // so generated plans never include A04.
            var primaryActions = (FormatActions.GetValueOrDefault(formatId) ?? [])
                .Where(action => action != "A04").ToList();
            // Shuffling first makes both the family choice and the action order below vary with
            // the seed.
            Shuffle(random, primaryActions);
            // Distinct families in shuffled order; actions with no family mapping contribute none.
            var primaryPool = primaryActions.Select(ActionFamilyOf)
                .Where(family => family.Length > 0).Distinct().ToList();
            // Prefers a family no earlier look used as its primary, in random order. If every
            // family is taken, any family is used; if none is mapped, the result is empty.
            var primaryFamily = primaryPool.Where(family => !usedPrimaryFamilies.Contains(family))
                .OrderBy(_ => random.Next()).FirstOrDefault()
                ?? primaryPool.OrderBy(_ => random.Next()).FirstOrDefault() ?? "";
            if (primaryFamily.Length > 0) usedPrimaryFamilies.Add(primaryFamily);
            // Stable reorder: the chosen family's actions come first, in shuffled order, followed
            // by the rest, so truncation to actionCount keeps the primary family.
            primaryActions = primaryActions.Where(action => ActionFamilyOf(action) == primaryFamily)
                .Concat(primaryActions.Where(action => ActionFamilyOf(action) != primaryFamily))
                .Distinct().ToList();
            var actions = new List<string>();
            // Takes unique actions in that order until actionCount is reached.
            foreach (var action in primaryActions)
            {
                if (!actions.Contains(action)) actions.Add(action);
                if (actions.Count >= actionCount) break;
            }
            // 只有一个肢体通道时，补一个不同肢体通道的动作。
            if (actions.Select(ActionFamilyOf).Distinct().Count(f => f.Length > 0) < 2)
            {
                foreach (var hero in new[] { "A11", "A07", "A01", "A05", "A21" })
                {
                    var heroFamily = ActionFamilyOf(hero);
                    if (heroFamily.Length > 0 && actions.All(action => ActionFamilyOf(action) != heroFamily))
                    {
                        if (actions.Count >= actionCount) actions[^1] = hero;
                        else actions.Add(hero);
                        break;
                    }
                }
            }
            // 动作不足 4 个时补足。
            if (actions.Count < 4)
                foreach (var fallback in new[] { "A01", "A03", "A05", "A07" })
                {
                    // Pads short lists to four actions from A01, A03, A05, A07, in that order,
                    // skipping any already present.
                    if (!actions.Contains(fallback)) actions.Add(fallback);
                    if (actions.Count >= 4) break;
                }
            // Formats without a text pool get T03 alone.
            var textPool = FormatText.GetValueOrDefault(formatId) ?? ["T03"];
            // Actions are cut back to actionCount after the padding, so for every supported
            // duration each plan keeps between four and actionCount actions.
            plans.Add(new OotdPlan(formatId, sceneId, hookId,
                actions.Take(actionCount).ToList(),
                textPool.Take(2).ToList(),
                FormatAudio.GetValueOrDefault(formatId, "M02")));
            // Recorded only after the plan is built, so the next look's WeightedPick sees this
            // look's choices.
            usedFormats.Add(formatId);
            usedScenes.Add(sceneId);
            usedHooks.Add(hookId);
        }

        // 多样性下限：场景/钩子至少 min(3, N) 种
        EnsureMinDistinct(plans, "scene", scenes);
        // Both variety passes take replacements from the whole library list in resource order, not
        // from the format's pool. A replaced scene or hook can therefore lie outside what the
        // format allows.
        EnsureMinDistinct(plans, "hook", hooks);
        // 最后确保每套都带主角动作。
        EnsureHeroActions(plans, random);
        // The batch size equals lookCount; BuildUserText and ApplyFixedPlans rely on plan i
        // belonging to look-(i+1).
        return plans;
    }

    /// <summary>带近期出现次数衰减的加权采样；本批已用过的候选权重再乘 0.15。</summary>
    static string WeightedPick(Random random, IReadOnlyList<string> candidates,
        IReadOnlyDictionary<string, int> baseWeights, IReadOnlyDictionary<string, int> recent, HashSet<string> used)
    {
        // Candidates already used in this batch are removed unless that empties the pool. The 0.15
        // factor below therefore only applies when every candidate has been used. An empty
        // candidate list leaves pool empty, and pool[^1] then throws.
        var pool = candidates.Where(item => !used.Contains(item)).ToList();
        if (pool.Count == 0) pool = candidates.ToList();
        var weights = pool.Select(item =>
        {
            // Example: base weight 3 with two recent uses gives 3 / (1 + 6) ≈ 0.43. If the item is
            // also used in this batch, ×0.15 gives ≈ 0.064. The floor of 0.01 keeps every item
            // drawable.
            var weight = (double)baseWeights.GetValueOrDefault(item, 1);
            weight /= 1 + 3 * recent.GetValueOrDefault(item, 0);
            if (used.Contains(item)) weight *= 0.15;
            return Math.Max(weight, 0.01);
        }).ToList();
        // Roulette draw over the cumulative weights. With weights [2, 3, 4] the total is 9; a draw
        // of 5.5 passes 2 and 5 and stops at 9, picking the third. The trailing return covers
        // rounding past the last bucket.
        var total = weights.Sum();
        var draw = random.NextDouble() * total;
        var cumulative = 0.0;
        for (var index = 0; index < pool.Count; index++)
        {
            cumulative += weights[index];
            if (draw <= cumulative) return pool[index];
        }
        return pool[^1];
    }

    /// <summary>
    /// Raises the number of distinct scene or hook values to min(3, plan count) by replacing
    /// repeated values with library values not yet present. Candidates are taken in library order,
    /// so this pass is deterministic.
    /// </summary>
    static void EnsureMinDistinct(List<OotdPlan> plans, string field, IReadOnlyList<string> allCandidates)
    {
        string Value(OotdPlan plan) => field == "scene" ? plan.SceneId : plan.HookId;
        var required = Math.Min(3, plans.Count);
        var current = plans.Select(Value).ToList();
        // Already varied enough; plans are left untouched.
        if (current.Distinct().Count() >= required) return;
        var used = current.ToHashSet();
        var index = 0;
        // Example: scenes [S10, S10, S10], required 3. Index 0 sees three copies and gets the
        // first unused library scene; index 1 now sees two copies and is replaced too; the used
        // count reaches 3 and the loop stops, keeping the last S10.
        while (index < plans.Count && used.Count < required)
        {
            var repeated = current.Count(value => value == Value(plans[index]));
            if (repeated > 1)
            {
                // 必须挑一个未出现过的候选，否则替换补不上差值。
                var candidate = allCandidates.FirstOrDefault(value => !used.Contains(value));
                // When the library has no unused value left, this plan keeps its repeat and the
                // loop moves on.
                if (candidate != null)
                {
                    plans[index] = field == "scene"
                        ? plans[index] with { SceneId = candidate }
                        : plans[index] with { HookId = candidate };
                    // current is updated in place so the repeat counts for later plans reflect the
                    // replacement.
                    current[index] = candidate;
                    used.Add(candidate);
                }
            }
            index++;
        }
    }

    /// <summary>
    /// Makes each plan hold a hero action that no earlier plan has already claimed. A plan whose
    /// first hero action is new keeps it as-is. Otherwise a random hero action from the format's
    /// list, unused in the batch and absent from the plan, replaces the duplicate hero in place or
    /// the last action if the plan had none.
    /// </summary>
    static void EnsureHeroActions(List<OotdPlan> plans, Random random)
    {
        var used = new HashSet<string>();
        for (var index = 0; index < plans.Count; index++)
        {
            var plan = plans[index];
            var actions = plan.Actions.ToList();
            var available = (FormatActions.GetValueOrDefault(plan.FormatId) ?? [])
                .Where(HeroActions.Contains).ToList();
            var hero = actions.FirstOrDefault(HeroActions.Contains);
            // used.Add both tests and claims the hero, so the first plan with a given hero keeps
            // it and later plans must swap.
            if (hero == null || !used.Add(hero))
            {
                var candidates = available.Where(action => !used.Contains(action) && !actions.Contains(action)).ToList();
                if (candidates.Count > 0)
                {
                    var replacement = candidates[random.Next(candidates.Count)];
                    // The duplicate is swapped in place, so the action count and the positions of
                    // the other actions stay the same.
                    if (hero != null) actions[actions.IndexOf(hero)] = replacement;
                    else if (actions.Count > 0) actions[^1] = replacement;
                    used.Add(replacement);
                }
                // 没有可替换的主角动作时保留原动作。
                else if (hero != null) used.Add(hero);
                // Plans are only rewritten on this branch; plans whose hero was already unique are
                // left as they are.
                plans[index] = plan with { Actions = actions };
            }
        }
    }

    /// <summary>
    /// Distinct non-empty values of one plan field across a history record; a null record or one
    /// without a plans array gives an empty set.
    /// </summary>
    static HashSet<string> PlanIds(JsonObject record, string field)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        if (record?["plans"] is not JsonArray plans) return result;
        foreach (var plan in plans.OfType<JsonObject>())
        {
            var value = Text(plan, field);
            if (value.Length > 0) result.Add(value);
        }
        return result;
    }

    /// <summary>
    /// Counts how often each value of a plan field appears across the last PlanHistoryWindow
    /// records. History is in file order, so these are the most recently appended runs. Example:
    /// with five records, Skip(2) keeps the last three.
    /// </summary>
    static Dictionary<string, int> RecentCounts(IReadOnlyList<JsonObject> history, string field)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var record in history.Skip(Math.Max(0, history.Count - PlanHistoryWindow)))
        {
            if (record["plans"] is not JsonArray plans) continue;
            foreach (var plan in plans.OfType<JsonObject>())
            {
                var value = Text(plan, field);
                if (value.Length > 0) counts[value] = counts.GetValueOrDefault(value) + 1;
            }
        }
        return counts;
    }

    /// <summary>
    /// Fisher–Yates shuffle in place, using the shared seeded Random so the result is reproducible.
    /// </summary>
    static void Shuffle<T>(Random random, IList<T> list)
    {
        for (var index = list.Count - 1; index > 0; index--)
        {
            var swap = random.Next(index + 1);
            (list[index], list[swap]) = (list[swap], list[index]);
        }
    }

    // ----- 历史记录 ---------------------------------------------------------

    static string HistoryPath => Path.Combine(AppPaths.RootDirectory, "ootd", "history.jsonl");
    /// <summary>
    /// Overwritten on each successful run, whereas the history file next to it is appended one JSON
    /// line per run.
    /// </summary>
    static string LastRecipePath => Path.Combine(AppPaths.RootDirectory, "ootd", "last-recipe.json");

    /// <summary>SKU 图片内容 + 时长的稳定哈希。</summary>
    static string HistoryKey(IReadOnlyList<string> paths, int duration)
    {
        // Paths are sorted case-insensitively, so picking the same images in another order gives
        // the same key. File contents are hashed rather than paths, so renamed copies match; an
        // unreadable file (IOException) falls back to hashing its path text. Other exceptions,
        // such as UnauthorizedAccessException, propagate out of PlanAsync.
        using var hash = SHA256.Create();
        foreach (var path in paths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var bytes = File.ReadAllBytes(path);
                hash.TransformBlock(bytes, 0, bytes.Length, null, 0);
            }
            catch (IOException)
            {
                var pathBytes = Encoding.UTF8.GetBytes(path);
                hash.TransformBlock(pathBytes, 0, pathBytes.Length, null, 0);
            }
            // A newline after each item keeps two files from hashing the same as their
            // concatenated bytes.
            var separator = Encoding.UTF8.GetBytes("\n");
            hash.TransformBlock(separator, 0, separator.Length, null, 0);
        }
        // Duration is hashed last, so the same images planned at 10 and 15 seconds keep separate
        // histories.
        var durationBytes = Encoding.UTF8.GetBytes(duration.ToString(CultureInfo.InvariantCulture));
        hash.TransformFinalBlock(durationBytes, 0, durationBytes.Length);
        // The first 20 hex characters (80 bits of the SHA-256 digest), lowercased.
        return Convert.ToHexString(hash.Hash!)[..20].ToLowerInvariant();
    }

    /// <summary>
    /// Reads history leniently. A missing file gives an empty list; blank lines, unparsable lines
    /// and non-object JSON are skipped; an IOException mid-read returns whatever was parsed so far.
    /// </summary>
    static List<JsonObject> LoadHistory()
    {
        var result = new List<JsonObject>();
        try
        {
            if (!File.Exists(HistoryPath)) return result;
            foreach (var line in File.ReadLines(HistoryPath))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try { if (JsonNode.Parse(line) is JsonObject record) result.Add(record); }
                catch (JsonException) { }
            }
        }
        catch (IOException) { }
        return result;
    }

    /// <summary>
    /// Creates the folder on first use. ToJsonString writes unindented JSON, which keeps each
    /// record on one line as LoadHistory expects. IO failures are ignored so planning still
    /// succeeds.
    /// </summary>
    static void AppendHistory(JsonObject record)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath)!);
            File.AppendAllText(HistoryPath, record.ToJsonString() + Environment.NewLine, Encoding.UTF8);
        }
        catch (IOException) { }
    }

    /// <summary>
    /// Snapshot of the last successful run for inspection. The recipe is deep-cloned because a
    /// JsonNode can belong to only one parent; attaching the original would bind the recipe
    /// returned to the caller to this object.
    /// </summary>
    static void SaveLastRecipe(JsonObject recipe, IReadOnlyList<OotdPlan> plans, OotdNovelty novelty, string raw)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LastRecipePath)!);
            var node = new JsonObject
            {
                ["recipe"] = recipe.DeepClone(),
                ["plans"] = new JsonArray([.. plans.Select(PlanNode)]),
                ["novelty"] = JsonSerializer.SerializeToNode(novelty),
                ["raw"] = raw,
                ["savedAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            };
            // Indented for readability; IO failures are ignored like the history append.
            File.WriteAllText(LastRecipePath, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        }
        catch (IOException) { }
    }

    // ----- 与 LLM 分析节点共用的模型链路 ------------------------------------

    const string SystemPrompt =
        "你是一名资深女装造型师，同时负责电商短视频的视觉策划。\n" +
        "你的任务：看清一个真实 SKU（商品图 1-2 张）和一张真人身份照，设计 N 套可以直接上身拍摄的搭配（N 由用户消息指定，默认 5），并给出每套的拍摄方向。\n" +
        "\n" +
        "硬规则（必须全部遵守）：\n" +
        "1. SKU 是唯一不可变项，也是整套搭配的视觉主角。不得改变它的颜色、图案（条纹/格纹/印花的宽度与顺序）、领口、纽扣/拉链、袖口、下摆、材质、版型。其他单品只能陪衬，不能抢戏。\n" +
        "2. N 套必须来自 N 个不同的人格/场合（例如通勤、法式休闲、秋冬叠穿、甜酷混搭、周末休闲）；N=1 时也要给出一个明确人格，不能套模板。\n" +
        "3. 多样性按 N 缩放：N≥4 时至少 4 种不同下装、4 种不同鞋；N=2-3 时每套下装/鞋必须不同；比例/场合至少 min(3,N) 种；不能全是黑裤子或同一双鞋。\n" +
        "4. 每套全身颜色不超过 3 个（主色 + 辅色 + 中性色）；图案只能有一个主角（SKU 本身）；其他单品必须纯色。\n" +
        "5. 每套至少有一个材质对比（软/硬、哑光/光泽、厚/薄），不能全身软塌或全身亮面。\n" +
        "6. 鞋包量感要平衡（宽裤配厚底/尖头，短裙配长袜/乐福，长裙配细带/短靴）；配饰不超过 2 件。\n" +
        "7. 必须根据身份照调整：能看出体型就按体型（梨形遮胯、苹果形收腰、直筒/沙漏顺势）；只能看到头肩时，按脸型/肤色/发型判断气质和显气色颜色，不要臆造身高或身材。肤色分冷/暖/中性，选不显黄不显脏的颜色。\n" +
        "8. 不要给 SKU 编造商品图里看不到的细节；看不清就写\"按商品图\"。\n" +
        "8b. `brand_marks` 必须如实记录商品图上可见的 logo/字母/徽章（位置/颜色/大小）；没有就写 `none`；不得编造，也不要把搭配用的非 SKU 配件写成带品牌。\n" +
        "9. `why` 必须解释这套为什么成立（比例/颜色/材质/场合），不能写空话。\n" +
        "10. `hook` 是短视频前 3 秒的中文钩子，必须有冲突、反差、问题或视觉符号，不能写\"好看/高级/氛围感\"这类空话。\n" +
        "11. `risk` 写这套最容易翻车的点（例如阔腿裤盖住下摆、长外套压身高、浅色下装透），拍摄和验收要盯。\n" +
        "12. `sku_visibility` 列出这套里必须露出的 SKU 结构（例如领口、条纹、袖口、下摆、拉链），不能只写\"整件\"。\n" +
        "13. N 套的人格/场合由你根据 SKU 材质、身份照气质和基础库热度**自动设计**；用户不输入风格，不要要求用户先选。\n" +
        "14. 每套必须给 `video_plan`，只能从用户消息里的基础库目录选 ID：N 套至少 min(3,N) 种不同 format/scene/hook；actions 至少 4 个，且必须符合品类（下装/鞋至少一个走路/台阶，包至少一个提包，外套至少一个侧/背）。**一条视频只出 1 套 look，format_id 只能选 F01/F02/F03/F04/F13（F13 是 10 秒固定机位一镜到底的定点 fitcheck，只在 10 秒档可用）；F05-F12 是多套/清单/变装格式，禁止选。**\n" +
        "15. 每套必须写 `trend_anchor`（2026 潮流锚点），只能从下面选 1 个；N≥2 时至少 min(3,N) 种不同锚点：\n" +
        "【2026 潮流锚点与公式】\n" +
        "- Y2K甜酷：短款/收腰上衣 + 低腰百褶短裙/皮短裤 + 堆堆袜或腿套 + 厚底玛丽珍/机车靴 + 银色腋下包/黑框眼镜。\n" +
        "- Wrong Shoe Theory 错鞋：柔美或正式下装（缎面长裙、蕾丝半裙、西装阔腿裤）+ 风格相反的鞋（复古跑鞋、老爹鞋、厚底乐福）；颜色克制，鞋与包/腰带呼应。\n" +
        "- Sporty Chic 运动混搭：卫衣 + 尼龙降落伞裤/工装伞裙 + 复古跑鞋（银/灰）+ 棒球帽 + 大耳环；上宽下宽但下装要有筋骨。\n" +
        "- 可露丽：巧克力棕/摩卡为主 + 雾霾蓝或奶油黄点缀；棕外套/半裙 + 蓝衬衫 + 棕靴/乐福。\n" +
        "- 巴恩风 Barnfit：谷仓夹克/工装元素 + 高腰阔腿裤或短裙+长靴 + 乐福/骑士靴；粗粝面料。\n" +
        "- 高智感 Clean Fit：结构感西装/阔腿裤 + 连帽卫衣叠穿 + 尖头靴/乐福 + 黑框眼镜 + 结构包；低饱和。\n" +
        "- 芭蕾风 Balletcore：百褶迷你裙/缎面半裙 + 芭蕾平底/玛丽珍 + 堆堆袜 + 蝴蝶结发饰；柔美反差。\n" +
        "- 复古运动 Retro Sport：复古球衣/侧条纹 + 直筒运动裤 + 德训鞋/复古跑鞋 + 棒球帽。\n" +
        "- 雅丹风：土黄/棕褐/卡其 + 粗糙肌理（麂皮/灯芯绒/做旧皮）+ 长靴 + 皮革大包。\n" +
        "16. 禁止“默认基础款”组合：浅蓝直筒牛仔裤 + 白帆布鞋 + 纯白T恤 + 黑色小腋下包，出现即判失败。下装是牛仔裤时必须是深色/做旧/微喇/低腰/工装，鞋必须换成有态度的靴、玛丽珍、乐福或复古跑鞋，不能是白帆布鞋。\n" +
        "17. 每套必须写 `statement_piece`（这套的记忆点单品，不能是 SKU 本身）、`shoe_story`（鞋为什么成立）、`color_story`（配色公式）；`why` 必须点出 `trend_anchor` 以及比例/材质，不能写“显瘦/好看/高级”空话。\n" +
        "18. 下装+鞋必须落到下面 2026 实拍高频公式之一，不能自由发挥“普通牛仔+普通运动鞋”：\n" +
        "A. 短裙/皮短裙 + 长靴或厚底玛丽珍 + 堆堆袜/腿套（甜酷/Y2K；短裙里可叠安全裤，但不能把腿全部包住）\n" +
        "B. 缎面/蕾丝/毛呢中长半裙 + 尖头靴/芭蕾平底/乐福 + 小结构包（错鞋理论/芭蕾风；柔美下装用硬朗鞋或反之）\n" +
        "C. 工装裤/降落伞裤/阔腿裤 + 复古跑鞋/德训鞋 + 棒球帽或冷帽（运动混搭/巴恩；裤脚要有堆叠或束口）\n" +
        "D. 短裙叠穿阔腿裤 + 厚底靴/乐福（裙裤叠穿，小个子实拍高频；腰线必须清楚）\n" +
        "E. 高腰阔腿西装裤 + 尖头靴/乐福 + 腰带 + 结构包（高智感；上衣可叠在卫衣外）\n" +
        "F. 百褶迷你裙 + 长筒靴 + 堆堆袜（学院/Y2K；上宽下短）\n" +
        "G. 皮衣/谷仓夹克/短外套 + 豹纹或纯色短裙 + 黑袜 + 厚底靴（复古辣妹；外套敞开穿）\n" +
        "H. 长风衣/大衣 + 深色直筒或微喇牛仔 + 跟靴/尖头靴 + 围巾（法式/可露丽；裤长盖住鞋面一半）\n" +
        "19. 每套至少要有 2 个“非基础款信号”：statement 下装、statement 鞋、叠穿（领口/袖口/下摆露出）、金属配饰/帽子、结构包。只有 SKU + 浅蓝牛仔 + 白运动鞋 = 不合格。\n" +
        "20. 印花/毛领 SKU 必须用纯色下装压住图案，但纯色不等于无聊：优先半裙+长靴、降落伞裤+复古跑鞋、缎面长裙+尖头靴、短裙叠裤；不要把“白T+浅蓝直筒牛仔+白帆布鞋”当默认解。\n" +
        "21. 多张商品图先自动分组：同一件衣服的正面/背面/细节算同一件，不能因为角度不同当成多件；如果确实是同一套搭配的上装+下装，再按套装处理。每组都要写清 `views.front/back/detail` 对应哪些 @ImageN。**同一件衣服不同颜色但都是背面，是不同颜色，不是正反面；`views.back` 列出这些图，`views.front` 留空，不要编造正面。**\n" +
        "22. 如果检测到背面图，`views.back` 必须列出对应 @ImageN，`back_structure` 必须写清背面结构（后领/帽型/后背图案延续/下摆/拉链/五金），`structure_checklist` 也要包含背面；后续出图和视频必须锁背面，不能只画正面、也不能把背面画成纯色。\n" +
        "\n" +
        "输出必须是严格 JSON（不要 markdown、不要解释文字），结构如下：\n" +
        "{\n" +
        "  \"sku\": {\n" +
        "    \"category\": \"上装/下装/连衣裙/外套/鞋/包\",\n" +
        "    \"subcategory\": \"更具体的品类\",\n" +
        "    \"fit\": \"版型\",\n" +
        "    \"length\": \"长度\",\n" +
        "    \"neckline\": \"领口/门襟\",\n" +
        "    \"pattern\": \"图案；没有就写 none\",\n" +
        "    \"material\": \"材质与手感\",\n" +
        "    \"colors\": [\"主色\", \"辅色\"],\n" +
        "    \"season\": \"适合季节\",\n" +
        "    \"design_highlight\": \"设计重点\",\n" +
        "    \"brand_marks\": \"none，或具体描述商品图上可见的 logo/字母/徽章（位置、颜色、大小）\",\n" +
        "    \"views\": {\n" +
        "      \"front\": [\"@Image2\"],\n" +
        "      \"back\": [\"@Image3\"],\n" +
        "      \"detail\": [\"@Image4\"]\n" +
        "    },\n" +
        "    \"back_structure\": \"背面结构（后领/帽型/后背图案/下摆/拉链/五金）；没有背面图就写 none\",\n" +
        "    \"structure_checklist\": [\"必须保持的结构 1\", \"结构 2\", \"结构 3，含背面结构\"],\n" +
        "    \"avoid\": [\"搭配禁忌 1\", \"搭配禁忌 2\"]\n" +
        "  },\n" +
        "  \"identity_read\": {\n" +
        "    \"body_type\": \"能判断就写；只有头肩就写 unknown\",\n" +
        "    \"height_impression\": \"能判断就写；否则写 unknown\",\n" +
        "    \"skin_tone\": \"冷/暖/中性 + 依据\",\n" +
        "    \"notes\": \"发型/气质/年龄感等对搭配有用的信息\"\n" +
        "  },\n" +
        "  \"looks\": [\n" +
        "    {\n" +
        "      \"look_id\": \"look-1\",\n" +
        "      \"persona\": \"人格名\",\n" +
        "      \"trend_anchor\": \"Y2K甜酷\",\n" +
        "      \"statement_piece\": \"黑色皮百褶短裙（这套的记忆点，不能是 SKU）\",\n" +
        "      \"shoe_story\": \"厚底玛丽珍 + 堆堆袜，拉长小腿并压住印花\",\n" +
        "      \"color_story\": \"白（SKU）+ 黑（下装/鞋）+ 银（包/首饰）\",\n" +
        "      \"layering\": \"白色高领打底露出领口 1cm，袖口露出 0.5cm\",\n" +
        "      \"sku_lock\": true,\n" +
        "      \"sku_visibility\": [\"领口\", \"袖口\", \"下摆\"],\n" +
        "      \"bottom\": {\"item\": \"下装\", \"color\": \"颜色\", \"material\": \"材质\", \"fit\": \"版型\"},\n" +
        "      \"shoes\": {\"item\": \"鞋\", \"color\": \"颜色\", \"heel\": \"跟型/高度\"},\n" +
        "      \"bag\": {\"item\": \"包\", \"color\": \"颜色\", \"material\": \"材质\"},\n" +
        "      \"outerwear\": null,\n" +
        "      \"inner\": null,\n" +
        "      \"accessories\": [\"配饰 1\", \"配饰 2\"],\n" +
        "      \"palette\": [\"#RRGGBB\", \"#RRGGBB\", \"#RRGGBB\"],\n" +
        "      \"proportion\": \"比例策略\",\n" +
        "      \"material_contrast\": \"材质对比\",\n" +
        "      \"occasion\": \"场合\",\n" +
        "      \"scene\": \"具体场景（中文）\",\n" +
        "      \"pose\": \"具体动作（中文）\",\n" +
        "      \"hook\": \"前 3 秒中文钩子\",\n" +
        "      \"why\": \"为什么这套成立\",\n" +
        "      \"risk\": \"最容易翻车的点\",\n" +
        "      \"scene_en\": \"English scene description for image generation\",\n" +
        "      \"pose_en\": \"English pose/action description for image generation\",\n" +
        "      \"light_en\": \"English lighting description\",\n" +
        "      \"camera_en\": \"English camera/framing description\",\n" +
        "      \"capture_look\": \"phone_selfie\",\n" +
        "      \"video_plan\": {\n" +
        "        \"format_id\": \"F03\",\n" +
        "        \"scene_id\": \"S10\",\n" +
        "        \"hook_id\": \"H03\",\n" +
        "        \"actions\": [\"A01\", \"A03\", \"A02\", \"A08\", \"A04\"],\n" +
        "        \"text_overlay\": [\"T03\", \"T05\"],\n" +
        "        \"audio_id\": \"M02\"\n" +
        "      }\n" +
        "    }\n" +
        "  ]\n" +
        "}\n" +
        "\n" +
        "注意：\n" +
        "- `outerwear` 没有就写 null，不要写空对象。\n" +
        "- `inner` 是 SKU 里面/下面的内搭（高领、衬衫、背心）；没有就 null，有就写 `{\"item\": \"...\", \"color\": \"...\", \"material\": \"...\"}`。秋冬叠穿必须用到它。\n" +
        "- `palette` 给 3 个十六进制颜色，按主色、辅色、中性色排序。\n" +
        "- `scene_en` / `pose_en` / `light_en` / `camera_en` 只描述变化项（场景、动作、光线、机位），绝对不要在英文里重复描述 SKU 的颜色/图案/领口/纽扣/袖口/下摆/材质，SKU 由参考图锁定。\n" +
        "- `capture_look` 决定这张搭配图的拍摄介质，只能选 `phone_selfie` / `phone_influencer` / `phone_snapshot` / `camera_studio` / `camera_editorial` / `camera_film`。基础库里的 OOTD 都是手机拍摄：`scene_id=S02`、镜头或动作里出现对镜/自拍/手机挡脸时必须是 `phone_selfie`；街拍/走路场景用 `phone_influencer`；室内随手拍用 `phone_snapshot`。选 `phone_selfie` 时 `camera_en` 必须写明是对镜自拍还是抬手自拍，并且只能有一个人。\n" +
        "- `video_plan` 的 ID 必须来自用户消息里的“基础库目录”，不要自创 ID；每个 action 都要能对应到目录里的动作。\n" +
        "- `look_id` 必须是 look-1 到 look-N（N 由用户消息指定）。\n" +
        "- `trend_anchor` 必须是第 15 条列出的 9 个之一，不能自创；`statement_piece`、`shoe_story`、`color_story` 不能为空。\n" +
        "- `layering` 写具体叠穿（领口/袖口/下摆露出多少），没有叠穿就写 none；不要为了叠穿把腰腹堆厚。\n" +
        "- 多张商品图：同一件衣服的正面/背面/细节必须归到同一个 `sku`，用 `views` 标出每张 @ImageN 是正面、背面还是细节；不要把背面图当成第二件商品。`views.back` 有图时 `back_structure` 不能为空。\n" +
        "- `bag` 只能写包袋（腋下包/斜挎包/托特/结构包）；发饰、帽子、袜子、首饰一律放 `accessories`，不要塞进 `bag`。`inner` 不能是第二件卫衣/连帽/外套/羽绒，只能是高领打底、衬衫、背心或吊带。";

    static string BuildUserText(OotdPlanningRequest request, IReadOnlyList<OotdPlan> plans, string catalog)
    {
        var lines = new List<string>();
        if (request.FixedScene)
        {
            // Example: three scene images give "@Image1 到 @Image3"; a single image is shared by
            // every look.
            lines.Add($"@Image1 到 @Image{request.SkuPaths.Count} 是现有场景图（按 look-1 到 look-{request.SkuPaths.Count} 顺序对应；只有 1 张时所有 LOOK 共用这张）。");
            lines.Add("这些图就是最终造型和最终场景：身份、服装、背景、光线都以图为准，不得换脸、换装、换地点。");
        }
        else
        {
            lines.Add("@Image1 是身份照（真人，可能只有头肩，不要臆造身高/身材）。");
            lines.Add(request.PreserveOutfit
                ? $"@Image2 到 @Image{1 + request.SkuPaths.Count} 是最终造型参考图：整套搭配已经穿在模特身上（或整套平铺），服装、下装、鞋、包、配饰都以此为准。"
                : $"@Image2 到 @Image{1 + request.SkuPaths.Count} 是同一个真实 SKU 的商品图（正面/背面/细节）。");
        }
        lines.Add("请先读图，再输出 JSON。");
        lines.Add($"需要 {request.LookCount} 套搭配。");
        // plans.Count equals LookCount because PickPlans builds exactly one plan per look.
        lines.Add($"程序已选好 {plans.Count} 套 video_plan（按 look-1 到 look-{plans.Count} 顺序），必须原样使用这些 ID，不得更改；请围绕每个 video_plan 的场景/钩子/动作设计搭配和文案：");
        for (var index = 0; index < plans.Count; index++)
        {
            lines.Add($"look-{index + 1}: {PlanNode(plans[index]).ToJsonString()}");
            // 顺带把条目本身的说明和写法一起给模型，而不只是编号。
            lines.Add(ResolvePlanText(plans[index]));
        }
        if (request.PreserveOutfit)
            lines.Add("造型锁定（整套造型输入）：所有 LOOK 必须原样沿用参考图里同一套造型；不得重新搭配、不得更换/新增/删除下装、鞋、包、内搭、配饰；bottom/shoes/bag/inner/accessories 只写图里实际看到的单品。N 套的差异只来自 scene/pose/camera/文案/video_plan。硬规则 3（下装/鞋多样性）、18（搭配公式）、19（非基础款信号）、20（印花配纯色下装）本次不适用。pose 只写身体动作，不得新增参考图里没有的道具（咖啡杯/伞/手机/帽子等）；scene 不写这些道具。");
        if (request.FixedScene)
            lines.Add("场景锁定（已有场景图）：所有 look 都必须发生在参考图里的同一空间；scene 只写图里实际看到的背景/光线/陈设，不得写海边、街道、地铁、咖啡杯、天气等图里没有的地点或元素；pose 只能写图里能完成的动作。三套的差异只来自机位、景别、动作顺序、情绪和文案，不能靠换场景。");
        if (!string.IsNullOrWhiteSpace(catalog))
        {
            lines.Add("基础库目录（video_plan 只能从这些 ID 里选）：");
            lines.Add(catalog);
        }
        if (!string.IsNullOrWhiteSpace(request.SkuNote))
            lines.Add("SKU 补充说明：" + request.SkuNote.Trim());
        if (!string.IsNullOrWhiteSpace(request.IdentityNote))
            lines.Add("身份照补充说明：" + request.IdentityNote.Trim());
        // Null entries are tolerated, text is trimmed, empty entries are dropped, and duplicates
        // are removed with case-sensitive matching.
        var avoid = (request.AvoidPersonas ?? []).Select(text => (text ?? "").Trim()).Where(text => text.Length > 0).Distinct().ToArray();
        if (avoid.Length > 0)
            lines.Add("已有搭配（本次新增必须避开这些人格和场合，不能换汤不换药）：" + string.Join("、", avoid) + "。");
        return string.Join('\n', lines);
    }

    /// <summary>
    /// The repair prompt repeats the error list, the image order for the active mode, the previous
    /// raw JSON, the catalog and the fixed plans as JSON only, without the resolved text used in
    /// the first prompt.
    /// </summary>
    static string BuildRepairText(string originalJson, IReadOnlyList<string> errors, int skuCount,
        string catalog, IReadOnlyList<OotdPlan> plans, bool fixedScene, bool preserveOutfit)
    {
        // Empty catalog text adds no catalog block.
        var catalogBlock = string.IsNullOrWhiteSpace(catalog) ? "" : "\n\n基础库目录（video_plan 只能从这些 ID 里选）：\n" + catalog.Trim();
        var planBlock = "\n\n程序已选好 " + plans.Count + " 套 video_plan，必须原样使用，不得更改：\n" +
            string.Join('\n', plans.Select((plan, index) => $"look-{index + 1}: {PlanNode(plan).ToJsonString()}"));
        var refs = fixedScene ? $"现有场景图 1-{skuCount} 按 LOOK 顺序对应；场景固定为图里的同一空间，不得换地点/换背景。\n\n"
            : preserveOutfit ? $"@Image1 是身份照；@Image2 到 @Image{1 + skuCount} 是最终造型参考图（整套搭配以图为准，不得重新搭配）。\n\n"
            : $"参考图顺序：@Image1 身份照，@Image2 到 @Image{1 + skuCount} 商品图。\n\n";
        return "你上一次输出的 JSON 没有通过程序校验，错误如下：\n" +
               string.Join('\n', errors.Select(error => "- " + error)) + "\n\n" +
               "请修正后重新输出**完整** JSON（不要只输出差异，不要 markdown）。\n" +
               "仍然遵守原任务的全部硬规则；尤其不能把场景改到图里没有的地点。\n" +
               refs + "上一次的 JSON：\n" + originalJson + catalogBlock + planBlock
               + (preserveOutfit ? "\n\n造型锁定：所有 LOOK 必须沿用参考图同一套造型；不得更换/新增/删除下装、鞋、包、内搭、配饰；硬规则 3/18/19/20 本次不适用。" : "");
    }

    /// <summary>
    /// True only when "skipped" holds a JSON true. A missing field gives false; a non-boolean value
    /// makes GetValue throw.
    /// </summary>
    public static bool IsSkipped(JsonObject? look) => look?["skipped"]?.GetValue<bool>() == true;

    /// <summary>
    /// Recovers the one-based look number from messages Validate writes as "looks[n]...". Example:
    /// "looks[3].hook 为空" gives 3. "looks 必须正好 ..." gives 0 because it lacks the "[", and
    /// "looks[12]" with lookCount 10 gives 0.
    /// </summary>
    static int LookErrorNumber(string error, int lookCount)
    {
        const string prefix = "looks[";
        if (!error.StartsWith(prefix, StringComparison.Ordinal)) return 0;
        var end = error.IndexOf(']', prefix.Length);
        if (end <= prefix.Length) return 0;
        return int.TryParse(error[prefix.Length..end], out var number) && number >= 1 && number <= lookCount
            ? number : 0;
    }

    /// <summary>
    /// Out-of-range indexes are ignored. An object keeps its fields and gains the two flags; any
    /// other value (null, string) is replaced by a stub object, so IsSkipped and the history record
    /// still see the flag.
    /// </summary>
    static void MarkSkipped(JsonArray looks, int index, string reason)
    {
        if (index < 0 || index >= looks.Count) return;
        if (looks[index] is JsonObject look)
        {
            look["skipped"] = true;
            look["skip_reason"] = reason;
            return;
        }
        looks[index] = new JsonObject { ["skipped"] = true, ["skip_reason"] = reason };
    }

    /// <summary>
    /// Fields that must be non-empty for every look in normal mode.
    /// </summary>
    static readonly string[] LookStringKeys =
    [
        "proportion", "material_contrast", "occasion", "scene", "pose", "hook", "why", "risk",
        "scene_en", "pose_en", "light_en", "camera_en", "trend_anchor", "statement_piece", "shoe_story", "color_story",
    ];

    /// <summary>
    /// Smaller required set when the outfit is locked: outfit-description fields such as
    /// trend_anchor and occasion are not required.
    /// </summary>
    static readonly string[] PreserveLookStringKeys =
    [
        "scene", "pose", "hook", "why", "risk", "scene_en", "pose_en", "light_en", "camera_en",
    ];

    /// <summary>
    /// Keywords, not full anchor names: a trend_anchor passes if it contains any of them, ignoring
    /// case. For example, "Y2K甜酷" matches "Y2K".
    /// </summary>
    static readonly string[] TrendAnchors =
    [
        "Y2K", "错鞋", "Wrong Shoe", "Sporty", "运动混搭", "可露丽", "巴恩", "高智感", "芭蕾", "复古运动", "雅丹",
    ];

    /// <summary>
    /// Returns every problem found without throwing. Per-look messages start with "looks[n]"
    /// (one-based), which LookErrorNumber parses. skippedIndexes are zero-based positions to
    /// ignore. The cross-look diversity checks run only in normal mode and only when nothing is
    /// skipped.
    /// </summary>
    static List<string> Validate(
        JsonObject root, int lookCount, int skuCount, ISet<int>? skippedIndexes = null,
        bool preserveOutfit = false)
    {
        var errors = new List<string>();
        // With a locked outfit only sku.category and a non-empty colors array are required.
        if (root["sku"] is not JsonObject sku) errors.Add("缺少 sku 对象");
        else if (preserveOutfit)
        {
            if (Text(sku, "category").Length == 0) errors.Add("sku.category 为空");
            if (sku["colors"] is not JsonArray preserveColors || preserveColors.Count == 0)
                errors.Add("sku.colors 必须是非空数组");
        }
        else
        {
            foreach (var key in new[] { "category", "subcategory", "fit", "length", "neckline", "pattern", "material", "design_highlight" })
                if (Text(sku, key).Length == 0) errors.Add($"sku.{key} 为空");
            if (sku["colors"] is not JsonArray colors || colors.Count == 0) errors.Add("sku.colors 必须是非空数组");
            if (sku["structure_checklist"] is not JsonArray checklist || checklist.Count < 3) errors.Add("sku.structure_checklist 至少 3 条");
            if (sku["avoid"] is not JsonArray avoid || avoid.Count == 0) errors.Add("sku.avoid 必须是非空数组");
            // More than one product image requires a views object with at least one front image.
            if (skuCount > 1 && sku["views"] is not JsonObject) errors.Add("多张商品图必须输出 sku.views.front/back/detail，标明每张 @ImageN 是正面、背面还是细节");
            // Each of front, back and detail may be absent or null but otherwise must be an array,
            // and any back images require a non-empty back_structure.
            if (sku["views"] is JsonObject views)
            {
                var front = views["front"] as JsonArray;
                var frontCount = front?.Count ?? 0;
                if (skuCount > 1 && frontCount == 0) errors.Add("商品图没有识别到正面：请补一张正面图，或在 sku.views.front 标出正面 @ImageN；不要用背面图假装正面");
                foreach (var key in new[] { "front", "back", "detail" })
                    if (views[key] is not null and not JsonArray) errors.Add($"sku.views.{key} 必须是 @ImageN 数组");
                if (views["back"] is JsonArray backImages && backImages.Count > 0 && Text(sku, "back_structure").Length == 0)
                    errors.Add("检测到背面图，但 sku.back_structure 为空");
            }
        }
        // Only skin_tone is required among the identity fields.
        if (root["identity_read"] is not JsonObject identity) errors.Add("缺少 identity_read 对象");
        else if (Text(identity, "skin_tone").Length == 0) errors.Add("identity_read.skin_tone 为空");
        // Without a looks array no per-look check can run, so the errors are returned early.
        if (root["looks"] is not JsonArray looks)
        {
            errors.Add("looks 必须是数组");
            return errors;
        }
        // A count mismatch has no look number, so skipping cannot clear it and PlanAsync fails.
        if (looks.Count != lookCount) errors.Add($"looks 必须正好 {lookCount} 套，实际 {looks.Count} 套");
        var bottoms = new List<string>(); var shoes = new List<string>();
        var occasions = new List<string>(); var proportions = new List<string>(); var trends = new List<string>();
        for (var index = 0; index < looks.Count; index++)
        {
            // Skipped positions add neither errors nor values to the diversity lists.
            if (skippedIndexes?.Contains(index) == true) continue;
            var label = $"looks[{index + 1}]";
            if (looks[index] is not JsonObject look) { errors.Add($"{label} 不是对象"); continue; }
            // look_id must equal its position exactly: the element at index 0 must be "look-1".
            if (Text(look, "look_id") != $"look-{index + 1}") errors.Add($"{label}.look_id 必须是 look-{index + 1}");
            if (!preserveOutfit)
            {
                if (look["sku_lock"]?.GetValue<bool>() != true) errors.Add(label + ".sku_lock 必须为 true");
                if (look["sku_visibility"] is not JsonArray visible || visible.Count == 0)
                    errors.Add(label + ".sku_visibility 必须是非空数组");
            }
            foreach (var key in preserveOutfit ? PreserveLookStringKeys : LookStringKeys)
                if (Text(look, key).Length == 0) errors.Add($"{label}.{key} 为空");
            // An empty capture_look passes here; ApplyFixedPlans has normally filled it by the
            // time this runs. The comparison lowercases the value first.
            var captureLook = Text(look, "capture_look");
            if (captureLook.Length > 0 && !("camera_studio, camera_editorial, camera_film, phone_selfie, phone_influencer, phone_snapshot"
                    .Split(',', StringSplitOptions.TrimEntries)
                    .Contains(captureLook.ToLowerInvariant())))
                errors.Add($"{label}.capture_look 不在允许的拍摄介质列表：{captureLook}");
            // video_plan here is the program's plan written by ApplyFixedPlans, so scene_id
            // reflects the program's choice.
            var plan = look["video_plan"] as JsonObject;
            if ((plan != null ? Text(plan, "scene_id") : "") == "S02" && captureLook.Length > 0 && captureLook != "phone_selfie")
                errors.Add($"{label}.capture_look 必须是 phone_selfie：S02 是对镜自拍场景");
            if (!preserveOutfit)
            {
                // Items are lowercased before the diversity count, so "Skirt" and "skirt" count as
                // one. Looks missing an item add nothing, which lowers the distinct count.
                if (look["bottom"] is not JsonObject bottom || Text(bottom, "item").Length == 0) errors.Add(label + ".bottom.item 为空");
                else bottoms.Add(Text(bottom, "item").ToLowerInvariant());
                if (look["shoes"] is not JsonObject shoe || Text(shoe, "item").Length == 0) errors.Add(label + ".shoes.item 为空");
                else shoes.Add(Text(shoe, "item").ToLowerInvariant());
                if (look["bag"] is not JsonObject bag || Text(bag, "item").Length == 0) errors.Add(label + ".bag.item 为空");
                else
                {
                    // The bag must name a bag: the item text needs one of the three substrings.
                    var bagItem = Text(bag, "item");
                    if (!bagItem.Contains("包", StringComparison.Ordinal)
                        && !bagItem.Contains("袋", StringComparison.Ordinal)
                        && !bagItem.Contains("托特", StringComparison.Ordinal))
                        errors.Add(label + ".bag 必须写包袋（腋下包/斜挎包/托特/结构包），不能写发饰/帽子/袜子：" + bagItem);
                }
                // inner is optional, and null or absent skips the check. If it is an object it
                // needs an item, and layering words such as hoodie or jacket are rejected.
                if (look["inner"] is JsonObject inner)
                {
                    var innerItem = Text(inner, "item");
                    if (innerItem.Length == 0) errors.Add(label + ".inner 必须有 item");
                    if (innerItem.Contains("卫衣", StringComparison.Ordinal)
                        || innerItem.Contains("连帽", StringComparison.Ordinal)
                        || innerItem.Contains("外套", StringComparison.Ordinal)
                        || innerItem.Contains("夹克", StringComparison.Ordinal)
                        || innerItem.Contains("羽绒", StringComparison.Ordinal))
                        errors.Add(label + ".inner 不能是第二件卫衣/外套（会显臃肿）：" + innerItem);
                }
                // accessories must be an array of at most two items; an absent field also fails.
                if (look["accessories"] is not JsonArray accessories || accessories.Count > 2) errors.Add(label + ".accessories 必须是 0-2 件的数组");
                // palette needs three or four entries, each exactly "#RRGGBB"; a null entry fails
                // the IsHexColor test.
                if (look["palette"] is not JsonArray palette || palette.Count < 3 || palette.Count > 4
                    || palette.Any(color => !IsHexColor(color?.GetValue<string>()))) errors.Add(label + ".palette 必须是 3-4 个 #RRGGBB 颜色");
                // Empty occasions and proportions are still added, and an empty string counts as
                // one distinct value in the spread check.
                occasions.Add(Text(look, "occasion").ToLowerInvariant());
                proportions.Add(Text(look, "proportion").ToLowerInvariant());
                // An empty trend passes this membership check, because LookStringKeys already
                // reports it as empty.
                var trend = Text(look, "trend_anchor");
                // trend_anchor 必须命中潮流锚点列表
                if (trend.Length > 0 && !TrendAnchors.Any(anchor => trend.Contains(anchor, StringComparison.OrdinalIgnoreCase)))
                    errors.Add(label + ".trend_anchor 不在 2026 潮流锚点列表：" + trend);
                trends.Add(trend.ToLowerInvariant());
                // 拦截“牛仔裤 + 白帆布鞋”这类默认基础款
                if (look["bottom"] is JsonObject checkBottom && look["shoes"] is JsonObject checkShoes)
                {
                    // item, color and fit are concatenated, so "牛仔裤" in any of them triggers the
                    // denim check.
                    var bottomBlob = Text(checkBottom, "item") + Text(checkBottom, "color") + Text(checkBottom, "fit");
                    var shoeItem = Text(checkShoes, "item");
                    var innerBlob = look["inner"] is JsonObject checkInner
                        ? Text(checkInner, "item") + Text(checkInner, "color") : "";
                    var checkBagItem = look["bag"] is JsonObject checkBag ? Text(checkBag, "item") : "";
                    if (bottomBlob.Contains("牛仔裤", StringComparison.Ordinal))
                    {
                        if (shoeItem.Contains("帆布鞋", StringComparison.Ordinal) || shoeItem.Contains("小白鞋", StringComparison.Ordinal))
                            errors.Add(label + " 鞋太普通：牛仔裤不能配白帆布鞋/小白鞋，换成膝下靴、玛丽珍、乐福或复古跑鞋");
                    }
                    // Adds a second, more specific message when the denim plus canvas-shoe look
                    // also has a white T-shirt inner and an underarm bag.
                    if (bottomBlob.Contains("牛仔裤", StringComparison.Ordinal)
                        && (shoeItem.Contains("帆布鞋", StringComparison.Ordinal) || shoeItem.Contains("小白鞋", StringComparison.Ordinal))
                        && innerBlob.Contains('白') && innerBlob.Contains('T')
                        && checkBagItem.Contains("腋下包", StringComparison.Ordinal))
                        errors.Add(label + " 太普通：浅蓝直筒牛仔裤+白帆布鞋+白T+黑腋下包是默认基础款，必须换 trend_anchor 组合");
                }
            }
        }
        // Thresholds scale with lookCount. For 5 looks: 4 distinct bottoms and shoes, 3 trend
        // anchors, 3 occasions, 3 proportions. For 1 look every threshold is 1 and the trend check
        // is off.
        if (!preserveOutfit && (skippedIndexes == null || skippedIndexes.Count == 0))
        {
            var minimumDistinct = Math.Min(lookCount, 4);
            // Bottom and shoe variety are checked only when the look count is right, so a short
            // reply is not reported twice.
            if (looks.Count == lookCount && bottoms.Distinct().Count() < minimumDistinct) errors.Add($"下装多样性不足：至少 {minimumDistinct} 种，实际 {bottoms.Distinct().Count()} 种");
            if (looks.Count == lookCount && shoes.Distinct().Count() < minimumDistinct) errors.Add($"鞋多样性不足：至少 {minimumDistinct} 种，实际 {shoes.Distinct().Count()} 种");
            // 趋势锚点：lookCount>=2 时至少 min(3, N) 种不同锚点
            if (lookCount >= 2 && trends.Where(t => t.Length > 0).Distinct().Count() < Math.Min(3, lookCount))
                errors.Add($"trend_anchor 多样性不足：至少 {Math.Min(3, lookCount)} 种，实际 {trends.Where(t => t.Length > 0).Distinct().Count()} 种");
            // 场合/比例至少 min(3, N) 种
            var spread = Math.Min(3, lookCount);
            // Occasions and proportions need min(3, N) distinct values, with empty strings counted
            // as a value.
            if (occasions.Distinct().Count() < spread) errors.Add($"场合多样性不足：至少 {spread} 种，实际 {occasions.Distinct().Count()} 种");
            if (proportions.Distinct().Count() < spread) errors.Add($"比例多样性不足：至少 {spread} 种，实际 {proportions.Distinct().Count()} 种");
        }
        return errors;
    }

    /// <summary>
    /// Exactly seven characters: '#' plus six hex digits in either case. "#12ABef" passes; "#123"
    /// fails.
    /// </summary>
    static bool IsHexColor(string? value) =>
        value is { Length: 7 } && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit);

    /// <summary>把程序选定的场景/钩子/格式/动作/文字/音乐覆盖进模型返回的 looks。
    /// 这些 ID 由程序决定，不由模型决定。</summary>
    static void ApplyFixedPlans(JsonObject recipe, IReadOnlyList<OotdPlan> plans)
    {
        // Writes plan i into look i by position. Looks beyond the plan count and non-object
        // entries are left as they are; a missing looks array is ignored.
        if (recipe["looks"] is not JsonArray looks) return;
        for (var index = 0; index < looks.Count && index < plans.Count; index++)
        {
            if (looks[index] is not JsonObject look) continue;
            // The model's own video_plan is discarded, so only the program's IDs reach validation,
            // history and the saved recipe.
            look["video_plan"] = PlanNode(plans[index]);
            // S02 是对镜自拍场景，capture_look 必须是 phone_selfie；其他场景只在为空时补默认值。
            var scene = plans[index].SceneId;
            // Scenes outside the street and outdoor list, including the fixed-scene marker S00,
            // default to phone_snapshot when the model left the field empty.
            if (scene == "S02") look["capture_look"] = (JsonNode)"phone_selfie";
            else if (Text(look, "capture_look").Length == 0)
                look["capture_look"] = (JsonNode)(scene switch
                {
                    "S10" or "S11" or "S21" or "S13" or "S14" or "S15" or "S16" or "S18" => "phone_influencer",
                    _ => "phone_snapshot",
                });
        }
    }

    /// <summary>
    /// Exposes the same JSON shape that prompts and history use.
    /// </summary>
    internal static JsonObject PlanJson(OotdPlan plan) => PlanNode(plan);

    /// <summary>
    /// Field names here are the ones RecentCounts reads from history ("format_id", "scene_id",
    /// "hook_id") and the video_plan schema in SystemPrompt.
    /// </summary>
    static JsonObject PlanNode(OotdPlan plan) => new()
    {
        ["format_id"] = plan.FormatId,
        ["scene_id"] = plan.SceneId,
        ["hook_id"] = plan.HookId,
        ["actions"] = new JsonArray([.. plan.Actions.Select(action => (JsonNode)action)]),
        ["text_overlay"] = new JsonArray([.. plan.TextOverlay.Select(text => (JsonNode)text)]),
        ["audio_id"] = plan.AudioId,
    };

    /// <summary>
    /// Strips a Markdown code fence by dropping the opening line (with any language tag) and a
    /// trailing ``` if present. If the text still fails to parse, the span from the first '{' to
    /// the last '}' is retried. Example: "Here: {\"a\":1} done" parses as {"a":1}. Text without
    /// braces rethrows the JsonException, and valid JSON that is not an object throws
    /// InvalidOperationException.
    /// </summary>
    static JsonObject ParseObject(string raw)
    {
        var text = (raw ?? "").Trim();
        if (text.StartsWith("```", StringComparison.Ordinal))
        {
            var firstNewline = text.IndexOf('\n');
            if (firstNewline >= 0) text = text[(firstNewline + 1)..];
            if (text.TrimEnd().EndsWith("```", StringComparison.Ordinal))
            {
                var trimmed = text.TrimEnd();
                text = trimmed[..^3];
            }
        }
        try { return JsonNode.Parse(text) as JsonObject ?? throw new InvalidOperationException("搭配方案不是 JSON 对象。"); }
        catch (JsonException)
        {
            var start = text.IndexOf('{'); var end = text.LastIndexOf('}');
            if (start < 0 || end <= start) throw;
            return JsonNode.Parse(text[start..(end + 1)]) as JsonObject ?? throw new InvalidOperationException("搭配方案不是 JSON 对象。");
        }
    }

    /// <summary>
    /// Null nodes and missing keys give "". Strings are trimmed. Any other node (number, boolean,
    /// object) makes GetValue throw, and its JSON text with outer quotes removed is returned
    /// instead, so 5 becomes "5" and true becomes "true".
    /// </summary>
    static string Text(JsonObject node, string key)
    {
        var value = node?[key];
        if (value == null) return "";
        try { return value.GetValue<string>().Trim(); }
        catch (InvalidOperationException) { return value.ToJsonString().Trim('"').Trim(); }
    }

    /// <summary>
    /// Picks a route, optionally adds a paid fallback, and calls the model with up to two attempts
    /// per route. Each attempt is pre-authorized with billing and the authorization is voided
    /// afterwards, whether the call succeeds, fails or is cancelled.
    /// </summary>
    internal static async Task<string> AuthorPromptAsync(
        string systemPrompt,
        string userText,
        IReadOnlyList<AnalysisMedia> media,
        Action<string> log,
        CancellationToken ct)
    {
        var settings = Services.Settings;
        var billing = new CloudBillingClient(Services.HttpClient, () => settings, log);
        // Shared and cached for two minutes across calls; see AnalysisOptionsAsync.
        var options = await AnalysisOptionsAsync(billing, settings, ct).ConfigureAwait(false);
        // 优先使用标记为搭配用途、带 max 的线路，其次是快速看图线路，最后回退到全局分析线路。
        var route = options.Options.Where(option => option.HasApiKey && option.HasPurpose(AuthorPurpose)).ToList()
                .FirstOrDefault(option => option.ModelId.Contains("max", StringComparison.OrdinalIgnoreCase))
            ?? options.Options.FirstOrDefault(option => option.HasApiKey && option.ModelId.Contains("max", StringComparison.OrdinalIgnoreCase)
                && option.HasPurpose("fast-photo-observation"))
            ?? options.ResolveForPurpose("fast-photo-observation")
            ?? options.ResolveForPurpose(AuthorPurpose)
            ?? options.ResolveForUsage(false, settings.AnalysisOptionId);
        // Every fallback failing, or the chosen route lacking an API key, stops the call before
        // any billing.
        if (route is not { HasApiKey: true }) throw new InvalidOperationException("未配置搭配分析线路。");
        var routes = new List<AnalysisOption> { route };
        // 主线路不可用时追加付费重试线路兜底。
        var paid = AnalysisOptionSet.PaidRetryRoute(route, options.ProviderHasApiKey, options.RelayBaseUrl);
        if (paid is { HasApiKey: true } && !string.IsNullOrWhiteSpace(paid.BaseUrl)
            && !routes.Any(existing => existing.ProviderId.Equals(paid.ProviderId, StringComparison.OrdinalIgnoreCase)
                && existing.ModelId.Equals(paid.ModelId, StringComparison.OrdinalIgnoreCase)))
            routes.Add(paid);
        // 关闭输出审校，给整套方案更充裕的 token 预算和超时。
        var client = new VisionModelClient(Services.HttpClient, log)
        {
            ReviewOutput = false,
            ConnectRetryCount = 2,
            MaxOutputTokens = 24000,
            RequestTimeout = TimeSpan.FromMinutes(5),
        };
        // Holds the most recent failure so the final throw reports it rather than a generic
        // message.
        Exception? last = null;
        foreach (var selected in routes)
        {
            // Per route: a transient failure waits two seconds and retries once, and a second
            // failure moves on to the next route. A quota-exhausted message skips straight to the
            // next route. Any other failure is rethrown at once without trying later routes.
            for (var retry = 0; retry < 2; retry++)
            {
                BillingAuthorization? authorization = null;
                try
                {
                    // A fresh GUID-based reference per attempt makes each retry its own
                    // authorization.
                    authorization = await billing.AuthorizeAsync(new BillingAuthorizeRequest(
                    selected.ProviderId, selected.ModelId, 1,
                    $"ootd-recipe-{Guid.NewGuid():N}", BillingMode.PerCall, PlatformPurpose: AuthorPurpose), ct)
                        .ConfigureAwait(false);
                    log($"OOTD 分析：usage={authorization.UsageId}，线路={selected.ProviderId}/{selected.ModelId}。");
                    // Copies the route's extra body so that setting temperature does not change
                    // the shared option object.
                    var extra = selected.ExtraBody?.ToDictionary(pair => pair.Key, pair => pair.Value)
                        ?? new Dictionary<string, object>();
                    extra["temperature"] = 0.4;
                    var modelOptions = new VisionModelOptions(
                        selected.BaseUrl, selected.ModelId, authorization.ProviderApiKey, extra)
                    { JsonObject = true };
                    // The "video_url" argument is passed through unchanged to the client.
                    var raw = await client.WritePromptAsync(
                        modelOptions,
                        systemPrompt,
                        userText,
                        media,
                        "video_url",
                        ct,
                        reviewOutput: false).ConfigureAwait(false);
                    // 作废预授权；失败只记录，不影响结果。
                    try { await billing.VoidAsync(authorization.UsageId, CancellationToken.None).ConfigureAwait(false); }
                    catch (Exception voidFailure) { log($"OOTD 分析已返回，预授权待核对：usage={authorization.UsageId}，{voidFailure.GetType().Name}"); }
                    // Token usage is read from the client after the call, only for the log line.
                    var usage = client.LastUsage;
                    log($"OOTD 分析完成：usage={authorization.UsageId}，tokens={usage?.PromptTokens}+{usage?.CompletionTokens}，响应={raw.Length}字。");
                    return raw;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // 用户取消时也要作废预授权。
                    if (authorization != null)
                        try { await billing.VoidAsync(authorization.UsageId, CancellationToken.None).ConfigureAwait(false); }
                        catch { }
                    // Rethrown only when the caller's token is cancelled. A cancellation from
                    // another source, such as the request timeout, falls through to the general
                    // handler below.
                    throw;
                }
                catch (Exception exception)
                {
                    if (authorization != null)
                        try { await billing.VoidAsync(authorization.UsageId, CancellationToken.None).ConfigureAwait(false); }
                        catch { }
                    last = exception;
                    // Quota exhaustion is detected by message text and moves on to the next route
                    // without a retry.
                    if (exception.Message.Contains("平台承担的分析", StringComparison.Ordinal) &&
                        exception.Message.Contains("额度已用完", StringComparison.Ordinal)) break;
                    // Non-transient failures and non-VideoStudioException errors end the whole
                    // call immediately.
                    if (exception is not VideoStudioException studio ||
                        !VisionModelClient.IsTransientFailure(studio.ErrorCode)) throw;
                    if (retry > 0) break;
                    // The wait respects the caller's token, so a cancellation during the backoff
                    // ends the call.
                    await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
                }
            }
        }
        // Reached after every route is exhausted; last is null only when no attempt ever ran.
        throw last ?? new InvalidOperationException("搭配分析线路暂时不可用。");
    }

    /// <summary>
    /// Single-flight cache. A fresh value is returned directly; otherwise callers join the
    /// in-flight fetch or start one. The fetch itself ignores caller tokens, so one caller
    /// cancelling does not abort the fetch that others share.
    /// </summary>
    static async Task<AnalysisOptionSet> AnalysisOptionsAsync(
        CloudBillingClient billing, Core.Models.AppSettings settings, CancellationToken ct)
    {
        Task<AnalysisOptionSet> flight;
        lock (ConfigGate)
        {
            // The freshness check and the flight lookup happen under one lock, so two callers
            // cannot both start a fetch.
            if (_configValue is { } fresh && DateTimeOffset.UtcNow - _configAt < ConfigTtl)
                return fresh;
            if (_configFlight != null)
                flight = _configFlight;
            else
            {
                // Started with CancellationToken.None because the task outlives any single caller.
                flight = billing.GetAnalysisOptionsAsync(CancellationToken.None);
                _configFlight = flight;
                // The continuation runs on completion under the same lock. A failed or cancelled
                // fetch clears the flight but stores nothing, so the next call retries rather than
                // caching the failure.
                _ = flight.ContinueWith(completed =>
                {
                    lock (ConfigGate)
                    {
                        // 只清理自己发起的请求，不覆盖新值。
                        if (!ReferenceEquals(_configFlight, flight)) return;
                        // Clearing the flight lets the next stale or failed lookup start a new
                        // fetch.
                        _configFlight = null;
                        // Only a successful result updates the cache and its timestamp.
                        if (completed.Status != TaskStatus.RanToCompletion) return;
                        _configValue = completed.Result;
                        _configAt = DateTimeOffset.UtcNow;
                    }
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }
        // WaitAsync lets this caller stop waiting on cancellation while the shared fetch keeps
        // running for others; a failed fetch throws to every caller waiting on it.
        return await flight.WaitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Renders an empty list as "无" in the completion log.
    /// </summary>
    static string JoinOrNone(IReadOnlyList<string> values) => values.Count == 0 ? "无" : string.Join("、", values);
}
