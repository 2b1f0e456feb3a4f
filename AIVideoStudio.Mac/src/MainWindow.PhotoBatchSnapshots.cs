/*
 * Declares immutable positional records nested in the main window that hold photo batch inputs as
 * values: a contract snapshot of the job template, paths, model, framing and style choices, and a
 * frozen batch that pairs selections, units, settings and display strings with that contract.
 * Record equality compares the array members by reference, not by content.
 */
using System.Buffers.Binary;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using AIVideoStudio.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SkiaSharp;
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Core;
using Path = System.IO.Path;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial record CatalogSnapshot;

    /// <summary>
    /// The last four parameters have defaults, so callers can leave out headless mode, the resolved
    /// style reference and the two flags; if omitted they are false or null.
    /// </summary>
    private sealed record PhotoContractSnapshot(
        AIVideoStudio.Core.Models.JobRecord Template,
        string[] Targets,
        string[] References,
        LibraryModel Model,
        string ModelPath,
        CaptureLook? Capture,
        PhotoFraming[] Framings,
        PhotoFixedActionSource[] Actions,
        string OutputRoot,
        string PublicPreview,
        string[] Backgrounds,
        StyleShootSelection Selection,
        bool CompleteOutfit,
        bool LookBoard,
        string ShotMix,
        bool ShotWalk,
        bool Headless = false,
        StyleShootReference? Resolved = null,
        bool ShareSceneObservation = false,
        bool IdentityFaceMayBeCovered = false
    );

    /// <summary>
    /// Contract nests a whole PhotoContractSnapshot, so one frozen batch keeps the per-unit arrays
    /// and a shoot contract together in a single value.
    /// </summary>
    private sealed record FrozenPhotoBatch(
        PhotoBatchSelection[] Selections,
        PhotoBatchUnit[] Units,
        CatalogPhotoBatchSettings Settings,
        string[] References,
        string[] Displays,
        string Template,
        PhotoContractSnapshot Contract);

    private sealed partial record ReferenceBatchJob(
        string Id,
        PhotoBatchUnit Unit,
        int UnitIndex,
        IReadOnlyList<string> References,
        int ChunkIndex,
        bool Replicate,
        int Count);
}
