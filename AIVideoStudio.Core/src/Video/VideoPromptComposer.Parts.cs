namespace AIVideoStudio.Core.Video;

public static partial class VideoPromptComposer
{
    /// <summary>The labelled lines Line(label, value, ref parts) collects for one section.</summary>
    private struct Parts
    {
        public List<string> parts;

        public Parts() => parts = new List<string>();
    }
}
