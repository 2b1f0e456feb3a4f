/*
 * Declares records for flat-lay items with source images, position and views, and for garments
 * named by position and action.
 */
using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public sealed record FlatLayItem(string Name, IReadOnlyList<int> SourceImages, string Position, IReadOnlyList<string> Views, bool Wearable = true, string Waistband = "");

public sealed record FlatLayReferenceGarment(string Position, string Name, string Action);
