/*
 * Tracks one user's position in a guided tour, kept apart from screen highlighting and
 * persistence. GuidedTourDocument holds progress records keyed by ordinal string, plus a dismissed
 * flag. GuidedTourSession wraps a definition and a caller-owned progress object, and edits that
 * object in place. The constructor, CurrentStep, Back and SkipSatisfied first call Normalize,
 * which resets stale or inconsistent progress. Moving forward needs the set of completion keys
 * observed so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>Per-identity progress, independent of authentication secrets and language text.</summary>
public sealed class GuidedTourProgress
{
    public int Version { get; set; }
    public int StepIndex { get; set; }
    public bool Completed { get; set; }
}

/// <summary>Persistent guided tour progress and invitation state.</summary>
public sealed class GuidedTourDocument
{
    public Dictionary<string, GuidedTourProgress> Tours { get; set; } = new(StringComparer.Ordinal);
    public bool InvitationDismissed { get; set; }
}

/// <summary>State safety for a guided session; screen highlighting and persistence remain outside this type.</summary>
public sealed class GuidedTourSession
{
    public GuidedTourDefinition Definition { get; }
    public GuidedTourProgress Progress { get; }
    public GuidedTourSession(GuidedTourDefinition definition, GuidedTourProgress progress)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(progress);
        if (definition.Version < 1 || definition.Steps is null || definition.Steps.Count == 0 || definition.Steps.Any(x => x is null))
            throw new ArgumentException("A guide needs a positive version and at least one valid step.", nameof(definition));
        // Copies the steps into a read-only array so later changes to the caller's list cannot
        // shift the session's indexes.
        Definition = definition with { Steps = Array.AsReadOnly(definition.Steps.ToArray()) };
        Progress = progress;
        // This may reset the caller's progress object, not a copy.
        Normalize(Definition, Progress);
    }
    public GuidedTourStep? CurrentStep
    {
        get
        {
            Normalize(Definition, Progress);
            // After Normalize the index is in range, so this cannot throw. A completed tour has no
            // current step.
            return Progress.Completed ? null : Definition.Steps[Progress.StepIndex];
        }
    }
    public bool CanAdvance(IReadOnlySet<string> observed)
    {
        ArgumentNullException.ThrowIfNull(observed);
        var step = CurrentStep;
        // The last step also requires every gated step's key. With keys a, null, c, being on the
        // last step with observed {c} still refuses because a is missing.
        if (step is null || step.CompletionKey is not null && !observed.Contains(step.CompletionKey)) return false;
        return Progress.StepIndex != Definition.Steps.Count - 1
               || Definition.Steps.All(s => s.CompletionKey is null || observed.Contains(s.CompletionKey));
    }
    public bool Advance(IReadOnlySet<string> observed)
    {
        if (!CanAdvance(observed)) return false;
        // Completion leaves the index on the last step, which is the only position Normalize
        // accepts for a completed tour.
        if (Progress.StepIndex == Definition.Steps.Count - 1) Progress.Completed = true;
        else Progress.StepIndex++;
        return true;
    }
    public void Back()
    {
        Normalize(Definition, Progress);
        // Going back from a completed tour reopens the last step instead of moving the index.
        if (Progress.Completed)
            Progress.Completed = false;
        else
            Progress.StepIndex = Math.Max(0, Progress.StepIndex - 1);
    }
    public void Restart()
    {
        // Stamping the definition version keeps Normalize from resetting the new progress.
        Progress.Version = Definition.Version;
        Progress.StepIndex = 0;
        Progress.Completed = false;
    }
    /// <summary>Completes the tour when all gated steps are already satisfied, otherwise advances past satisfied steps.</summary>
    public int SkipSatisfied(IReadOnlySet<string> observed)
    {
        ArgumentNullException.ThrowIfNull(observed);
        Normalize(Definition, Progress);
        if (Definition.SkipWhenSatisfied && !Progress.Completed)
        {
            var gated = Definition.Steps.Where(s => s.CompletionKey is not null).ToArray();
            if (gated.Length != 0 && gated.All(s => observed.Contains(s.CompletionKey!)))
            {
                // This counts the current step and all after it. With five steps at index 1, it
                // returns 4.
                var skipped = Definition.Steps.Count - Progress.StepIndex;
                Progress.StepIndex = Definition.Steps.Count - 1;
                Progress.Completed = true;
                return skipped;
            }
        }
        int advanced = 0;
        while (CurrentStep?.CompletionKey is string key && observed.Contains(key) && Advance(observed)) advanced++;
        return advanced;
    }
    internal static void Normalize(GuidedTourDefinition definition, GuidedTourProgress progress)
    {
        // Any version change resets progress. Raising a definition's version, as the style tour
        // does, restarts saved progress for every user.
        if (progress.Version != definition.Version || progress.StepIndex < 0 || progress.StepIndex >= definition.Steps.Count
            || (progress.Completed && progress.StepIndex != definition.Steps.Count - 1))
        {
            progress.Version = definition.Version;
            progress.StepIndex = 0;
            progress.Completed = false;
        }
    }
}
