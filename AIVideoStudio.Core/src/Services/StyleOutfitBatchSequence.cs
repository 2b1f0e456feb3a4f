/*
 * Records which shot actions, camera signatures and sequences a style-outfit batch has already
 * taken, and turns a framing plus a free-text camera description into a comparable signature. The
 * ledger's four case-insensitive sets share one lock on _actionKeys. A separate semaphore
 * serializes whole async steps passed to RunExclusiveAsync. TryRegister accepts a batch of shots
 * only if none of it repeats what is already recorded. A shot context carries the unit position,
 * the framing plans and the ledger.
 */
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public sealed class StyleOutfitBatchShotLedger
{
    /// <summary>
    /// One-slot gate, separate from the set lock, so an action run under it can still call Register
    /// or TryRegister without deadlocking.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly HashSet<string> _actionKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _actions = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _signatures = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _sequences = new(StringComparer.OrdinalIgnoreCase);

    public async Task<T> RunExclusiveAsync<T>(Func<Task<T>> action, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await action().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public (string[] ActionKeys, string[] Actions, string[] Signatures, string[] Sequences) Snapshot()
    {
        // Copies under the same lock the writers use, so the four arrays reflect one consistent
        // moment.
        lock (_actionKeys) return (_actionKeys.ToArray(), _actions.ToArray(), _signatures.ToArray(), _sequences.ToArray());
    }

    /// <summary>
    /// Adds unconditionally; repeated keys are absorbed by the sets.
    /// </summary>
    public void Register(IEnumerable<StyleOutfitBatchShot> shots, string sequence)
    {
        lock (_actionKeys)
        {
            foreach (var shot in shots) { _actionKeys.Add(shot.ActionKey); _actions.Add(shot.Action); _signatures.Add(shot.Signature); }
            _sequences.Add(sequence);
        }
    }

    public bool TryRegister(IEnumerable<StyleOutfitBatchShot> shots, string sequence)
    {
        // Materialized before locking, so the shots are enumerated once and outside the lock.
        var incoming = shots.ToArray();
        lock (_actionKeys)
        {
            // All-or-nothing: a known sequence, or any shot whose action key or action text is
            // already present, rejects the whole batch and nothing is added; a matching signature
            // alone never blocks.
            if (_sequences.Contains(sequence) || incoming.Any(shot => _actionKeys.Contains(shot.ActionKey) || _actions.Contains(shot.Action)))
                return false;
            foreach (var shot in incoming) { _actionKeys.Add(shot.ActionKey); _actions.Add(shot.Action); _signatures.Add(shot.Signature); }
            _sequences.Add(sequence);
            return true;
        }
    }

    public bool ContainsAction(string actionKey) => _actionKeys.Contains(actionKey);
    public bool ContainsSignature(string signature) => _signatures.Contains(signature);
    public bool ContainsSequence(string sequence) => _sequences.Contains(sequence);
}

public sealed record StyleOutfitBatchShot(string ActionKey, string Action, string Signature);

public sealed class StyleOutfitBatchShotContext
{
    /// <summary>
    /// Builds "framing|side|height", trying a strict "side height" phrase at the start of the text
    /// before falling back to keyword search.
    /// </summary>
    public static string ShotSignature(PhotoFraming frame, string camera)
    {
        var c = (camera ?? string.Empty).ToLowerInvariant();
        // Runs on the lowercased text, so only lowercase values reach the switches below.
        var grammar = Regex.Match(c, @"^\s*(front|three-quarter|three quarter|profile|back)\s+(eye-level|low angle|high angle)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        string side, height;
        if (grammar.Success)
        {
            side = grammar.Groups[1].Value switch
            {
                "three-quarter" or "three quarter" => "three_quarter",
                var value => value
            };
            height = grammar.Groups[2].Value switch
            {
                "low angle" => "low",
                "high angle" => "high",
                _ => "eye"
            };
        }
        else
        {
            // Precedence is profile, then back, then three-quarter, else front; any text starting
            // with "back", such as "backlit", counts as back.
            side = c.Contains("profile", StringComparison.Ordinal) || c.Contains("side view", StringComparison.Ordinal) ? "profile"
                : c.Contains("back view", StringComparison.Ordinal) || c.StartsWith("back", StringComparison.Ordinal)
                  || c.Contains("back angle", StringComparison.Ordinal) || c.Contains("from behind", StringComparison.Ordinal)
                  || c.Contains("back to the camera", StringComparison.Ordinal) || c.Contains("facing away", StringComparison.Ordinal) ? "back"
                : c.Contains("three-quarter", StringComparison.Ordinal) || c.Contains("three quarter", StringComparison.Ordinal)
                  || c.Contains("3/4", StringComparison.Ordinal) ? "three_quarter" : "front";
            // Low wins over high when both appear; neither gives eye.
            height = c.Contains("low angle", StringComparison.Ordinal) || c.Contains("low-angle", StringComparison.Ordinal)
                || c.Contains("below the subject", StringComparison.Ordinal) ? "low"
                : c.Contains("high angle", StringComparison.Ordinal) || c.Contains("high-angle", StringComparison.Ordinal)
                  || c.Contains("above the subject", StringComparison.Ordinal) ? "high" : "eye";
        }
        // Example: a framing with value 2 and "three quarter low angle, 35mm" yields
        // "2|three_quarter|low".
        return $"{(int)frame}|{side}|{height}";
    }
    public int UnitCount { get; init; } = 1;
    public int UnitIndex { get; init; }
    public IReadOnlyList<PhotoFraming> BaseFramingPlan { get; init; } = Array.Empty<PhotoFraming>();
    public IReadOnlyList<PhotoFraming> FramingPlan { get; init; } = Array.Empty<PhotoFraming>();
    /// <summary>
    /// Each context gets its own ledger unless an initializer supplies a shared one.
    /// </summary>
    public StyleOutfitBatchShotLedger Ledger { get; init; } = new();
}
