/*
 * Wraps one provider definition for display, deriving fallback names, status, key presence and a
 * validation summary from it on each read. Enabled writes straight into the shared definition, but
 * other edits to the definition raise no notifications until Refresh is called.
 */
using System.ComponentModel;
using AIVideoStudio.Core.Providers.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AIVideoStudio.App.ViewModels;

public sealed class ProviderItemViewModel : ObservableObject
{
    public ProviderItemViewModel(ProviderDefinition definition)
    {
        Definition = definition;
    }

    public ProviderDefinition Definition { get; }

    public string Id => Definition.Id;

    public string DisplayName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Definition.DisplayName)) return Definition.DisplayName;
            return "(未命名接入)";
        }
    }

    public string Description
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Definition.Description)) return Definition.Description;
            // With no description, the submit URL is shown instead.
            return Definition.Submit.Url;
        }
    }

    public bool Enabled
    {
        get => Definition.Enabled;
        set
        {
            // Equal values return early so no redundant notifications fire; StatusText is derived
            // from Enabled and is re-announced alongside it.
            if (Definition.Enabled == value) return;
            Definition.Enabled = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(StatusText));
        }
    }

    public bool SupportsPrompt => Definition.SupportsPrompt;

    public string StatusText => Definition.Enabled ? "已启用" : "已停用";

    /// <summary>
    /// A key counts if either the lookup by Id or the definition's own ApiKey is non-blank.
    /// </summary>
    public bool HasKey => !string.IsNullOrWhiteSpace(Services.GetProviderApiKey(Definition.Id)) ||
                          !string.IsNullOrWhiteSpace(Definition.ApiKey);

    public string KeyText => HasKey ? "已配置密钥" : "未配置密钥";

    public bool HasValidationProblems => Definition.Validate().Count > 0;

    /// <summary>
    /// Validate runs again here, so the count reflects the definition as it is when read.
    /// </summary>
    public string ValidationText => HasValidationProblems
        ? $"⚠ {Definition.Validate().Count} 项待补全"
        : "配置完整";

    /// <summary>
    /// Call after editing Definition elsewhere; it re-announces every derived property except Id.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(Enabled));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(SupportsPrompt));
        OnPropertyChanged(nameof(HasKey));
        OnPropertyChanged(nameof(KeyText));
        OnPropertyChanged(nameof(HasValidationProblems));
        OnPropertyChanged(nameof(ValidationText));
    }
}
