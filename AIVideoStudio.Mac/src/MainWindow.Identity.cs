/*
 * Builds and manages parts of the digital-human editing dialog: reference-image slots with pick,
 * clear and drop, integer body-adjustment sliders, the show and stop lifecycle, an adaptive
 * layout, and small event adapters. Reference and Adjustment register their controls in the shared
 * sources, slots, sliders and inputs collections. Stop clears those collections and the preview
 * content. The applying flag prevents a loop when a manual slider edit switches the preset and a
 * preset change would otherwise reapply values. ResponsiveLayout moves the same three panels
 * between a wide three-column grid and a stacked scroll at a 1000-pixel width.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow {
    private sealed partial class DigitalHumanPanel
    {
        /// <summary>
        /// ToString returns Label, so a list that renders items as text shows the label while Key
        /// still identifies the choice.
        /// </summary>
        private sealed record Choice(string Key, string Label) { public override string ToString() => Label; }
        private sealed record Source(string Path, string Sha256);
        /// <summary>
        /// Groups one slot's controls so Stop can clear every preview through slots.
        /// </summary>
        private sealed record SourceSlot(ContentControl Preview, Button Pick, Button Clear);

        /// <summary>
        /// The pick caption is "选择" plus the part of the title before the first '·', or the whole
        /// title if it has no '·'.
        /// </summary>
        private Control Reference(string key, string title)
        {
            ContentControl preview = new() { Name = "DigitalHumanSource-" + key };
            Button pick = Cmd("DigitalHumanPick-" + key, "选择" + title.Split('·')[0], () => Choose(key, null));
            Button clear = Cmd("DigitalHumanClear-" + key, "移除", () => { SetSource(key, null); return Task.CompletedTask; });
            // Registers the key with no chosen source; calling this again with the same key
            // overwrites both entries.
            sources[key] = null;
            slots[key] = new(preview, pick, clear);
            inputs.Add(pick); inputs.Add(clear);
            // Both the pick button and the preview accept a dropped replacement image.
            foreach (Control target in new Control[] { pick, preview })
                FileInputBehavior.Attach(target, FileInputKind.Image, p => Choose(key, p[0]),
                    t => status.Text = t,
                    () => Active && restored && !working && job?.IsPending != true,
                    () => ModelSession, true, true);
            // Lays out the pick and clear buttons side by side with 8 pixels between them.
            WrapPanel actions = new() { ItemSpacing = 8 };
            actions.Children.Add(pick); actions.Children.Add(clear);
            return Column(MainWindow.Text(title, 13, "#F2F3F5"),
                actions,
                preview);
        }
        private Control Adjustment(string key, string label, int min, int max, int value)
        {
            // Snapping with a tick frequency of 1 keeps the value whole, so the integer cast in
            // the handler drops nothing.
            Slider slider = new() { Name = "DigitalHuman-" + key, Minimum = min, Maximum = max,
                Value = value, TickFrequency = 1, IsSnapToTickEnabled = true };
            TextBlock number = Text(value.ToString(), 12, "#F2F3F5");
            sliders[key] = slider; inputs.Add(slider);
            AutomationProperties.SetName(slider, label);
            slider.PropertyChanged += (_, e) =>
            {
                // PropertyChanged fires for every property, so anything other than Value is
                // ignored.
                if (e.Property != RangeBase.ValueProperty) return;
                number.Text = ((int)slider.Value).ToString();
                // Only the five body-measure keys switch the preset to custom. Setting applying
                // makes PresetChanged skip ApplyPreset, so the new preset does not overwrite the
                // value just dragged.
                if (!applying && key is "shoulder" or "bust" or "waist" or "hip" or "leg") { applying = true; Select(preset, "custom"); applying = false; }
                Changed();
            };
            return Column(Row(Text(label, 12, "#F2F3F5"), number), slider);
        }
        /// <summary>
        /// Initialize runs before the dialog opens. The returned task completes only when the modal
        /// window closes.
        /// </summary>
        internal async Task Show()
        {
            Initialize();
            await window.ShowDialog(owner);
        }
        /// <summary>
        /// Stop is reached both from CloseRequested and from WindowClosed. window.Close below
        /// raises WindowClosed, and because stopped is set first, that second call returns at once.
        /// </summary>
        internal void Stop()
        {
            if (stopped) return;
            stopped = true;
            // Pending work is cancelled before the state it may write to is cleared.
            lifetime.Cancel();
            previewCancellation?.Cancel();
            confirmation?.Close();
            foreach (SourceSlot slot in slots.Values) slot.Preview.Content = null;
            sources.Clear();
            head.Content = body.Content = figure.Content = null; job = null; quote = null;
            sourceModel = editTarget = null;
            headPath = bodyPath = null; name.Text = notes.Text = "";
            window.Close();
            // Best-effort removal of the temporary preview folder, not a secure wipe.
            generatedSources?.Clear(); generatedSources = null; generatedEditTarget = null; referenceModelId = null;
            // Only IOException is caught here; any other exception from the delete leaves Stop.
            try { if (Directory.Exists(previewFolder)) Directory.Delete(previewFolder, true); }
            catch (IOException) { }
        }

        /// <summary>
        /// All fields must be assigned before Arrange is attached; Arrange is meant as a
        /// SizeChanged handler.
        /// </summary>
        internal sealed class ResponsiveLayout { public ContentControl bodyHost; public bool? arrangedNarrow;
        // Retargets the same live children when crossing the adaptive breakpoint.
        public ScrollViewer? narrowScroll;
        public Grid? columns; public ScrollViewer? stageScroll, sourceScroll, inspectorScroll;
        internal void Arrange(object? sender, SizeChangedEventArgs e) {
                bool narrow = bodyHost.Bounds.Width < 1000;
                // arrangedNarrow starts as null, so the first call always arranges; later calls
                // act only when the width crosses 1000, for example from 1000 down to 999.
                if (arrangedNarrow == narrow) return; arrangedNarrow = narrow;
                // The grid is detached from its current host before it is attached to the other,
                // because a control can have only one parent.
                if (narrow) { bodyHost.Content = null; narrowScroll!.Content = columns; bodyHost.Content = narrowScroll; }
                else { narrowScroll!.Content = null; bodyHost.Content = columns; }
                // Wide layout puts source, stage and inspector in columns 0, 1 and 2. Narrow
                // layout stacks stage, source and inspector in rows 0, 1 and 2.
                columns!.ColumnDefinitions = new(narrow ? "*" : "230,*,340");
                columns.RowDefinitions = new(narrow ? "Auto,Auto,Auto" : "*");
                Grid.SetColumn(stageScroll!, narrow ? 0 : 1); Grid.SetRow(stageScroll!, 0);
                Grid.SetColumn(sourceScroll!, 0); Grid.SetRow(sourceScroll!, narrow ? 1 : 0);
                Grid.SetColumn(inspectorScroll!, narrow ? 0 : 2); Grid.SetRow(inspectorScroll!, narrow ? 2 : 0);
            } }
        /// <summary>
        /// These wrappers adapt the methods to the Task-returning command signature.
        /// </summary>
        private Task RefreshQuote() => Busy(LoadQuote);
        private Task CloseRequested() { Stop(); return Task.CompletedTask; }
        private Task ResetBodyRequested() { ResetBody(); return Task.CompletedTask; }
        private Task RefreshResults() => Busy(LoadResults);
        private Task OpenHeadResult() => OpenResult(headPath);
        private Task OpenBodyResult() => OpenResult(bodyPath);
        private void WindowClosed(object? sender, EventArgs e) => Stop();
        private void ChoiceChanged(object? sender, SelectionChangedEventArgs e) => Changed();
        /// <summary>
        /// Body and preset changes are ignored while applying is set, so programmatic selections
        /// cause no reset.
        /// </summary>
        private void BodyChoiceChanged(object? sender, SelectionChangedEventArgs e) { if (!applying) ResetBody(); }
        private void PresetChanged(object? sender, SelectionChangedEventArgs e) { if (!applying) ApplyPreset(); }
        private void NumberChanged(object? sender, NumericUpDownValueChangedEventArgs e) => Changed();
        private void InputTextChanged(object? sender, TextChangedEventArgs e) => Changed();
        private void UpdateOnChecked(object? sender, RoutedEventArgs e) => Update();
        private void UpdateOnUnchecked(object? sender, RoutedEventArgs e) => Update();
        private void UpdateOnTextChanged(object? sender, TextChangedEventArgs e) => Update();
    }
}
