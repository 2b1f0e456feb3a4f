using AIVideoStudio.App.ViewModels;
using Avalonia.Platform.Storage;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class HistoryWorkspace
    {
        /// <summary>
        /// A job as it was when an action started: the row, its id and cloud owner, and its
        /// membership version, so StillMember can tell whether the same row is still listed.
        /// </summary>
        private sealed record FrozenJob(JobItemViewModel Item, string Id, string Owner, long Membership);

        /// <summary>The ticked jobs in list order; ticks of jobs no longer listed are left out.</summary>
        private JobItemViewModel[] SelectedJobs() => Model.Jobs.Where(checkedJobs.Contains).ToArray();

        /// <summary>One entry of a task's action list: its label and the work it starts.</summary>
        private sealed record TaskAction(string Label, Func<Task> Run)
        {
            public TaskAction(string label, Action run) : this(label, () => { run(); return Task.CompletedTask; }) { }
        }
        /// <summary>Shows the job's detail: selects it in the list (the selection handler renders it) and opens the inspector.</summary>
        private void Select(JobItemViewModel job)
        {
            list.SelectedItem = job;
            ShowInspector(true);
        }

        /// <summary>The workflow materials panel of the detail now shown (empty when the detail has none).</summary>
        private Avalonia.Controls.StackPanel diagnosticRoot =>
            detail.Children.OfType<Avalonia.Controls.StackPanel>().FirstOrDefault(panel => panel.Name == "HistoryWorkflowMaterials") ?? new();

        /// <summary>The job's local result videos that still exist.</summary>
        private static string[] ResultVideoPaths(JobItemViewModel job) =>
            AIVideoStudio.Core.Services.HistoryResultFiles.LocalOutputs(job.Record)
                .Where(path => new[] { ".mp4", ".mov", ".m4v" }.Contains(Path.GetExtension(path).ToLowerInvariant())).ToArray();

        /// <summary>Copies the job's result videos into a folder the user picks; existing names are not overwritten.</summary>
        private async Task ExportAsync(JobItemViewModel job)
        {
            var paths = ResultVideoPaths(job);
            if (paths.Length == 0 || !Owns()) return;
            var folders = await owner.StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions { Title = "导出视频到", AllowMultiple = false });
            var folder = folders.FirstOrDefault()?.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(folder) || !Owns()) return;
            foreach (var path in paths)
            {
                var target = Path.Combine(folder, Path.GetFileName(path));
                for (var copy = 2; File.Exists(target); copy++)
                    target = Path.Combine(folder, Path.GetFileNameWithoutExtension(path) + $" ({copy})" + Path.GetExtension(path));
                await Task.Run(() => File.Copy(path, target));
            }
            Model.StatusBar = $"已导出 {paths.Length} 个视频：" + folder;
        }
    }
}
