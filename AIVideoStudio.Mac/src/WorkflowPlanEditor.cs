/*
 * Builds a collapsible editor for one workflow recommendation with five length-limited text fields
 * and a save button. Load fills the fields with the loading flag set, so its text changes do not
 * count as edits. A user edit marks the editor dirty, refreshes the button and raises Changed.
 * Save is enabled only when the editor is enabled, dirty and every field has non-blank text. A
 * click passes the trimmed texts and the loaded recommendation id to the Save delegate.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Mac;

internal sealed class WorkflowPlanEditor
{
    internal readonly Expander View;
    internal event Action? Changed;
    internal Func<VideoWorkflowRecommendationEdit, Task>? Save;
    internal bool Dirty { get; private set; }
    private readonly TextBox[] boxes;
    private readonly Button save;
    private VideoWorkflowRecommendationEdit? original;
    private bool loading;
    internal WorkflowPlanEditor()
    {
        View = new Expander { Header = "编辑当前方案", Name = "WorkflowPlanEditor", HorizontalAlignment = HorizontalAlignment.Stretch, IsVisible = false };
        save = new Button { Name = "WorkflowPlanSave", Content = "保存方案", MinHeight = 40 };
        // Each pair is a label and a maximum length, from 80 characters for the title to 30000 for
        // the full script; index 0 is the single-line title.
        var fields = new[] { ("方案标题", 80), ("方案简介", 600), ("拍摄场景", 1600), ("动作与镜头", 2400), ("完整脚本", 30000) };
        boxes = fields.Select((x, i) =>
        {
            var box = new TextBox
            {
                Name = "WorkflowPlanField" + i,
                MaxLength = x.Item2,
                AcceptsReturn = i > 0,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = i == 0 ? 36 : 70,
                MaxHeight = 220,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            return box;
        }).ToArray();
        var panel = new StackPanel { Spacing = 8 };
        for (var i = 0; i < fields.Length; i++)
        {
            panel.Children.Add(new TextBlock { Text = fields[i].Item1 });
            panel.Children.Add(boxes[i]);
            boxes[i].PropertyChanged += (_, e) =>
            {
                if (e.Property == TextBox.TextProperty && !loading)
                {
                    Dirty = true;
                    Refresh();
                    Changed?.Invoke();
                }
            };
        }
        panel.Children.Add(save);
        View.Content = panel;
        save.Click += async (_, _) =>
        {
            // Nothing happens until a recommendation is loaded and a Save handler is set.
            if (original == null || Save == null) return;
            // The button stays disabled while saving, so a second click cannot start another save.
            // Refresh afterwards re-enables it from the current state. Dirty is not cleared here;
            // only Load clears it.
            save.IsEnabled = false;
            try
            {
                var edit = new VideoWorkflowRecommendationEdit(
                    original.RecommendationId,
                    boxes[0].Text!.Trim(),
                    boxes[1].Text!.Trim(),
                    boxes[2].Text!.Trim(),
                    boxes[3].Text!.Trim(),
                    boxes[4].Text!.Trim());
                await Save(edit);
            }
            finally { Refresh(); }
        };
    }
    internal void Load(VideoWorkflowRecommendationEdit? value, bool enabled = true)
    {
        loading = true;
        try
        {
            original = value;
            var current = value == null ? new[] { "", "", "", "", "" } : new[] { value.Title, value.Summary, value.Scene, value.Action, value.Script };
            // A null field from the record shows as an empty box.
            for (var i = 0; i < 5; i++) boxes[i].Text = current[i] ?? "";
            Dirty = false;
            // Passing null hides the editor with every field cleared.
            View.IsVisible = value != null;
            View.IsEnabled = enabled;
            Refresh();
        }
        finally { loading = false; }
    }
    internal void Enable(bool enabled) { View.IsEnabled = enabled; Refresh(); }
    private void Refresh() => save.IsEnabled = View.IsEnabled && Dirty && boxes.All(b => !string.IsNullOrWhiteSpace(b.Text));
    /// <summary>
    /// Copies the edit into an anonymous object whose property names are in lower camel case.
    /// </summary>
    internal static object Body(VideoWorkflowRecommendationEdit edit) => new { recommendationId = edit.RecommendationId, title = edit.Title, summary = edit.Summary, scene = edit.Scene, action = edit.Action, script = edit.Script };
}
