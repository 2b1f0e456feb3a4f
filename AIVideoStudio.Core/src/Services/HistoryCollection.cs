/*
 * Reconciles an observable list in place against a new snapshot by key: entries whose key vanished
 * are removed, surviving ones are moved into the snapshot's order and updated, and new keys are
 * inserted, so unchanged entries keep their object. A small tracker reports when a key/snapshot
 * pair changes.
 */
using System.Collections.ObjectModel;
namespace AIVideoStudio.Core.Services;

/// <summary>Applies a fresh snapshot without invalidating unchanged controls.</summary>
public static class HistoryCollection
{
    public static void Reconcile<T>(ObservableCollection<T> current, IReadOnlyList<T> next, Func<T, string> key, Action<T, T> update)
    {
        var keep = next.Select(key).ToHashSet(StringComparer.Ordinal);
        // Walking backwards keeps RemoveAt from shifting indices still to be checked.
        for (int i = current.Count - 1; i >= 0; i--)
            if (!keep.Contains(key(current[i]))) current.RemoveAt(i);
        for (int target = 0; target < next.Count; target++)
        {
            string id = key(next[target]);
            int existing = -1;
            // Searching from target skips settled positions: current [A,C], next [C,A] moves C
            // from 1 to 0, then finds A already at 1.
            for (int i = target; i < current.Count; i++)
            {
                if (key(current[i]) != id) continue;
                existing = i;
                break;
            }
            if (existing < 0) current.Insert(target, next[target]);
            else
            {
                if (existing != target) current.Move(existing, target);
                update(current[target], next[target]);
            }
        }
    }
}

/// <summary>Distinguishes identical rows from different jobs or refreshed versions.</summary>
public sealed class HistoryDetailRefresh
{
    string? _key, _snapshot;
    public bool NeedsRebuild(string key, string snapshot)
    {
        if (_key == key && _snapshot == snapshot) return false;
        _key = key; _snapshot = snapshot; return true;
    }
    /// <summary>
    /// After Reset the next NeedsRebuild call returns true.
    /// </summary>
    public void Reset() { _key = null; _snapshot = null; }
}
