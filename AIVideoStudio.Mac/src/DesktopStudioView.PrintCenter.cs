/*
 * Nested dialog state for calibrating print areas on garment photos, one per colour variant and
 * per front or back face, with an L-size chart that supplies real measurements. The current colour
 * index, the face and the loaded calibration state pick what the controls show. Show pushes that
 * state into the controls and status text. Collect writes it back into the geo JSON and copies it
 * into the current variant. Selection, number, checkbox and editor handlers each run Show and
 * Collect in some order, and the switching flag keeps programmatic control updates from feeding
 * back into the state. Async loads and saves go through TrackWork, which records each task in
 * work.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AIVideoStudio.Core.Services;
using SkiaSharp;
using Avalonia.Platform;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bitmap = Avalonia.Media.Imaging.Bitmap;
using System.Runtime.InteropServices;

namespace AIVideoStudio.Mac;

internal sealed partial class PrintCenterView : UserControl
{
    private sealed partial class PrintCal
    {
        public PrintCenterView vw = null!;
        public JsonElement original;
        public bool closed;
        /// <summary>
        /// Open reads this with a null-forgiving dereference, so it must be assigned before any
        /// handler or guard calls Open.
        /// </summary>
        public CancellationTokenSource? modalLife;
        public TextBox color = null!;
        /// <summary>
        /// Set to "front" when the face selector is at index 0 and to "back" otherwise, and also
        /// used as the property name under which Collect stores the geometry in the variant.
        /// </summary>
        public string face = "";
        public JsonObject geo = null!;
        public bool loading, uploading;
        /// <summary>
        /// Null until an image's calibration is available, and every editing path returns or throws
        /// while it is null.
        /// </summary>
        public LPrintCalibrationState? state;
        public PrintCenterCalibration editor = null!;
        public int current;
        public TextBlock error = null!;
        public List<Task> work = null!;
        public TextBlock summary = null!;
        /// <summary>
        /// Zero means not yet entered: Summary shows the placeholder text for any value that is not
        /// positive.
        /// </summary>
        public double lLength, lChest;
        /// <summary>
        /// True only while code itself is setting control values, so the change handlers return
        /// early instead of writing half-updated values back into the state.
        /// </summary>
        public bool switching;
        public NumericUpDown center = null!, neck = null!, left = null!, top = null!, right = null!, bottom = null!;
        public CheckBox imageConfirmed = null!;
        public TextBlock status = null!;
        public JsonArray variants = null!;
        public long epoch;
        /// <summary>
        /// DimensionsChanged pushes new L measurements into every entry, and RemoveColor empties
        /// it.
        /// </summary>
        public Dictionary<string, LPrintCalibrationState> states = null!;
        public ComboBox choices = null!, faceSelect = null!, tools = null!;
        public JsonNode lRow = null!;
        public StackPanel chartPanel = null!;
        public JsonArray chart = null!;

        /// <summary>
        /// Holds one object per face, written by ConfirmCalibration. It is dereferenced with the
        /// null-forgiving operator, so it must be set before confirming.
        /// </summary>
        public JsonObject? calibrationDefaults;
        public bool calibrating;
        public CheckBox aiConsent = null!;
        public TabControl calibrationTabs = null!;
        public StackPanel toolsPanel = null!;
        public ProgressBar aiProgress = null!;
        public TextBlock aiStatus = null!;

        public TextBox name = null!, code = null!;
        public JsonObject node = null!;
        public TextBox fabric = null!, weight = null!, sizes = null!, supplier = null!;
        public string[] scopes = null!;
        public ComboBox category = null!;
        public bool existing;

        /// <summary>
        /// Fails once the dialog is closed, its token is cancelled, or the view has moved on to
        /// another session.
        /// </summary>
        private bool Open() => !closed && !modalLife!.IsCancellationRequested && vw.session == Session;
        private IReadOnlyList<ImagePreviewEntry> Previews() =>
            [new(color.Text + " · " + (face == "front" ? "正面底图" : "背面底图"), ct => vw.PreviewOriginal(geo["file_id"]?.ToString() ?? "", ct))];
        /// <summary>
        /// Direct editing is allowed only with the "平移" tool selected and no load or upload in
        /// progress.
        /// </summary>
        private bool CanEdit() => Open() && !loading && !uploading && state != null && editor.Tool == "平移";
        /// <summary>
        /// For example, colour 2 on the back face with file id abc gives "2/back/abc"; a missing
        /// file id leaves the last segment empty.
        /// </summary>
        private string ImageKey() => $"{current}/{face}/{geo["file_id"]}";
        /// <summary>
        /// The task is recorded after action() returns. A failure inside an async action is
        /// therefore captured in the recorded task instead of escaping here.
        /// </summary>
        private Task TrackWork(Func<Task> action) { var task = action(); work.Add(task); return task; }
        private Button Action(string label, Action action, string? id = null)
        {
            var b = new Button { Content = label, Name = id, MinHeight = 34 };
            // Any exception from the action is turned into message text by vw.Api instead of
            // propagating out of the click handler.
            b.Click += (_, _) => { try { action(); } catch (Exception e) { error.Text = vw.Api(e); } };
            return b;
        }

        private void Summary()
        {
            summary.Text = $"L 码实测 · 衣长 {(lLength > 0 ? lLength.ToString("0.##") : "待填写")} cm · 平铺胸宽 {(lChest > 0 ? lChest.ToString("0.##") : "待填写")} cm";
        }

        private void Show()
        {
            if (state == null) return;
            // Setting the six numeric controls raises their ValueChanged events, and this flag
            // makes NumberChanged ignore them.
            switching = true;
            var v = state.Value;
            center.Value = (decimal)v.CenterX; neck.Value = (decimal)v.NeckY; left.Value = (decimal)v.Left; top.Value = (decimal)v.Top; right.Value = (decimal)v.Right; bottom.Value = (decimal)v.Bottom;
            imageConfirmed.IsChecked = state.ImageConfirmed;
            switching = false;
            status.Text = $"原图 {state.Width:0} × {state.Height:0} px · {(v.Approved ? "已确认标定" : state.CanConfirm ? "待确认" : "待填写 L 码尺寸、核对底图并绘制双尺线")} · X {state.PixelsPerCm:0.###} / Y {state.PixelsPerCmY:0.###} px/cm";
            // The larger of the two ratios is compared, so direction does not matter: 40 px/cm in
            // X against 32 in Y gives 1.25, above 1.2, and the warning is appended.
            if (state.PixelsPerCm > 0 && state.PixelsPerCmY > 0 && Math.Max(state.PixelsPerCm / state.PixelsPerCmY, state.PixelsPerCmY / state.PixelsPerCm) > 1.2)
                status.Text += "。横纵尺度差异显著，请核对测点、L码和照片透视；明显透视照片不能保证生产精度。";
            editor.InvalidateVisual();
        }

        private void Collect()
        {
            // Colour and size are always saved, but the geometry is saved only when a calibration
            // state exists and the image has a file id.
            variants[current]!["color"] = color.Text?.Trim();
            variants[current]!["size"] = "L";
            if (state == null || geo["file_id"] == null) return;
            var v = state.Value;
            geo["center_x"] = v.CenterX; geo["neck_y"] = v.NeckY;
            geo["printable_box"] = new JsonArray(v.Left, v.Top, v.Right, v.Bottom);
            geo["px_per_cm"] = state.PixelsPerCm;
            // The X scale is written under both px_per_cm and px_per_cm_x.
            geo["px_per_cm_x"] = state.PixelsPerCm;
            geo["px_per_cm_y"] = state.PixelsPerCmY;
            geo["chest_reference"] = ReferenceJson(state.ChestReference);
            geo["length_reference"] = ReferenceJson(state.LengthReference);
            geo["reference_size"] = "L";
            geo["reference_length_cm"] = state.LengthCm;
            geo["reference_chest_width_cm"] = state.ChestCm;
            geo["l_image_confirmed"] = state.ImageConfirmed;
            geo["image_width"] = state.Width; geo["image_height"] = state.Height;
            geo["approved"] = v.Approved;
            geo["calibration_version"] = 3;
            geo["source_file_id"] = geo["file_id"]!.ToString();
            // Stays empty until the calibration is approved, so an unapproved face has no
            // confirmed file.
            geo["confirmed_file_id"] = v.Approved ? geo["file_id"]!.ToString() : "";
            // A JsonNode can have only one parent, and geo keeps changing, so the variant gets an
            // independent copy.
            variants[current]![face] = geo.DeepClone();
        }

        private void Refill(int index)
        {
            switching = true;
            choices.ItemsSource = variants.Select(v => v?["color"]?.ToString() ?? "新颜色").ToArray();
            choices.SelectedIndex = index; current = index; color.Text = variants[index]?["color"]?.ToString();
            switching = false;
        }

        private void DimensionsChanged()
        {
            // Changing the L measurements invalidates every earlier confirmation. All saved faces
            // of all variants are reset below, then the current state is shown and collected
            // again.
            lLength = N(lRow["length_cm"], 0);
            lChest = N(lRow["chest_width_cm"], 0);
            Summary();
            foreach (var s in states.Values) s.SetDimensions(lLength, lChest);
            foreach (var variant in variants)
                foreach (var side in new[] { "front", "back" })
                    if (variant?[side] is JsonObject g)
                    {
                        g["approved"] = false;
                        g["l_image_confirmed"] = false;
                        g["confirmed_file_id"] = "";
                    }
            Show();
            Collect();
        }

        private void SyncChart()
        {
            chartPanel.Children.Clear();
            // The loop runs over a snapshot because the delete button changes chart and rebuilds
            // this panel.
            foreach (var row in chart.ToArray())
            {
                // The L row cannot be renamed or deleted and gets named inputs, since it provides
                // the reference measurements.
                var fixedL = row?["size"]?.ToString() == "L";
                var size = Field("尺码", row?["size"]?.ToString() ?? "");
                size.IsReadOnly = fixedL;
                var length = Num("length_cm"); var chest = Num("chest_width_cm");
                if (fixedL) { length.Name = "PrintLLength"; chest.Name = "PrintLChest"; }
                size.TextChanged += (_, _) => row!["size"] = size.Text?.Trim();
                foreach (var number in new[] { length, chest })
                    number.ValueChanged += (_, _) => row![number == length ? "length_cm" : "chest_width_cm"] = Value(number);
                var content = Stack(size, Label("衣长 · cm", 12), length, Label("平铺胸宽 · cm", 12), chest);
                if (!fixedL) content.Children.Add(Action("删除此尺码", () => { chart.Remove(row!); SyncChart(); }));
                chartPanel.Children.Add(Card(content));
            }
        }

        private void ColorChanged(object? _, SelectionChangedEventArgs __)
        {
            if (switching || choices.SelectedIndex < 0 || uploading) return;
            // Collect runs before current changes, so pending edits are stored on the colour being
            // left, not the one being opened.
            Collect(); current = choices.SelectedIndex; color.Text = variants[current]?["color"]?.ToString(); TrackWork(LoadImageAsync);
        }

        private void FaceChanged(object? _, SelectionChangedEventArgs __)
        {
            if (switching || uploading) return;
            // Pending edits are saved to the old face before face is switched and the new image is
            // loaded.
            Collect(); face = faceSelect.SelectedIndex == 0 ? "front" : "back"; TrackWork(LoadImageAsync);
        }

        private void ToolChanged(object? _, SelectionChangedEventArgs __) => editor.Tool = tools.SelectedItem?.ToString() ?? "中线";
        private void ConfirmClicked(object? _, RoutedEventArgs __)
        {
            if (switching || state == null) return;
            state.SetImageConfirmed(imageConfirmed.IsChecked == true);
            Show();
            Collect();
        }
        private void EditorChanged()
        {
            Show();
            Collect();
        }
        private void NumberChanged(object? _, NumericUpDownValueChangedEventArgs __)
        {
            if (switching || state == null) return;
            // All six values are read back from the controls at once, so a change to any one field
            // rewrites the whole value.
            state.Change(v => { v.CenterX = Value(center); v.NeckY = Value(neck); v.Left = Value(left);
                v.Top = Value(top); v.Right = Value(right); v.Bottom = Value(bottom); return v; }, true);
            Show(); Collect();
        }

        private Task SelectImageAsync(string? suppliedPath = null) => TrackWork(() => ImportImageAsync(suppliedPath));
        private Task SelectImage() => SelectImageAsync(null);
        /// <summary>
        /// Only the first dropped path is used; an empty list would throw when it is indexed.
        /// </summary>
        private Task DropImages(IReadOnlyList<string> paths) => SelectImageAsync(paths[0]);
        private bool CanSelectImage() => Open() && !loading && !uploading;
        private object ImageToken() => (current, face);

        private void AddColor()
        {
            if (uploading) return;
            Collect();
            // A new colour starts with the placeholder name and size L, and it becomes selected
            // before its image is loaded.
            variants.Add(new JsonObject { ["color"] = "新颜色", ["size"] = "L" });
            Refill(variants.Count - 1);
            TrackWork(LoadImageAsync);
        }
        private void RemoveColor()
        {
            if (uploading) return;
            // At least one colour variant must always remain.
            if (variants.Count <= 1) throw new InvalidOperationException("至少保留一个颜色。");
            Collect(); variants.RemoveAt(current); states.Clear();
            // After a removal the selection always returns to the first colour.
            Refill(0);
            TrackWork(LoadImageAsync);
        }
        private void ConfirmCalibration()
        {
            if (state == null || loading || uploading) throw new InvalidOperationException("请等待原图读取完成。");
            state.Confirm();
            // Left and right edges are stored in thousandths of the image width, so a left edge at
            // 300 px on a 1200 px image is stored as 250. A hash of the L length and chest is
            // stored alongside them.
            calibrationDefaults![face] = new JsonObject
            {
                ["left"] = state.Value.Left / state.Width * 1000d,
                ["right"] = state.Value.Right / state.Width * 1000d,
                ["size_chart_hash"] = PrintCalibrationDefaults.SizeChartHash(lLength, lChest)
            };
            // Collect runs after Confirm so that the approved flag and the confirmed file id reach
            // the JSON.
            Collect();
            Show();
        }

        private Task StartAiCalibration() => TrackWork(AiCalibrateAsync);
        private Task StartSave() => TrackWork(SaveAsync);
    }
}
