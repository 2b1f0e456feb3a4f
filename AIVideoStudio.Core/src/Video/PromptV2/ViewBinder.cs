/*
 * Decides, for each view image of every non-Skip item, whether it applies while the item is worn,
 * held, placed or in both states. Three flags are derived from the item's states and placements
 * and then mapped by view kind.
 */
using System.Collections.Generic;
using System.Linq;

namespace AIVideoStudio.Core.Video.PromptV2;

public static class ViewBinder
{
    public static IReadOnlyList<ViewBinding> Bind(IReadOnlyList<ItemPlan> items)
    {
        var bindings = new List<ViewBinding>();
        foreach (var item in items)
        {
            if (item.Mode == EditMode.Skip) continue;

            var appearsAnywhere = item.States.Any(state => state.Kind is ItemStateKind.Held or ItemStateKind.PutOn);
            var removedAnywhere = item.Placements.Count > 0
                || item.States.Any(state => state.Kind is ItemStateKind.Placed or ItemStateKind.Opened or ItemStateKind.Stored or ItemStateKind.Presented);
            // An item with no states at all counts as worn.
            var alwaysWorn = item.States.Count == 0 || item.States.Any(state => state.Kind is ItemStateKind.Worn or ItemStateKind.PutOn or ItemStateKind.TakeOff);

            foreach (var view in item.Views)
            {
                // A main view applies only to the worn state if the item is ever worn. Otherwise
                // it applies to held if the item is ever held or put on, and to placed if not. A
                // back view of a worn item covers both states when the item is also held or
                // removed. Any other view kind applies to both states.
                var appliesTo = view.Kind switch
                {
                    ViewKind.Main => alwaysWorn ? ViewAppliesTo.WornOnly : appearsAnywhere ? ViewAppliesTo.HeldOnly : ViewAppliesTo.PlacedOnly,
                    ViewKind.Back => alwaysWorn
                        ? (appearsAnywhere || removedAnywhere ? ViewAppliesTo.Both : ViewAppliesTo.WornOnly)
                        : appearsAnywhere
                            ? ViewAppliesTo.HeldOnly
                            : ViewAppliesTo.PlacedOnly,
                    _ => ViewAppliesTo.Both,
                };
                bindings.Add(new ViewBinding(item.Id, view.ImageIndex, view.Kind, appliesTo));
            }
        }

        return bindings;
    }
}
