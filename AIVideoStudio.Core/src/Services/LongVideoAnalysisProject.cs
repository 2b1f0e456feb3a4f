/*
 * Mutable container for the inputs of a long-video analysis: reference video path and hash, an
 * identity image with its inclusion flag, and lists of images, subjects, pet images and prepared
 * images, each starting empty.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public sealed class LongVideoAnalysisProject
{
    public string? ReferenceVideoPath { get; set; }
    public string? IdentityImagePath { get; set; }
    public bool IdentityIncluded { get; set; }
    public string? VideoSha256 { get; set; }
    public List<string> ImagePaths { get; set; } = [];
    public List<JobSubject> Subjects { get; set; } = [];
    public List<string> PetImagePaths { get; set; } = [];
    public List<string> PreparedImagePaths { get; set; } = [];
}
