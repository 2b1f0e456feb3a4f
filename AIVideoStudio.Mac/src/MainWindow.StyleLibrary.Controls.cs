/*
 * Sets the enabled, visible and label state of the extract, continue, stop and skip buttons from
 * the batch state and the checked source photos.
 */
using AIVideoStudio.Core.Services;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    sealed partial class StyleLibraryView
    {
        void Busy()
        {
            if (!Owns() || form.Cancellation.IsCancellationRequested)
            {
                return;
            }
            // Extraction needs an idle batch, no unfinished items and at least one checked source;
            // three checked photos label it 3 × 0.50 = ¥1.50.
            extract.IsEnabled = !batch.Running && !preparing && !batch.Items.Any(x => !x.Completed) && Supplied().Length != 0;
            extract.Content = Supplied().Length != 0 ? $"抽取 {Supplied().Length} 张 · ¥{Supplied().Length * 0.50m:0.00}" : "请选择来源照片";
            continueButton.IsVisible = batch.Items.Any(x => !x.Completed);
            continueButton.IsEnabled = !batch.Running && !preparing;
            stop.IsVisible = batch.Running;
            skip.IsVisible = !batch.Running && batch.Items.Any(x => !x.Completed && !x.GenerationStarted);
        }
    }
}
