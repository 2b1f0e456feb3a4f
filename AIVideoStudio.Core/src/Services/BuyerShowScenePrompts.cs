/*
 * Builds the text prompt for a scene plate from four parts in order: the trimmed scene
 * description, a ban on people, two different randomly chosen realism details from Details, and
 * fixed camera and photo-style sentences with the aspect ratio named in words.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>
/// Turns a scene description into a prompt for a real phone photograph of an empty space.
/// </summary>
public static class BuyerShowScenePrompts
{
    private static readonly string[] Details =
    [
        "The space is small and slightly cramped.",
        "The space is a little larger, with more empty floor than usual.",
        "One wall is a slightly different tone from the others.",
        "The paint and floor look used, not freshly staged.",
        "A few everyday objects are left where someone put them down.",
        "Daylight comes in from one side, off-frame.",
        "The light comes from ordinary practical fixtures with a real falloff.",
        "The place feels recently used: a bag sits on the floor, an object is slightly out of place.",
        "There is a soft shadow across one wall and the floor.",
        "The camera is slightly off-axis, not a symmetrical catalogue view.",
    ];

    public static string Build(string scenePrompt, string aspect, string? tonePrompt = null)
    {
        // Only 1:1, 4:5 and 9:16 are named; any other aspect, including null or 16:9, becomes
        // vertical 3:4.
        var format = aspect switch
        {
            "1:1" => "square 1:1",
            "4:5" => "vertical 4:5",
            "9:16" => "vertical 9:16",
            _ => "vertical 3:4",
        };
        string first, second;
        lock (Random.Shared)
        {
            first = Details[Random.Shared.Next(Details.Length)];
            // Redraws until the second detail differs from the first; the list holds no duplicate
            // entries, so the loop ends as soon as any other index is drawn.
            do { second = Details[Random.Shared.Next(Details.Length)]; } while (second == first);
        }
        // Trimming spaces first and then trailing periods leaves exactly one full stop, so "A
        // small kitchen. " becomes "A small kitchen. No people. ".
        return scenePrompt.Trim().TrimEnd('.')
               + ". No people. "
               + first + " " + second + " "
               + "The camera is at normal standing height, held by hand, shooting a " + format + " phone photo with a little floor and ceiling in frame. "
               + "Realistic smartphone photo: natural colour, ordinary lighting, mild noise, slight lens distortion, no studio softbox, no text, no logos, no watermark. "
               + "This is one specific real place, not a showroom, not a 3D render, not a catalogue set.";
    }
}
