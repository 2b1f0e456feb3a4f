/*
 * Holds the helpers behind a style's detail page and its makeup editor. Thumbnails and full images
 * are decoded from local files. DetailSections, DetailVersion, RepresentativeMatch and
 * ReferencePhoto form a chain: each reference photo reaches the view, client, style and version
 * through its match, its detail and their sections. MakeupEditor turns a chosen source photo into
 * face crops and a color board, asks for an English description, and saves or deletes the
 * grooming. Its actions share a processing flag, disable the photo picker while they run, and call
 * Check after every await.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using static AIVideoStudio.App.Services;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class StyleLibraryView
    {
        // (The closure class CardEvents of another build stood here, on row.page.OpenAsync, which
        // exists nowhere; it repeated the gallery card's open action, Card in MainWindow.StyleCards.cs.)

        private static Bitmap LoadThumbnailBitmap(string path)
        {
            // The stream is disposed as soon as decoding ends, so the file is not kept open.
            using var stream = File.OpenRead(path);
            // Decodes to a width of 600 pixels with the height scaled to match, so a large photo
            // is not held in memory at full size.
            return Bitmap.DecodeToWidth(stream, 600, BitmapInterpolationMode.HighQuality);
        }

        private static Bitmap LoadFullBitmap(string path) => new Bitmap(path);

        internal sealed class DetailSections
        {
            public StackPanel content;
            public StyleLibraryView view;
            public StyleLibraryStyle style;
            public StyleLibraryPhoto photo;

            internal void AddSection(string name, IEnumerable<string> values)
            {
                // Entries are joined with a full-width semicolon, for example ["a","b"] gives
                // "a；b".
                var text = string.Join("；", values);
                // Empty or missing values add no heading. Two empty strings still join to "；" and
                // do get a section.
                if (text.Length == 0) return;
                // The name goes above the joined text, with 16 for the name and 13 for the body.
                content.Children.Add(T(name, 16));
                content.Children.Add(T(text, 13));
            }
        }

        internal sealed class DetailVersion
        {
            /// <summary>
            /// The version captured when this detail was built. SelectAsync passes it to
            /// DetailCurrent, so clicks on an outdated detail are ignored.
            /// </summary>
            public int version;
            public DetailSections sections;
        }

        internal sealed class RepresentativeMatch
        {
            public StyleLightweightRepresentative representative;
            public DetailVersion detail;

            /// <summary>
            /// Matches on the reference's Number, not its PhotoId.
            /// </summary>
            internal bool IsRepresentative(StyleLightweightReference r) => r.Number == representative.Photo;
        }

        internal sealed class ReferencePhoto
        {
            public StyleLightweightReference source;
            public StyleLibraryPhoto reference;
            public RepresentativeMatch match;

            internal bool IsSource(StyleLibraryPhoto p) => p.PhotoId == source.PhotoId;

            internal Task<string> ThumbnailAsync(CancellationToken ct) =>
                match.detail.sections.view.client.ThumbnailAsync(match.detail.sections.style.StyleId, reference, ct);

            internal Task<string> PhotoAsync(CancellationToken ct) =>
                match.detail.sections.view.client.PhotoAsync(match.detail.sections.style.StyleId, reference, false, ct);

            internal Task SelectAsync()
            {
                var sections = match.detail.sections;
                // Stops when the view reports that this style, photo and version are no longer
                // current.
                if (!sections.view.DetailCurrent(sections.style, sections.photo, match.detail.version)) return Task.CompletedTask;
                // Sets the view's photo id before ShowDetail, so the rebuilt detail opens on this
                // reference.
                sections.view.photoId = source.PhotoId;
                sections.view.ShowDetail(sections.style);
                return Task.CompletedTask;
            }
        }

        private sealed partial class MakeupEditor
        {
            public OwnedForm form = null!;
            public AppSettings account;
            public StyleLibraryView view;
            public long revision;
            public ComboBox pick;
            public string? crop;
            public string? tight;
            public string? source;
            public string? selectedPhoto;
            public StyleLibraryPhoto[] photos;
            public StyleLibraryStyle style;
            public Image sourceImage;
            public bool processing;
            public HashSet<string> drafts;
            public TextBox description;
            public string? previewBoard;
            public Image boardImage;
            public CloudBillingClient billing;
            public StyleMakeupStore store;
            public StyleMakeupAsset? existing;

            internal AppSettings GetAccount() => account;

            internal bool IsCurrentPhoto(StyleLibraryPhoto p) => p.PhotoId == view.photoId;

            internal void ShowImage(Image target, string path)
            {
                var bitmap = new Bitmap(path);
                // Only bitmaps the form still tracks are disposed. Bitmaps it does not track are
                // left untouched.
                if (target.Source is Bitmap old && form.Bitmaps.Remove(old))
                {
                    // Clears the control before Dispose, so it never keeps pointing at a disposed
                    // bitmap.
                    target.Source = null;
                    old.Dispose();
                }
                form.Own(target, bitmap);
                target.Source = bitmap;
            }

            internal void Check() => form.Check();

            internal void CheckCurrent()
            {
                view.Check();
                form.Cancellation.Token.ThrowIfCancellationRequested();
            }

            internal Task ExtractAsync() => form.Run(ExtractCoreAsync);

            internal async Task ExtractCoreAsync()
            {
                // Returns at once if another action is already running on this editor.
                if (processing) return;
                processing = true;
                pick.IsEnabled = false;
                try
                {
                    var job = new MakeupBoardJob();
                    // With no source yet, the user is first asked to select a photo. The check
                    // below fails if none was chosen.
                    if (source == null) await SelectPhotoTask();
                    Check();
                    if (source == null) throw new InvalidOperationException("请先选择来源照片。");
                    job.input = source;
                    // Each run gets its own draft folder named by a 32-character GUID. The folder
                    // is recorded in drafts.
                    job.directory = Path.Combine(AppPaths.RootDirectory, "cache", "style-makeup-drafts", Guid.NewGuid().ToString("N"));
                    drafts.Add(job.directory);
                    job.token = form.Cancellation.Token;
                    // Item1 becomes crop, which is also the hair crop. Item2 becomes tight, which
                    // is also the face crop. Both must be present.
                    var faces = await Task.Run(() => job.DeriveCrops(), job.token);
                    Check();
                    if (faces.Item1 == null || faces.Item2 == null) throw new InvalidOperationException("未检测到清晰人脸，请换一张参考照片。");
                    crop = faces.Item1;
                    tight = faces.Item2;
                    ShowImage(sourceImage, crop);
                    job.board = Path.Combine(job.directory, "board-preview.png");
                    job.text = description.Text;
                    job.faceCrop = tight;
                    job.hairCrop = crop;
                    // Renders the board to board-preview.png inside the draft folder, using the
                    // description text as it is at this moment.
                    await Task.Run(() => job.RenderBoard(), job.token);
                    Check();
                    previewBoard = job.board;
                    ShowImage(boardImage, job.board);
                    form.Message.Text = "色板已就绪。请核对英文妆发描述后保存；原脸只保留在本机。";
                }
                finally
                {
                    processing = false;
                    // The picker is re-enabled only while the view still owns the editor and the
                    // form is not cancelled.
                    if (view.Owns() && !form.Cancellation.IsCancellationRequested) pick.IsEnabled = true;
                }
            }

            internal Task DescribeAsync() => form.Run(DescribeCoreAsync);

            internal async Task DescribeCoreAsync()
            {
                if (processing) return;
                // Needs the crop that ExtractAsync sets.
                if (crop == null) throw new InvalidOperationException("请先抽取妆发色板。");
                processing = true;
                pick.IsEnabled = false;
                try
                {
                    var text = await StyleGroomingAuthor.DescribeAsync(AIVideoStudio.App.Services.HttpClient, billing, crop, Logger.Write, form.Cancellation.Token);
                    Check();
                    // A null result keeps whatever the user has already typed.
                    if (text != null) description.Text = text;
                    form.Message.Text = text == null ? "未取得有效英文描述，可手动填写。" : "英文描述已更新，请核对并保存。";
                }
                finally
                {
                    processing = false;
                    if (view.Owns() && !form.Cancellation.IsCancellationRequested) pick.IsEnabled = true;
                }
            }

            internal Task PreviewAsync() => form.Run(PreviewCoreAsync);

            internal async Task PreviewCoreAsync()
            {
                if (previewBoard == null) throw new InvalidOperationException("请先抽取或加载色板。");
                // CanDismiss is passed as the rule for closing the preview, so the preview follows
                // the editor's own lifetime.
                await view.owner.ShowImagePreviewAsync([ImagePreviewEntry.Local(previewBoard)], 0, CanDismiss, form.Window);
            }

            internal bool CanDismiss() => view.Owns() && !form.Cancellation.IsCancellationRequested;

            internal Task DeleteAsync() => form.Run(DeleteCoreAsync);

            /// <summary>
            /// Unlike the other actions, this one leaves the picker enabled.
            /// </summary>
            internal async Task DeleteCoreAsync()
            {
                if (processing) return;
                processing = true;
                try
                {
                    var deleted = await view.client.DeleteGroomingAsync(style.StyleId, form.Cancellation.Token);
                    Check();
                    // The local grooming record is removed only after the remote delete succeeds
                    // and Check passes.
                    store.Remove(style.StyleId);
                    view.Update(deleted);
                    form.Window.Close();
                    // Closes the editor first, then redraws the detail from the returned style
                    // only if the view still owns it.
                    if (view.Owns()) view.ShowDetail(deleted);
                }
                finally { processing = false; }
            }

            internal Task SaveAsync() => form.Run(SaveTask);

            /// <summary>
            /// Without a new selection, the saved asset's photo counts as selected. If both are
            /// null, this matches only a photo whose PhotoId is null.
            /// </summary>
            internal bool IsSelectedPhoto(StyleLibraryPhoto p) => p.PhotoId == (selectedPhoto ?? existing?.PhotoId);

            internal void OnPhotoPicked(object? sender, SelectionChangedEventArgs e)
            {
                // Selection changes made while processing or while the window is hidden start
                // nothing.
                if (!processing && form.Window.IsVisible) _ = form.Run(SelectPhotoTask);
            }

            internal void OnOpened(object? sender, EventArgs e) => _ = form.Run(LoadTask);
        }
    }
}
