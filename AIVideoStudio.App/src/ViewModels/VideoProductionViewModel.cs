/*
 * Enums for product-video workflow actions, outcomes of deleting a product video, and visual tones
 * for job status.
 */
using AIVideoStudio.App.ViewModels;
namespace AIVideoStudio.App.ViewModels; public enum ProductVideoAction { None, GenerateScripts, ChooseScript, GenerateStoryboard, RegenerateStoryboard, RetryFailedFrames, GenerateVideo, RetryVideo, Polling, StoryboardRunning, Download }
public enum ProductVideoDeleteResult { Deleted, LocalOnly, Failed }
public enum JobStatusTone { Neutral, Busy, Ok, Warn, Danger }
