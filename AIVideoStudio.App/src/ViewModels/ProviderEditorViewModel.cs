/*
 * Backs an editor for the provider definitions held in a ProviderRegistry. Providers mirrors the
 * registry, and picking an item fills EditorJson and ApiKeyInput. Commands add, copy, delete,
 * import, export and apply JSON back into the registry. Settings such as the active provider id
 * and per-provider keys are never edited in place: each command clones the current settings
 * through Services, changes the copy and saves it. Most commands follow one order: change the
 * registry, call Reload to rebuild the list, reselect by id, then report through SetStatus.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers;
using AIVideoStudio.Core.Providers.Generic;
using AIVideoStudio.Core.Providers.Presets;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AIVideoStudio.App.ViewModels;

/// <summary>
/// 「自定义 AI 接入」编辑器：JSON 编辑、保存 API Key、导入导出。
/// </summary>
public sealed partial class ProviderEditorViewModel : ObservableObject
{
    private readonly ProviderRegistry _registry;
    /// <summary>
    /// Set only inside OnSelectedChanged, so filling EditorJson from the selection skips the
    /// validation in OnEditorJsonChanged; typing in the editor leaves it false and is validated.
    /// </summary>
    private bool _suppressJsonSync;

    public ProviderEditorViewModel(ProviderRegistry registry)
    {
        _registry = registry;
        AuthKinds = new ObservableCollection<AuthKindChoice>(
            ProviderDefinitionTemplates.AuthKindChoices.Select(c => new AuthKindChoice(c.Kind, c.Label)));
        ResultKinds = new ObservableCollection<ResultKindChoice>(
            ProviderDefinitionTemplates.ResultKindChoices.Select(c => new ResultKindChoice(c.Kind, c.Label)));
        AssetProvisionKinds = new ObservableCollection<AssetProvisionChoice>(
            ProviderDefinitionTemplates.AssetProvisionChoices.Select(c => new AssetProvisionChoice(c.Kind, c.Label)));
        Placeholders = new ObservableCollection<PlaceholderHint>(
            ProviderDefinitionTemplates.KnownPlaceholders.Select(p => new PlaceholderHint(p.Name, p.Description)));
        // Reload runs last, so the first selection and its editor text are set only after every
        // collection above exists.
        Presets = new ObservableCollection<PresetItem>(BuildPresetItems());
        Reload();
    }

    // ------------------------------------------------------------------
    // 下拉选项 / 占位符面板
    // ------------------------------------------------------------------
    public ObservableCollection<AuthKindChoice> AuthKinds { get; }
    public ObservableCollection<ResultKindChoice> ResultKinds { get; }
    public ObservableCollection<AssetProvisionChoice> AssetProvisionKinds { get; }
    public ObservableCollection<PlaceholderHint> Placeholders { get; }

    // ------------------------------------------------------------------
    // 一键快速预设（无需手写 JSON）
    // ------------------------------------------------------------------
    public ObservableCollection<PresetItem> Presets { get; }

    /// <summary>
    /// Each preset's subtitle falls back to the Submit URL when Description is null, and its
    /// command calls ProviderDefinitionSerializer.Clone at click time, so every import hands the
    /// registry the result of a fresh Clone call.
    /// </summary>
    private List<PresetItem> BuildPresetItems()
    {
        return DefaultProviderConfiguration.CreateDefaults()
            .Select(definition => new PresetItem(
                definition.DisplayName,
                definition.Description ?? definition.Submit.Url,
                new RelayCommand(() => ImportPreset(ProviderDefinitionSerializer.Clone(definition)))))
            .ToList();
    }

    private void ImportPreset(ProviderDefinition definition)
    {
        // Ids are compared case-insensitively. On a clash the id becomes "custom-" plus the first
        // 8 of the 32 hex digits of a GUID in "N" format, for example "custom-3f2a9c1b", and the
        // name gets a copy suffix.
        if (_registry.Definitions.Any(d => string.Equals(d.Id, definition.Id, StringComparison.OrdinalIgnoreCase)))
        {
            definition.Id = "custom-" + Guid.NewGuid().ToString("N")[..8];
            definition.DisplayName += "（副本）";
        }

        _registry.Add(definition);
        Reload();
        // Reload builds new item objects, so the new entry is found again by its exact id.
        Selected = Providers.FirstOrDefault(p => p.Id == definition.Id);
        SetStatus($"已导入「{definition.DisplayName}」。\n接着在下面填写它的 API Key，然后点「设为当前接入」。", false);
    }

    /// <summary>
    /// Computed from Providers, so nothing notifies it automatically; Reload raises it after
    /// rebuilding the list.
    /// </summary>
    public bool HasProviders => Providers.Count > 0;
    // ------------------------------------------------------------------
    // 状态 & 列表
    // ------------------------------------------------------------------
    public ObservableCollection<ProviderItemViewModel> Providers { get; } = new();

    /// <summary>
    /// The toolkit generates a Selected property from this field, and its change hook
    /// OnSelectedChanged drives the editor text, the key box and every selection-based flag.
    /// </summary>
    [ObservableProperty] private ProviderItemViewModel? _selected;
    [ObservableProperty] private string _editorJson = string.Empty;
    [ObservableProperty] private string _apiKeyInput = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _isStatusError;
    [ObservableProperty] private bool _isValidJson = true;
    [ObservableProperty] private bool _isBusy;

    /// <summary>
    /// Reads the saved settings, not the list, so it is raised by hand from OnSelectedChanged and
    /// UseAsActive.
    /// </summary>
    public bool IsSelectedActive => Selected != null
        && string.Equals(Services.Settings.ActiveProviderId, Selected.Id, StringComparison.OrdinalIgnoreCase);

    public string SelectedNotes => Selected?.Definition.Notes ?? string.Empty;
    public bool HasSelectedNotes => !string.IsNullOrWhiteSpace(SelectedNotes);

    public string SelectedInputLimits => Selected?.Definition.InputLimits.Describe() ?? string.Empty;
    /// <summary>
    /// True if any video limit, any image limit, or the inline-media assumption is set.
    /// </summary>
    public bool HasInputLimits
    {
        get
        {
            var limits = Selected?.Definition.InputLimits;
            return limits != null && (limits.HasAnyVideoLimit || limits.HasAnyImageLimit || limits.AssumesInlineMedia);
        }
    }

    /// <summary>实际用哪个文件存放自定义提供商。</summary>
    public string ResolvedStorePath => _registry.StorePath;

    public bool HasSelection => Selected != null;

    public string SelectedSummary => Selected != null
        ? Selected.Definition.Submit.Url
        : "从左侧选择或新建一个接入配置。";

    /// <summary>
    /// Runs Validate on every read. With problems "A" and "B" the text is the prefix, then "\n·
    /// A\n· B"; with no selection it is empty.
    /// </summary>
    public string ValidationSummary
    {
        get
        {
            if (Selected == null) return string.Empty;
            var problems = Selected.Definition.Validate();
            return problems.Count == 0
                ? "✓ 必填项已填齐。"
                : "待补全：\n· " + string.Join("\n· ", problems);
        }
    }

    public bool HasValidationProblems => Selected?.HasValidationProblems ?? false;

    /// <summary>重新读取保存的自定义提供商。</summary>
    public void Reload()
    {
        // The id is captured before Clear because the old item is discarded. Matching is
        // case-insensitive, falls back to the first item, and gives null on an empty list. If the
        // reference changes, OnSelectedChanged rewrites EditorJson and ApiKeyInput, and unapplied
        // edits are lost.
        var selectedId = Selected?.Id;

        Providers.Clear();
        foreach (var definition in _registry.Definitions)
            Providers.Add(new ProviderItemViewModel(definition));

        OnPropertyChanged(nameof(HasProviders));

        Selected = Providers.FirstOrDefault(p => string.Equals(p.Id, selectedId, StringComparison.OrdinalIgnoreCase))
                   ?? Providers.FirstOrDefault();
    }

    /// <summary>
    /// The key box prefers the key stored through Services, then the key inside the definition,
    /// then empty. The flag brackets both assignments so neither validates.
    /// </summary>
    partial void OnSelectedChanged(ProviderItemViewModel? value)
    {
        _suppressJsonSync = true;
        if (value != null)
        {
            EditorJson = ProviderDefinitionSerializer.Serialize(value.Definition);
            ApiKeyInput = Services.GetProviderApiKey(value.Id) ?? value.Definition.ApiKey ?? string.Empty;
        }
        else
        {
            EditorJson = string.Empty;
            ApiKeyInput = string.Empty;
        }
        _suppressJsonSync = false;

        // These properties derive from Selected but are not generated, so each must be raised here
        // or bindings go stale.
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(IsSelectedActive));
        OnPropertyChanged(nameof(SelectedSummary));
        OnPropertyChanged(nameof(SelectedNotes));
        OnPropertyChanged(nameof(HasSelectedNotes));
        OnPropertyChanged(nameof(SelectedInputLimits));
        OnPropertyChanged(nameof(HasInputLimits));
        OnPropertyChanged(nameof(ValidationSummary));
        OnPropertyChanged(nameof(HasValidationProblems));
        OnPropertyChanged(nameof(ValidationSeverity));

        // Commands gated by HasSelectionInternal only re-check CanExecute when told to.
        FormatJsonCommand.NotifyCanExecuteChanged();
        ApplyJsonCommand.NotifyCanExecuteChanged();
        UseAsActiveCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        DuplicateCommand.NotifyCanExecuteChanged();
        ExportCommand.NotifyCanExecuteChanged();
    }

    partial void OnEditorJsonChanged(string value)
    {
        if (_suppressJsonSync) return;
        // Blank text counts as valid. Otherwise the JSON is valid when DescribeJsonErrors returns
        // null or empty.
        IsValidJson = string.IsNullOrWhiteSpace(value)
            || string.IsNullOrEmpty(ProviderDefinitionStore.DescribeJsonErrors(value));
    }

    /// <summary>
    /// IsJsonInvalid is derived, so it is raised whenever IsValidJson changes.
    /// </summary>
    partial void OnIsValidJsonChanged(bool value) => OnPropertyChanged(nameof(IsJsonInvalid));

    public bool IsJsonInvalid => !IsValidJson;

    private bool HasSelectionInternal() => Selected != null;

    // ------------------------------------------------------------------
    // 命令
    // ------------------------------------------------------------------
    [RelayCommand]
    private void AddBlank() => AddFromTemplate(ProviderDefinitionTemplates.CreateBlankTemplate(), "已新建空白接入配置。");

    [RelayCommand]
    private void AddSync() => AddFromTemplate(ProviderDefinitionTemplates.CreateSyncTemplate(), "已新建同步接口配置。");

    [RelayCommand]
    private void AddPolicy() => AddFromTemplate(ProviderDefinitionTemplates.CreatePolicyUploadTemplate(), "已新建凭证直传配置。");

    /// <summary>
    /// Templates are added as they are, then reselected by id after Reload.
    /// </summary>
    private void AddFromTemplate(ProviderDefinition definition, string message)
    {
        _registry.Add(definition);
        Reload();
        Selected = Providers.FirstOrDefault(p => p.Id == definition.Id);
        SetStatus(message, false);
    }

    [RelayCommand(CanExecute = nameof(HasSelectionInternal))]
    private void Duplicate()
    {
        if (Selected == null) return;
        var clone = ProviderDefinitionSerializer.Clone(Selected.Definition);
        // Same id scheme as preset import, for example "custom-a1b2c3d4". The name gets " 副本"
        // appended, so copying "X" gives "X 副本".
        clone.Id = "custom-" + Guid.NewGuid().ToString("N")[..8];
        clone.DisplayName = Selected.DisplayName + " 副本";
        _registry.Add(clone);
        Reload();
        Selected = Providers.FirstOrDefault(p => p.Id == clone.Id);
        SetStatus("已复制一份接入配置。", false);
    }

    [RelayCommand(CanExecute = nameof(HasSelectionInternal))]
    private void Delete()
    {
        if (Selected == null) return;
        var id = Selected.Id;
        var name = Selected.DisplayName;
        // If the registry does not remove the id, nothing else happens: settings stay as they are
        // and no status is shown.
        if (!_registry.Remove(id)) return;

        var settings = Services.CloneCurrentSettings();
        // Drops the stored key for the removed id on the settings copy, which is saved only
        // further down.
        Services.SetProviderApiKey(settings, id, null);

        // 删的是「当前正在用」的那份时，不能留着一个已经不存在的 id——
        // 否则下次点生成会报 NO_API_KEY，用户还以为自己的 Key 没保存。
        if (string.Equals(settings.ActiveProviderId, id, StringComparison.OrdinalIgnoreCase))
        {
            // The first remaining choice becomes active, or an empty id when none remain. The
            // status message tells the two cases apart.
            var replacement = _registry.Choices().FirstOrDefault();
            settings.ActiveProviderId = replacement?.Id ?? string.Empty;

            SetStatus(string.IsNullOrEmpty(settings.ActiveProviderId)
                    ? $"已删除「{name}」。现在没有任何接入，请再导入或新建一份。"
                    : $"已删除「{name}」，当前接入已切换到「{_registry.FindDefinition(settings.ActiveProviderId)?.DisplayName}」。",
                false);
        }
        else
        {
            SetStatus($"已删除「{name}」。", false);
        }

        // Settings are saved before Reload and the change notice, so listeners see the new active
        // id and a list without the removed entry.
        Services.SaveSettings(settings);
        Reload();
        Services.NotifySettingsChanged();
    }

    [RelayCommand(CanExecute = nameof(HasSelectionInternal))]
    private void UseAsActive()
    {
        if (Selected == null) return;
        var settings = Services.CloneCurrentSettings();
        settings.ActiveProviderId = Selected.Id;
        Services.SaveSettings(settings);
        // Saving settings does not raise this computed flag, so it is raised here.
        OnPropertyChanged(nameof(IsSelectedActive));
        SetStatus($"已把「{Selected.DisplayName}」设为当前使用的接入。", false);
    }

    [RelayCommand(CanExecute = nameof(HasSelectionInternal))]
    private void Export()
    {
        if (Selected == null) return;
        try
        {
            // The key is excluded. The file goes to the output directory as "provider-" plus the
            // sanitised name, so "A/B" becomes "provider-A_B.json". File.WriteAllText overwrites
            // any existing file. Failures only set an error status.
            var json = ProviderDefinitionStore.Export(Selected.Definition, includeApiKey: false);
            var path = Path.Combine(Services.ResolveOutputDirectory(), "provider-" + SanitizeFileName(Selected.DisplayName) + ".json");
            File.WriteAllText(path, json);
            EditorJson = json;
            SetStatus("已导出到：" + path + "\n（不含 API Key，可安全分享）", false);
        }
        catch (Exception ex)
        {
            SetStatus("导出失败：" + ex.Message, true);
        }
    }

    /// <summary>
    /// Replaces each character that Path.GetInvalidFileNameChars reports as invalid with '_'.
    /// </summary>
    private static string SanitizeFileName(string name) =>
        string.Concat(name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));

    [RelayCommand(CanExecute = nameof(HasSelectionInternal))]
    private void FormatJson()
    {
        if (Selected == null) return;
        // Reserialises the stored definition, so unapplied editor text is replaced. Because the
        // suppress flag is off, the new text is validated.
        EditorJson = ProviderDefinitionSerializer.Serialize(Selected.Definition);
        SetStatus("已按当前配置重新格式化 JSON。", false);
    }

    [RelayCommand(CanExecute = nameof(HasSelectionInternal))]
    private void ApplyJson()
    {
        if (Selected == null) return;
        // Two gates: DescribeJsonErrors reports schema-level problems first, then a
        // deserialisation exception is caught and shown.
        var errors = ProviderDefinitionStore.DescribeJsonErrors(EditorJson);
        if (!string.IsNullOrEmpty(errors))
        {
            SetStatus(errors, true);
            return;
        }

        ProviderDefinition definition;
        try
        {
            definition = ProviderDefinitionSerializer.Deserialize(EditorJson);
        }
        catch (Exception ex)
        {
            SetStatus("解析失败：" + ex.Message, true);
            return;
        }

        // 保持 id 稳定，避免已保存的 API Key / 激活状态被打散。
        definition.Id = Selected.Id;
        // Keys live in settings through SaveApiKey, so any key pasted into the JSON is dropped
        // from the stored definition.
        definition.ApiKey = null;
        if (string.IsNullOrWhiteSpace(definition.DisplayName))
            definition.DisplayName = Selected.DisplayName;

        // Replace keeps the same id and item, so Selected is refreshed in place instead of through
        // Reload. That is why the validation and summary properties are raised by hand.
        _registry.Replace(definition);
        Selected.Refresh();
        OnPropertyChanged(nameof(ValidationSummary));
        OnPropertyChanged(nameof(HasValidationProblems));
        OnPropertyChanged(nameof(ValidationSeverity));
        OnPropertyChanged(nameof(SelectedSummary));
        Services.Logger.Write($"接入配置已更新：{definition.Id} {definition.DisplayName}");
        Services.NotifySettingsChanged();
        SetStatus("已应用 JSON 配置。", false);
    }

    [RelayCommand]
    private void SaveApiKey()
    {
        if (Selected == null) return;
        var settings = Services.CloneCurrentSettings();
        // Has no CanExecute, so the null guard above covers calls made without a selection. A
        // blank input clears the stored key, as the status text says.
        Services.SetProviderApiKey(settings, Selected.Id, ApiKeyInput);
        Services.SaveSettings(settings);
        Selected.Refresh();
        SetStatus(string.IsNullOrWhiteSpace(ApiKeyInput) ? "已清空该接入的 API Key。" : "API Key 已加密保存。", false);
    }

    [RelayCommand]
    private void ShowShareableJson()
    {
        if (Selected == null) return;
        // Produces the same output as FormatJson, which serialises the stored definition.
        EditorJson = ProviderDefinitionSerializer.Serialize(Selected.Definition);
        SetStatus("编辑框已切换为「可分享版本」（不含密钥）。", false);
    }

    [RelayCommand]
    private void ImportFromEditor()
    {
        var errors = ProviderDefinitionStore.DescribeJsonErrors(EditorJson);
        if (!string.IsNullOrEmpty(errors))
        {
            SetStatus(errors, true);
            return;
        }

        try
        {
            // The current definitions are passed along with the text. An empty result counts as an
            // error, and on success the first imported entry is selected.
            var imported = ProviderDefinitionStore.ImportAll(EditorJson, _registry.Definitions);
            if (imported.Count == 0)
            {
                SetStatus("编辑框里没有可导入的接入配置。", true);
                return;
            }
            _registry.AddRange(imported);
            Reload();
            Selected = Providers.FirstOrDefault(p => p.Id == imported[0].Id);
            SetStatus($"已导入 {imported.Count} 份接入配置。", false);
        }
        catch (Exception ex)
        {
            SetStatus("导入失败：" + ex.Message, true);
        }
    }

    private void SetStatus(string message, bool error)
    {
        // StatusMessage is set before the derived flags are raised, so HasStatusMessage and
        // StatusSeverity read the new message.
        StatusMessage = message;
        IsStatusError = error;
        OnPropertyChanged(nameof(HasStatusMessage));

        // 状态条的语义色跟着出错与否走，View 里不要再判一次。
        OnPropertyChanged(nameof(StatusSeverity));
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>
    /// Only two outcomes: an error message or a success message.
    /// </summary>
    public MessageSeverity StatusSeverity => IsStatusError
        ? MessageSeverity.Error
        : MessageSeverity.Success;

    /// <summary>
    /// Warns whenever the selected item reports validation problems; otherwise, including with no
    /// selection, it shows success.
    /// </summary>
    public MessageSeverity ValidationSeverity =>
        HasValidationProblems ? MessageSeverity.Warning : MessageSeverity.Success;
}
