using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 1回のvision呼び出しで、複数のアップロード画像から撮影意図、対象服、参考look、
/// 欠けている装いを推論する。画像生成は行わない。
/// </summary>
public static class TargetSetIntentAnalyzer
{
    /// <summary>
    /// This is part of the cache key, so changing it makes every cached intent miss.
    /// </summary>
    private const string PromptVersion = "target-intent-v2";
    /// <summary>
    /// This matches the 0.55 threshold stated in the prompt. Parse drops anything below it, cached
    /// entries included.
    /// </summary>
    private const double MinimumConfidence = 0.55;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private const string SystemPrompt = """
        You analyze a set of user-uploaded fashion images and infer the user's intent for one photo shoot.
        Return one JSON object only. Do not generate images. Do not use markdown. Do not assume image order.
        Group multiple angles/details of the same product. Decide which images are target products the user
        wants to show, which images are a complete worn look / look board / styling reference, and whether the
        target pieces plus the look already cover a complete outfit. The hero target is the product the shoot
        should showcase; prefer the outermost/primary garment when several target pieces are uploaded. A look
        reference may supply lower/footwear/bag/pose; target pieces override the roles they replace.
        Never invent a piece, colour or construction that is not visible. If the intent cannot be determined,
        return mode=ambiguous with low confidence.
        """;

    public static async Task<TargetSetIntent?> AnalyzeAsync(
        HttpClient http,
        CloudBillingClient billing,
        AnalysisOptionSet options,
        string preferredOptionId,
        IReadOnlyList<string> imagePaths,
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
    {
        // Files are checked first because the cache key reads every one of them.
        if (imagePaths.Count == 0 || imagePaths.Any(path => !File.Exists(path)))
        {
            return null;
        }
        // The key depends on file content and order, not on paths. The same images in another
        // order miss the cache.
        var cacheKey = CacheKey(imagePaths);
        var cacheDirectory = Path.Combine(AppPaths.RootDirectory, "cache", "target-set-intent");
        Directory.CreateDirectory(cacheDirectory);
        var cachePath = Path.Combine(cacheDirectory, cacheKey + ".json");
        // A cached entry is parsed again against the current image count, so it must still pass
        // the range and confidence rules.
        if (TryReadCache(cachePath, imagePaths.Count, out var cached))
        {
            log?.Invoke($"目标套图意图：命中缓存 {cacheKey[..10]}，mode={cached.Mode}。");
            return cached;
        }
        var routes = Routes(options, preferredOptionId);
        if (routes.Count == 0)
        {
            log?.Invoke("目标套图意图：没有可用的分析线路。");
            return null;
        }
        // There are no connect retries and a two-minute cap per request. A failing route falls
        // through to the next one instead.
        var client = new VisionModelClient(http, log)
        {
            ReviewOutput = false,
            MaxOutputTokens = 5000,
            RequestTimeout = TimeSpan.FromMinutes(2),
            ConnectRetryCount = 0
        };
        foreach (var route in routes)
        {
            // Each route gets its own authorization. It stays non-null only while it still needs
            // voiding.
            BillingAuthorization? authorization = null;
            try
            {
                authorization = await AuthorizeAsync(billing, route, cancellationToken).ConfigureAwait(false);
                // The route's extra body is copied, so the overrides below never change the route
                // itself. Temperature is always forced to 0.2, and thinking is disabled only when
                // the route sets nothing for it.
                var extra = route.ExtraBody?.ToDictionary(pair => pair.Key, pair => pair.Value)
                            ?? new Dictionary<string, object>();
                extra["temperature"] = 0.2;
                if (!extra.ContainsKey("thinking"))
                {
                    extra["thinking"] = new { type = "disabled" };
                }
                var connection = new VisionModelOptions(
                    route.BaseUrl,
                    route.ModelId,
                    authorization.ProviderApiKey,
                    extra)
                {
                    JsonObject = true
                };
                // These labels match the "input image N" names listed in the user prompt.
                var media = imagePaths.Select((path, index) => AnalysisMedia.Image(path, "input image " + (index + 1)))
                    .ToArray();
                log?.Invoke($"目标套图意图：analysis usage={authorization.UsageId}，" +
                    $"线路={route.ProviderId}/{route.ModelId}，图片={media.Length}。");
                var raw = await client.WritePromptAsync(
                    connection,
                    SystemPrompt,
                    UserPrompt(imagePaths.Count),
                    media,
                    "video_url",
                    cancellationToken,
                    reviewOutput: false).ConfigureAwait(false);
                // The authorization is voided as soon as the call returns and then cleared, so the
                // catch blocks below do not void it again.
                await TryVoidAsync(billing, authorization.UsageId, log).ConfigureAwait(false);
                authorization = null;
                var intent = Parse(raw, imagePaths.Count);
                // An unusable or low-confidence answer does not end the search; the next route is
                // tried.
                if (intent is null || !intent.IsConfident)
                {
                    log?.Invoke("目标套图意图：输出不可用或置信度低，尝试下一条线路。");
                    continue;
                }
                // Only a confident intent is cached, and it is written in normalised form.
                var json = JsonSerializer.Serialize(intent, JsonOptions);
                await File.WriteAllTextAsync(cachePath, json, cancellationToken).ConfigureAwait(false);
                log?.Invoke($"目标套图意图：mode={intent.Mode}，primary={intent.PrimaryImage}，" +
                    $"target={intent.TargetPieces.Count}，look={intent.LookReferences.Count}，" +
                    $"missing={string.Join(",", intent.MissingRoles)}，confidence={intent.Confidence:0.00}。");
                return intent;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                if (authorization is not null)
                {
                    await TryVoidAsync(billing, authorization.UsageId, log).ConfigureAwait(false);
                }
                throw;
            }
            catch (Exception ex)
            {
                if (authorization is not null)
                {
                    await TryVoidAsync(billing, authorization.UsageId, log).ConfigureAwait(false);
                }
                log?.Invoke($"目标套图意图：线路 {route.ProviderId}/{route.ModelId} 失败：{ex.Message}");
            }
        }
        // This is null when every route failed or none gave a confident answer.
        return null;
    }

    public static TargetSetIntent? Parse(string raw, int imageCount)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        var body = raw.Trim();
        // A fenced answer loses its first and last lines. For example, "```json", "{…}", "```"
        // leaves "{…}".
        if (body.StartsWith("```", StringComparison.Ordinal))
        {
            var lines = body.Split('\n').ToList();
            if (lines.Count > 2)
            {
                lines = lines.Skip(1).Take(lines.Count - 2).ToList();
            }
            body = string.Join('\n', lines).Trim();
        }
        try
        {
            var parsed = JsonSerializer.Deserialize<TargetSetIntent>(body, JsonOptions);
            if (parsed is null)
            {
                return null;
            }
            // Pieces citing an image outside 1..imageCount are dropped; with three images, a piece
            // on image 4 is removed. Piece confidence is clamped to 0..1.
            var pieces = (parsed.TargetPieces ?? [])
                .Where(piece => piece.Image >= 1 && piece.Image <= imageCount)
                .Select(piece => piece with
                {
                    Role = NormalizeRole(piece.Role),
                    Layer = (piece.Layer ?? "").Trim().ToLowerInvariant(),
                    Name = (piece.Name ?? "").Trim(),
                    Description = (piece.Description ?? "").Trim(),
                    Confidence = Math.Clamp(piece.Confidence, 0d, 1d)
                })
                .ToArray();
            var looks = (parsed.LookReferences ?? [])
                .Where(look => look.Image >= 1 && look.Image <= imageCount)
                .Select(look => look with
                {
                    Purpose = (look.Purpose ?? "").Trim().ToLowerInvariant(),
                    SuppliedRoles = NormalizeRoles(look.SuppliedRoles),
                    Description = (look.Description ?? "").Trim()
                })
                .ToArray();
            // An out-of-range primary falls back to the first kept piece, then the first kept
            // look, then image 1.
            var primaryImage = parsed.PrimaryImage >= 1 && parsed.PrimaryImage <= imageCount
                ? parsed.PrimaryImage
                : (pieces.FirstOrDefault()?.Image ?? looks.FirstOrDefault()?.Image ?? 1);
            // An unknown primary role is taken from the kept piece on the primary image, if there
            // is one.
            var primaryRole = NormalizeRole(parsed.PrimaryRole);
            if (primaryRole == "UNKNOWN")
            {
                primaryRole = pieces.FirstOrDefault(piece => piece.Image == primaryImage)?.Role ?? "UNKNOWN";
            }
            var primaryDescription = (parsed.PrimaryDescription ?? "").Trim();
            if (primaryDescription.Length == 0)
            {
                primaryDescription = pieces.FirstOrDefault(piece => piece.Image == primaryImage)?.Description ?? "";
            }
            var confidence = Math.Clamp(parsed.Confidence, 0d, 1d);
            var mode = parsed.Mode;
            // This is checked after clamping, so a reported 1.3 counts as 1.0. Ambiguous mode is
            // rejected whatever its confidence.
            if (mode == TargetSetMode.Ambiguous || confidence < MinimumConfidence)
            {
                return null;
            }
            return parsed with
            {
                Mode = mode,
                PrimaryImage = primaryImage,
                PrimaryRole = primaryRole,
                PrimaryDescription = primaryDescription,
                TargetPieces = pieces,
                LookReferences = looks,
                OverriddenRoles = NormalizeRoles(parsed.OverriddenRoles),
                SuppliedRoles = NormalizeRoles(parsed.SuppliedRoles),
                MissingRoles = NormalizeRoles(parsed.MissingRoles),
                IdentitySourceImage = parsed.IdentitySourceImage is >= 1 and var identity && identity <= imageCount
                    ? identity : null,
                BackgroundSource = (parsed.BackgroundSource ?? "style").Trim().ToLowerInvariant(),
                Confidence = confidence,
                Notes = (parsed.Notes ?? "").Trim()
            };
        }
        catch
        {
            // Any deserialisation or shape error is treated as no usable intent.
            return null;
        }
    }

    internal static List<AnalysisOption> Routes(AnalysisOptionSet options, string preferredOptionId)
    {
        var routes = new List<AnalysisOption>();
        // Routes are tried in this order: the first keyed option whose model id contains "flash",
        // then the lightweight style route, the preferred route, and the fast-photo observation
        // route.
        var flash = options.Options.FirstOrDefault(option => option.HasApiKey &&
            option.ModelId.Contains("flash", StringComparison.OrdinalIgnoreCase));
        Add(flash);
        Add(options.ResolveForPurpose("style-lightweight"));
        Add(options.ResolveForUsage(false, preferredOptionId));
        Add(options.ResolveForPurpose("fast-photo-observation"));
        return routes;

        void Add(AnalysisOption? option)
        {
            // Routes without a key or base URL are skipped. A provider, model and URL already
            // listed is not added twice.
            if (option is null || !option.HasApiKey || string.IsNullOrWhiteSpace(option.BaseUrl))
            {
                return;
            }
            if (routes.Any(existing => existing.ProviderId == option.ProviderId &&
                existing.ModelId == option.ModelId && existing.BaseUrl == option.BaseUrl))
            {
                return;
            }
            routes.Add(option);
        }
    }

    private static async Task<BillingAuthorization> AuthorizeAsync(
        CloudBillingClient billing,
        AnalysisOption route,
        CancellationToken ct)
    {
        try
        {
            // Each attempt bills one unit per call under a fresh request id. If the fallback also
            // fails, the exception reaches the route loop, which logs it and tries the next route.
            return await billing.AuthorizeAsync(new BillingAuthorizeRequest(
                route.ProviderId, route.ModelId, 1,
                "target-intent-" + Guid.NewGuid().ToString("N"),
                BillingMode.PerCall, PlatformPurpose: "target-set"), ct).ConfigureAwait(false);
        }
        catch (VideoStudioException)
        {
            // target-setの機能コードで認可できない場合は、fast-photoの機能コードで再度認可する。
            return await billing.AuthorizeAsync(new BillingAuthorizeRequest(
                route.ProviderId, route.ModelId, 1,
                "target-intent-" + Guid.NewGuid().ToString("N"),
                BillingMode.PerCall, PlatformPurpose: "fast-photo"), ct).ConfigureAwait(false);
        }
    }

    private static async Task TryVoidAsync(CloudBillingClient billing, long usageId, Action<string>? log)
    {
        try
        {
            // CancellationToken.None lets the void run even after the caller has cancelled.
            await billing.VoidAsync(usageId, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed void is only logged, and the usage is left for reconciliation.
            log?.Invoke($"目标套图意图：分析预授权待核对 usage={usageId}：{ex.Message}");
        }
    }

    private static bool TryReadCache(string path, int imageCount, out TargetSetIntent intent)
    {
        // The out value is meaningful only when true is returned.
        intent = null!;
        if (!File.Exists(path))
        {
            return false;
        }
        try
        {
            var parsed = Parse(File.ReadAllText(path), imageCount);
            if (parsed is null)
            {
                return false;
            }
            intent = parsed;
            return true;
        }
        catch
        {
            // An unreadable cache file counts as a miss and is overwritten by the next confident
            // answer.
            return false;
        }
    }

    private static string CacheKey(IReadOnlyList<string> paths)
    {
        // Each file is hashed on its own, and the digests and then the prompt version feed one
        // SHA-256. The key is its first 32 hex characters, or 128 bits.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var path in paths)
        {
            using var stream = File.OpenRead(path);
            hash.AppendData(SHA256.HashData(stream));
        }
        hash.AppendData(Encoding.UTF8.GetBytes(PromptVersion));
        return Convert.ToHexString(hash.GetHashAndReset())[..32];
    }

    private static string NormalizeRole(string? role)
    {
        // The shared normaliser goes first, and the aliases below only catch what it leaves as
        // Unknown. Lookups are upper-cased with spaces turned into underscores.
        var canonical = StyleShootV2.StyleShootV2TargetRole.Normalize(role);
        if (canonical != TargetWearingRole.Unknown)
        {
            return canonical;
        }
        return ((role ?? "").Trim().ToUpperInvariant().Replace(' ', '_')) switch
        {
            "UPPER" => TargetWearingRole.Top,
            "OUTER" => TargetWearingRole.Outerwear,
            "PANTS" or "BOTTOM" or "BOTTOMS" => TargetWearingRole.Lower,
            "SHOES" or "SHOE" or "SNEAKERS" => TargetWearingRole.Footwear,
            "SCARF" or "SOCKS" or "JEWELRY" or "EYEWEAR" or "BELT"
                or "NECKLACE" or "EARRINGS" or "HAT" or "CAP" => TargetWearingRole.Accessory,
            _ => TargetWearingRole.Unknown
        };
    }

    /// <summary>
    /// Roles are lower-cased and mapped onto the supplied-role vocabulary, where "top" becomes
    /// "upper". Unknown words pass through unchanged, and duplicates after mapping collapse, so
    /// ["Pants", "lower"] gives ["lower"]. Blank entries are dropped.
    /// </summary>
    private static IReadOnlyList<string> NormalizeRoles(IReadOnlyList<string>? roles) =>
        (roles ?? [])
            .Select(role => (role ?? "").Trim().ToLowerInvariant())
            .Where(role => role.Length > 0)
            .Select(role => role switch
            {
                "top" or "upper" => "upper",
                "outer" or "outerwear" => "outerwear",
                "pants" or "lower" or "bottom" or "bottoms" => "lower",
                "shoes" or "shoe" or "footwear" or "sneakers" => "footwear",
                "bag" or "bags" => "bag",
                "hat" or "cap" or "scarf" or "socks" or "accessory" or "jewelry" or "eyewear"
                    or "ring" or "belt" or "necklace" or "earrings" or "bracelet" or "accessories" => "accessory",
                _ => role
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    private static string UserPrompt(int imageCount)
    {
        var labels = string.Join(", ", Enumerable.Range(1, imageCount).Select(i => "input image " + i));
        // The $$ raw string keeps single braces literal, so the JSON template needs no escaping.
        // Only {{…}} is interpolated.
        return $$"""
            The upload contains {{imageCount}} images: {{labels}}.
            Infer the user's intent for a single fashion photo shoot. The user may upload:
            - one product from several angles or details;
            - several separate products that belong to one outfit;
            - one person wearing a complete look;
            - a flat-lay or look board;
            - a mix of target products and a complete-look reference.
            Return JSON with exactly these fields:
            {
              "mode": "single_product|product_set|complete_look|product_plus_look|angles_of_one_product|ambiguous",
              "primary_image": 1,
              "primary_role": "TOP|OUTERWEAR|LOWER|FOOTWEAR|BAG|ACCESSORY|DRESS|SET|FULL_BODY|UNKNOWN",
              "primary_description": "short English product description for the hero target",
              "target_pieces": [
                {"image":1,"role":"OUTERWEAR","layer":"outer","name_en":"...","description":"...","confidence":0.9}
              ],
              "look_references": [
                {"image":3,"purpose":"complete_outfit|pose|background|styling","supplied_roles":["lower","footwear","bag"],"description":"..."}
              ],
              "overridden_roles": ["upper","outerwear"],
              "supplied_roles": ["lower","footwear","bag"],
              "missing_roles": ["lower","footwear"],
              "identity_source_image": 3,
              "background_source": "style|look_reference|user",
              "intent_confidence": 0.85,
              "notes": "short reason"
            }
            Rules:
            - primary_image is the hero target image. target_pieces are only product images to be worn, never the complete-look reference.
            - For inner + outer + a complete worn look: mode=product_plus_look; target_pieces=[inner, outer]; primary=outer; look_references=[complete look]; supplied_roles are the look's lower/footwear/bag; overridden_roles are outerwear/top; missing_roles is empty if the look covers the rest.
            - For one person wearing a complete look: mode=complete_look; primary_image is that look; look_references=[that image]; target_pieces=[]; supplied_roles must list every outfit role visible in the image (upper, lower, footwear, bag, accessory). If the feet/shoes are cropped out or not visible, set missing_roles=["footwear"]; if shoes are visible, missing_roles=[].
            - For a flat-lay/look board describing a complete outfit: mode=complete_look; primary_image is the board; target_pieces=[]; supplied_roles must list every outfit role visible on the board; if footwear is not shown, set missing_roles=["footwear"]; otherwise missing_roles=[].
            - For a complete_look image, missing_roles only reports footwear that is not visible. Never report upper/lower/bag/accessory as missing when the image shows a complete worn outfit, and never invent a piece that is not visible.
            - For several separate products with no look reference: mode=product_set; target_pieces are all products; missing_roles are the body roles not covered.
            - For several images of the same product: mode=angles_of_one_product; only one target piece; do not turn other angles into companions.
            - A necklace/earrings/ring is role=ACCESSORY. Do not turn a small accessory into a garment.
            - role and supplied_roles use the same role vocabulary: upper, outerwear, lower, footwear, bag, accessory; target roles use TOP/OUTERWEAR/LOWER/FOOTWEAR/BAG/ACCESSORY/DRESS/SET/FULL_BODY.
            - background_source is "style" unless the user clearly wants the look reference's background.
            - confidence below 0.55 or an unclear upload must use mode=ambiguous.
            - Output JSON only.
            """;
    }
}

/// <summary>意図分類から、主対象以外の対象画像をcompanionへ変換する。</summary>
public static class TargetSetIntentCompanions
{
    public static IReadOnlyList<AIVideoStudio.Core.Services.StyleShootV2.StyleShootV2Companion> Build(
        TargetSetIntent? intent,
        IReadOnlyList<string> targets)
    {
        // These modes yield no companions, and neither does a missing intent.
        if (intent is null || intent.Mode is (TargetSetMode.SingleProduct
            or TargetSetMode.CompleteLook or TargetSetMode.AnglesOfOneProduct))
        {
            return Array.Empty<AIVideoStudio.Core.Services.StyleShootV2.StyleShootV2Companion>();
        }
        var companions = new List<AIVideoStudio.Core.Services.StyleShootV2.StyleShootV2Companion>();
        var lookImages = (intent.LookReferences ?? []).Select(look => look.Image).ToHashSet();
        // targets must be in the order the images were analysed, because piece.Image indexes it
        // from 1.
        foreach (var piece in intent.TargetPieces)
        {
            // The primary image and any look-reference image never become companions, nor does an
            // image number outside targets.
            if (piece.Image == intent.PrimaryImage || lookImages.Contains(piece.Image) ||
                piece.Image < 1 || piece.Image > targets.Count)
            {
                continue;
            }
            var category = CompanionCategory(piece.Role);
            if (category is null)
            {
                continue;
            }
            var path = targets[piece.Image - 1];
            // A missing file, or a path already used (compared case-insensitively), is skipped.
            if (!File.Exists(path) || companions.Any(existing => string.Equals(
                existing.Path, path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            // The label falls back from the name to the description. The display name falls back
            // further to the file name.
            var label = string.IsNullOrWhiteSpace(piece.Name) ? piece.Description : piece.Name;
            companions.Add(new AIVideoStudio.Core.Services.StyleShootV2.StyleShootV2Companion(
                "intent-" + piece.Image + "-" + Path.GetFileName(path),
                string.IsNullOrWhiteSpace(label) ? Path.GetFileName(path) : label,
                category,
                path,
                AIVideoStudio.Core.Services.StyleShootV2.StyleShootV2CompanionSource.User,
                label));
        }
        return companions;
    }

    /// <summary>
    /// Any role outside these six yields null, and Build then skips the piece.
    /// </summary>
    public static string? CompanionCategory(string role) => TargetWearingRole.Normalize(role) switch
    {
        TargetWearingRole.Top => "upper",
        TargetWearingRole.Outerwear => "outerwear",
        TargetWearingRole.Lower => "lower",
        TargetWearingRole.Footwear => "footwear",
        TargetWearingRole.Bag => "bag",
        TargetWearingRole.Accessory => "accessory",
        _ => null
    };
}
