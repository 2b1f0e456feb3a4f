using AIVideoStudio.App.ViewModels;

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
    }
}
