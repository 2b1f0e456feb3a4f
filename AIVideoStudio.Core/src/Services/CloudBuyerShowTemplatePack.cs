/*
 * Defines the record for one buyer-show template pack entry and a paged list of such entries with
 * total, offset and a has-more flag.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public sealed record CloudBuyerShowTemplatePack(string PackId, int Version, string Name, string Description, bool IncludeChildren, string Sha256, long SizeBytes, bool Public = false);

public sealed record CloudBuyerShowTemplatePackPage(IReadOnlyList<CloudBuyerShowTemplatePack> Items, int Total, int Offset, bool HasMore);
