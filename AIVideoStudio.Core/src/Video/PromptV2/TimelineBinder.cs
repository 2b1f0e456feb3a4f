/*
 * Turns item state windows into StateEvents whose start and end are anchors rather than raw
 * seconds. An anchor is the clip start or end, a held-beat start or end, or Unknown with a phrase.
 * Bind first gathers held windows from all items. It then sorts each Add or Replace item's
 * non-None windows by start time and asks FromAnchor and ToAnchor for each window. An item with no
 * windows gets one default Worn event. Anchors come from closeness to the clip edges, the kind of
 * the neighbouring window, or closeness to any item's held window.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AIVideoStudio.Core.Video.PromptV2;

public static class TimelineBinder
{
    /// <summary>
    /// Emits one StateEvent per non-None state window of each Add or Replace item; other modes
    /// produce no events. Held windows of every item are gathered first so an item's first state
    /// can anchor to another item's held beat.
    /// </summary>
    public static IReadOnlyList<StateEvent> Bind(
        VideoContract contract,
        IReadOnlyList<ItemPlan> items,
        double durationSeconds,
        List<string> diagnostics)
    {
        var events = new List<StateEvent>();
        // Held windows are collected from every item, including Skip items and the item being
        // bound.
        var heldWindows = items
            .SelectMany(item => item.States)
            .Where(state => state.Kind == ItemStateKind.Held)
            .ToArray();

        foreach (var item in items)
        {
            if (item.Mode is not (EditMode.Add or EditMode.Replace)) continue;

            var windows = item.States
                .Where(state => state.Kind != ItemStateKind.None)
                .OrderBy(state => state.StartSeconds)
                .ToArray();
            if (windows.Length == 0)
            {
                // An item counts as worn from the first frame when any of its views comes from a
                // look source. Otherwise its start is left as an Unknown phrase.
                var everWorn = item.Views.Any(view => IsLookSource(contract, view.ImageIndex));
                events.Add(new StateEvent(
                    item.Id,
                    ItemStateKind.Worn,
                    everWorn ? new EventAnchor(AnchorKind.ClipStart) : new EventAnchor(AnchorKind.Unknown, "when @Video1 first wears it"),
                    new EventAnchor(AnchorKind.ClipEnd)));
                diagnostics.Add($"item {item.Label}: no states; defaulted to worn {(everWorn ? "from the first frame" : "when first worn")} to the last frame");
                continue;
            }

            for (var index = 0; index < windows.Length; index++)
            {
                var fromAnchor = FromAnchor(windows, index, heldWindows);
                var toAnchor = ToAnchor(windows, index, durationSeconds);
                events.Add(new StateEvent(item.Id, windows[index].Kind, fromAnchor, toAnchor));
            }
        }

        return events;
    }

    /// <summary>
    /// Matches on a case-insensitive substring, so any role containing "look" qualifies.
    /// </summary>
    private static bool IsLookSource(VideoContract contract, int imageIndex)
        => contract.Sources.Any(source => source.ImageIndex == imageIndex
            && source.Role.Contains("look", StringComparison.OrdinalIgnoreCase));

    private static EventAnchor FromAnchor(
        IReadOnlyList<ItemStateWindow> states,
        int index,
        IReadOnlyList<ItemStateWindow> heldWindows)
    {
        var current = states[index];
        // A window starting within 0.01s of zero anchors to the clip start, before neighbours are
        // considered.
        if (current.StartSeconds <= 0.01)
            return new EventAnchor(AnchorKind.ClipStart);
        if (index > 0)
        {
            var previous = states[index - 1];
            if (previous.Kind == ItemStateKind.Held && current.Kind == ItemStateKind.Worn)
                return new EventAnchor(AnchorKind.HeldBeatEnd);
            if (previous.Kind == ItemStateKind.Worn && current.Kind == ItemStateKind.Held)
                return new EventAnchor(AnchorKind.HeldBeatStart);
            // Other neighbour pairs fall back to a phrase such as "after the placed beat".
            return new EventAnchor(AnchorKind.Unknown, "after the " + Describe(previous.Kind) + " beat");
        }

        if (current.Kind == ItemStateKind.Held)
            return new EventAnchor(AnchorKind.HeldBeatStart);
        // Example: a first window starts at 6.0 and some held window ends at 5.2, a gap of 0.8
        // that is within 1.5, so the event starts at HeldBeatEnd. A held window ending at 4.0 is
        // too far away. Only whether a held window qualifies affects the result.
        var nearHeld = heldWindows
            .Where(window => Math.Abs(window.EndSeconds - current.StartSeconds) <= 1.5)
            .OrderBy(window => Math.Abs(window.EndSeconds - current.StartSeconds))
            .FirstOrDefault();
        if (nearHeld is not null)
            return new EventAnchor(AnchorKind.HeldBeatEnd);
        return new EventAnchor(AnchorKind.Unknown, "when @Video1 first " + Verb(current.Kind) + " it");
    }

    private static EventAnchor ToAnchor(IReadOnlyList<ItemStateWindow> states, int index, double durationSeconds)
    {
        var current = states[index];
        // A duration of zero or less turns off ClipEnd. With a 10s clip, a window ending at 9.995
        // still anchors to ClipEnd.
        if (durationSeconds > 0 && current.EndSeconds >= durationSeconds - 0.01)
            return new EventAnchor(AnchorKind.ClipEnd);
        if (index + 1 < states.Count)
        {
            var next = states[index + 1];
            if (current.Kind == ItemStateKind.Worn && next.Kind == ItemStateKind.Held)
                return new EventAnchor(AnchorKind.HeldBeatStart);
            if (current.Kind == ItemStateKind.Held && next.Kind == ItemStateKind.Worn)
                return new EventAnchor(AnchorKind.HeldBeatEnd);
            return new EventAnchor(AnchorKind.Unknown, "until the " + Describe(next.Kind) + " beat");
        }

        // The last window that stops short of the clip end has no later anchor.
        return new EventAnchor(AnchorKind.Unknown, "until it changes");
    }

    /// <summary>
    /// PutOn, TakeOff and any other kind fall back to "uses".
    /// </summary>
    private static string Verb(ItemStateKind kind) => kind switch
    {
        ItemStateKind.Worn => "wears",
        ItemStateKind.Held => "holds",
        ItemStateKind.Placed => "places",
        ItemStateKind.Opened => "opens",
        ItemStateKind.Stored => "stores",
        ItemStateKind.Presented => "presents",
        _ => "uses",
    };

    private static string Describe(ItemStateKind kind) => kind switch
    {
        ItemStateKind.Held => "held",
        ItemStateKind.Worn => "worn",
        ItemStateKind.PutOn => "put-on",
        ItemStateKind.TakeOff => "take-off",
        ItemStateKind.Placed => "placed",
        ItemStateKind.Opened => "opened",
        ItemStateKind.Stored => "stored",
        ItemStateKind.Presented => "presented",
        _ => "state",
    };
}
