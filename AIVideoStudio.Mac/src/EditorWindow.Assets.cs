/*
 * Declares two immutable records used by the editor's asset code: a look-board result with its
 * file paths and ids, and a companion garment input.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace AIVideoStudio.Mac;

/// <summary>
/// Optional fields default to empty strings, never null.
/// </summary>
public sealed record ClientLookBoardResult(string OutputPath, string PromptPath, string LookId,
    string AssetId, string CaptureLook = "", string WearingRole = "",
    string BaseLayer = "");
public sealed record ClientBoardCompanionInput(string GarmentId, string Role,
    string[] SourceIds, string[] Files);
