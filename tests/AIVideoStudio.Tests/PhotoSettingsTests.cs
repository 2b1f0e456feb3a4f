using System.Reflection;
using System.Runtime.CompilerServices;
using AIVideoStudio.Mac;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Photo settings: the photo-style picker's load tracking. The picker is made without its
/// constructor (no display), holding only its set of tracked loads, and its private Track is
/// reached by reflection.
/// </summary>
public class PhotoSettingsTests
{
    [Fact]
    public void TrackingALoadWaitsForTheLockThatFinishedLoadsTakeToLeaveTheSet()
    {
        var type = typeof(MainWindow).GetNestedType("PhotoStylePickerController", BindingFlags.NonPublic)!;
        var picker = RuntimeHelpers.GetUninitializedObject(type);
        var fields = BindingFlags.Instance | BindingFlags.NonPublic;
        var work = new HashSet<Task>();
        type.GetField("work", fields)!.SetValue(picker, work);
        var load = new TaskCompletionSource().Task;
        Task tracking;
        // While a finished load's continuation holds the set to remove itself, a new load must
        // not be added beside it.
        lock (work)
        {
            using var started = new ManualResetEventSlim();
            tracking = Task.Run(() => { started.Set(); type.GetMethod("Track", fields)!.Invoke(picker, [load]); });
            started.Wait();
            Thread.Sleep(500);
            Assert.Empty(work);
        }
        tracking.Wait();
        Assert.Single(work);
    }
}
