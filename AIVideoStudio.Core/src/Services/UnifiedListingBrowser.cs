namespace AIVideoStudio.Core.Services;

/// <summary>App 使用的浏览器实例身份：名称、可执行文件路径和用户数据目录。</summary>
public sealed record UnifiedListingBrowser(string Name, string? ExecutablePath, string UserDataDirectory);
