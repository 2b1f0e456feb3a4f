/*
 * Records that describe a storyline as ordered beats, each holding a frame, an action and the
 * garments worn or held at named positions. LookPutOnPlan fixes one position and the index of the
 * beat where a garment is put on. It splits the beats around that index and gathers lower-cased
 * garment words for that position.
 */
namespace AIVideoStudio.Core.Services;

public sealed record LookTimelineGarment(string Name, string Position);

public sealed record LookTimelineBeat(int Frame,
                                      string Action,
                                      IReadOnlyList<LookTimelineGarment> Worn,
                                      IReadOnlyList<LookTimelineGarment> Held)
{
    /// <summary>
    /// Positions must match exactly and case-sensitively, while names are deduplicated ignoring
    /// case, keeping the first spelling: "Coat" then "coat" yields ["Coat"].
    /// </summary>
    public IReadOnlyList<string> WornAt(string position) =>
        [.. Worn.Where(garment => garment.Position == position).Select(garment => garment.Name).Distinct(StringComparer.OrdinalIgnoreCase)];

    public IReadOnlyList<string> HeldAt(string position) =>
        [.. Held.Where(garment => garment.Position == position).Select(garment => garment.Name).Distinct(StringComparer.OrdinalIgnoreCase)];
}

public sealed record LookPutOnPlan(string Position,
                                   IReadOnlyList<string> StartGarment,
                                   IReadOnlyList<string> PutOnGarment,
                                   int PutOnIndex,
                                   IReadOnlyList<LookTimelineBeat> Beats)
{
    /// <summary>
    /// Beats[PutOnIndex] throws when the index is out of range, whereas Take and Skip do not. With
    /// index 2 of five beats, Before returns beats 0–1 and After returns beats 3–4, so the put-on
    /// beat is in neither.
    /// </summary>
    public LookTimelineBeat PutOnBeat() => Beats[PutOnIndex];
    public IReadOnlyList<LookTimelineBeat> Before() => [.. Beats.Take(PutOnIndex)];
    public IReadOnlyList<LookTimelineBeat> After() => [.. Beats.Skip(PutOnIndex + 1)];

    public IReadOnlyList<string> HeldIn(LookTimelineBeat beat) => beat.HeldAt(Position);

    public IReadOnlyList<string> WornIn(LookTimelineBeat beat) => beat.WornAt(Position);

    /// <summary>
    /// Removed words are appended after the four-letter filter in GarmentWords, so short removed
    /// words still appear in its result.
    /// </summary>
    public IReadOnlySet<string> RemovedWords { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Lower-cased words of every garment at this position across the storyline,
    /// together with the common garment nouns and the removed words.
    /// </summary>
    public IReadOnlySet<string> GarmentWords() => Beats
        .SelectMany(beat => beat.WornAt(Position).Concat(beat.HeldAt(Position)))
        .SelectMany(name => name.ToLowerInvariant().Split([' ', '-', '_', ',', ';', '(', ')'], StringSplitOptions.RemoveEmptyEntries))
        .Concat(GarmentNouns)
        .Where(word => word.Length >= 4)
        .Concat(RemovedWords)
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Nouns shorter than four letters, such as "hat" and "bag", are dropped by the length filter
    /// in GarmentWords.
    /// </summary>
    private static readonly string[] GarmentNouns =
    [
        "jacket", "coat", "jeans", "trousers", "pants", "shorts", "skirt", "dress",
        "shirt", "blouse", "sweater", "hoodie", "cardigan", "anorak", "parka",
        "puffer", "trench", "blazer", "vest", "gilet", "overalls", "jumpsuit",
        "leggings", "socks", "stockings", "boots", "shoes", "sneakers", "sandals",
        "slippers", "heels", "hat", "scarf", "gloves", "belt", "bag", "backpack",
        "handbag", "purse", "tote"
    ];
}
