using System.Text.Json.Nodes;

namespace AIVideoStudio.App.Platform;

/// <summary>
/// The OOTD music library ({data}/ootd/music/music.json) and beat planning: which track a look
/// gets, where in the track it starts, and the beat-aligned shot cuts of a clip.
/// </summary>
public static class OotdMusicPlanner
{
    /// <summary>One track of the manifest; FilePath is absolute, Start is the offset of the part to use.</summary>
    public sealed record Track(string Id, string Title, string FilePath, double Bpm, double Start, double Duration);

    /// <summary>
    /// Reads music.json: an array (or {"tracks": [...]}) of {id, title, file, bpm, start, duration};
    /// file is relative to the manifest's folder. Entries without a file on disk or a tempo are skipped.
    /// </summary>
    public static IReadOnlyList<Track> LoadManifest(string manifestPath)
    {
        if (!File.Exists(manifestPath)) return [];
        var root = JsonNode.Parse(File.ReadAllText(manifestPath));
        var items = root as JsonArray ?? root?["tracks"] as JsonArray ?? [];
        var directory = Path.GetDirectoryName(Path.GetFullPath(manifestPath))!;
        var tracks = new List<Track>();
        foreach (var item in items.OfType<JsonObject>())
        {
            var file = Text(item, "file");
            if (file.Length == 0) continue;
            var path = Path.IsPathRooted(file) ? file : Path.Combine(directory, file);
            var bpm = Number(item, "bpm");
            if (!File.Exists(path) || bpm <= 0) continue;
            var id = Text(item, "id");
            if (id.Length == 0) id = Path.GetFileNameWithoutExtension(path);
            var title = Text(item, "title");
            tracks.Add(new Track(id, title.Length == 0 ? Path.GetFileNameWithoutExtension(path) : title,
                path, bpm, Math.Max(0, Number(item, "start")), Math.Max(0, Number(item, "duration"))));
        }
        return tracks;
    }

    /// <summary>
    /// Automatic choice for one look: among the tracks long enough for the clip (duration unknown
    /// counts as long enough), a stable pick keyed by scene, format and look number, so the same
    /// look gets the same track again and neighbouring looks usually differ.
    /// </summary>
    public static Track? SelectTrack(IReadOnlyList<Track> tracks, string sceneId, string formatId, int lookNumber, int seconds)
    {
        var fitting = tracks.Where(track => track.Duration <= 0 || track.Duration >= seconds).ToList();
        if (fitting.Count == 0) fitting = tracks.ToList();
        if (fitting.Count == 0) return null;
        var key = $"{sceneId}|{formatId}";
        var hash = 17;
        foreach (var c in key) hash = unchecked(hash * 31 + c);
        return fitting[(int)((uint)(hash + lookNumber) % (uint)fitting.Count)];
    }

    /// <summary>The track's start offset, moved earlier when the rest of the track is shorter than the clip.</summary>
    public static double StartFor(Track track, int seconds)
    {
        if (track.Duration <= 0) return track.Start;
        return Math.Max(0, Math.Min(track.Start, track.Duration - seconds));
    }

    /// <summary>
    /// Shot boundaries of a clip of <paramref name="seconds"/> split into <paramref name="shots"/>
    /// shots, each snapped to the nearest beat: the first shot lasts at least
    /// <paramref name="firstShotMin"/> seconds, every other at least <paramref name="minShot"/>.
    /// Returns shots - 1 ascending cut times; throws when the clip cannot hold the shots.
    /// </summary>
    public static IReadOnlyList<double> PlanCuts(double bpm, int seconds, int shots, double firstShotMin, double minShot)
    {
        if (bpm <= 0) throw new ArgumentOutOfRangeException(nameof(bpm));
        if (shots < 2) return [];
        if (firstShotMin + (shots - 1) * minShot > seconds)
            throw new InvalidOperationException($"{seconds} 秒放不下 {shots} 个镜头。");
        var beat = 60.0 / bpm;
        var cuts = new List<double>();
        var previous = 0.0;
        for (var index = 1; index < shots; index++)
        {
            var earliest = previous + (index == 1 ? firstShotMin : minShot);
            var latest = seconds - (shots - index) * minShot;
            var ideal = Math.Clamp((double)seconds * index / shots, earliest, latest);
            var snapped = Math.Round(ideal / beat) * beat;
            // A beat outside the allowed window is moved one beat inward, else the unsnapped time is kept.
            if (snapped < earliest) snapped += beat;
            if (snapped > latest) snapped -= beat;
            if (snapped < earliest || snapped > latest) snapped = ideal;
            cuts.Add(Math.Round(snapped, 3));
            previous = snapped;
        }
        return cuts;
    }

    static string Text(JsonObject item, string name) =>
        item[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text.Trim() : "";

    static double Number(JsonObject item, string name) =>
        item[name] is JsonValue value && value.TryGetValue<double>(out var number) ? number : 0;
}
