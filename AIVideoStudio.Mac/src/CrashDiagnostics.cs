using System.Diagnostics;

namespace AIVideoStudio.Mac;

/// <summary>Writes unhandled and unobserved failures to the program log, and reports memory use for log lines.</summary>
public static class CrashDiagnostics
{
    private static int installed;

    public static void Install(Action<string> write)
    {
        // Installed once; later calls keep the first writer.
        if (Interlocked.Exchange(ref installed, 1) != 0) return;
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write(write, "未处理异常" + (e.IsTerminating ? "（进程将退出）" : "") + "：" + e.ExceptionObject + " · " + Memory());
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write(write, "未观察的任务异常：" + e.Exception);
            e.SetObserved();
        };
    }

    /// <summary>Working set and managed heap, e.g. "内存 412 MB（托管 96 MB）".</summary>
    public static string Memory()
    {
        using var process = Process.GetCurrentProcess();
        return $"内存 {process.WorkingSet64 / (1024 * 1024)} MB（托管 {GC.GetTotalMemory(false) / (1024 * 1024)} MB）";
    }

    private static void Write(Action<string> write, string text)
    {
        try { write(text); }
        catch (Exception) { }
    }
}
