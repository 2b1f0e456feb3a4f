/*
 * Plain data holders for one long video generation: a session with its working folders, reference
 * video, clip jobs and plan segments, an optional dispatcher timer, and flags for assembly and
 * completion. Jobs and plan segments each carry an index, a start and end time and a look. On
 * both, the cloud job id is the one field meant to be filled after creation.
 */
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed class LongVideoGenerationSession
    {
        public string Id { get; init; } = "";
        public string Directory { get; init; } = "";
        public string AnalysisDirectory { get; init; } = "";
        public string ReferenceVideoPath { get; init; } = "";
        public List<LongVideoGenerationJob> Jobs { get; } = new();
        public List<LongVideoPlanSegment> Plan { get; } = new();
        public Avalonia.Threading.DispatcherTimer? Timer { get; set; }
        public bool Assembling { get; set; }
        public bool Completed { get; set; }
    }

    private sealed class LongVideoGenerationJob
    {
        public int Index { get; init; }
        public double Start { get; init; }
        public double End { get; init; }
        public string Look { get; init; } = "";
        /// <summary>
        /// Settable, unlike the other job fields, so the id can be recorded once the job is
        /// submitted.
        /// </summary>
        public string JobId { get; set; } = "";
        public string ClipPath { get; init; } = "";
    }

    private sealed class LongVideoPlanSegment
    {
        public int Index { get; init; }
        public double Start { get; init; }
        public double End { get; init; }
        public string Look { get; init; } = "";
        public string JobId { get; set; } = "";
        /// <summary>
        /// Output path and edit range stay settable so they can be filled after the segment is
        /// planned.
        /// </summary>
        public string OutputPath { get; set; } = "";
        public double EditStartSeconds { get; set; }
        public double EditEndSeconds { get; set; }
    }
}
