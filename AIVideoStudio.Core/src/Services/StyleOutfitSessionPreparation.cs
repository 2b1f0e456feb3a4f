/*
 * Holds a prepared outfit session together with digests of its inputs, request, session, raw file
 * and receipt file. Each render first runs Validate, which recomputes every digest and the outfit
 * hash and rereads both files from disk. A mismatch throws StyleOutfitPreparationException;
 * otherwise rendering passes to StyleOutfitBackgroundRotation.
 */
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public sealed record StyleOutfitBoundPrompt(
    string Prompt,
    IReadOnlyList<StyleOutfitMediaBinding> Media,
    string OutfitHash);

public sealed record StyleOutfitPreparedSession(
    StyleOutfitInputs Inputs,
    StyleOutfitSession Session,
    StyleOutfitAuthorRequest Request,
    string OutfitHash,
    string CacheKey,
    bool CacheHit,
    string RawPath)
{
    /// <summary>
    /// Validate compares these stored digests with freshly computed ones.
    /// </summary>
    internal string InputsDigest { get; init; } = "";
    internal string RequestDigest { get; init; } = "";
    internal string SessionDigest { get; init; } = "";
    internal string RawDigest { get; init; } = "";
    internal string ReceiptDigest { get; init; } = "";
    /// <summary>When the accepted attempt was completed (completed.json written); null before that.</summary>
    public DateTimeOffset? AcceptedAt { get; init; }
    /// <summary>An earlier retained outcome (accepted or rejected) existed for this request.</summary>
    public bool HadRetainedOutcome { get; init; }
    /// <summary>
    /// Strips one extension and then replaces the next, so "a.json" becomes "a.receipt.txt" and
    /// "a.raw.json" also becomes "a.receipt.txt".
    /// </summary>
    public string ReceiptPath => Path.ChangeExtension(Path.ChangeExtension(RawPath, null), ".receipt.txt");

    public StyleOutfitBoundPrompt RenderBoard()
    {
        Validate();
        return StyleOutfitBackgroundRotation.RenderBoard(
            Inputs, Request, Session.BoardPromptEnglish, OutfitHash);
    }

    public StyleOutfitBoundPrompt RenderPhoto(string shotId) =>
        RenderPhoto(shotId, null);

    public StyleOutfitBoundPrompt RenderPhoto(string shotId, int? backgroundShotIndex)
    {
        Validate();
        // SingleOrDefault throws if two shots share the id, and an unknown id raises
        // ArgumentException.
        var shot = Session.Shots.SingleOrDefault(s => s.Id == shotId)
            ?? throw new ArgumentException("The requested authored photograph does not exist.", nameof(shotId));
        // Zero-based position of the shot, used as the background index when none is given: with
        // shots a, b, c, shot "b" gives 1.
        var position = Session.Shots
            .Select((candidate, index) => (candidate, index))
            .First(pair => pair.candidate.Id == shotId).index;
        return StyleOutfitBackgroundRotation.Render(
            Inputs, Request, shot, backgroundShotIndex ?? position, OutfitHash);
    }

    private void Validate()
    {
        // Both files are reread on every render, so a missing file throws from File.ReadAllText.
        if (InputsDigest != StyleOutfitSessionPreparation.Digest(Inputs) ||
            RequestDigest != StyleOutfitSessionPreparation.Digest(Request) ||
            SessionDigest != StyleOutfitSessionPreparation.Digest(Session) ||
            RawDigest != StyleOutfitSessionPreparation.TextDigest(File.ReadAllText(RawPath)) ||
            ReceiptDigest != StyleOutfitSessionPreparation.TextDigest(File.ReadAllText(ReceiptPath)) ||
            OutfitHash != StyleOutfitValidation.OutfitHash(Session))
            throw new StyleOutfitPreparationException(
                "outfit_frozen_session_changed",
                "The frozen session or its raw source changed.");
        // Runs only after all digests and the outfit hash match.
        StyleOutfitAuthoring.ValidateSubmission(Inputs, Session, Request);
    }
}

public sealed class StyleOutfitPreparationException(string code, string message, Exception? inner = null)
    : InvalidOperationException(message, inner)
{
    /// <summary>
    /// A code that callers can match on, such as "outfit_frozen_session_changed".
    /// </summary>
    public string Code { get; } = code;
}
