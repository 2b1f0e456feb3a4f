using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers.Generic;
using AIVideoStudio.Core.Providers.Presets;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Core.Providers;

public sealed class ProviderRegistry
{
    private readonly ProviderDefinitionStore _definitionStore;
    private readonly List<ProviderDefinition> _definitions;

    public ProviderRegistry(ProviderDefinitionStore definitionStore)
    {
        _definitionStore = definitionStore;
        // The list is owned by the registry and mutated in place. The store only sees it again
        // through Persist.
        _definitions = definitionStore.Load();
    }

    public IReadOnlyList<ProviderDefinition> Definitions => _definitions;

    /// <summary>
    /// The returned list is a snapshot. Later changes to definitions do not update it.
    /// </summary>
    public IReadOnlyList<ProviderChoice> Choices() =>
        _definitions.Where(d => d.Enabled).Select(d => new ProviderChoice(d.Id, d.DisplayName, d.Enabled)).ToList();

    public IReadOnlyList<ProviderChoice> AllChoices() =>
        _definitions.Select(d => new ProviderChoice(d.Id, d.DisplayName, d.Enabled)).ToList();

    public ProviderDefinition? FindDefinition(string id) =>
        string.IsNullOrWhiteSpace(id) ? null : _definitions.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));

    public IPersonReplacementProvider Create(
        string providerId,
        HttpClient http,
        Func<string, string?>? apiKeyResolver = null,
        Action<string>? log = null,
        string? apiKeyOverride = null,
        string? assetUploadToken = null,
        string? assetUploadUrl = null,
        string? relayBaseUrl = null,
        string? modelOverride = null,
        string? resolutionTier = null,
        int maxPromptCharacters = 5000,
        Func<CancellationToken, Task<AssetUploadConfig?>>? assetUploadConfigRefresh = null)
    {
        // An empty id and an unknown id raise the same error code but get different messages.
        // FindDefinition returns null for blank ids without searching.
        var definition = FindDefinition(providerId)
                         ?? throw new VideoStudioException(string.IsNullOrWhiteSpace(providerId)
                             ? "还没有配置任何接入。请到「设置 → 远程模型接入」导入或新建一份接入配置。"
                             : $"找不到接入配置「{providerId}」。它可能已被删除，请到「设置 → 远程模型接入」重新选择。",
                             "ProviderNotFound",
                             null);
        // Key precedence is the explicit override first, then the resolver, then the key stored in
        // the definition. A whitespace-only value counts as missing at every step.
        var apiKey = apiKeyOverride;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            apiKey = apiKeyResolver?.Invoke(definition.Id);
        }
        // Fall back to a key embedded in the imported definition itself.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            apiKey = definition.ApiKey;
        }

        return new GenericHttpProvider(
            http,
            definition,
            apiKey,
            log,
            assetUploadToken,
            assetUploadUrl,
            relayBaseUrl,
            modelOverride,
            resolutionTier,
            maxPromptCharacters,
            assetUploadConfigRefresh);
    }

    public void Add(ProviderDefinition definition)
    {
        // No duplicate-id check is made here. A second entry with the same id would be shadowed by
        // FindDefinition, which returns the first match.
        _definitions.Add(definition);
        Persist();
    }

    public void Replace(ProviderDefinition definition)
    {
        // Matching is case-insensitive. An existing entry keeps its position in the list, and a
        // new id is appended.
        var index = _definitions.FindIndex(d => string.Equals(d.Id, definition.Id, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            _definitions[index] = definition;
        }
        else
        {
            _definitions.Add(definition);
        }

        Persist();
    }

    public bool Remove(string id)
    {
        // Every entry matching case-insensitively is removed. The store is written only if at
        // least one entry went.
        var removed = _definitions.RemoveAll(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase)) > 0;
        if (removed)
        {
            Persist();
        }

        return removed;
    }

    public void AddRange(IEnumerable<ProviderDefinition> definitions)
    {
        _definitions.AddRange(definitions);
        Persist();
    }

    /// <summary>
    /// Brings the store up to date with the given defaults without disturbing providers the user already
    /// customised: a provider whose id matches no store entry gets appended once, after which the user owns it.
    /// Returns how many providers were added.
    /// </summary>
    public int SeedMissingDefaults(IEnumerable<ProviderDefinition> defaults)
    {
        // Ids are matched case-insensitively, so a default differing only in case from a stored id
        // is not added again.
        var existing = _definitions.Select(d => d.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Duplicates inside defaults itself are not filtered and would both be appended.
        var missing = defaults.Where(d => !existing.Contains(d.Id)).ToList();
        if (missing.Count == 0)
        {
            return 0;
        }

        _definitions.AddRange(missing);
        Persist();
        return missing.Count;
    }

    public void Reload()
    {
        // The in-memory list is refilled from disk without persisting, so unsaved in-place edits
        // are discarded.
        _definitions.Clear();
        _definitions.AddRange(_definitionStore.Load());
    }

    /// <summary>
    /// Repairs a stale <see cref="ProviderDefinition.SelectedModel"/> in place. When the stored selection no
    /// longer resolves against the provider's models, the first model whose id shares a prefix with the old
    /// selection is chosen, otherwise the first model. Returns how many selections were repaired.
    /// </summary>
    public int RepairStaleModelSelections()
    {
        var repaired = 0;
        foreach (var definition in _definitions)
        {
            // Definitions with no models are skipped, as there is nothing to choose from. A
            // selection that still resolves is never touched.
            if (definition.Models.Count == 0 || definition.ResolveSelectedModel() != null)
            {
                continue;
            }

            var previous = definition.SelectedModel;
            // A stored selection counts as a match when either id is a prefix of the other, so
            // "sd2" and "sd2-5" match in both directions. A null selection becomes the empty
            // prefix, which every id starts with, so the first model is picked. The guard above
            // ensures Models[0] exists.
            var replacement = definition.Models.FirstOrDefault(m =>
                                  m.Id.StartsWith(previous ?? string.Empty, StringComparison.OrdinalIgnoreCase) ||
                                  (previous ?? string.Empty).StartsWith(m.Id, StringComparison.OrdinalIgnoreCase))
                              ?? definition.Models[0];
            definition.SelectedModel = replacement.Id;
            repaired++;
        }

        if (repaired > 0)
        {
            Persist();
        }

        return repaired;
    }

    /// <summary>
    /// Writes the current <see cref="Definitions"/> to the single provider store. Callers that mutate a
    /// definition's fields in place must call this, or the edit stays in memory and is gone on restart.
    /// </summary>
    public void Persist() => _definitionStore.Save(_definitions);

    /// <summary>
    /// Adds the <c>sd2-5-1080p</c> model used for reference-video re-shoots to the <c>808relay</c> provider
    /// when it is missing. Returns how many providers were patched; persists only when something changed.
    /// </summary>
    public int RepairReferenceReshoot1080Model()
    {
        var definition = FindDefinition("808relay");
        if (definition is null)
        {
            return 0;
        }

        // The model-id check is case-insensitive, so a user copy in different casing blocks the
        // add. This makes the repair run at most once.
        if (definition.Models.Any(m => string.Equals(m.Id, "sd2-5-1080p", StringComparison.OrdinalIgnoreCase)))
        {
            return 0;
        }

        definition.Models.Add(new ModelDefinition
        {
            Id = "sd2-5-1080p",
            Display = "sd2-5-1080p（Seedance 2.5 · 1080P）",
            Notes = "Seedance 2.5 的 1080P 入口，参考重拍专用；模型名里已带档位。\n"
                    + "云端会把它路由到支持 1080P + 视频参考的线路（808 官转稳定 1080p 等）。"
        });
        Persist();
        return 1;
    }

    /// <summary>
    /// Adds the <c>magi-2</c> model to the <c>808relay</c> provider if it is missing from an older persisted
    /// store. Returns how many providers were patched; persists only when something changed.
    /// </summary>
    public int RepairMagiModel()
    {
        var definition = FindDefinition("808relay");
        if (definition is null)
        {
            return 0;
        }

        if (definition.Models.Any(m => string.Equals(m.Id, "magi-2", StringComparison.OrdinalIgnoreCase)))
        {
            return 0;
        }

        definition.Models.Add(new ModelDefinition
        {
            Id = "magi-2",
            Display = "MAGI-2（1080P · 视频生成）",
            Notes = "MAGI-2 1080P 视频生成入口；支持参考图片/视频/音频。\n"
                    + "按参考视频时长生成：4–12 秒走 JW 线路，13–15 秒走 MF 线路；按秒计费。"
        });
        Persist();
        return 1;
    }

    /// <summary>
    /// Removes the templated <c>generate_audio</c> field from the <c>808relay</c> request body if it is still
    /// there. Returns how many fixes persisted.
    /// </summary>
    public int RemoveInjectedGenerateAudioField()
    {
        var body = FindDefinition("808relay")?.Submit.Body;
        // Removal happens only while the value is still the injected placeholder. A user-set value
        // for the same key is kept.
        if (body is null || !body.TryGetValue("generate_audio", out var value) || value?.ToString() != "{{generateAudio}}")
        {
            return 0;
        }

        body.Remove("generate_audio");
        Persist();
        return 1;
    }

    public string StorePath => _definitionStore.FilePath;

    /// <summary>
    /// Rewrites the notes of built-in models stored in a user's provider store whenever those notes exactly
    /// match one of that model's known previous wordings. The store seeder only appends missing providers and
    /// never refreshes existing model entries, so the old text would otherwise stick.
    /// Notes the user has customised (any text outside <paramref name="legacyNotes"/>) are left untouched.
    /// Returns how many notes were rewritten; persists only when something changed.
    /// </summary>
    /// <param name="legacyNotes">Keyed by <see cref="NoteKey"/>; value is every known previous note text.</param>
    public int RepairOutdatedModelNotes(IReadOnlyDictionary<string, string[]> legacyNotes)
    {
        if (legacyNotes.Count == 0)
        {
            return 0;
        }

        // Built once per call. Its keys are case-insensitive, while the caller's legacyNotes keys
        // use whatever comparer that dictionary was built with.
        var current = CurrentDefaultNotes();
        var repaired = 0;
        foreach (var definition in _definitions)
        {
            foreach (var model in definition.Models)
            {
                var key = NoteKey(definition.Id, model.Id);
                // A note is rewritten only when all of these hold: it is non-empty, it exactly
                // matches (ordinal) a known legacy wording for this provider and model, and a
                // shipped note exists that differs from it. User-edited text or an up-to-date note
                // never changes.
                if (string.IsNullOrEmpty(model.Notes)
                    || !legacyNotes.TryGetValue(key, out var legacy)
                    || legacy is null
                    || !legacy.Contains(model.Notes, StringComparer.Ordinal)
                    || !current.TryGetValue(key, out var fresh)
                    || string.Equals(model.Notes, fresh, StringComparison.Ordinal))
                {
                    continue;
                }

                model.Notes = fresh;
                repaired++;
            }
        }

        if (repaired > 0)
        {
            Persist();
        }

        return repaired;
    }

    /// <summary>
    /// Replaces the image and video provisioning channels of a built-in provider with the shipped ones when
    /// the stored image channel is still <c>DataUrl</c> but the shipped default no longer is. Both channels
    /// are restored together so image and video never end up on different channels.
    /// Returns how many providers were repaired; persists only when something changed.
    /// </summary>
    public int RepairOutdatedAssetProvisioning()
    {
        // The shipped defaults are rebuilt on each call and matched to stored providers by id,
        // case-insensitively.
        var shipped = DefaultProviderConfiguration.CreateDefaults();
        var repaired = 0;
        foreach (var definition in _definitions)
        {
            var baseline = shipped.FirstOrDefault(d => string.Equals(d.Id, definition.Id, StringComparison.OrdinalIgnoreCase));
            if (baseline is null)
            {
                continue;
            }

            // This fires only while the stored image channel is still DataUrl and the shipped one
            // moved away. Image and video are replaced together, even if the video channel was
            // already customised.
            if (baseline.Assets.Image.Provision != AssetProvisionKind.DataUrl && definition.Assets.Image.Provision == AssetProvisionKind.DataUrl)
            {
                definition.Assets.Image = baseline.Assets.Image;
                definition.Assets.Video = baseline.Assets.Video;
                repaired++;
            }
        }

        if (repaired > 0)
        {
            Persist();
        }

        return repaired;
    }

    /// <summary>
    /// Sets <c>RequiresPublicUrl = true</c> on the stored image and video asset channels of a built-in
    /// provider when the shipped default requires it and the stored channel still matches the shipped one
    /// (same provision kind and url, compared case-insensitively). A customised or already-flagged channel is
    /// left untouched. Returns how many fields were patched; persists only when something changed.
    /// </summary>
    public int RepairPublicUrlRequirement()
    {
        var builtins = DefaultProviderConfiguration.CreateDefaults();
        var repaired = 0;
        foreach (var definition in _definitions)
        {
            var builtin = builtins.FirstOrDefault(d => string.Equals(d.Id, definition.Id, StringComparison.OrdinalIgnoreCase));
            if (builtin is null)
            {
                continue;
            }

            if (ApplyPublicUrlRequirement(definition.Assets.Image, builtin.Assets.Image))
            {
                repaired++;
            }

            if (ApplyPublicUrlRequirement(definition.Assets.Video, builtin.Assets.Video))
            {
                repaired++;
            }
        }

        if (repaired > 0)
        {
            Persist();
        }

        return repaired;
    }

    private static bool ApplyPublicUrlRequirement(AssetDefinitionItem existing, AssetDefinitionItem preset)
    {
        // Nothing happens unless the preset needs a public url and the stored channel is not
        // flagged yet. This keeps the repair idempotent across startups.
        if (!preset.RequiresPublicUrl || existing.RequiresPublicUrl)
        {
            return false;
        }

        // A channel whose provision kind or url differs from the preset is treated as
        // user-customised and left alone.
        if (existing.Provision != preset.Provision
            || !string.Equals(existing.Url, preset.Url, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        existing.RequiresPublicUrl = true;
        return true;
    }

    /// <summary>
    /// Restores a built-in provider's request-body template in a user's stored <see cref="ProviderDefinition"/>
    /// when, and only when, that stored template is <b>exactly</b> the retired seven-field form. A field a
    /// user added, removed, or renamed leaves the template non-equal to the legacy shape and is kept
    /// untouched. Returns how many bodies persisted.
    /// </summary>
    public int RepairDeprecatedRequestFields()
    {
        var builtins = DefaultProviderConfiguration.CreateDefaults();
        var repaired = 0;
        foreach (var definition in _definitions)
        {
            var builtin = builtins.FirstOrDefault(d => string.Equals(d.Id, definition.Id, StringComparison.OrdinalIgnoreCase));
            // Every built-in provider whose stored body still has the legacy shape is reset. The
            // body is not checked against any particular provider id.
            if (builtin is null || !IsLegacy808RequestBody(definition.Submit.Body))
            {
                continue;
            }

            definition.Submit.Body = builtin.Submit.Body;
            repaired++;
        }

        if (repaired > 0)
        {
            Persist();
        }

        return repaired;
    }

    private static bool IsLegacy808RequestBody(IReadOnlyDictionary<string, object>? body)
    {
        if (body is null)
        {
            return false;
        }

        string[] legacyKeys = ["model", "prompt", "seconds", "resolution", "aspect_ratio", "reference_images", "reference_videos"];
        // The body must have exactly these seven keys. An extra or missing key means the user
        // changed it, and it is not treated as legacy.
        if (body.Count != legacyKeys.Length || legacyKeys.Any(k => !body.ContainsKey(k)))
        {
            return false;
        }

        // All seven keys alone are not enough. The seconds placeholder must also still be the
        // templated value, so a user who hard-coded a duration keeps their body.
        return body.TryGetValue("seconds", out var seconds) && seconds?.ToString() == "{{videoSeconds}}";
    }

    /// <summary>Stable lookup key for a <c>(provider, model)</c> pair, shared by every caller of this store.</summary>
    public static string NoteKey(string providerId, string modelId) => $"{providerId}|{modelId}";

    /// <summary>
    /// Clears a stale <see cref="InputLimits.AssumesInlineMedia"/> flag on every stored definition whose image
    /// and video asset channels both require public URLs. Returns the number of definitions repaired;
    /// persists only when something changed.
    /// </summary>
    public int RepairStaleInlineMediaFlag()
    {
        var repaired = 0;
        foreach (var definition in _definitions)
        {
            if (!definition.InputLimits.AssumesInlineMedia)
            {
                continue;
            }

            // The flag is cleared only when both image and video require public urls. A provider
            // with just one public-url channel keeps the flag.
            var usesPublicUrlIntake = definition.Assets.Image.RequiresPublicUrl
                                      && definition.Assets.Video.RequiresPublicUrl;
            if (usesPublicUrlIntake)
            {
                definition.InputLimits.AssumesInlineMedia = false;
                repaired++;
            }
        }

        if (repaired > 0)
        {
            Persist();
        }

        return repaired;
    }

    /// <summary>
    /// Lowers a stored built-in provider's video-length limits to the built-in defaults when, and only when,
    /// the stored value is <b>exactly</b> the retired 30 s constant and the built-in value is smaller.
    /// Any other user-chosen value is left untouched.
    /// Returns the number of providers repaired; persists only when something changed.
    /// </summary>
    public int RepairOversizedReferenceLimit()
    {
        var builtins = DefaultProviderConfiguration.CreateDefaults();
        var repaired = 0;
        foreach (var definition in _definitions)
        {
            var builtin = builtins.FirstOrDefault(d => string.Equals(d.Id, definition.Id, StringComparison.OrdinalIgnoreCase));
            if (builtin is null)
            {
                continue;
            }

            var patched = false;
            // All three conditions must hold: the built-in limit is set (above 0), it is smaller
            // than the stored one, and the stored value is 30 within 0.001. A stored 30 with a
            // built-in 10 becomes 10, while a stored 25 stays 25.
            if (builtin.InputLimits.VideoMaxSeconds > 0
                && builtin.InputLimits.VideoMaxSeconds < definition.InputLimits.VideoMaxSeconds
                && Math.Abs(definition.InputLimits.VideoMaxSeconds - 30.0) < 0.001)
            {
                definition.InputLimits.VideoMaxSeconds = builtin.InputLimits.VideoMaxSeconds;
                patched = true;
            }

            if (builtin.MaxVideoSeconds > 0
                && builtin.MaxVideoSeconds < definition.MaxVideoSeconds
                && Math.Abs(definition.MaxVideoSeconds - 30.0) < 0.001)
            {
                definition.MaxVideoSeconds = builtin.MaxVideoSeconds;
                patched = true;
            }

            if (patched)
            {
                repaired++;
            }
        }

        if (repaired > 0)
        {
            Persist();
        }

        return repaired;
    }

    /// <summary>
    /// Resets the built-in <c>808relay</c> provider's <see cref="ProviderDefinition.MinVideoSeconds"/> floor to
    /// <c>2</c> seconds when the stored value is below that or one of the historical values <c>4</c> or <c>5</c>.
    /// Any other floor the user chose is left untouched. Returns the number of providers repaired; persists
    /// only when something changed.
    /// </summary>
    public int RepairWanShortDurationFloor()
    {
        var repaired = 0;
        foreach (var definition in _definitions)
        {
            if (!string.Equals(definition.Id, "808relay", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var stored = definition.MinVideoSeconds;
            // For example, stored 0, 1, 4 or 5 become 2, while 3 or 6 stay as they are.
            if (stored < 2 || stored is 4 or 5)
            {
                definition.MinVideoSeconds = 2;
                repaired++;
            }
        }

        if (repaired > 0)
        {
            Persist();
        }

        return repaired;
    }

    /// <summary>
    /// Upgrades built-in providers that support multiple images when the user's stored copy still carries
    /// lower video-length limits, a single-image cap, or a single-image body slot (<c>{{imageUrl}}</c> /
    /// <c>{{image}}</c>) where the shipped template uses <c>{{imageUrls}}</c>.
    /// Returns how many providers were repaired; persists only when something changed.
    /// </summary>
    public int RepairLegacySingleImageTemplate()
    {
        var shipped = DefaultProviderConfiguration.CreateDefaults();
        var repaired = 0;
        foreach (var definition in _definitions)
        {
            var baseline = shipped.FirstOrDefault(d => string.Equals(d.Id, definition.Id, StringComparison.OrdinalIgnoreCase));
            if (baseline is null || !baseline.Assets.SupportsMultipleImages)
            {
                continue;
            }

            var patched = false;
            // Limits are only raised, never lowered. A stored limit above the shipped one is kept.
            if (definition.InputLimits.VideoMaxSeconds < baseline.InputLimits.VideoMaxSeconds)
            {
                definition.InputLimits.VideoMaxSeconds = baseline.InputLimits.VideoMaxSeconds;
                patched = true;
            }

            if (definition.MaxVideoSeconds < baseline.MaxVideoSeconds)
            {
                definition.MaxVideoSeconds = baseline.MaxVideoSeconds;
                patched = true;
            }

            // The cap is raised only from a single-image value (1 or less) to a shipped
            // multi-image value. Any other user cap stays.
            if (definition.Assets.MaxImages <= 1 && baseline.Assets.MaxImages > 1)
            {
                definition.Assets.MaxImages = baseline.Assets.MaxImages;
                patched = true;
            }

            if (baseline.Submit.Body is { } baselineBody
                && definition.Submit.Body is { } storedBody)
            {
                foreach (var pair in baselineBody)
                {
                    var key = pair.Key;
                    // Only body keys whose shipped template uses the multi-image placeholder are
                    // candidates.
                    if (pair.Value is not string template || !template.Contains("{{imageUrls}}", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // A stored slot is replaced only when it is a one-element array holding
                    // exactly a single-image placeholder. Keys the user removed or reshaped are
                    // not re-added.
                    if (!storedBody.TryGetValue(key, out var stored) || !IsLegacySingleImageSlot(stored))
                    {
                        continue;
                    }

                    // Assigning to an existing key while enumerating baselineBody is safe, because
                    // the loop enumerates the shipped body, not the stored one.
                    storedBody[key] = template;
                    patched = true;
                }
            }

            if (patched)
            {
                repaired++;
            }
        }

        if (repaired > 0)
        {
            Persist();
        }

        return repaired;
    }

    private static bool IsLegacySingleVideoSlot(object? value)
    {
        if (value is System.Text.Json.JsonElement jsonValue)
        {
            if (jsonValue.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                return false;
            }

            // Stored bodies loaded from JSON hold JsonElement values, while in-memory bodies hold
            // CLR collections. Both shapes are checked here.
            return jsonValue.GetArrayLength() == 1
                   && jsonValue[0].ValueKind == System.Text.Json.JsonValueKind.String
                   && IsWholeSingleVideoPlaceholder(jsonValue[0].GetString());
        }

        // A string is itself IEnumerable, so it is excluded explicitly. Otherwise a bare
        // placeholder string would be read as a list of characters.
        if (value is not System.Collections.IEnumerable items || value is string)
        {
            return false;
        }

        var list = items.Cast<object?>().ToList();
        return list.Count == 1 && list[0] is string single && IsWholeSingleVideoPlaceholder(single);
    }

    /// <summary>
    /// This mirrors RepairLegacySingleImageTemplate for video. It covers built-in providers that
    /// support multiple videos and returns how many providers were patched. It persists only when
    /// something changed.
    /// </summary>
    public int RepairLegacySingleVideoTemplate()
    {
        var shipped = DefaultProviderConfiguration.CreateDefaults();
        var repaired = 0;
        foreach (var definition in _definitions)
        {
            var baseline = shipped.FirstOrDefault(d => string.Equals(d.Id, definition.Id, StringComparison.OrdinalIgnoreCase));
            if (baseline is null || !baseline.Assets.SupportsMultipleVideos)
            {
                continue;
            }

            var patched = false;
            // The video cap is raised to the shipped value whenever it is lower, not only from 1.
            // This is unlike the image cap rule.
            if (definition.Assets.MaxVideos < baseline.Assets.MaxVideos)
            {
                definition.Assets.MaxVideos = baseline.Assets.MaxVideos;
                patched = true;
            }

            if (baseline.Submit.Body is { } baselineBody
                && definition.Submit.Body is { } storedBody)
            {
                foreach (var pair in baselineBody)
                {
                    var key = pair.Key;
                    // Only shipped keys templated with the multi-video placeholder are restored,
                    // and only over a legacy single-video slot.
                    if (pair.Value is not string template || !template.Contains("{{videoUrls}}", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (!storedBody.TryGetValue(key, out var stored) || !IsLegacySingleVideoSlot(stored))
                    {
                        continue;
                    }

                    storedBody[key] = template;
                    patched = true;
                }
            }

            if (patched)
            {
                repaired++;
            }
        }

        if (repaired > 0)
        {
            Persist();
        }

        return repaired;
    }

    private static bool IsLegacySingleImageSlot(object? value)
    {
        if (value is System.Text.Json.JsonElement jsonValue)
        {
            if (jsonValue.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                return false;
            }

            // Same shape rule as the video slot: an array with exactly one string that is exactly
            // a single-image placeholder.
            return jsonValue.GetArrayLength() == 1
                   && jsonValue[0].ValueKind == System.Text.Json.JsonValueKind.String
                   && IsWholeSingleImagePlaceholder(jsonValue[0].GetString());
        }

        if (value is not System.Collections.IEnumerable items || value is string)
        {
            return false;
        }

        var list = items.Cast<object?>().ToList();
        return list.Count == 1 && list[0] is string single && IsWholeSingleImagePlaceholder(single);
    }

    public int RepairMissingUploadTokenField()
    {
        var shipped = DefaultProviderConfiguration.CreateDefaults();
        var repaired = 0;
        foreach (var definition in _definitions)
        {
            var baseline = shipped.FirstOrDefault(d => string.Equals(d.Id, definition.Id, StringComparison.OrdinalIgnoreCase));
            if (baseline is null)
            {
                continue;
            }

            var patched = false;
            // Image and video channels are checked with the same rules. One provider counts as a
            // single repair, however many channel edits it received.
            foreach (var (existing, preset) in new (AssetDefinitionItem existing, AssetDefinitionItem preset)[]
                     {
                         (definition.Assets.Image, baseline.Assets.Image),
                         (definition.Assets.Video, baseline.Assets.Video)
                     })
            {
                // Only upload-style channels carry an upload url and form fields. Other provision
                // kinds are skipped.
                if (existing.Provision != AssetProvisionKind.MultipartUpload
                    && existing.Provision != AssetProvisionKind.BodyUpload)
                {
                    continue;
                }

                // The url is swapped only when the stored url points at the local upload address
                // and the shipped one no longer does. A url the user set elsewhere stays.
                if (IsLegacyLocalUploadUrl(existing.Url) && !IsLegacyLocalUploadUrl(preset.Url))
                {
                    existing.Url = preset.Url;
                    patched = true;
                }

                // This counts as true whenever the stored channel has any field at all. Preset
                // fields are therefore copied only into a channel with no fields, and existing
                // user fields are never overwritten.
                var hasToken = existing.Fields.Values.Any(v => v.Contains("{{assetUploadToken}}", StringComparison.OrdinalIgnoreCase))
                               || existing.Fields.Count > 0;
                if (!hasToken && preset.Fields.Count > 0)
                {
                    foreach (var pair in preset.Fields)
                    {
                        var key = pair.Key;
                        var value = pair.Value;
                        existing.Fields[key] = value;
                    }

                    patched = true;
                }
            }

            if (patched)
            {
                repaired++;
            }
        }

        if (repaired > 0)
        {
            Persist();
        }

        return repaired;
    }

    private static bool IsLegacyLocalUploadUrl(string url) =>
        url != null && (url.Contains("127.0.0.1:8788", StringComparison.OrdinalIgnoreCase)
                         || url.Contains("localhost:8788", StringComparison.OrdinalIgnoreCase));

    private static Dictionary<string, string> CurrentDefaultNotes()
    {
        var notes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var definition in DefaultProviderConfiguration.CreateDefaults())
        {
            foreach (var model in definition.Models)
            {
                // Models without notes are omitted, so their stored notes are never rewritten.
                if (!string.IsNullOrEmpty(model.Notes))
                {
                    notes[NoteKey(definition.Id, model.Id)] = model.Notes;
                }
            }
        }

        return notes;
    }

    internal static bool IsWholeSingleVideoPlaceholder(string? text)
    {
        // Blank text never matches. Surrounding whitespace is ignored and the comparison is
        // case-insensitive.
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        return trimmed.Equals("{{videoUrl}}", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("{{video}}", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsWholeSingleImagePlaceholder(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        return trimmed.Equals("{{imageUrl}}", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("{{image}}", StringComparison.OrdinalIgnoreCase);
    }
}
