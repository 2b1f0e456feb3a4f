/*
 * Turns a control into a target that takes local file paths by drag-and-drop or by a Meta+V paste,
 * checks them against the allowed kinds and passes them to the accept callback. Attach builds the
 * behavior, and its constructor wires the focus, paste, drag-over and drop handlers. Drops go
 * through ReceiveAsync and pastes through PasteAsync, and both end in Apply. A busy flag blocks
 * overlapping operations. A generation counter and a scope snapshot let every async step stop once
 * the control is detached or the scope object changes mid-operation.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using SkiaSharp;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

internal sealed class FileInputBehavior
{
    private readonly Control target;
    private readonly FileInputKind kind;
    private readonly Func<IReadOnlyList<string>, Task> accept;
    private readonly Action<string> feedback;
    private readonly Func<bool> enabled;
    private readonly Func<object> scope;
    private readonly bool single;
    private readonly bool validateImages;
    /// <summary>
    /// Goes up on each detach from the visual tree. Each operation keeps the value as a ticket and
    /// gives up once it differs.
    /// </summary>
    private long generation;
    /// <summary>
    /// True while a paste or receive runs, so Ready turns away a second one. Detaching does not
    /// reset it.
    /// </summary>
    private bool busy;
    /// <summary>
    /// When set, PasteAsync uses this list as is and skips the clipboard's file, text and bitmap
    /// fallbacks.
    /// </summary>
    internal Func<Task<IReadOnlyList<string>>>? ClipboardFiles { get; set; }

    private FileInputBehavior(Control target, FileInputKind kind, Func<IReadOnlyList<string>, Task> accept,
        Action<string> feedback, Func<bool>? enabled, Func<object>? scope, bool single, bool validateImages)
    {
        this.target = target;
        this.kind = kind;
        this.accept = accept;
        this.feedback = feedback;
        this.enabled = enabled ?? (() => true);
        this.scope = scope ?? (() => "");
        this.single = single;
        this.validateImages = validateImages;

        target.Focusable = true;
        target.Classes.Add("file-input");
        AutomationProperties.SetHelpText(target, "支持拖入本地文件，焦点在此区域时可按 ⌘V 粘贴。");
        target.DetachedFromVisualTree += (_, _) => generation++;
        // A TextBox target has its own paste intercepted and replaced by PasteAsync. Clipboard
        // text is then parsed as paths instead of being inserted.
        if (target is TextBox textBox)
            textBox.AddHandler(TextBox.PastingFromClipboardEvent, async (_, e) =>
            {
                e.Handled = true;
                await PasteAsync();
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        target.PointerPressed += (_, e) =>
        {
            // Clicking focuses the target so Meta+V reaches it. It doesn't when focus is already
            // inside, or when the click landed in a TextBox or NumericUpDown nested between the
            // source and the target, since those keep their own focus.
            if (e.Handled || target.IsKeyboardFocusWithin) return;
            if (e.Source is Visual source && source.GetVisualAncestors().Prepend(source)
                .TakeWhile(x => x != target).Any(x => x is TextBox or NumericUpDown)) return;
            target.Focus();
        };
        target.AddHandler(InputElement.KeyDownEvent, async (_, e) =>
        {
            // Only Meta with no other modifier counts. Meta+Shift+V, for example, is ignored.
            if (e.Key != Key.V || e.KeyModifiers != KeyModifiers.Meta || e.Handled) return;
            // A nested editor keeps its normal text paste.
            if (e.Source is Visual source && source.GetVisualAncestors().Prepend(source)
                .TakeWhile(x => x != target).Any(x => x is TextBox or NumericUpDown)) return;
            e.Handled = true;
            await PasteAsync();
        }, RoutingStrategies.Bubble);
        DragDrop.SetAllowDrop(target, true);
        target.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Shows the copy cursor only when a new operation could start and the data holds
            // files.
            e.DragEffects = Ready() && e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        target.AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            e.Handled = true;
            var items = e.DataTransfer.TryGetFiles()?.ToArray() ?? [];
            var paths = items.Select(x => x.TryGetLocalPath()).OfType<string>().ToArray();
            // The drop is all-or-nothing: three items with only two local paths is rejected rather
            // than importing a subset.
            if (items.Length == 0 || items.Length != paths.Length)
            {
                if (Ready()) feedback("请拖入本地文件或文件夹。");
                return;
            }
            await ReceiveAsync(paths);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    internal static FileInputBehavior Attach(Control target, FileInputKind kind,
        Func<IReadOnlyList<string>, Task> accept, Action<string> feedback, Func<bool>? enabled = null,
        Func<object>? scope = null, bool single = false, bool validateImages = true)
        => new(target, kind, accept, feedback, enabled, scope, single, validateImages);

    /// <summary>
    /// Entry gate for starting an operation.
    /// </summary>
    private bool Ready() => !busy && enabled() && target.IsEffectivelyEnabled && target.IsEffectivelyVisible
                            && target.GetVisualRoot() != null;
    /// <summary>
    /// Checked again after each await. It is Ready without the busy test, since the running
    /// operation holds busy, plus the ticket and scope checks.
    /// </summary>
    private bool IsCurrent(long ticket, object principal) => generation == ticket && Equals(scope(), principal)
                            && enabled() && target.IsEffectivelyEnabled && target.IsEffectivelyVisible
                            && target.GetVisualRoot() != null;
    internal async Task PasteAsync()
    {
        if (!Ready()) return;
        var ticket = generation;
        var principal = scope();
        Func<bool> current = () => IsCurrent(ticket, principal);
        // Holds the temporary PNG saved from a clipboard bitmap, so finally can delete it unless
        // Apply handed it on.
        string? imagePath = null;
        busy = true;
        try
        {
            IReadOnlyList<string> paths;
            if (ClipboardFiles != null) paths = await ClipboardFiles();
            else if (TopLevel.GetTopLevel(target)?.Clipboard is { } clipboard)
            {
                var files = await clipboard.TryGetFilesAsync();
                if (!current()) return;
                paths = files?.Select(x => x.TryGetLocalPath()).OfType<string>().ToArray() ?? [];
                // Fallback order is file list, then text parsed as paths, then a bitmap, the last
                // only for image targets.
                if (paths.Count == 0)
                {
                    var text = await clipboard.TryGetTextAsync();
                    if (!current()) return;
                    paths = ParsePaths(text);
                }
                if (paths.Count == 0 && kind.HasFlag(FileInputKind.Image))
                {
                    using var bitmap = await clipboard.TryGetBitmapAsync();
                    if (!current()) return;
                    if (bitmap != null)
                    {
                        // The multiply is done in long to avoid int overflow. For example,
                        // 10000×7000 gives 70,000,000 pixels, which is over the limit and throws.
                        if ((long)bitmap.PixelSize.Width * bitmap.PixelSize.Height > 64_000_000)
                            throw new IOException("图片过大，请缩小后粘贴。");
                        var folder = Path.Combine(AppPaths.RootDirectory, "clipboard-images");
                        Directory.CreateDirectory(folder);
                        imagePath = Path.Combine(folder, $"{Guid.NewGuid():N}.png");
                        bitmap.Save(imagePath);
                        paths = [imagePath];
                    }
                }
            }
            else return;
            if (!current()) return;
            // True means accept received the paths, so the temporary image is kept.
            if (await Apply(paths, current))
                imagePath = null;
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { if (current()) feedback("粘贴未完成：" + error.Message); }
        finally
        {
            busy = false;
            // Only IOException from the delete is swallowed.
            if (imagePath != null) try { File.Delete(imagePath); } catch (IOException) { }
        }
    }
    /// <summary>
    /// Same gating and error reporting as PasteAsync, for paths that are already known, with no
    /// temporary file.
    /// </summary>
    internal async Task ReceiveAsync(IReadOnlyList<string> paths)
    {
        if (!Ready()) return;
        busy = true;
        var ticket = generation;
        var principal = scope();
        Func<bool> current = () => IsCurrent(ticket, principal);
        try { await Apply(paths, current); }
        catch (OperationCanceledException) { }
        catch (Exception error) { if (current()) feedback("导入未完成：" + error.Message); }
        finally { busy = false; }
    }
    /// <summary>
    /// Returns true only after accept has finished. Every rejection sends a feedback message and
    /// returns false.
    /// </summary>
    private async Task<bool> Apply(IReadOnlyList<string> paths, Func<bool> current)
    {
        if (!current()) return false;
        if (paths.Count == 0)
        {
            feedback("剪贴板里没有可用的本地文件。可以复制文件、文件夹或图片后再试。");
            return false;
        }
        if (single && paths.Count != 1)
        {
            feedback("此处一次接收一个文件或文件夹，请单独拖入或复制。");
            return false;
        }
        // A single unsupported path rejects the whole set. The message lists at most five distinct
        // labels, compared case-insensitively, using placeholders for folders and for missing
        // extensions.
        if (paths.Any(x => !Accepts(x)))
        {
            var ignored = paths.Where(x => !Accepts(x)).Select(x => Directory.Exists(x) ? "文件夹" : Path.GetExtension(x)).Select(x => x.Length == 0 ? "无扩展名" : x).Distinct(StringComparer.OrdinalIgnoreCase).Take(5);
            var expected = new List<string>();
            if (kind.HasFlag(FileInputKind.Image)) expected.Add("图片（jpg/png/bmp/webp/gif）");
            if (kind.HasFlag(FileInputKind.Video)) expected.Add("视频（mp4/mov/m4v/webm/mkv）");
            if (kind.HasFlag(FileInputKind.Audio)) expected.Add("音频（wav/mp3/m4a/aac/flac/ogg）");
            if (kind.HasFlag(FileInputKind.Folder)) expected.Add("文件夹");
            if (kind.HasFlag(FileInputKind.Zip)) expected.Add("ZIP 压缩包");
            feedback($"文件类型不适合此区域：需要{string.Join("、", expected)}；本次包含{string.Join("、", ignored)}，已忽略。");
            return false;
        }
        // Runs on a worker thread and only looks at existing files with image extensions, so
        // folders and other kinds pass through unchecked. Oversized, undecodable or out-of-range
        // images throw, and the caller's catch reports them as feedback.
        if (kind.HasFlag(FileInputKind.Image) && validateImages)
        {
            feedback("正在检查图片…");
            await Task.Run(() =>
            {
                foreach (var path in paths.Where(File.Exists).Where(x => new[] { ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif" }.Contains(Path.GetExtension(x).ToLowerInvariant())))
                {
                    if (new FileInfo(path).Length > 50L * 1024 * 1024)
                        throw new IOException("单张图片不能超过 50MiB。");
                    using var stream = File.OpenRead(path);
                    using var codec = SKCodec.Create(stream) ?? throw new IOException("请选择可读取的图片。");
                    if (codec.Info.Width < 1 || codec.Info.Height < 1 ||
                        (long)codec.Info.Width * codec.Info.Height > 64_000_000)
                        throw new IOException("图片尺寸超出范围，请缩小后导入。");
                }
            });
        }
        // Checked again because the scope or attachment may have changed during validation.
        if (!current()) return false;
        // Clears the progress message before handing off.
        feedback("");
        await accept(paths);
        return true;
    }
    private bool Accepts(string path)
    {
        // The folder check comes first. A path that exists as neither a folder nor a file is never
        // accepted.
        if (Directory.Exists(path)) return kind.HasFlag(FileInputKind.Folder);
        if (!File.Exists(path)) return false;
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (kind.HasFlag(FileInputKind.Image) && new[] { ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif" }.Contains(extension)) return true;
        if (kind.HasFlag(FileInputKind.Video) && new[] { ".mp4", ".mov", ".m4v", ".webm", ".mkv" }.Contains(extension)) return true;
        if (kind.HasFlag(FileInputKind.Audio) && new[] { ".wav", ".mp3", ".m4a", ".aac", ".flac", ".ogg" }.Contains(extension)) return true;
        return kind.HasFlag(FileInputKind.Zip) && extension == ".zip";
    }

    /// <summary>
    /// Reads each non-empty line as a path. Local file URIs become local paths and a leading ~/
    /// expands to the user profile. If any line is not fully qualified or does not exist, the whole
    /// result is empty: a file path followed by a line of plain prose yields nothing.
    /// </summary>
    internal static IReadOnlyList<string> ParsePaths(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<string>();
        var result = new List<string>();
        foreach (var raw in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Whitespace is trimmed before quotes, so spaces inside the quotes stay part of the
            // path.
            var value = raw.Trim().Trim('"', '\'');
            if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.IsFile &&
                (uri.Host.Length == 0 || uri.Host == "localhost"))
                value = uri.LocalPath;
            if (value.StartsWith("~/", StringComparison.Ordinal))
                value = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), value[2..]);
            if (!Path.IsPathFullyQualified(value) || (!File.Exists(value) && !Directory.Exists(value)))
                return Array.Empty<string>();
            result.Add(value);
        }
        return result;
    }
}
