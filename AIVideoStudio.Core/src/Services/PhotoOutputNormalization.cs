/*
 * Positional record bundling JSON text, an original SHA-256 string and a change list; record
 * equality compares the list by reference.
 */
using System.Collections.Generic;

namespace AIVideoStudio.Core.Services;

public sealed record PhotoOutputNormalization(string Json, string OriginalSha256, List<string> Changes);
