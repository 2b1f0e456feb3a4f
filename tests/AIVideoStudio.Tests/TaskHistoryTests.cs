using AIVideoStudio.App;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Task history: a job saved through the hub's JobStore is listed on the next load, and
/// once the history deletes it as MainViewModel.Remove does (MarkDeleted, then the list saved
/// without it) the next load no longer has it.
/// </summary>
[Collection("Services hub")]
public class TaskHistoryTests
{
    [Fact]
    public void SavedJobComesBackAndDeleteRemovesIt()
    {
        var job = new JobRecord { Title = "历史任务", TaskKind = JobTaskKind.Image };
        Services.JobStore.SaveNewJob(job);
        Services.JobStore.Save([job]);

        Assert.Contains(new JobStore(AppPaths.JobsFile, AppPaths.JobsDirectory).Load(), r => r.Id == job.Id && r.Title == "历史任务");

        Services.JobStore.MarkDeleted(job.Id);
        Services.JobStore.Save([]);

        Assert.DoesNotContain(new JobStore(AppPaths.JobsFile, AppPaths.JobsDirectory).Load(), r => r.Id == job.Id);
    }
}
