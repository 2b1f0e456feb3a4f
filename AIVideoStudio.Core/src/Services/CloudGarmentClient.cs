/*
 * Wraps a cloud garment-library HTTP API. Each call builds a bearer-authenticated request under a
 * base URL ending in "/cloud" and sends it through the shared HttpClient; a failing status becomes
 * an InvalidOperationException with a localized message, and a success returns the cloned JSON
 * root. List endpoints are read page by page, shared between concurrent callers of the same path,
 * and saved as per-path JSON snapshots in a cache folder keyed by base URL and token. A revision
 * counter, raised after each successful non-GET request, ties snapshots and in-flight scans
 * together: a scan that overlaps a write is restarted, its snapshot is dropped, and older cached
 * snapshots come back marked as stale. Uploads try a presigned direct PUT first and fall back to
 * streaming the file through the API, while static helpers pick related records out of listed JSON
 * arrays.
 */
namespace AIVideoStudio.Core.Services;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
/// <summary>
/// Each instance owns its own revision counter, shared-list table and locks. Only calls made
/// through the same instance can share list scans or invalidate each other's snapshot writes.
/// </summary>
public sealed class CloudGarmentClient
{
    /// <summary>
    /// _diagnosticLog, when set, receives the request body of look-board calls and the body of
    /// their failing responses.
    /// </summary>
    HttpClient http; readonly Action<string>? _diagnosticLog;
    /// <summary>
    /// _cacheDirectory is null when no cache root was given, which turns every snapshot read and
    /// write into a no-op. _listSync guards _listRequests and the reader counters. _cacheCommitLock
    /// pairs revision increments with snapshot commits.
    /// </summary>
    readonly string _root,_token; readonly string? _cacheDirectory; readonly object _listSync=new(),_cacheCommitLock=new();
    /// <summary>
    /// The keys have the form "revision:path", so a write that raises the revision makes later
    /// callers start a new scan instead of joining one that began before the write.
    /// </summary>
    readonly Dictionary<string,SharedListRequest> _listRequests=new();
    /// <summary>
    /// Starts at 0 and only grows. SendAsync raises it under _cacheCommitLock after every
    /// successful non-GET response, and readers use Volatile.Read.
    /// </summary>
    long _cacheRevision;
    /// <summary>
    /// One paged fetch that several ListAsync callers await together, plus the bookkeeping that
    /// decides when nobody needs it any more.
    /// </summary>
    sealed class SharedListRequest
    {
        /// <summary>
        /// Lazy defers the fetch until the first reader asks for Value. The default thread-safe
        /// mode runs the factory once even when several readers reach it at the same time.
        /// </summary>
        public readonly Lazy<Task<List<JsonElement>>> Work;
        /// <summary>
        /// The fetch receives this token rather than any caller's token. Only
        /// ReleaseUnusedListAsync cancels it, after the last reader has left.
        /// </summary>
        public readonly CancellationTokenSource Cancellation=new();
        /// <summary>
        /// The number of callers currently awaiting Work, changed only under _listSync.
        /// </summary>
        public int Readers;
        /// <summary>
        /// Raised when a reader joins and when the last reader leaves. A release scheduled with an
        /// older value can therefore tell that the request was picked up again in the meantime.
        /// </summary>
        public long ReleaseVersion;
        public SharedListRequest(Func<CancellationToken,Task<List<JsonElement>>> fetch)=>
            Work=new(()=>fetch(Cancellation.Token));
    }
    /// <summary>
    /// POSTs the given operation ids as the JSON body. Like every successful non-GET call, it
    /// raises the cache revision.
    /// </summary>
    public Task<JsonElement> DismissFailedGarmentRequestsAsync(string garment,string[] operations,CancellationToken ct=default)=>
        SendAsync(HttpMethod.Post,"group-style-batches/garment-activity/"+Escape(garment)+"/dismiss-failed",JsonContent.Create(new{operations}),ct);
    /// <summary>
    /// The cache folder name is the first 24 hex characters of SHA-256 over the normalized URL, a
    /// newline and the token. Different servers or logins therefore get separate snapshot folders,
    /// and the token itself never appears in the path.
    /// </summary>
    public CloudGarmentClient(HttpClient http,string baseUrl,string token,string? cacheRoot=null,Action<string>? diagnosticLog=null)
    { this.http=http; _diagnosticLog=diagnosticLog; _root=Normalize(baseUrl); _token=token;
      _cacheDirectory=cacheRoot is null ? null : Path.Combine(cacheRoot,Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Normalize(baseUrl)+"\n"+token))).Substring(0,24)); }
    /// <summary>
    /// Each snapshot file is named by the full 64-character hex SHA-256 of the list path, query
    /// string included, so "garments" and "garments?x=1" are cached separately.
    /// </summary>
    string? SnapshotPath(string path)=>_cacheDirectory is null ? null :
        Path.Combine(_cacheDirectory,Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)))+".json");
    /// <summary>
    /// Returns null when caching is off, or when the file is missing, unreadable, not valid JSON,
    /// has no Items, or holds any item that is not a JSON object. A snapshot whose revision differs
    /// from a nonzero current revision is still returned, but with SavedAt set to
    /// DateTimeOffset.MinValue so that IsFresh reports false. For example, a file saved at revision
    /// 3 read while the counter is 5 keeps its items but is stale; with the counter still 0, no
    /// write has happened through this client, so the snapshot is returned unchanged.
    /// </summary>
    public async Task<ListSnapshot?> ReadCachedListAsync(string path,CancellationToken ct=default)
    {
        if(SnapshotPath(path) is not {} file)return null;
        try
        {
            await using var input=File.OpenRead(file);
            var snapshot=await JsonSerializer.DeserializeAsync<ListSnapshot>(input,cancellationToken:ct).ConfigureAwait(false);
            // One non-object item rejects the whole snapshot rather than returning a partial list.
            if(snapshot?.Items is null||!snapshot.Items.All(x=>x.ValueKind==JsonValueKind.Object))return null;
            var currentRevision=Volatile.Read(ref _cacheRevision);
            return currentRevision!=0&&snapshot.Revision!=currentRevision
                ? snapshot with{SavedAt=DateTimeOffset.MinValue}
                : snapshot;
        }
        catch(Exception error)when(error is IOException or UnauthorizedAccessException or JsonException)
        { return null; }
    }
    /// <summary>
    /// Writes the snapshot to a hidden temporary file first and then, under _cacheCommitLock,
    /// replaces the target only if the revision still equals the one the items were read at.
    /// Because SendAsync raises the revision under the same lock, a write that finishes during the
    /// scan either lands before the check, so the stale file is dropped, or after the move. IO,
    /// permission and JSON errors are swallowed, so a cache failure never fails the list call.
    /// </summary>
    async Task SaveListAsync(string path,List<JsonElement> items,long revision,CancellationToken ct,DateTimeOffset? savedAt=null)
    {
        if(SnapshotPath(path) is not {} file)return;
        try
        {
            var directory=Path.GetDirectoryName(file);
            // Path.GetDirectoryName can return null or empty for a root path, and then there is
            // nowhere to write.
            if(string.IsNullOrWhiteSpace(directory))return;
            Directory.CreateDirectory(directory);
            // The temporary file sits in the target's own folder, so the later File.Move stays
            // within one volume, and a partly written snapshot never carries the real name.
            var temp=Path.Combine(directory,"."+Guid.NewGuid().ToString("N")+".tmp");
            await using(var output=File.Create(temp))
                await JsonSerializer.SerializeAsync(output,new ListSnapshot(savedAt??DateTimeOffset.UtcNow,items,revision),cancellationToken:ct).ConfigureAwait(false);
            lock(_cacheCommitLock)
            {
                // The revision moved while the file was being serialized, so these items may
                // predate a committed write and are thrown away.
                if(Volatile.Read(ref _cacheRevision)!=revision){File.Delete(temp);return;}
                File.Move(temp,file,true);
            }
        }
        catch(Exception error)when(error is IOException or UnauthorizedAccessException or JsonException){}
    }
    /// <summary>
    /// Body of supplier-import/merge-confirm for a legacy draft that kept no merge context: the
    /// style's name and number, the import group and supplier, and the hashes of its product images.
    /// </summary>
    public static object SupplierMergeBody(SupplierImportPlan plan, SupplierImportStyle style) => new Dictionary<string, object>
    {
        ["name"] = style.Name,
        ["style_no"] = style.StyleNo,
        ["group_id"] = plan.GroupId,
        ["supplier"] = plan.Supplier,
        ["front_hashes"] = style.Images.Where(i => i.Selected && i.Kind == "PRODUCT_SOURCE").Select(i => i.Sha256).ToArray()
    };

    /// <summary>
    /// Works in two passes over one materialized array. First it collects the parent_id of every
    /// ASSET record whose payload asset_type is LOOK_BOARD. Then, for each LOOK record whose
    /// record_id is in that set, it takes the payload style_id, or the LOOK's parent_id when
    /// style_id is missing or empty, and drops empty results. Example: ASSET{parent_id:"L1",
    /// payload.asset_type:"LOOK_BOARD"} plus LOOK{record_id:"L1", parent_id:"S1"} yields {"S1"}.
    /// </summary>
    public static HashSet<string> GeneratedStyleIds(IEnumerable<JsonElement> records)
    {
        // The input is enumerated twice below, so it is buffered once here.
        var all=records.ToArray();
        var lookIds=all.Where(x=>Text(x,"kind")=="ASSET"&&x.TryGetProperty("payload",out var p)&&Text(p,"asset_type")=="LOOK_BOARD").Select(x=>Text(x,"parent_id")).ToHashSet();
        return all.Where(x=>Text(x,"kind")=="LOOK"&&lookIds.Contains(Text(x,"record_id")))
            .Select(x=>x.TryGetProperty("payload",out var p)&&Text(p,"style_id") is {Length:>0}style?style:Text(x,"parent_id"))
            .Where(x=>x.Length>0).ToHashSet();
    }
    /// <summary>
    /// Returns "" for a non-object element, a missing key or a non-string value. Callers can
    /// therefore compare results directly and may even pass a default JsonElement, as
    /// FindArchivedBoardLook does when nothing matched.
    /// </summary>
    internal static string Text(JsonElement x,string key)
    {return x.ValueKind!=JsonValueKind.Object||!x.TryGetProperty(key,out var v)||v.ValueKind!=JsonValueKind.String?"":v.GetString()!;}
    /// <summary>
    /// Picks the STYLE record with the largest integer created_at, treating a missing or
    /// non-integer value as 0, and returns every STYLE record that shares its payload
    /// analysis_operation_id. Records without that id compare as "". Example: S1(created 10, op A),
    /// S2(20, op B), S3(5, op B) gives [S2, S3]. With no STYLE records, LastOrDefault yields an
    /// undefined element and the result is empty.
    /// </summary>
    public static JsonElement[] LatestStyleBatch(IEnumerable<JsonElement> records)
    {
        var styles=records.Where(x=>x.TryGetProperty("kind",out var k)&&k.GetString()=="STYLE").ToArray();
        static long Created(JsonElement x)=>x.TryGetProperty("created_at",out var v)&&v.TryGetInt64(out var n)?n:0;
        static string AnalysisOperation(JsonElement x)=>x.TryGetProperty("payload",out var p)&&p.TryGetProperty("analysis_operation_id",out var v)?v.GetString()??"":"";
        // OrderBy is stable, so among equal created_at values the one that appears last in the
        // input wins.
        var latest=styles.OrderBy(Created).LastOrDefault();
        if(latest.ValueKind!=JsonValueKind.Object)return [];
        var operation=AnalysisOperation(latest);
        return styles.Where(x=>AnalysisOperation(x)==operation).ToArray();
    }
    /// <summary>
    /// Reads the look_id from the operation and returns true only when a LOOK_BOARD ASSET record of
    /// the same garment has that look as its parent_id. An empty garment or look id returns false.
    /// </summary>
    public static bool HasArchivedBoard(string garment,JsonElement operation,IEnumerable<JsonElement> records)
    {
        var look=Text(operation,"look_id");
        return look.Length>0&&garment.Length>0&&records.Any(record=>Text(record,"kind")=="ASSET"&&Text(record,"garment_id")==garment&&Text(record,"parent_id")==look&&record.TryGetProperty("payload",out var p)&&Text(p,"asset_type")=="LOOK_BOARD");
    }
    /// <summary>
    /// Finds the garment's LOOK record whose idempotency_key is the operation followed by ":look"
    /// (operation "op7" matches "op7:look"). It returns that record_id only if a LOOK_BOARD asset
    /// of the same garment hangs under it, and otherwise returns null.
    /// </summary>
    public static string? FindArchivedBoardLook(string garment,string operation,IEnumerable<JsonElement> records)
    {
        if(string.IsNullOrEmpty(garment)||string.IsNullOrEmpty(operation))return null;
        var list=records.ToArray();
        var look=list.FirstOrDefault(x=>Text(x,"garment_id")==garment&&Text(x,"kind")=="LOOK"&&Text(x,"idempotency_key")==operation+":look");
        // When no LOOK matched, FirstOrDefault gives a default element, Text returns "", and the
        // method returns null.
        var id=Text(look,"record_id");
        return id.Length>0&&list.Any(x=>Text(x,"garment_id")==garment&&Text(x,"kind")=="ASSET"&&Text(x,"parent_id")==id&&x.TryGetProperty("payload",out var p)&&Text(p,"asset_type")=="LOOK_BOARD")?id:null;
    }
    /// <summary>
    /// Trims whitespace and trailing slashes, then appends "/cloud" unless the URL already ends
    /// with it, ignoring case. "host/api/" becomes "host/api/cloud", while "host/CLOUD/" becomes
    /// "host/CLOUD".
    /// </summary>
    public static string Normalize(string url)
    { var s=url.Trim().TrimEnd('/'); return s.EndsWith("/cloud",StringComparison.OrdinalIgnoreCase)?s:s+"/cloud"; }
    // Requests for the same path and snapshot revision share one pass. A reader cancelled while waiting only
    // stops waiting; an unused pass is cancelled when its 150 ms grace window ends.
    public async Task<List<JsonElement>> ListAsync(string path,CancellationToken ct=default)
    {
        // An already cancelled caller returns before it is counted as a reader.
        ct.ThrowIfCancellationRequested();
        long revision=Volatile.Read(ref _cacheRevision);
        // The key includes the revision current at the time of the call. A caller arriving after a
        // write therefore starts a new scan instead of receiving pre-write data.
        var key=revision+":"+path;
        SharedListRequest pending;
        lock(_listSync)
        {
            if(!_listRequests.TryGetValue(key,out pending!))
                _listRequests[key]=pending=new(token=>ListPagesAsync(path,100,ct:token));
            // Raising ReleaseVersion here invalidates any release that was scheduled before this
            // reader joined.
            pending.Readers++; pending.ReleaseVersion++;
        }
        // The first reader to touch Value starts the fetch, outside the lock.
        var task=pending.Work.Value;
        // WaitAsync ties only this caller's wait to ct. Cancelling it abandons the wait but leaves
        // the shared fetch running for other readers.
        try { return new(await task.WaitAsync(ct).ConfigureAwait(false)); }
        finally
        {
            long releaseVersion;
            lock(_listSync)
            {
                // Only the last reader to leave gets a nonzero version and schedules a release.
                // Example: with two readers, the first to finish takes Readers from 2 to 1 and
                // schedules nothing; the second takes it to 0, raises ReleaseVersion from, say, 2
                // to 3, and schedules a release for version 3.
                releaseVersion=--pending.Readers!=0 ? 0:++pending.ReleaseVersion;
            }
            // The release is started without awaiting it, so returning the result is never delayed
            // by the grace window.
            if(releaseVersion!=0) _=ReleaseUnusedListAsync(key,pending,task,releaseVersion);
        }
    }
    /// <summary>
    /// Waits until the fetch completes or 150 ms pass, whichever comes first. It gives up if a
    /// reader joined meanwhile (Readers nonzero or version changed) or the key now maps to another
    /// request. Otherwise it removes the entry, so a finished result is not kept in memory once
    /// nobody awaits it, and cancels a fetch that is still running.
    /// </summary>
    async Task ReleaseUnusedListAsync(string key,SharedListRequest pending,Task<List<JsonElement>> task,long version)
    {
        // A completed fetch skips the delay and is removed at once, so a finished list is only
        // shared among callers that overlap its run.
        if(!task.IsCompleted) await Task.WhenAny(task,Task.Delay(150)).ConfigureAwait(false);
        lock(_listSync)
        {
            if(pending.Readers!=0||pending.ReleaseVersion!=version||
                !_listRequests.TryGetValue(key,out var current)||!ReferenceEquals(current,pending))return;
            _listRequests.Remove(key);
        }
        // Cancellation happens only after the entry is removed, so no new reader can join a
        // request that is being cancelled.
        if(!task.IsCompleted)pending.Cancellation.Cancel();
        // Awaiting observes the fault or cancellation so it does not go unobserved, and keeps the
        // token source alive until the fetch has stopped using it.
        try { await task.ConfigureAwait(false); } catch{}
        pending.Cancellation.Dispose();
    }
    /// <summary>
    /// Requests pages with limit and offset: the first page uses pageSize, later pages use
    /// subsequentPageSize or, if that is null, pageSize again, and both must lie in 1 to 100. After
    /// each page onPage receives a copy of everything read so far. Example: pageSize 30, subsequent
    /// 100, total 250 requests (30 at 0), (100 at 30), (100 at 130), then (100 at 230), which
    /// returns 20 items, so the scan stops with 250. ConfigureAwait(onPage is not null) keeps
    /// continuations on the caller's context only when a page callback needs it.
    /// </summary>
    public async Task<List<JsonElement>> ListPagesAsync(string path,int pageSize=30,Action<IReadOnlyList<JsonElement>>? onPage=null,CancellationToken ct=default,int? subsequentPageSize=null)
    {
        if(pageSize is<1 or>100)throw new ArgumentOutOfRangeException(nameof(pageSize));
        if(subsequentPageSize is<1 or>100)throw new ArgumentOutOfRangeException(nameof(subsequentPageSize));
        // The scan is pinned to the revision at its start. Every page is checked against it, and
        // the snapshot is saved under it.
        long revision=Volatile.Read(ref _cacheRevision);
        var all=new List<JsonElement>(); int offset=0;
        while(true)
        {
            int requestedSize=offset==0?pageSize:subsequentPageSize??pageSize;
            // The paging parameters are appended with "&" when the path already has a query string
            // and with "?" otherwise.
            var response=await SendAsync(HttpMethod.Get,path+(path.Contains('?')?"&":"?")+$"limit={requestedSize}&offset={offset}",null,ct).ConfigureAwait(onPage is not null);
            // A write committed during the scan makes the pages read so far stale, so the whole
            // scan starts over. The default shape goes through ListAsync so it can join a shared
            // request for the new revision.
            if(revision!=Volatile.Read(ref _cacheRevision))
                return onPage is null&&pageSize==100?await ListAsync(path,ct).ConfigureAwait(false):
                    await ListPagesAsync(path,pageSize,onPage,ct,subsequentPageSize).ConfigureAwait(onPage is not null);
            // Each item is cloned into its own document so the returned elements stand on their
            // own.
            var pageItems=response.GetProperty("items").EnumerateArray().Select(x=>x.Clone()).ToArray();
            // onPage gets a new array every time, so it may keep the array without seeing later
            // pages appended to it.
            all.AddRange(pageItems);onPage?.Invoke(all.ToArray());
            // Follow-up pages continue from the current offset until the provider's total (or a short page)
            // shows there is nothing left to scan.
            if(pageItems.Length<requestedSize||response.TryGetProperty("total",out var total)&&total.TryGetInt32(out var n)&&all.Count>=n)
            {
                // Saving happens before the recheck. SaveListAsync refuses the commit by itself if
                // the revision has already moved.
                await SaveListAsync(path,all,revision,ct).ConfigureAwait(onPage is not null);
                // A write committed in the meantime makes this scan stale; start over.
                if(revision!=Volatile.Read(ref _cacheRevision))
                    return onPage is null&&pageSize==100?await ListAsync(path,ct).ConfigureAwait(false):
                        await ListPagesAsync(path,pageSize,onPage,ct,subsequentPageSize).ConfigureAwait(onPage is not null);
                return all;
            }
            // The offset advances by the requested size. Only a page that came back full reaches
            // this line, so that size equals what was received.
            offset+=requestedSize;
        }
    }
    /// <summary>
    /// A single request with no paging and no snapshot; the items are cloned out of the response.
    /// </summary>
    public async Task<List<JsonElement>> GetOutfitCatalogStylesAsync(string group,CancellationToken ct=default)
    {
        var d=await SendAsync(HttpMethod.Get,"garments/outfit-catalog/styles?group_id="+Escape(group),null,ct).ConfigureAwait(false);
        return d.GetProperty("items").EnumerateArray().Select(x=>x.Clone()).ToList();
    }
    /// <summary>
    /// The three CreateAsync overloads differ only in which optional fields appear in the JSON
    /// body.
    /// </summary>
    public Task<JsonElement> CreateAsync(string name,string id,CancellationToken ct=default)=>SendAsync(HttpMethod.Post,"garments",JsonContent.Create(new{name,id}),ct);
    public Task<JsonElement> CreateAsync(string name,string id,string targetScope,CancellationToken ct=default)=>SendAsync(HttpMethod.Post,"garments",JsonContent.Create(new{name,id,targetScope}),ct);
    public Task<JsonElement> CreateAsync(string name,string id,string targetScope,string groupId,CancellationToken ct=default)=>SendAsync(HttpMethod.Post,"garments",JsonContent.Create(new{name,id,targetScope,groupId}),ct);
    /// <summary>
    /// A null groupId is still sent, as a JSON null property, because JsonContent's default web
    /// options do not leave null properties out.
    /// </summary>
    public Task<JsonElement> UpdateProductAsync(string id,string name,string targetScope,string? groupId,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Patch,"garments/"+Escape(id),JsonContent.Create(new{name,targetScope,groupId}),ct);
    public Task<JsonElement> GetAttributesAsync(string id,CancellationToken ct=default)=>SendAsync(HttpMethod.Get,"garments/"+Escape(id)+"/attributes",null,ct);
    /// <summary>
    /// A null report is likewise sent as a JSON null next to the attributes.
    /// </summary>
    public Task<JsonElement> SaveAttributesAsync(string id,object attributes,JsonElement? report=null,CancellationToken ct=default)=>SendAsync(HttpMethod.Patch,"garments/"+Escape(id)+"/attributes",JsonContent.Create(new{attributes,report}),ct);
    /// <summary>
    /// Each review is converted by its own Request() before serialization.
    /// </summary>
    public Task<JsonElement> SaveSourceReviewsAsync(string id,IReadOnlyList<GarmentSourceReview> reviews,CancellationToken ct=default)=>SendAsync(HttpMethod.Patch,"garments/"+Escape(id)+"/source-reviews",JsonContent.Create(new{reviews=reviews.Select(r=>r.Request()).ToArray()}),ct);
    public Task<JsonElement> RecognizeAttributesAsync(string id,IReadOnlyList<string> sources,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Post,"garments/"+Escape(id)+"/attributes/recognize",JsonContent.Create(new{sources}),ct);
    public Task<JsonElement> CreateGroupAsync(string name,CancellationToken ct=default)=>SendAsync(HttpMethod.Post,"garment-groups",JsonContent.Create(new{name}),ct);
    public Task<JsonElement> GetGroupStyleTrashStylesAsync(string group,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Get,"garment-groups/"+Escape(group)+"/outfit-trash-styles",null,ct);
    /// <summary>
    /// An empty selection is rejected before any request. Each key becomes a repeated style_key
    /// parameter, so ["a","b"] gives "?style_key=a&amp;style_key=b".
    /// </summary>
    public Task<JsonElement> PreviewGroupStyleTrashAsync(string group,string[] styleKeys,CancellationToken ct=default)
    {
        if(styleKeys.Length==0)throw new InvalidOperationException("请至少选择一个风格。");
        return SendAsync(HttpMethod.Get,"garment-groups/"+Escape(group)+"/outfit-trash-preview?"+string.Join("&",styleKeys.Select(key=>"style_key="+Escape(key))),null,ct);
    }
    /// <summary>
    /// Rejects an empty selection before any request, then POSTs the keys together with the
    /// fingerprint.
    /// </summary>
    public Task<JsonElement> TrashGroupStyleAsync(string group,string[] styleKeys,string fingerprint,CancellationToken ct=default)
    {
        if(styleKeys.Length==0)throw new InvalidOperationException("请至少选择一个风格。");
        return SendAsync(HttpMethod.Post,"garment-groups/"+Escape(group)+"/outfit-trash",
            JsonContent.Create(new{styleKeys,fingerprint}),ct);
    }
    /// <summary>
    /// The preview and confirm variants below share endpoints and differ only in the extra body
    /// fields they send: selected garment ids, gender and model reference.
    /// </summary>
    public Task<JsonElement> PreviewGroupStyleAsync(string sourceGarment,string sourceBoard,string group,string policy,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Post,"group-style-batches/preview",JsonContent.Create(new{sourceGarment,sourceBoard,group,policy}),ct);
    public Task<JsonElement> PreviewGroupStyleWithPersonAsync(string sourceGarment,string sourceBoard,string group,string policy,string gender,BoardModelReference? model,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Post,"group-style-batches/preview",JsonContent.Create(new{sourceGarment,sourceBoard,group,policy,gender,model}),ct);
    public Task<JsonElement> ConfirmGroupStyleAsync(string sourceGarment,string sourceBoard,string group,string policy,string batch,string fingerprint,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Post,"group-style-batches",JsonContent.Create(new{sourceGarment,sourceBoard,group,policy,batch,fingerprint}),ct);
    public Task<JsonElement> ConfirmSelectedGroupStyleAsync(string sourceGarment,string sourceBoard,string group,string policy,string batch,string fingerprint,IReadOnlyList<string> selectedGarmentIds,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Post,"group-style-batches",JsonContent.Create(new{sourceGarment,sourceBoard,group,policy,batch,fingerprint,selectedGarmentIds}),ct);
    public Task<JsonElement> ConfirmSelectedGroupStyleWithPersonAsync(string sourceGarment,string sourceBoard,string group,string policy,string batch,string fingerprint,IReadOnlyList<string> selectedGarmentIds,string? gender,BoardModelReference? model,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Post,"group-style-batches",JsonContent.Create(new{sourceGarment,sourceBoard,group,policy,batch,fingerprint,selectedGarmentIds,gender,model}),ct);
    public Task<JsonElement> GetGroupStyleBatchAsync(string batch,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Get,"group-style-batches/"+Escape(batch),null,ct);
    public Task<JsonElement> GetGroupStyleActivityAsync(string garment,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Get,"group-style-batches/garment-activity/"+Escape(garment),null,ct);
    public Task<JsonElement> ResumeGroupStyleBatchAsync(string batch,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Post,"group-style-batches/"+Escape(batch)+"/resume",null,ct);
    public Task<JsonElement> PreviewGroupContinuationAsync(string batch,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Get,"group-style-batches/"+Escape(batch)+"/continue-preview",null,ct);
    public Task<JsonElement> ContinueGroupBatchAsync(string batch,string key,string fingerprint,string[] selected,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Post,"group-style-batches/"+Escape(batch)+"/continue",
            JsonContent.Create(new { key,fingerprint,selected }),ct);
    /// <summary>
    /// Both ids are escaped separately so each stays a single path segment.
    /// </summary>
    public Task<JsonElement> RetryGroupStyleItemAsync(string batch,string garment,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Post,$"group-style-batches/{Escape(batch)}/items/{Escape(garment)}/retry",null,ct);
    public Task<JsonElement> RenameGroupAsync(string group,string name,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Patch,"garment-groups/"+Escape(group),JsonContent.Create(new{name}),ct);
    public Task<JsonElement> DeleteGroupAsync(string group,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Delete,"garment-groups/"+Escape(group),null,ct);
    public Task<JsonElement> DeleteSourceAsync(string garment,string asset,CancellationToken ct=default)=>SendAsync(HttpMethod.Delete,"garments/"+Escape(garment)+"/assets/"+Escape(asset),null,ct);
    /// <summary>
    /// Restore and permanent purge address the same asset path with different suffixes and methods.
    /// </summary>
    public Task<JsonElement> RestoreBoardAsync(string garment,string asset,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Post,$"garments/{Escape(garment)}/assets/{Escape(asset)}/restore",null,ct);
    public Task<JsonElement> PurgeBoardAsync(string garment,string asset,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Delete,$"garments/{Escape(garment)}/assets/{Escape(asset)}/permanent",null,ct);
    public Task<JsonElement> GetAsync(string id,CancellationToken ct=default)=>SendAsync(HttpMethod.Get,"garments/"+Escape(id),null,ct);
    /// <summary>
    /// Returns null only when the response has a "found" property that is false. A response without
    /// "found" counts as found and is returned as is. Example: {"found":false} gives null, and
    /// {"id":"x"} is returned.
    /// </summary>
    public async Task<JsonElement?> FindOperationAsync(string garment,string key,CancellationToken ct=default)
    {
        var result=await SendAsync(HttpMethod.Get,"garments/"+Escape(garment)+"/operation-requests/"+Escape(key),null,ct);
        return !result.TryGetProperty("found",out var found) || found.GetBoolean() ? result : null;
    }
    public Task<JsonElement> RenameAsync(string id,string name,CancellationToken ct=default)=>SendAsync(HttpMethod.Patch,"garments/"+Escape(id),JsonContent.Create(new{name}),ct);
    public Task<JsonElement> UpdateProductAsync(string id,string name,string targetScope,CancellationToken ct=default)=>
        SendAsync(HttpMethod.Patch,"garments/"+Escape(id),JsonContent.Create(new{name,targetScope}),ct);
    /// <summary>
    /// After the PATCH, which itself raises the revision, the cached "garments" snapshot is patched
    /// in place. A snapshot saved before this PATCH carries an older revision, so
    /// ReadCachedListAsync returns it with SavedAt at the minimum. It is re-saved that way: the
    /// items are updated, but IsFresh stays false.
    /// </summary>
    public async Task<JsonElement> SetArchivedAsync(string id,bool archived,CancellationToken ct=default)
    {
        var product=await SendAsync(HttpMethod.Patch,"garments/"+Escape(id),JsonContent.Create(new{archived}),ct);
        // Patch the cached library snapshot with the updated product, keeping its original save time.
        var revision=Volatile.Read(ref _cacheRevision);
        var snapshot=await ReadCachedListAsync("garments",ct);
        // Patching only happens when the server echoed an object whose garment_id is the requested
        // id; otherwise the cache is left alone.
        if(snapshot is not null&&product.ValueKind==JsonValueKind.Object&&
            product.TryGetProperty("garment_id",out var updatedId)&&updatedId.GetString()==id)
        {
            var patched=snapshot.Items.Select(item=>
                item.TryGetProperty("garment_id",out var itemId)&&itemId.GetString()==id?product:item).ToList();
            // If another write lands before the commit, SaveListAsync discards the patched list.
            await SaveListAsync("garments",patched,revision,ct,snapshot.SavedAt);
        }
        return product;
    }
    /// <summary>
    /// The AnalyzeAsync overloads chain with defaults: target "AUTO" when none is given, then
    /// gender "FEMALE", ending in one POST.
    /// </summary>
    public Task<JsonElement> AnalyzeAsync(string garment,string[] sources,int count,string key,CancellationToken ct=default)=>AnalyzeAsync(garment,sources,count,key,"AUTO",ct);
    public Task<JsonElement> GetRecordAsync(string garment,string record,CancellationToken ct=default)=>SendAsync(HttpMethod.Get,"garments/"+Escape(garment)+"/records/"+Escape(record),null,ct);
    public Task<JsonElement> SetCoverAsync(string garment,string source,CancellationToken ct=default)=>SendAsync(HttpMethod.Patch,"garments/"+Escape(garment)+"/cover",JsonContent.Create(new{source}),ct);
    public Task<JsonElement> SetModelCoverAsync(string garment,string asset,CancellationToken ct=default,bool selected=true)=>SendAsync(HttpMethod.Patch,"garments/"+Escape(garment)+"/model-cover",JsonContent.Create(new{asset,selected}),ct);
    public Task<JsonElement> AnalyzeAsync(string garment,string[] sources,int count,string key,string target,CancellationToken ct=default)=>AnalyzeAsync(garment,sources,count,key,target,"FEMALE",ct);
    public Task<JsonElement> AnalyzeAsync(string garment,string[] sources,int count,string key,string target,string gender,CancellationToken ct=default)=>SendAsync(HttpMethod.Post,"garments/"+Escape(garment)+"/style-analyses",JsonContent.Create(new{sources,count,target,gender,key}),ct);
    /// <summary>
    /// Every BoardAsync overload builds its body through BoardPayload, so fields not passed are
    /// left out of the JSON.
    /// </summary>
    public Task<JsonElement> BoardAsync(string garment,string style,string key,CancellationToken ct=default)=>SendAsync(HttpMethod.Post,"garments/"+Escape(garment)+"/look-boards",JsonContent.Create(BoardPayload(style,key)),ct);
    public Task<JsonElement> BoardAsync(string garment,string style,string key,int variantIndex,int variantCount,CancellationToken ct=default)=>SendAsync(HttpMethod.Post,"garments/"+Escape(garment)+"/look-boards",JsonContent.Create(BoardPayload(style,key,variantIndex,variantCount)),ct);
    public Task<JsonElement> BoardAsync(string garment,string style,string key,int variantIndex,int variantCount,string[] sources,string gender,CancellationToken ct=default)=>SendAsync(HttpMethod.Post,"garments/"+Escape(garment)+"/look-boards",JsonContent.Create(BoardPayload(style,key,variantIndex,variantCount,sources,gender:gender)),ct);
    /// <summary>
    /// The style id goes both into payload.text and into parent_id. The payload also fixes a 9:16
    /// aspect ratio and marks the source as CLIENT.
    /// </summary>
    public Task<JsonElement> CreateLookAsync(string garment,string style,string key,string[] sources,int variantIndex=1,int variantCount=1,CancellationToken ct=default)
        => SendAsync(HttpMethod.Post,"garments/"+Escape(garment)+"/records",JsonContent.Create(new{kind="LOOK",payload=new{text=style,aspect_ratio="9:16",source="CLIENT",variant_index=variantIndex,variant_count=variantCount},parent_id=style,source_ids=sources,key}),ct);
    /// <summary>
    /// Uploads a LOOK_BOARD linked to the given look as parent, with the given sources and no
    /// color.
    /// </summary>
    public Task<JsonElement> UploadClientBoardAsync(string garment,string file,string key,string look,string[] sources,CancellationToken ct=default)=>
        UploadArchiveAssetAsync(garment,file,key,"LOOK_BOARD",look,sources,null,ct);
    /// <summary>
    /// Builds a dictionary so that optional fields can be absent rather than null. Sources are
    /// added only when non-empty, while companions, gender and model are added whenever they are
    /// non-null. Example: BoardPayload("s","k",2,3) gives {style_id:"s", idempotency_key:"k",
    /// variant_index:2, variant_count:3}.
    /// </summary>
    static object BoardPayload(string style,string key,int? variantIndex=null,int? variantCount=null,string[]? sources=null,CatalogCompanion[]? companions=null,string? gender=null,BoardModelReference? model=null)
    {
        var payload=new Dictionary<string,object?>{["style_id"]=style,["idempotency_key"]=key};
        if(variantIndex is not null)payload["variant_index"]=variantIndex;
        if(variantCount is not null)payload["variant_count"]=variantCount;
        if(sources is {Length:>0})payload["source_ids"]=sources;
        if(companions is not null)payload["companions"]=companions;
        if(gender is not null)payload["gender"]=gender;
        if(model is not null)payload["model_reference"]=model;
        return payload;
    }
    public Task<JsonElement> AnalyzeAsync(string garment,string[] sources,int count,string key,string target,string gender,CatalogCompanion[] companions,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Post,"garments/"+Escape(garment)+"/style-analyses",JsonContent.Create(new{sources,count,target,gender,companions,key}),ct);
    public Task<JsonElement> BoardAsync(string garment,string style,string key,int variantIndex,int variantCount,string[] sources,CatalogCompanion[] companions,string? gender=null,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Post,"garments/"+Escape(garment)+"/look-boards",JsonContent.Create(BoardPayload(style,key,variantIndex,variantCount,sources,companions,gender)),ct);
    public Task<JsonElement> FavoriteStyleAsync(string garment,string style,string board,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Post,"style-favorites",JsonContent.Create(new{garment,style,board}),ct);
    public Task<JsonElement> DeleteFavoriteStyleAsync(string favorite,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Delete,"style-favorites/"+Escape(favorite),null,ct);
    public Task<JsonElement> ApplyFavoriteStyleAsync(string garment,string favorite,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Post,"style-favorites/"+Escape(favorite)+"/apply",JsonContent.Create(new{garment}),ct);
    public Task<JsonElement> ApplyFavoriteStyleAsync(string garment,string favorite,string[] sources,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Post,"style-favorites/"+Escape(favorite)+"/apply",JsonContent.Create(new{garment,sources}),ct);
    public Task<JsonElement> VideoAsync(string garment,string board,int seconds,string key,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Post,"garments/"+Escape(garment)+"/look-videos",JsonContent.Create(new{board,seconds,key}),ct);
    public Task<JsonElement> MaterialPackagesAsync(string garment,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Get,"garments/"+Escape(garment)+"/material-packages",null,ct);
    public Task<JsonElement> PrepareMaterialsAsync(string garment,string board,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Post,"garments/"+Escape(garment)+"/material-packages/prepare",JsonContent.Create(new{board}),ct);
    public Task<JsonElement> ExtractMaterialsAsync(string garment,string package,string[] items,string key,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Post,$"garments/{Escape(garment)}/material-packages/{Escape(package)}/extract",
            JsonContent.Create(new{items,key}),ct);
    /// <summary>
    /// Before any request it requires 1 to 8 distinct item ids and a non-blank prompt. ["a","a"] is
    /// rejected because it has one distinct id among two entries.
    /// </summary>
    public Task<JsonElement> GenerateFromMaterialsAsync(string garment,string package,string[] items,string prompt,string key,CancellationToken ct=default)
    {
        if(items.Length is<1 or>8||items.Distinct().Count()!=items.Length)throw new InvalidOperationException("请选择1至8个不同的已完成素材。");
        if(string.IsNullOrWhiteSpace(prompt))throw new InvalidOperationException("请填写图片要求。");
        return SendAsync(HttpMethod.Post,$"garments/{Escape(garment)}/material-packages/{Escape(package)}/generate",
            JsonContent.Create(new{items,prompt,key}),ct);
    }
    public Task<JsonElement> BoardWithModelAsync(string garment,string style,string key,int variantIndex,int variantCount,string[] sources,CatalogCompanion[] companions,string gender,BoardModelReference model,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Post,"garments/"+Escape(garment)+"/look-boards",JsonContent.Create(BoardPayload(style,key,variantIndex,variantCount,sources,companions,gender,model)),ct);
    /// <summary>
    /// Starts every request at once after checking that all keys are distinct. The result array
    /// follows the order of the requests, while completed is awaited for each request as it
    /// finishes. Each request's failure, cancellation included, is captured in its BoardResult
    /// instead of failing the batch. An exception thrown by completed itself does propagate through
    /// Task.WhenAll.
    /// </summary>
    public async Task<BoardResult[]> BoardsAsync(string garment,IReadOnlyList<BoardRequest> requests,Func<BoardResult,Task> completed,CancellationToken ct=default)
    {
        var list=requests.ToArray();
        // Duplicate keys are rejected before any request is sent.
        if(list.Select(x=>x.Key).Distinct().Count()!=list.Length)throw new InvalidOperationException("同一批搭配图不能使用重复任务标识。");
        return await Task.WhenAll(list.Select(async request=>
        {
            BoardResult result;
            try
            {
                JsonElement response;
                if(string.IsNullOrEmpty(request.Operation))
                {
                    // The endpoint is chosen in order: VIDEO goes to VideoAsync, with Style as the
                    // board id; a model reference goes to BoardWithModelAsync; non-empty
                    // companions use the companion overload; VariantCount above 1 uses the variant
                    // overload; anything else uses the plain board call.
                    response=request.Kind=="VIDEO" ? await VideoAsync(garment,request.Style,request.Seconds,request.Key,ct) :
                        request.ModelReference is {} model ? await BoardWithModelAsync(garment,request.Style,request.Key,request.VariantIndex,request.VariantCount,request.Sources!,request.Companions!,request.Gender!,model,ct) :
                        request.Companions is {Length:>0}?await BoardAsync(garment,request.Style,request.Key,request.VariantIndex,request.VariantCount,request.Sources??[],request.Companions,request.Gender,ct):
                        request.VariantCount>1?await BoardAsync(garment,request.Style,request.Key,request.VariantIndex,request.VariantCount,ct):await BoardAsync(garment,request.Style,request.Key,ct);
                }
                else response=await SendAsync(HttpMethod.Post,$"garments/{Escape(garment)}/operations/{Escape(request.Operation)}/resume",null,ct);
                result=new(request,response,null);
            }
            catch(Exception error){result=new(request,null,error);}
            await completed(result);
            return result;
        }));
    }
    /// <summary>
    /// Product source uploads carry no parent or source link.
    /// </summary>
    public Task<JsonElement> UploadAsync(string garment,string file,string key,CancellationToken ct=default)=>UploadAssetAsync(garment,file,key,"PRODUCT_SOURCE",null,ct);

    /// <summary>
    /// Hashes the file, asks the presign endpoint for an upload id and URL given the lowercase hex
    /// digest and size, and PUTs the file straight to that URL with any headers the server listed.
    /// The PUT is sent directly through http rather than through Request, so it carries no bearer
    /// header. It returns the upload id on a 2xx PUT. Any exception, missing field or failing
    /// status returns null, and callers then stream the file through the API instead.
    /// </summary>
    async Task<string?> PrepareDirectUploadAsync(string garment,string file,string type,CancellationToken ct)
    {
        try
        {
            var info=new FileInfo(file);
            await using var source=File.OpenRead(file);
            var digest=Convert.ToHexString(await SHA256.HashDataAsync(source,ct)).ToLowerInvariant();
            // The presign call is a POST through SendAsync, so it raises the cache revision even
            // when the direct upload later falls back.
            var presign=await SendAsync(HttpMethod.Post,"garments/"+Escape(garment)+"/assets/presign?asset_type="+Escape(type),
                JsonContent.Create(new{sha256=digest,size=info.Length}),ct);
            var uploadId=presign.TryGetProperty("uploadId",out var id)?id.GetString():null;
            var url=presign.TryGetProperty("url",out var u)?u.GetString():null;
            if(string.IsNullOrWhiteSpace(uploadId)||string.IsNullOrWhiteSpace(url))return null;
            using var put=new HttpRequestMessage(HttpMethod.Put,url);
            // A second stream is opened because the first one was consumed by hashing. The content
            // is disposed together with the request message.
            put.Content=new StreamContent(File.OpenRead(file));
            if(presign.TryGetProperty("headers",out var headers)&&headers.ValueKind==JsonValueKind.Object)
                foreach(var header in headers.EnumerateObject())
                {
                    var value=header.Value.GetString()??"";
                    // Content-Type must be set on the content headers, since
                    // HttpRequestMessage.Headers does not accept content headers. Other headers
                    // with blank values are skipped.
                    if(header.Name.Equals("Content-Type",StringComparison.OrdinalIgnoreCase))
                        put.Content.Headers.ContentType=MediaTypeHeaderValue.Parse(value);
                    else if(!string.IsNullOrWhiteSpace(value))
                        put.Headers.TryAddWithoutValidation(header.Name,value);
                }
            // Only the status code matters, so the response body is not buffered.
            using var response=await http.SendAsync(put,HttpCompletionOption.ResponseHeadersRead,ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode ? uploadId : null;
        }
        catch{return null;}
    }
    /// <summary>
    /// Validates the file, then uses the original asset, when one is given, as both parent_id and
    /// source_ids. With a direct upload id the POST has no body and names the upload in a header;
    /// otherwise the file is streamed as application/octet-stream.
    /// </summary>
    public async Task<JsonElement> UploadAssetAsync(string garment,string file,string key,string type,string? original,CancellationToken ct=default)
    {
        GarmentUploadLimits.ValidateFile(file,type);
        var refs=original==null ? "" : "&parent_id="+Escape(original)+"&source_ids="+Escape(original);
        var path=$"garments/{Escape(garment)}/assets?asset_type={Escape(type)}&idempotency_key={Escape(key)}{refs}";
        var direct=await PrepareDirectUploadAsync(garment,file,type,ct);
        if(direct!=null)return await SendAsync(HttpMethod.Post,path,null,ct,request=>request.Headers.TryAddWithoutValidation("X-Direct-Upload-Id",direct));
        await using var stream=File.OpenRead(file);
        using var content=new StreamContent(stream);
        content.Headers.ContentType=new MediaTypeHeaderValue("application/octet-stream");
        return await SendAsync(HttpMethod.Post,path,content,ct);
    }
    public async Task<JsonElement> UploadLinkedAssetAsync(string garment,string file,string key,string type,string parent,string[] sources,CancellationToken ct=default)
        =>await UploadArchiveAssetAsync(garment,file,key,type,parent,sources,null,ct);
    public async Task<JsonElement> UploadProductOutputAsync(string garment,string file,string key,string type,string[] sources,string? color,CancellationToken ct=default)
        =>await UploadArchiveAssetAsync(garment,file,key,type,null,sources,color,ct);
    /// <summary>
    /// Each source becomes a repeated source_ids parameter. The parent and a single color name are
    /// added only when present.
    /// </summary>
    private async Task<JsonElement> UploadArchiveAssetAsync(string garment,string file,string key,string type,string? parent,string[] sources,string? color,CancellationToken ct)
    {
        GarmentUploadLimits.ValidateFile(file,type);
        var srcs=string.Concat(sources.Select(source=>"&source_ids="+Escape(source)));
        var links=string.IsNullOrEmpty(parent) ? "" : "&parent_id="+Escape(parent);
        var colorRef=string.IsNullOrWhiteSpace(color)?"":"&source_color_names="+Escape(color);
        var path=$"garments/{Escape(garment)}/assets?asset_type={Escape(type)}&idempotency_key={Escape(key)}{links}{srcs}{colorRef}";
        var direct=await PrepareDirectUploadAsync(garment,file,type,ct);
        if(direct!=null)return await SendAsync(HttpMethod.Post,path,null,ct,request=>request.Headers.TryAddWithoutValidation("X-Direct-Upload-Id",direct));
        await using var stream=File.OpenRead(file);
        using var content=new StreamContent(stream);content.Headers.ContentType=new MediaTypeHeaderValue("application/octet-stream");
        return await SendAsync(HttpMethod.Post,path,content,ct);
    }
    /// <summary>
    /// The file is validated against the PRODUCT_SOURCE limits but presigned as a CATALOG_REFERENCE
    /// asset; the origin garment and asset go into the query string.
    /// </summary>
    public async Task<JsonElement> UploadCatalogReferenceAsync(string garment,string originGarment,string originAsset,string file,string key,CancellationToken ct=default)
    {
        GarmentUploadLimits.ValidateFile(file,"PRODUCT_SOURCE");
        var path=$"garments/{Escape(garment)}/catalog-references?origin_garment_id={Escape(originGarment)}&origin_asset_id={Escape(originAsset)}&idempotency_key={Escape(key)}";
        var direct=await PrepareDirectUploadAsync(garment,file,"CATALOG_REFERENCE",ct);
        if(direct!=null)return await SendAsync(HttpMethod.Post,path,null,ct,request=>request.Headers.TryAddWithoutValidation("X-Direct-Upload-Id",direct));
        await using var stream=File.OpenRead(file);
        using var content=new StreamContent(stream);content.Headers.ContentType=new MediaTypeHeaderValue("application/octet-stream");
        return await SendAsync(HttpMethod.Post,path,content,ct);
    }
    /// <summary>
    /// One 90-second limit covers the request and reading the whole body into memory.
    /// </summary>
    public async Task<byte[]> DownloadAsync(string garment,string asset,CancellationToken ct=default)
    {
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(90));
        using var request=Request(HttpMethod.Get,$"garments/{Escape(garment)}/assets/{Escape(asset)}/file",null);
        using var response=await http.SendAsync(request,timeout.Token).ConfigureAwait(false);await CheckAsync(response,timeout.Token);
        return await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
    }
    /// <summary>
    /// Fetches the garment thumbnail, or an asset's thumbnail when an asset is given, within 35
    /// seconds. The 512 KiB cap is checked both against the declared Content-Length and while
    /// reading, so a missing or understated length cannot get past it. A declared 600,000 bytes is
    /// rejected before reading, because 600,000 exceeds 524,288.
    /// </summary>
    public async Task<byte[]> DownloadThumbnailAsync(string garment,string? asset=null,CancellationToken ct=default)
    {
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(35));
        // Reassigning ct makes every later await honor the 35-second timeout as well as the
        // caller's token.
        ct=timeout.Token;
        using var request=Request(HttpMethod.Get,asset is null?"garments/"+Escape(garment)+"/thumbnail":$"garments/{Escape(garment)}/assets/{Escape(asset)}/thumbnail",null);
        using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct).ConfigureAwait(false);
        await CheckAsync(response,ct);
        if(response.Content.Headers.ContentLength>512*1024)
            throw new InvalidOperationException("预览图片过大，请刷新后重试。");
        await using var input=await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var output=new MemoryStream();
        var buffer=new byte[16*1024];
        int read;
        while((read=await input.ReadAsync(buffer,ct).ConfigureAwait(false))>0)
        {
            if(output.Length+read>512*1024)
                throw new InvalidOperationException("预览图片过大，请刷新后重试。");
            output.Write(buffer,0,read);
        }
        return output.ToArray();
    }
    /// <summary>
    /// A blank token throws before anything goes over the network. The path is always joined to the
    /// normalized root with a single slash.
    /// </summary>
    HttpRequestMessage Request(HttpMethod method,string path,HttpContent? content)
    {
        if(string.IsNullOrWhiteSpace(_token))throw new InvalidOperationException("请先在客户端登录。");
        return new HttpRequestMessage(method,_root+"/"+path){Content=content,Headers={Authorization=new AuthenticationHeaderValue("Bearer",_token)}};
    }
    /// <summary>
    /// GETs time out after 30 seconds and other methods after 8 minutes, both linked to the
    /// caller's token. configure runs before sending, which is how uploads add the direct-upload
    /// header. The returned root is cloned so it stays valid after the JsonDocument is disposed.
    /// </summary>
    public async Task<JsonElement> SendAsync(HttpMethod method,string path,HttpContent? content,CancellationToken ct=default,Action<HttpRequestMessage>? configure=null)
    {
        using var request=Request(method,path,content);
        configure?.Invoke(request);
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(method==HttpMethod.Get ? TimeSpan.FromSeconds(30) : TimeSpan.FromMinutes(8));
        // Only paths containing "/look-boards", in any case, are logged, and only when a log
        // callback exists.
        var diagnostic=path.Contains("/look-boards",StringComparison.OrdinalIgnoreCase);
        string? requestBody=null;
        if(diagnostic&&content is not null)
        {
            requestBody=await content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            _diagnosticLog?.Invoke("搭配生成请求 path="+path+" body="+requestBody);
        }
        using var response=await http.SendAsync(request,timeout.Token).ConfigureAwait(false);
        if(diagnostic&&!response.IsSuccessStatusCode)
        {
            var responseBody=await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            _diagnosticLog?.Invoke($"搭配生成响应 status={(int)response.StatusCode} {response.StatusCode} body={responseBody}");
        }
        await CheckAsync(response,timeout.Token);
        // The revision is raised only after CheckAsync passed, and under the same lock
        // SaveListAsync commits under. A snapshot commit therefore either completes before this
        // write counts or sees the new revision and is dropped.
        if(method!=HttpMethod.Get) lock(_cacheCommitLock) _cacheRevision++;
        using var body=JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false));
        return body.RootElement.Clone();
    }
    /// <summary>
    /// Picks a base message by status (404, 401, 403, or a generic message with the numeric code),
    /// then refines it from a JSON body. A 422 whose detail array reports an extra_forbidden error
    /// located at target_scope gets its own message. A string detail replaces the base message on a
    /// 404, unless it is blank or just "Not Found", and is appended after a space for other
    /// statuses. Example: a 400 with {"detail":"bad"} gives the generic 400 message followed by "
    /// bad". A body that is not JSON leaves the base message.
    /// </summary>
    static async Task CheckAsync(HttpResponseMessage response,CancellationToken ct)
    {
        if(response.IsSuccessStatusCode)return;
        string message=response.StatusCode switch
        {
            HttpStatusCode.NotFound=>"云端尚未提供商品库接口，请联系管理员完成服务更新。",HttpStatusCode.Unauthorized=>"登录已失效，请重新登录。",
            HttpStatusCode.Forbidden=>"当前账号没有权限访问这份商品资料。",_=>$"云端请求失败（{(int)response.StatusCode}）。"};
        var raw=await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var doc=JsonDocument.Parse(raw);
            if(response.StatusCode==HttpStatusCode.UnprocessableEntity&&doc.RootElement.TryGetProperty("detail",out var validationDetail)&&
                validationDetail.ValueKind==JsonValueKind.Array&&validationDetail.EnumerateArray().Any(x=>
                    x.TryGetProperty("type",out var type)&&type.GetString()=="extra_forbidden"&&
                    x.TryGetProperty("loc",out var loc)&&loc.ValueKind==JsonValueKind.Array&&
                    loc.EnumerateArray().Any(v=>v.ValueKind==JsonValueKind.String&&v.GetString()=="target_scope")))
                throw new InvalidOperationException("云端商品库尚未更新上装／下装／套装选择功能。当前商品未创建，请完成服务更新后重试。");
            if(doc.RootElement.TryGetProperty("detail",out var detailProperty)&&detailProperty.ValueKind==JsonValueKind.String)
            {
                var detail=detailProperty.GetString();
                // A bare 404 only says "Not Found"; keep the localized status text there.
                if(response.StatusCode==HttpStatusCode.NotFound&&detail!="Not Found"&&!string.IsNullOrWhiteSpace(detail))
                    message=detail;
                else if(response.StatusCode!=HttpStatusCode.NotFound)
                    message+=" "+detail;
            }
        }
        catch(JsonException){}
        throw new InvalidOperationException(message);
    }
    /// <summary>
    /// Percent-encodes the value so an id containing "/", "?" or "&amp;" stays a single path
    /// segment or query value.
    /// </summary>
    static string Escape(string value)=>Uri.EscapeDataString(value);
    /// <summary>
    /// A blank garment id returns false without a request, and a 404 also means false. Other
    /// failing statuses throw through CheckAsync. It returns true only when lookDirectorVersion is
    /// an integer of at least 2 and each of the other fields equals its expected text or number
    /// exactly. The 6-look maximum and the 20-cent planning price match the limits that
    /// CreateDirectorSessionAsync enforces and sends.
    /// </summary>
    public async Task<bool> SupportsDirectorLookAsync(string garment,CancellationToken ct=default)
    {
        if(string.IsNullOrWhiteSpace(garment))return false;
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(15));
        using var request=Request(HttpMethod.Get,"garments/"+Escape(garment)+"/styling-capabilities",null);
        using var response=await http.SendAsync(request,timeout.Token).ConfigureAwait(false);
        if(response.StatusCode==HttpStatusCode.NotFound)return false;
        await CheckAsync(response,timeout.Token).ConfigureAwait(false);
        using var document=JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false));
        var capabilities=document.RootElement;
        return capabilities.ValueKind==JsonValueKind.Object&&
            capabilities.TryGetProperty("lookDirectorVersion",out var version)&&
            version.ValueKind==JsonValueKind.Number&&version.TryGetInt32(out var value)&&value>=2&&
            HasText("role_protocol","look-roles-single-v2")&&
            HasText("planning_model","qwen3.8-flash")&&
            HasNumber("planning_price_cent",20)&&HasNumber("image_price_cent",50)&&HasNumber("max_looks_per_plan",6);
        bool HasText(string name,string expected)=>capabilities.TryGetProperty(name,out var field)&&
            field.ValueKind==JsonValueKind.String&&field.GetString()==expected;
        bool HasNumber(string name,int expected)=>capabilities.TryGetProperty(name,out var field)&&
            field.ValueKind==JsonValueKind.Number&&field.TryGetInt32(out var number)&&number==expected;
    }
    static string DirectorPath(string garment,string session)=>"garments/"+Escape(garment)+"/look-director-sessions/"+Escape(session);
    /// <summary>
    /// Validates every argument before sending, then posts workflow_version 2 and
    /// expected_price_cent 20 together with the style, key, count, gender and model. Source ids and
    /// locked companion items are sent only when non-empty.
    /// </summary>
    public Task<JsonElement> CreateDirectorSessionAsync(string garment,string style,string key,int count,string[] sources,
        string gender,BoardModelReference model,string[]? savedItemIds=null,CancellationToken ct=default)
    {
        if(string.IsNullOrWhiteSpace(garment)||string.IsNullOrWhiteSpace(style)||string.IsNullOrWhiteSpace(key))
            throw new InvalidOperationException("商品、风格和固定请求编号不能为空。");
        // The count must be 1 to 6.
        if(count is<1 or>6)throw new InvalidOperationException("完整十角色流程一次可规划1至6套搭配。");
        // Sources must be non-empty, at most 8, none blank and all distinct under ordinal
        // comparison; ["a","a"] is rejected.
        if(sources is{Length:>8}||sources is{Length:0}||sources?.Any(string.IsNullOrWhiteSpace)==true||
           sources?.Distinct(StringComparer.Ordinal).Count()!=sources?.Length)
            throw new InvalidOperationException("请选择1至8张不重复的商品参考图。");
        if(gender is not ("FEMALE" or "MALE"))throw new InvalidOperationException("搭配对象无效。");
        // The model must have an id and a photo hash of exactly 64 hex characters.
        if(model is null||string.IsNullOrWhiteSpace(model.ModelId)||string.IsNullOrWhiteSpace(model.PhotoSha256)||
           model.PhotoSha256.Length!=64||!model.PhotoSha256.All(Uri.IsHexDigit))
            throw new InvalidOperationException("请先选择有效的模特参考图。");
        // A null savedItemIds passes: both sides of the distinct-count comparison are null, so !=
        // is false. A non-null list must hold at most 8 distinct, non-blank ids.
        if(savedItemIds is{Length:>8}||savedItemIds?.Any(string.IsNullOrWhiteSpace)==true||
           savedItemIds?.Distinct(StringComparer.Ordinal).Count()!=savedItemIds?.Length)
            throw new InvalidOperationException("最多锁定8个不重复的已保存搭配品。");
        var payload=new Dictionary<string,object?>{["style_id"]=style,["idempotency_key"]=key,["count"]=count,["gender"]=gender,["model_reference"]=model,["workflow_version"]=2,["expected_price_cent"]=20};
        if(sources is{Length:>0})payload["source_ids"]=sources;
        if(savedItemIds is{Length:>0})payload["companion_item_ids"]=savedItemIds;
        return SendAsync(HttpMethod.Post,"garments/"+Escape(garment)+"/look-director-sessions",JsonContent.Create(payload),ct);
    }
    public Task<JsonElement> GetDirectorSessionAsync(string garment,string session,CancellationToken ct=default)=>SendAsync(HttpMethod.Get,DirectorPath(garment,session),null,ct);
    public Task<JsonElement> GetDirectorLooksAsync(string garment,string session,CancellationToken ct=default)=>SendAsync(HttpMethod.Get,DirectorPath(garment,session)+"/looks",null,ct);
    /// <summary>
    /// The look index and expected revision must both be at least 1, and changes must be non-empty.
    /// The 1-based index goes into the path.
    /// </summary>
    public Task<JsonElement> EditDirectorLookAsync(string garment,string session,int index,int expectedRevision,IReadOnlyDictionary<string,object?> changes,CancellationToken ct=default)
    {
        if(index<1||expectedRevision<1||changes.Count==0)throw new InvalidOperationException("请选择有效的搭配及修改内容。");
        return SendAsync(HttpMethod.Patch,DirectorPath(garment,session)+$"/looks/{index}",JsonContent.Create(new{expectedRevision,changes}),ct);
    }
    /// <summary>
    /// expectedRevision is optional: null passes the check because "is &lt;1" is false for null,
    /// and it is then left out of the body. A given value must be at least 1.
    /// </summary>
    public Task<JsonElement> GenerateDirectorLookAsync(string garment,string session,int index,string key,CancellationToken ct=default,int? expectedRevision=null)
    {
        if(index<1||string.IsNullOrWhiteSpace(key)||expectedRevision is<1)throw new InvalidOperationException("搭配序号和固定请求编号不能为空。");
        var payload=new Dictionary<string,object?>{["idempotency_key"]=key};
        if(expectedRevision is not null)payload["expected_revision"]=expectedRevision;
        return SendAsync(HttpMethod.Post,DirectorPath(garment,session)+$"/looks/{index}",JsonContent.Create(payload),ct);
    }
    public Task<JsonElement> GetLookFeedbackAsync(string garment,string look,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Get,$"garments/{Escape(garment)}/looks/{Escape(look)}/feedback",null,ct);
    /// <summary>
    /// Feedback is saved with PUT, replacing the look's scores, issues and comment in one request.
    /// </summary>
    public Task<JsonElement> SaveLookFeedbackAsync(string garment,string look,IReadOnlyDictionary<string,int> scores,IReadOnlyList<string> issues,string comment,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Put,$"garments/{Escape(garment)}/looks/{Escape(look)}/feedback",JsonContent.Create(new{scores,issues,comment}),ct);
    public Task<JsonElement> CreateGroupExportAsync(string group,string key,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Post,"garment-groups/"+Escape(group)+"/exports",JsonContent.Create(new{key}),ct);
    public Task<JsonElement> CreateSelectedExportAsync(IReadOnlyList<string> garments,string key,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Post,"garment-exports",JsonContent.Create(new{key,garmentIds=garments}),ct);
    public Task<JsonElement> GetGroupExportAsync(string job,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Get,"group-exports/"+Escape(job),null,ct);
    public Task<JsonElement> CompleteGroupExportAsync(string job,CancellationToken ct=default)
        =>SendAsync(HttpMethod.Post,"group-exports/"+Escape(job)+"/complete",null,ct);
    /// <summary>
    /// Resumes or starts an export download and verifies it against the job's artifact_sha256.
    /// Bytes already on disk are hashed first, so the final digest covers the whole file. The rest
    /// is requested with a Range header, and the headers of a 206 reply are checked strictly. A
    /// finished file that matches is moved to root under its digest name, and the progress callback
    /// reports absolute byte counts.
    /// </summary>
    public async Task<string> DownloadGroupExportAsync(JsonElement job,string root,IProgress<long>? progress=null,CancellationToken ct=default)
    {
        var total=job.GetProperty("total").GetInt64();
        var path=job.TryGetProperty("local_path",out var saved)?saved.GetString():null;
        // The resume offset comes only from the job's local_path. A file at that path must exist,
        // and one longer than the export total is rejected as corrupt.
        long offset=string.IsNullOrWhiteSpace(path)?0:new FileInfo(path).Length;
        if(offset>total)throw new IOException("导出压缩文件损坏，请重新导出");
        if(path==null)
        {
            var partial=Path.Combine(root,job.GetProperty("artifact_sha256").GetString()+".partial");
            // Without a saved path, an existing ".partial" file named by the digest is used,
            // otherwise the final ".zip" name; the offset stays 0 in both cases.
            path=File.Exists(partial)?partial:Path.Combine(root,job.GetProperty("artifact_sha256").GetString()+".zip");
        }
        using var hash=SHA256.Create();
        if(offset>0)
        {
            await using var existing=File.OpenRead(path);
            // Re-reads exactly offset bytes in 1 MiB chunks. A file that ends early throws instead
            // of hashing a short prefix.
            var buffer=new byte[1048576];long remaining=offset;
            while(remaining>0)
            {
                int read=await existing.ReadAsync(buffer.AsMemory(0,(int)Math.Min(buffer.Length,remaining)),ct).ConfigureAwait(false);
                if(read==0)throw new IOException("导出压缩文件读取中断");
                hash.TransformBlock(buffer,0,read,null,0);remaining-=read;
            }
        }
        while(true)
        {
            // The range id comes from the job's download_id, or is a random one when the job has
            // none. A 206 reply must echo it in X-Download-Id.
            var rangeId=(job.TryGetProperty("download_id",out var id)?id.GetString():null)??Guid.NewGuid().ToString("N");
            using var request=Request(HttpMethod.Get,$"group-exports/{Escape((job.TryGetProperty("job_id",out var job_id)?job_id.GetString():null) ?? "")}/download",null);
            request.Headers.TryAddWithoutValidation("X-Range-Id",rangeId);
            // Requests "bytes=offset-", an open-ended range to the end of the file.
            request.Headers.Range=new RangeHeaderValue(offset,null);
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromMinutes(30));
            using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token).ConfigureAwait(false);
            await CheckAsync(response,timeout.Token);
            // A 200 means the server ignored the range and is sending the whole file. Progress and
            // the hash are reset and the whole file is read from the start.
            var full=response.StatusCode==HttpStatusCode.OK;
            if(full&&offset>0){offset=0;hash.Initialize();}
            if(!full&&(!response.Headers.TryGetValues("X-Download-Id",out var ids)||ids.First()!=rangeId))throw new IOException("导出压缩文件范围校验失败");
            // Example: with total 1000 and offset 400, the reply must have Content-Length 600 and
            // Content-Range "bytes 400-999/1000". A 200 reply must have Content-Length 1000.
            var expectedLength=total-offset;
            if(response.Content.Headers.ContentLength!=expectedLength||
               !full&&(response.Content.Headers.ContentRange is not{} contentRange||contentRange.Unit!="bytes"||
               contentRange.From!=offset||contentRange.To!=total-1||contentRange.Length!=total))
                throw new IOException("导出压缩文件范围校验失败");
            Directory.CreateDirectory(Path.GetDirectoryName(path)??root);
            await using var input=await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            // Resuming appends to the existing file; starting from zero, including after a 200
            // reset, truncates it.
            await using var output=new FileStream(path,offset==0?FileMode.Create:FileMode.Append);
            var buffer=new byte[1048576];var actual=0L;
            while(true)
            {
                // Reads are capped at the remaining expected length, so the loop stops after
                // exactly expectedLength bytes even if the stream holds more.
                var requestedRead=(int)Math.Min(buffer.Length,expectedLength-actual);
                if(requestedRead==0)break;
                int read=await input.ReadAsync(buffer.AsMemory(0,requestedRead),timeout.Token).ConfigureAwait(false);
                if(read==0)throw new IOException("导出压缩文件下载中断");
                await output.WriteAsync(buffer.AsMemory(0,read),timeout.Token).ConfigureAwait(false);
                // Progress is absolute: with offset 400 and 100 bytes read so far it reports 500.
                hash.TransformBlock(buffer,0,read,null,0);actual+=read;progress?.Report(offset+actual);
            }
            hash.TransformFinalBlock([],0,0);
            var sha=Convert.ToHexString(hash.Hash!).ToLowerInvariant();
            // A length or digest mismatch deletes the local file, so the next attempt starts from
            // zero.
            if(actual!=expectedLength||sha!=job.GetProperty("artifact_sha256").GetString())
            {
                File.Delete(path);
                throw new IOException("导出压缩文件校验失败，请重新导出");
            }
            var zip=Path.Combine(root,sha+".zip");
            // Finished files are named by their digest. If that name is already taken by another file, a randomly
            // suffixed copy is written, but the digest-named path is what gets returned.
            if(Path.GetFullPath(path)==Path.GetFullPath(zip)){}
            else if(!File.Exists(zip))File.Move(path,zip);else{var suffix=Path.GetRandomFileName();File.Copy(path,Path.Combine(root,sha+"."+suffix+".zip"));File.Delete(path);}
            return zip;
        }
    }
    /// <summary>
    /// Every image must pass SupplierImportPolicy.IsAnalyzable before the request is sent. Only the
    /// file name is sent, without its folder. The pixel count is computed in long because width
    /// times height can exceed int: 50,000 × 50,000 is 2.5 billion.
    /// </summary>
    public Task<JsonElement> AnalyzeSupplierAsync(string style,IReadOnlyList<SupplierImportImage> images,bool single=false,CancellationToken ct=default)
    {
        if(images.Count==0||images.Any(i=>!SupplierImportPolicy.IsAnalyzable(i)))throw new InvalidOperationException("请选择可识别的原始商品图片。");
        return SendAsync(HttpMethod.Post,"supplier-import/analyze",JsonContent.Create(new{style,single,images=
            images.Select(i=>new{i.Id,Name=Path.GetFileName(i.Path),file=SupplierImportPlan.AnalysisImage(i),i.Sha256,pixels=(long)i.Width*i.Height,i.Bytes})}),ct);
    }
    /// <summary>
    /// Prepares the upload file on the thread pool and gives the image a durable operation id
    /// before any request. persist is called after each id is assigned, so a retry after a failure
    /// reuses the same keys and skips records that were already created. A LOOK_BOARD image creates
    /// a STYLE record, then a LOOK under it, then uploads the board linked to that LOOK. Other
    /// kinds are uploaded as a single asset.
    /// </summary>
    public async Task<JsonElement> UploadSupplierAsync(string garment,SupplierImportImage image,CancellationToken ct=default,Action? persist=null,Action<string>? preparationProgress=null)
    {
        using var prepared=await Task.Run(()=>SupplierImportUpload.Prepare(image,ct,preparationProgress),ct);
        ct.ThrowIfCancellationRequested();
        // The id is persisted before any network call, so an interrupted upload retries with the
        // same idempotency key.
        if(image.UploadOperationId.Length==0)image.UploadOperationId=Guid.NewGuid().ToString("N");
        persist?.Invoke();
        if(image.Kind=="LOOK_BOARD")
        {
            // Legacy drafts key on the image digest, others on the operation id. The suffixes
            // ":style", ":look" and ":asset" then give each step its own key.
            var key=image.UseLegacyUploadKey?"supplier-look-v1:"+image.Sha256.ToLowerInvariant():"supplier-look-v2:"+image.UploadOperationId;
            var payload=new{text="导入搭配",parsed_look="导入搭配",model_brief="导入搭配",source="USER_IMPORT",editable=true};
            if(image.ImportedStyleId.Length==0)
            {
                var result=await SendAsync(HttpMethod.Post,"garments/"+Escape(garment)+"/records",JsonContent.Create(new
                {kind="STYLE",payload,source_ids=Array.Empty<string>(),key=key+":style"}),ct);
                image.ImportedStyleId=result.TryGetProperty("record_id",out var id)?id.GetString()??"":"";
                // Without a returned record id the LOOK step cannot be linked, so the method stops
                // here; the draft keeps whatever was already persisted.
                if(image.ImportedStyleId.Length==0)throw new InvalidOperationException("服务器未返回导入风格标识，请保留草稿后重试。");
                persist?.Invoke();
            }
            if(image.ImportedLookId.Length==0)
            {
                var result=await SendAsync(HttpMethod.Post,"garments/"+Escape(garment)+"/records",JsonContent.Create(new
                {kind="LOOK",payload,parent_id=image.ImportedStyleId,source_ids=Array.Empty<string>(),key=key+":look"}),ct);
                image.ImportedLookId=result.TryGetProperty("record_id",out var id)?id.GetString()??"":"";
                if(image.ImportedLookId.Length==0)throw new InvalidOperationException("服务器未返回导入搭配标识，请保留草稿后重试。");
                persist?.Invoke();
            }
            return await UploadLinkedAssetAsync(garment,prepared.Path,key+":asset","LOOK_BOARD",image.ImportedLookId,[],ct);
        }
        // The supplier kind maps to an asset type: WORN becomes WEAR_REFERENCE, and unknown kinds
        // become OTHER. The original kind is still sent as source_material_type.
        var type=image.Kind switch{"PRODUCT_SOURCE"=>"PRODUCT_SOURCE","DETAIL"=>"DETAIL","SIZE_CHART"=>"SIZE_CHART","COMPOSITION_LABEL"=>"COMPOSITION_LABEL","WORN"=>"WEAR_REFERENCE",_=>"OTHER"};
        // Colors are split on "/", trimmed, emptied entries dropped and duplicates removed, with
        // one parameter per color. "Red / Blue/Red" gives Red and Blue.
        var colorRefs=string.Concat(image.Color.Split('/',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Distinct().Select(c=>"&source_color_names="+Escape(c)));
        var legacyDigest="supplier-v1:"+image.Sha256;
        var durableDigest="supplier-v2:"+image.UploadOperationId;
        var idempotency=$"idempotency_key={Escape(image.UseLegacyUploadKey?legacyDigest:durableDigest)}";
        var path=$"garments/{Escape(garment)}/assets?asset_type={Escape(type)}&{idempotency}&source_material_type={Escape(image.Kind)}&source_view={Escape(image.View)}{colorRefs}";
        // The prepared file, not the image's own path, is what gets hashed and uploaded.
        var direct=await PrepareDirectUploadAsync(garment,prepared.Path,type,ct);
        if(direct!=null)return await SendAsync(HttpMethod.Post,path,null,ct,request=>request.Headers.TryAddWithoutValidation("X-Direct-Upload-Id",direct));
        await using var input=File.OpenRead(prepared.Path);
        using var content=new StreamContent(input);content.Headers.ContentType=new MediaTypeHeaderValue("application/octet-stream");
        return await SendAsync(HttpMethod.Post,path,content,ct);
    }

    /// <summary>
    /// Snapshot files are this record serialized to JSON. A file without a Revision property
    /// deserializes with 0.
    /// </summary>
    public sealed record ListSnapshot(DateTimeOffset SavedAt,List<JsonElement> Items,long Revision=0)
    {
        /// <summary>
        /// Fresh only when SavedAt lies in the past by less than age. A future SavedAt, for example
        /// from clock skew, counts as not fresh, and so does the MinValue that stale reads receive.
        /// </summary>
        public bool IsFresh(TimeSpan age){var v=DateTimeOffset.UtcNow-SavedAt;return v>=TimeSpan.Zero&&v<age;}
    }

    /// <summary>
    /// The JsonPropertyName attributes give these records the snake_case names the API expects when
    /// they are nested in board and analysis bodies.
    /// </summary>
    public sealed record CatalogCompanion([property:System.Text.Json.Serialization.JsonPropertyName("garment_id")] string GarmentId,
        [property:System.Text.Json.Serialization.JsonPropertyName("role")] string Role,
        [property:System.Text.Json.Serialization.JsonPropertyName("source_ids")] string[] SourceIds);
    public sealed record BoardModelReference([property:System.Text.Json.Serialization.JsonPropertyName("model_id")] string ModelId,
        [property:System.Text.Json.Serialization.JsonPropertyName("photo_sha256")] string PhotoSha256);
    /// <summary>
    /// The defaults describe a single board variant. Kind "VIDEO" switches BoardsAsync to a video
    /// request of Seconds length, and Operation switches it to resuming an existing operation.
    /// </summary>
    public sealed record BoardRequest(string Style,string Key,string? Operation=null,string Kind="BOARD",int Seconds=10,int VariantIndex=1,int VariantCount=1,string[]? Sources=null,CatalogCompanion[]? Companions=null,string? Gender=null,BoardModelReference? ModelReference=null);
    /// <summary>
    /// BoardsAsync fills exactly one of Response and Error.
    /// </summary>
    public sealed record BoardResult(BoardRequest Request,JsonElement? Response,Exception? Error);
}
