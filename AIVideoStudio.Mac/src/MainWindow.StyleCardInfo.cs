/*
 * Shows a modal information dialog for a style studio card, with a cover image and a preview list
 * fetched through the cloud style library client. Opening is skipped while the studio is inactive
 * or another info dialog is already shown, and the dialog closes itself when the studio's lifetime
 * token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using AIVideoStudio.Core.Services;
namespace AIVideoStudio.Mac;
public sealed partial class MainWindow : Window
{
    sealed partial class StyleStudioBrowser
    {
        internal async Task OpenStyleStudioCardAsync(StyleStudioCard card)
        {
            if (!studio.Active || infoOpen) return;
            var dialog = window.ModelDialog(card.Title, new Border(), 500, 540);
            dialog.Name = "StyleStudioInfoDialog";
            var cover = new ContentControl { Name = "StyleStudioInfoCover", Height = 280, };
            // Cards whose key is absent from cardsByKey get no cover image or preview, only the
            // empty cover area.
            if (cardsByKey.TryGetValue(card.Key, out var entry))
            {
                var client = new CloudStyleLibraryClient(AIVideoStudio.App.Services.HttpClient, ModelBaseUrl,
                    AIVideoStudio.App.Services.Settings.CloudAccountToken ?? "",
                    Path.Combine(AppPaths.RootDirectory, "style-library-cache"));
                // The cover loads without being awaited, so the dialog opens at once.
                _ = LoadPreviewAsync(card, client, cover);
                // Previews stay enabled only while the studio is active and this dialog is
                // visible.
                window.AttachImagePreview(cover, () => StylePreviewEntries(card, client), () => studio.Active && dialog.IsVisible, null);
            }

            dialog.Content = DialogLayout.WithFooter(Column(cover, Text(card.Title, 18, "#F2F3F5"),
                Text(card.Public?.Summary ?? card.Private?.Summary ?? "暂无说明", 13, "#F2F3F5")),
                DialogLayout.Actions(window.Button("关闭", dialog.Close)), new Thickness(20), 12);
            // Cancellation may fire off the UI thread, so Close is posted to the dispatcher.
            var close = studio.Lifetime.Token.Register(() => Dispatcher.UIThread.Post(dialog.Close));
            try
            {
                infoOpen = true;
                try { await dialog.ShowDialog(window); }
                finally { infoOpen = false; }
            }
            finally { close.Dispose(); }
        }
        IReadOnlyList<ImagePreviewEntry> StylePreviewEntries(StyleStudioCard card, CloudStyleLibraryClient client)
        {
            // Public cards yield a single entry; otherwise each private photo becomes its own
            // entry.
            var publicStyle = card.Public;
            if (publicStyle == null)
                return card.Private.Photos.Select(p => new ImagePreviewEntry(card.Title,
                    ct => client.PhotoAsync(card.Id, p, false, ct))).ToArray();
            return new[] { new ImagePreviewEntry(card.Title,
                ct => LoadPublicStylePreviewAsync(client, publicStyle, false, ct)) };
        }
    }
}
