using System.Net.Http;
using System.Net.Http.Json;
using System.IO.Compression;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class StyleLibraryView
    {
        /// <summary>
        /// Opens a dialog that fixes one hair-and-makeup look for a style. It holds a faceless
        /// colour board cut from one photo, plus an English description. Draft folders made while
        /// the dialog is open are deleted when it closes, whatever the outcome.
        /// </summary>
        private async Task EditStyleMakeupAsync(StyleLibraryStyle style)
        {
            // Only one such dialog may run at a time, and none while the view is busy.
            if (busy || dialogs.Count > 0) return;
            using var form = new OwnedForm(this, "固定妆发 · " + style.Name, "StyleMakeupDialog", lifetime.Token);
            var account = AIVideoStudio.App.Services.CloneCurrentSettings();
            // The settings are copied, so pointing the cloud base URL at the model endpoint does
            // not change the app-wide settings.
            account.CloudBaseUrl = ModelBaseUrl;
            var billing = new CloudBillingClient(AIVideoStudio.App.Services.HttpClient,
                () => account, AIVideoStudio.App.Services.Logger.Write);
            var store = CurrentStyleMakeupStore();
            var existing = store.Get(style.StyleId);
            var photos = style.Photos.ToArray();
            // The dialog's state and steps (extract, describe, preview, remove, save) are
            // MakeupEditor's (MainWindow.StyleDetailSections.cs, MainWindow.MakeupBoard.cs). Every extraction increments
            // its revision; processing makes extract, describe, save and remove mutually
            // exclusive. Draft folders use ordinal comparison because they are file-system paths.
            var editor = new MakeupEditor
            {
                form = form, account = account, view = this, billing = billing, store = store, existing = existing,
                photos = photos, style = style, drafts = new HashSet<string>(StringComparer.Ordinal),
                previewBoard = existing?.Path,
                sourceImage = new Image { Name = "StyleMakeupSource", Height = 200, Stretch = Stretch.Uniform },
                boardImage = new Image { Name = "StyleMakeupBoard", Height = 200, Stretch = Stretch.Uniform }
            };
            // The initial selection is the photo of the saved look. When nothing matches,
            // FindIndex returns -1 and Math.Max turns it into 0, the first photo.
            var pick = editor.pick = new ComboBox
            {
                Name = "StyleMakeupPhoto",
                ItemsSource = photos.Select((p, i) => $"照片 {i + 1} · {p.Summary}").ToArray(),
                SelectedIndex = Math.Max(0, Array.FindIndex(photos, editor.IsSelectedPhoto)),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var description = editor.description = new TextBox
            {
                Name = "StyleMakeupDescription", Text = existing?.Description ?? "",
                AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80,
                Watermark = "Hair: ... Makeup: ...（英文，可选）"
            };
            var images = new Grid { ColumnDefinitions = new("*,*"), ColumnSpacing = 12 };
            images.Children.Add(Col(T("来源照片 / 头发", 12), editor.sourceImage));
            var boardColumn = Col(T("发送给模型的无脸色板", 12), editor.boardImage);
            Grid.SetColumn(boardColumn, 1); images.Children.Add(boardColumn);
            if (existing is not null) editor.ShowImage(editor.boardImage, existing.Path);
            var extract = B("抽取妆发色板", "StyleMakeupExtract", editor.ExtractAsync);
            var describe = B("自动描述妆发", "StyleMakeupDescribe", editor.DescribeAsync);
            var preview = B("放大色板", "StyleMakeupPreview", editor.PreviewAsync);
            var remove = B("移除固定妆发", "StyleMakeupRemove", editor.DeleteAsync);
            var save = B("保存固定妆发", "StyleMakeupSave", editor.SaveAsync);
            // Changing the photo loads its source; extraction then runs on the next click.
            pick.SelectionChanged += editor.OnPhotoPicked;
            form.Form.Children.Add(T(
                "该风格的所有拍摄共用无脸色板和英文描述。明确选用的模特 Look 优先；男模默认保留自身妆发。", 13));
            form.Form.Children.Add(pick); form.Form.Children.Add(images);
            form.Form.Children.Add(DialogLayout.Actions(extract, describe, preview));
            form.Form.Children.Add(description);
            form.Form.Children.Add(remove);
            // Loading runs when the window opens, not before, so status and previews update
            // inside a visible window.
            form.Window.Opened += editor.OnOpened;
            try { await form.Show(new(), save, null, "取消"); } finally
            {
                // Deleting one draft folder can fail with IOException, for example while a preview
                // bitmap still holds a file. That error is ignored so the remaining folders are
                // still cleaned up.
                foreach (var path in editor.drafts) try { if (Directory.Exists(path)) Directory.Delete(path, true); }
                catch (IOException) { }
            }
            // (Another build's steps stood here as local functions, on MakeupWorkflow,
            // NanaBananaClient, RunLedgerIo and EnsureLibraryAssetsAsync, which exist nowhere;
            // they repeated MakeupEditor's.)
        }
    }
}
