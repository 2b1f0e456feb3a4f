using System.Security.Cryptography;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 视频提示词的一个版本：正文、修订号与正文摘要。
/// </summary>
public sealed record VideoPromptVersion(string Body, int Revision, string Sha256);
