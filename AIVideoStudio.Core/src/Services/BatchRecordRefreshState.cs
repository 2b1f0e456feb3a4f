using System.Text.Json;
namespace AIVideoStudio.Core.Services;
/// <summary>
/// Decides whether an open group-style catalog page may refresh on its own. The lightweight status
/// endpoint tells the browser whether a one-second poll is warranted; this class also avoids tearing
/// down focused rename/description controls when polling returns an unchanged page.
/// </summary>
public sealed class BatchRecordRefreshState
{
    string _signature = "";
    public bool ShouldPoll { get; private set; }

    public bool Update(JsonElement snapshot, int page)
    {
        ShouldPoll = GroupStyleBatchProgress.From(snapshot).Active > 0;
        // Including the page number makes a page change force a rebuild even when the JSON is
        // identical.
        var signature = page + ":" + snapshot.GetRawText();
        // Returning false on an identical snapshot leaves focused edit controls in place.
        if (signature == _signature) { return false; }
        _signature = signature;
        return true;
    }
}
