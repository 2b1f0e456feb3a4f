/*
 * Collects source images for an existing garment and uploads them with a chosen role. Append adds
 * picked or supplied paths without duplicates and re-renders the list, while UploadAll sends each
 * file in order. Ownership is checked around each await so that a changed detail view stops the
 * work.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using AIVideoStudio.Core.Services;
using System.Text.Json;
using PictureBox = Avalonia.Controls.Image;
using SkiaSharp;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class GarmentLibraryView
    {
        internal sealed class SourceImageUpload
        {
            public GarmentLibraryView view = null!;
            public string id = null!;
            public long version;
            public List<string> files = null!;
            public StackPanel list = null!;
            public ComboBox role = null!;

            internal async Task Append(IReadOnlyList<string>? supplied = null)
            {
                try
                {
                    view.CheckOwnership(id, version);
                    var picks = await view.PickImages(supplied);
                    // Checked again because the picker awaits, and the view can move on in the
                    // meantime.
                    view.CheckOwnership(id, version);
                    files.AddRange(picks.Where(x => !files.Contains(x)));
                    view.RenderPicked(files, list, "GarmentUploadRemove-");
                }
                catch (Exception e)
                {
                    // Errors, including ownership failures, end here as a status message instead
                    // of propagating.
                    view.status.Text = e.Message + " 可重试。";
                }
            }

            internal bool IsNew(string x) => !files.Contains(x);
            internal Task Add() => Append();
            internal Task AddPicked(IReadOnlyList<string> paths) => Append(paths);
            internal Task AddDropped(IReadOnlyList<string> paths) => Append(paths);

            internal async Task UploadAll()
            {
                view.CheckOwnership(id, version);
                // Unlike Append, errors here reach the caller, including this one for an empty
                // list.
                if (files.Count == 0)
                    throw new InvalidOperationException("请先选择图片。");
                // The role index is read for each file, so every file uses the current role
                // selection.
                foreach (var file in files)
                    await view.Upload(id, file, SourceRoles[role.SelectedIndex]);
                view.CheckOwnership(id, version);
            }
        }
    }
}
