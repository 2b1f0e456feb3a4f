/*
 * Processes a list of prepared product work items one at a time. Depending on the mode, each item
 * becomes either an exported detail page or a set of analysis facts handed to a caller callback.
 * For each item the code first checks the live account against the item's snapshot and validates
 * the preparation state, template and input completeness. It then either reuses saved facts whose
 * input fingerprint matches, or checks the quote against the plan and analyzes every plan batch
 * before merging the results. A semaphore owned by the coordinator instance makes an overlapping
 * run fail immediately, and any failure except cancellation is recorded as a failed result for
 * that item alone.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>
/// Progress report for one item. Index counts from 1, Total is the item count, and Stage is a
/// display label. Fraction is 0.6, 0.7, 0.9 or 1.0 at fixed steps, or null with Indeterminate set
/// while preparing or analyzing; the failure report sets neither.
/// </summary>
public sealed record DetailProductionBatchProgress(
    int Index,
    int Total,
    string TaskName,
    string Stage,
    double? Fraction = null,
    bool Indeterminate = false);

/// <summary>
/// Overlapping runs are refused only within one coordinator instance, because the gate semaphore is
/// an instance field.
/// </summary>
public sealed class DetailProductionAutomaticBatchCoordinator
{
    // 每份返回独立结果，一行失败立即进入下一行。
    public async Task<IReadOnlyList<DetailProductionAutomaticWorkResult>> RunAsync(
        DetailProductionAnalysisService analysisService,
        IReadOnlyList<DetailProductionAutomaticWorkItem> items,
        Func<string> currentUserAccountScope,
        Func<DetailProductionAutomaticWorkItem, DetailProductionFacts?, CancellationToken, Task> renderAndExportAsync,
        CancellationToken token,
        Action<DetailProductionBatchProgress>? progress = null,
        bool analyzeOnly = false,
        Func<DetailProductionAutomaticWorkItem, DetailProductionFacts, CancellationToken, Task>? factsReadyAsync = null)
    {
        // analysisService is not checked here because blank templates and saved prior facts never
        // use it; it is checked only just before analysis starts.
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(currentUserAccountScope);
        // In analyze-only mode renderAndExportAsync may be null, since every analyze-only path
        // continues before reaching the export call.
        if (analyzeOnly)
        {
            if (factsReadyAsync is null)
            {
                throw new ArgumentNullException(nameof(factsReadyAsync), "识别资料模式必须提供识别结果回调。");
            }
        }
        else if (renderAndExportAsync is null)
        {
            throw new ArgumentNullException(nameof(renderAndExportAsync));
        }
        // A zero timeout makes a second concurrent call throw at once instead of queuing. If the
        // token is already cancelled, the wait throws before the gate is taken, so nothing is
        // released.
        if (!await _runGate.WaitAsync(0, token))
        {
            throw new InvalidOperationException("批量生成已在运行，不能重复提交。");
        }
        // The gate is released on every exit from this point, including cancellation and
        // exceptions from the delegates.
        try
        {
        List<DetailProductionAutomaticWorkResult> results = new(items.Count);
        int index = 0;
        foreach (DetailProductionAutomaticWorkItem item in items)
        {
            // The index is incremented before use, so with three items the first report reads 1 of
            // 3.
            index++;
            // Cancellation is checked between items and rethrown by the catch below, so a
            // cancelled run returns no results, not even for items that had already finished.
            token.ThrowIfCancellationRequested();
            progress?.Invoke(new DetailProductionBatchProgress(index, items.Count, item.TaskName, "准备资料", Indeterminate: true));
            // 本地准备失败只影响当前行，不能终止已提交的批量任务。
            try
            {
                // 每款开始前都重新核对账号，避免旧快照继续生成新账户的商品文件或作品。
                EnsureUserAccount(item, currentUserAccountScope);
                // An error recorded while the item was being prepared fails only this item, and no
                // account or template work is done for it.
                if (!string.IsNullOrEmpty(item.PreparationError))
                {
                    throw new InvalidOperationException(item.PreparationError);
                }
                // The blank template skips input, template and analysis checks entirely.
                // Analyze-only mode records it as successful with null facts, and normal mode
                // exports it with null facts.
                if (string.Equals(item.TemplateId, "blank-detail-v1", StringComparison.Ordinal))
                {
                    if (analyzeOnly)
                    {
                        results.Add(new DetailProductionAutomaticWorkResult(
                            item.TaskName, item.WorkDirectory, true, null, string.Empty,
                            Array.Empty<DetailProductionAutomaticMissingRequirement>()));
                        continue;
                    }
                    progress?.Invoke(new DetailProductionBatchProgress(index, items.Count, item.TaskName, "导出空白详情", 0.7));
                    await renderAndExportAsync(item, null, token);
                    progress?.Invoke(new DetailProductionBatchProgress(index, items.Count, item.TaskName, "完成", 1.0));
                    results.Add(new DetailProductionAutomaticWorkResult(
                        item.TaskName, item.WorkDirectory, true, null, string.Empty,
                        Array.Empty<DetailProductionAutomaticMissingRequirement>()));
                    continue;
                }
                DetailProductionFolderInput input = item.Input
                    ?? throw new InvalidOperationException("商品资料未能完整读取。");
                DetailProductionTemplate template = item.Template
                    ?? throw new InvalidOperationException("详情模板未加载。");
                // The loaded template must be an analysis template, and its Id must equal the
                // item's TemplateId exactly.
                if (!DetailProductionTemplateCatalog.IsAnalysisTemplate(template)
                    || !string.Equals(template.Id, item.TemplateId, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("所选模板尚未注册本地排版器。");
                }
                if (!input.IsComplete)
                {
                    throw new InvalidOperationException("商品文件夹存在未读取或不支持的文件，不能完整制作。");
                }
                DetailProductionFacts merged;
                // Saved facts are reused only when their stored fingerprint matches the current
                // input by ordinal comparison. Quote, plan and account-scope checks are not
                // applied on this path.
                if (item.PriorFacts is not null)
                {
                    if (!string.Equals(item.PriorFactsInputFingerprint, input.Fingerprint, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException("已保存的分析事实不匹配当前商品资料，不能用于续做。");
                    }
                    merged = item.PriorFacts;
                }
                else
                {
                    DetailProductionAnalysisPlan plan = item.Plan
                        ?? throw new InvalidOperationException("自动分析报价尚未准备完成。");
                    DetailProductionAnalysisQuote quote = item.Quote
                        ?? throw new InvalidOperationException("自动分析费用上限尚未就绪。");
                    // The quote must belong to the same account scope that the item was analyzed
                    // under.
                    if (quote.AccountScope != item.AnalysisAccountScope)
                    {
                        throw new InvalidOperationException("报价账号快照与本轮账号不一致，请重新准备费用上限。");
                    }
                    if (!string.Equals(quote.TemplateId, item.TemplateId, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException("分析报价的模板与当前商品模板不一致，请重新获取分析报价。");
                    }
                    // For example, a plan with three batches fails against a quote whose
                    // BatchCount is 2. The check also fails if any batch was built from a
                    // different source fingerprint.
                    if (quote.BatchCount != plan.Batches.Count
                        || quote.PlanFingerprint != plan.Fingerprint
                        || plan.Batches.Any(batch => batch.SourceFingerprint != input.Fingerprint))
                    {
                        throw new InvalidOperationException("商品、模型输入或报价计划已变化，请重新准备费用上限。");
                    }
                    if (analysisService is null)
                    {
                        throw new InvalidOperationException("模型分析服务不可用。");
                    }
                    progress?.Invoke(new DetailProductionBatchProgress(index, items.Count, item.TaskName, "分析资料", Indeterminate: true));
                    // Interrupted ledger work for these batches is finished first. This step may
                    // throw after completing a void, and that failure ends the item.
                    await ResumeMatchingSettlementAsync(analysisService, item, plan, token);
                    List<DetailProductionFacts> batchResults = new(plan.Batches.Count);
                    for (int i = 0; i < plan.Batches.Count; i++)
                    {
                        DetailProductionBatch batch = plan.Batches[i];
                        // The account is re-checked before every batch call, so an account switch
                        // partway through stops the item before the next batch is analyzed.
                        EnsureUserAccount(item, currentUserAccountScope);
                        progress?.Invoke(new DetailProductionBatchProgress(index, items.Count, item.TaskName, $"分析资料 {i + 1}/{plan.Batches.Count}", Indeterminate: true));
                        DetailProductionAnalysisResult result = await analysisService.AnalyzeBatchAsync(
                            quote,
                            input,
                            batch,
                            Path.Combine(item.WorkDirectory, "analysis", batch.BatchId),
                            token,
                            item.ForceAnalysis);
                        // Either flag fails the whole item, and the remaining batches in the plan
                        // are not analyzed.
                        if (result.SettlementPending)
                        {
                            throw new InvalidOperationException("分析结果已保存，原usage待续结；记录 "
                                + result.JournalId + "，没有重新调用模型。");
                        }
                        if (result.SourceChangedAfterAnalysis)
                        {
                            throw new InvalidOperationException("分析期间源文件发生变化；本款未套板，原usage结果保留在账本。");
                        }
                        batchResults.Add(result.Facts);
                    }
                    EnsureUserAccount(item, currentUserAccountScope);
                    // The batch results were added in plan order, so the list lines up
                    // index-for-index with plan.Batches.
                    merged = DetailProductionAnalysisMerger.Merge(batchResults, plan.Batches, input);
                }
                // 运行时再映射一次：旧 input 是读文件夹时的快照，
                // 用户中途修正类目后,新类目必须立即生效而不是被缓存。
                merged = DetailProductionCategoryCatalog.ApplyCategoryMatch(
                    merged, null);
                // The account is checked once more after merging, before any template validation
                // or rendering uses the facts.
                EnsureUserAccount(item, currentUserAccountScope);
                progress?.Invoke(new DetailProductionBatchProgress(index, items.Count, item.TaskName, "校验资料", 0.6));
                // Missing requirements are computed in both modes. Analyze-only mode still reports
                // success when the list is non-empty.
                IReadOnlyList<DetailProductionAutomaticMissingRequirement> missing =
                    DetailProductionAutomaticRecipeBuilder.FindMissingRequiredInformation(template, input, merged);
                if (analyzeOnly)
                {
                    // The null-forgiving operator is backed by the argument check at the top of
                    // the method.
                    await factsReadyAsync!(item, merged, token);
                    progress?.Invoke(new DetailProductionBatchProgress(index, items.Count, item.TaskName, "识别完成", 1.0));
                    results.Add(new DetailProductionAutomaticWorkResult(item.TaskName, item.WorkDirectory, true, merged, string.Empty, missing));
                    continue;
                }
                // Missing information produces a failed result that keeps the merged facts and an
                // empty message. Callers can therefore tell "needs more data" apart from an error
                // by the missing list.
                if (missing.Count > 0)
                {
                    progress?.Invoke(new DetailProductionBatchProgress(index, items.Count, item.TaskName, "待补充", 1.0));
                    results.Add(new DetailProductionAutomaticWorkResult(
                        item.TaskName, item.WorkDirectory, false, merged, string.Empty, missing));
                    continue;
                }
                // The return value is unused here. Any exception Build throws fails this item
                // through the general catch.
                DetailProductionAutomaticRecipeBuilder.Build(template, input, merged);
                progress?.Invoke(new DetailProductionBatchProgress(index, items.Count, item.TaskName, "本机排版", 0.7));
                await renderAndExportAsync(item, merged, token);
                // This stage is reported only after the export delegate has returned.
                progress?.Invoke(new DetailProductionBatchProgress(index, items.Count, item.TaskName, "导出成品", 0.9));
                results.Add(new DetailProductionAutomaticWorkResult(
                    item.TaskName, item.WorkDirectory, true, merged, string.Empty,
                    Array.Empty<DetailProductionAutomaticMissingRequirement>()));
                progress?.Invoke(new DetailProductionBatchProgress(index, items.Count, item.TaskName, "完成", 1.0));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it escapes the per-item handling and stops the whole
                // batch.
                throw;
            }
            catch (Exception ex)
            {
                // A failure report carries no fraction and is not indeterminate.
                progress?.Invoke(new DetailProductionBatchProgress(index, items.Count, item.TaskName, "失败"));
                // Only the exception message is kept, and the facts are null even if analysis had
                // succeeded.
                results.Add(new DetailProductionAutomaticWorkResult(
                    item.TaskName, item.WorkDirectory, false, null, ex.Message,
                    Array.Empty<DetailProductionAutomaticMissingRequirement>()));
            }
        }

        return results;
        }
        finally
        {
            _runGate.Release();
        }
    }

    // 只有与本轮 productFingerprint 完全一致的 usage 待结清/待作废记录才被续处理。
    // 压根本没有本轮账本记录（尚未分析）时不调用任何模型。
    private async Task ResumeMatchingSettlementAsync(
        DetailProductionAnalysisService analysisService,
        DetailProductionAutomaticWorkItem item,
        DetailProductionAnalysisPlan plan,
        CancellationToken token)
    {
        // On the caller's analysis path Quote and Input have already been checked, so these guards
        // only matter for other callers.
        if (analysisService is null || item.Quote is null || item.Input is null)
        {
            return;
        }
        // Ordinal set of this plan's batch ids, used to restrict pending ledger entries to the
        // current plan.
        HashSet<string> batches = plan.Batches.Select(batch => batch.BatchId).ToHashSet(StringComparer.Ordinal);
        // Entries are limited to the quote's account scope, the current product fingerprint and
        // batches in this plan. For example, an entry for the same product but a batch no longer
        // in the plan is ignored.
        DetailProductionJournalSummary[] pending = analysisService
            .ListPendingSettlement(item.Quote.AccountScope)
            .Where(entry => entry.ProductFingerprint == item.Input.Fingerprint && batches.Contains(entry.BatchId))
            .ToArray();
        // Every settlement-pending entry is resumed and its result discarded. An exception from a
        // resume fails the item.
        foreach (DetailProductionJournalSummary entry in pending.Where(entry => entry.Status == "SETTLEMENT_PENDING"))
        {
            _ = await analysisService.ResumeSettlementAsync(item.Quote.AccountScope, entry.JournalId, token).ConfigureAwait(false);
        }
        // Only the first void-pending entry is handled per run; the exception that follows ends
        // the item, so any others wait for a later run.
        DetailProductionJournalSummary? voidPending = pending.FirstOrDefault(entry => entry.Status == "VOID_PENDING");
        if (voidPending is not null)
        {
            await analysisService.ResumeVoidAsync(item.Quote.AccountScope, voidPending.JournalId, token).ConfigureAwait(false);
            throw new InvalidOperationException("原usage作废记录 " + voidPending.JournalId
                + " 已续处理；本次没有重新计费或调用模型。请再次点击生成。");
        }
    }

    private static void EnsureUserAccount(DetailProductionAutomaticWorkItem item, Func<string> currentUserAccountScope)
    {
        // The scope function is called afresh on each check, so it reflects the live account at
        // that moment rather than the value when the run started.
        if (!string.Equals(item.UserAccountScope, currentUserAccountScope(), StringComparison.Ordinal))
        {
            throw new InvalidOperationException("账号已切换；本轮没有继续使用旧报价。请清空列表并重新扫描。");
        }
    }

    /// <summary>
    /// An initial and maximum count of 1 allows one run at a time.
    /// </summary>
    private readonly SemaphoreSlim _runGate = new(1, 1);
}
