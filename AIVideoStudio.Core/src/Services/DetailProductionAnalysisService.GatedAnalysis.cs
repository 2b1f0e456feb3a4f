/*
 * Runs one batch's billed model analysis while writing a journal record per attempt under the
 * account's journal directory. Each state change is saved before the next external step
 * (authorize, model call, settle), so an interruption leaves a state that shows how far billing
 * got. Earlier journals are matched by product fingerprint, batch id and request signature to
 * decide between reuse, resuming settlement, refusing, or starting fresh. After authorization
 * succeeds, every save uses CancellationToken.None so that a cancelled run still records what it
 * reserved or spent.
 */
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public sealed partial class DetailProductionAnalysisService
{
    /// <summary>
    /// One billed analysis of one batch, run under its gate: a completed journal for the same
    /// request is reused (unless forced), an unfinished one must be reconciled first. A new one
    /// moves AUTHORIZING → AUTHORIZED → RESPONSE_SAVED → SETTLEMENT_PENDING → COMPLETED; a model or
    /// parse failure voids the authorization and rethrows so the caller can retry or fail over.
    /// </summary>
    private async Task<DetailProductionAnalysisResult> AnalyzeBatchUnderGateAsync(
        DetailProductionAnalysisQuote quote,
        DetailProductionFolderInput input,
        DetailProductionBatch batch,
        string workDirectory,
        string requestSignature,
        string systemPrompt,
        string userPrompt,
        CancellationToken token,
        bool forceRefresh)
    {
        var directory = AccountJournalDirectory(quote.AccountScope);
        // When several journals match, only the most recently updated one is considered.
        var previous = Directory.Exists(directory)
            ? ReadJournals(directory)
                .Where(item => item.ProductFingerprint == input.Fingerprint && item.BatchId == batch.BatchId
                    && item.RequestSignature == requestSignature)
                .OrderByDescending(item => item.UpdatedUtc)
                .FirstOrDefault()
            : null;
        if (previous is not null)
        {
            if (previous.State == StateCompleted && !forceRefresh)
            {
                // A reused result charges 0 and is not pending. The source-changed flag is
                // recovered from the saved error text, because the journal has no separate field
                // for it.
                return new DetailProductionAnalysisResult(previous.JournalId, DeserializeFacts(previous), 0, false,
                    previous.Error.Contains("源文件发生变化", StringComparison.Ordinal));
            }
            if (previous.State == StateSettlementPending)
            {
                // The model answer is already saved in this state, so only settlement is retried
                // and the model is not called again.
                return await ResumeSettlementAsync(quote.AccountScope, previous.JournalId, token).ConfigureAwait(false);
            }
            // These states may hold a reservation or a charge that has not been resolved. Any
            // other earlier state falls through and starts a new journal.
            if (previous.State is StateAuthorizing or StateAuthorized or StateResponseSaved or StateAuthorizationUnknown
                or StateVoidPending or StateSettledNoResult)
            {
                throw new InvalidOperationException("该批次有未完成的计费记录，请先按原账号核对，应用不会自动重放。");
            }
        }

        var journalId = Guid.NewGuid().ToString("N");
        var path = JournalPath(quote.AccountScope, journalId);
        var now = DateTimeOffset.UtcNow;
        // The journal's JobId is what the billing request carries, which lets an unknown
        // authorization be looked up later by job id.
        var journal = NewJournal(journalId, quote, input, batch, requestSignature, "detail-analysis-" + journalId, now)
            with { State = StateAuthorizing };
        // Saved as AUTHORIZING before billing is contacted, so a crash during the call still
        // leaves a record.
        await SaveJournalAsync(path, journal, token).ConfigureAwait(false);

        var billing = _billingFactory(quote.SettingsSnapshot);
        BillingAuthorization authorization;
        try
        {
            authorization = await billing.AuthorizeAsync(
                new BillingAuthorizeRequest(quote.Option.ProviderId, quote.Option.ModelId, 1, journal.JobId, BillingMode.PerCall),
                token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is VideoStudioException or InvalidOperationException)
        {
            // The cloud answered and refused: nothing was reserved.
            journal = journal with { State = StateFailedNoCharge, Error = Short(ex.Message), UpdatedUtc = DateTimeOffset.UtcNow };
            // Uses CancellationToken.None so that cancellation cannot prevent the failure from
            // being recorded.
            await SaveJournalAsync(path, journal, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            // No answer: the reservation may exist; ReconcileUnknownAsync settles that by job id.
            journal = journal with { State = StateAuthorizationUnknown, Error = Short(ex.Message), UpdatedUtc = DateTimeOffset.UtcNow };
            await SaveJournalAsync(path, journal, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        journal = journal with
        {
            State = StateAuthorized,
            UsageId = authorization.UsageId,
            AuthorizedCent = authorization.AuthorizedCent,
            UpdatedUtc = DateTimeOffset.UtcNow,
        };
        // Persisted before the model call so that the usage id needed to void or settle survives a
        // crash.
        await SaveJournalAsync(path, journal, CancellationToken.None).ConfigureAwait(false);

        string raw;
        DetailProductionFacts facts;
        try
        {
            var media = batch.ModelMedia.Select(item => AnalysisMedia.Image(item.Path, item.MediaId)).ToArray();
            raw = await _modelCaller.AnalyzeAsync(quote.Option, authorization.ProviderApiKey, systemPrompt, userPrompt, media, token)
                .ConfigureAwait(false);
            // The raw answer is saved before parsing, so a parse failure still leaves the response
            // in the journal.
            journal = journal with { State = StateResponseSaved, RawResponse = raw, UpdatedUtc = DateTimeOffset.UtcNow };
            await SaveJournalAsync(path, journal, CancellationToken.None).ConfigureAwait(false);
            facts = DetailProductionAnalysisParser.Parse(raw, batch);
        }
        catch (Exception ex)
        {
            // Any failure after authorization, including cancellation through the token, voids the
            // reservation before the exception is rethrown.
            await VoidFailedAsync(billing, path, journal, ex.Message).ConfigureAwait(false);
            throw;
        }

        // Files edited while the model was reading are flagged, not billed twice.
        var sourceChanged = !string.Equals(await HashCurrentFilesAsync(input, CancellationToken.None).ConfigureAwait(false),
            input.Fingerprint, StringComparison.Ordinal);
        journal = journal with
        {
            State = StateSettlementPending,
            FactsJson = JsonSerializer.Serialize(facts),
            Error = sourceChanged ? "分析期间源文件发生变化，结果需重新核对。" : string.Empty,
            UpdatedUtc = DateTimeOffset.UtcNow,
        };
        // SETTLEMENT_PENDING holds the parsed facts, so a later call can finish settlement without
        // re-running the model.
        await SaveJournalAsync(path, journal, CancellationToken.None).ConfigureAwait(false);

        BillingSettlement settlement;
        try
        {
            // Settles with CancellationToken.None so that a cancellation arriving after the model
            // has answered does not leave a usage half-settled.
            settlement = await billing.SettleAsync(authorization.UsageId, 1, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log?.Invoke($"详情分析结算未完成，待续结算：journal={journalId} {ex.GetType().Name}: {ex.Message}");
            // The journal stays in SETTLEMENT_PENDING with charge 0 and SettlementPending true;
            // the next call for the same request resumes it through ResumeSettlementAsync.
            return new DetailProductionAnalysisResult(journalId, facts, 0, true, sourceChanged);
        }
        journal = journal with
        {
            State = StateCompleted,
            ChargedCent = settlement.AmountCent,
            Error = PreserveSourceChangedError(journal.Error),
            UpdatedUtc = DateTimeOffset.UtcNow,
        };
        await SaveJournalAsync(path, journal, CancellationToken.None).ConfigureAwait(false);
        return new DetailProductionAnalysisResult(journalId, facts, settlement.AmountCent, false, sourceChanged);
    }
}
