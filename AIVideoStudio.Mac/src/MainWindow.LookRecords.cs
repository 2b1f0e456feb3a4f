/*
 * Fetches a garment's look records, including deleted ones, and replaces the in-memory list with
 * them. It then resyncs the model selection, resets photo paging and re-renders the gallery. The
 * owner passed in is rechecked with CheckModelMutation before and after each stage.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        private async Task LoadLookRecordsAsync(ModelMutationOwner current)
        {
            CheckModelMutation(current);
            // The owner's token goes with the request, so the fetch can be cancelled through it.
            var loaded = await client.ListAsync(
                "garments/" + E(current.Garment)
                    + "/records?include_deleted=true",
                current.Token);
            CheckModelMutation(current);
            // Clear then AddRange refills the existing list in place rather than assigning a new
            // one.
            records.Clear();
            records.AddRange(loaded);
            SyncModelSelection();
            CheckModelMutation(current);
            lookTrash = !current.Trash;
            // Paging restarts at the first page, and the photo signature is cleared before
            // rendering.
            modelPhotoPage = 0;
            modelPhotoSignature = null;
            CheckModelMutation(current with { Trash = lookTrash });
            RenderGeneratedGallery();
            CheckModelMutation(current with { Trash = lookTrash });
        }

        /// <summary>
        /// Private and Public are both nullable, so a choice can hold either kind of style.
        /// </summary>
        private sealed record LibraryStyleChoice(
            string Key,
            string Name,
            StyleLibraryStyle? Private,
            PublicStyle? Public);
    }
}
