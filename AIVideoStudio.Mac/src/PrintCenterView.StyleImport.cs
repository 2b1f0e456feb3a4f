/*
 * Imports a list of supplier styles one at a time. For each style it uploads every colour's front
 * image and, if present, its back image, builds a blank record with one variant per colour, and
 * posts the record to the "blanks" endpoint. Two shared collections carry state across runs:
 * savedImportStyles and uncertainImportCodes. Before posting, a style is recorded as uncertain
 * together with its request JSON, and on success it moves to the saved set. On a rerun, saved
 * styles are skipped, and uncertain ones are checked against the server's blank listing before
 * anything is posted again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

sealed partial class PrintCenterView : UserControl
{
    /// <summary>
    /// Imports styles in order and remembers per style whether a save succeeded or is unconfirmed,
    /// so rerunning after a failure or cancel skips saved styles and never posts one twice blindly.
    /// </summary>
    /// <summary>
    /// A listed blank is the one an unconfirmed save stored when its code, name and exact colour
    /// order match the recorded request.
    /// </summary>
    static bool SameReservation(JsonElement item, JsonElement expected) =>
        S(P(item), "code") == S(expected, "code") && S(P(item), "name") == S(expected, "name")
        && A(P(item), "variants").Select(v => S(v, "color")).SequenceEqual(A(expected, "variants").Select(v => S(v, "color")));
    /// <summary>
    /// own() is called at the start of each style, before each upload, and after every await, so it
    /// runs between all steps that touch shared state.
    /// </summary>
    async Task RunStyleImportAsync(
        IReadOnlyList<SupplierImportStyle> styles,
        CloudPrintCenterClient client,
        BlankImportSession active,
        Action own,
        CancellationToken ct)
    {
        for (var index = 0; index < styles.Count; index++)
        {
            own();
            ct.ThrowIfCancellationRequested();
            var style = styles[index];
            // A style that saved in an earlier run is not uploaded or posted again.
            if (savedImportStyles.Contains(style)) continue;
            if (uncertainImportCodes.TryGetValue(style, out var uncertainSnapshot))
            {
                var response = await client.SendAsync("blanks", ct: ct);
                var items = A(response, "items");
                own();
                var expected = JsonSerializer.Deserialize<JsonElement>(uncertainSnapshot);
                // Exactly one matching blank in the listing confirms the earlier save. Zero
                // matches or several matches both fall through to the exception, so the user must
                // check the library by hand instead of risking a duplicate post.
                if (items.Where(item => SameReservation(item, expected)).ToArray().Length == 1)
                {
                    savedImportStyles.Add(style);
                    uncertainImportCodes.Remove(style);
                    continue;
                }
                throw new InvalidOperationException("款式 " + style.StyleNo + " 的上次保存结果尚未确认。请刷新胚衫库核对，避免重复导入。");
            }
            var variants = new JsonArray();
            var colors = BlankImportWorkflow.ColorVariants(style);
            var step = 0;
            // Counts images rather than colours: each colour adds 1 for its front and 1 more if it
            // has a back. For example, 3 colours where 2 have backs gives a total of 5.
            var total = colors.Sum(v => v.Back is null ? 1 : 2);
            foreach (var option in colors)
            {
                // Each face is uploaded as it is (the upload of UploadFace, PrintCenterView.ImportCallbacks.cs) and
                // starts at 10 px per cm with the whole photo as printable box, unapproved.
                async Task<JsonObject> Side(SupplierImportImage image, string label)
                {
                    own();
                    ct.ThrowIfCancellationRequested();
                    // step is only incremented after an upload finishes, so the message shows the
                    // 1-based number of the image currently being uploaded.
                    active.Update(new BlankImportProgress(style.StyleNo, index + 1, styles.Count, step, total,
                        Path.GetFileName(image.Path), "正在上传 " + option.Color + label + "（第 " + (step + 1) + " / " + total + " 张）"));
                    var r = await UploadBlank(client, image.Path, ct);
                    own();
                    step++;
                    // Geometry is derived from the uploaded image's size. For example, a 2000×2400
                    // image gives center_x 1000 and printable_box [0, 0, 2000, 2400].
                    return new JsonObject { ["file_id"] = S(r, "id"), ["image_width"] = D(r, "width"), ["image_height"] = D(r, "height"), ["center_x"] = D(r, "width") / 2, ["neck_y"] = 0, ["px_per_cm"] = 10, ["printable_box"] = new JsonArray(0, 0, D(r, "width"), D(r, "height")), ["approved"] = false };
                }
                var entry = new JsonObject
                {
                    ["color"] = option.Color,
                    ["size"] = "M",
                    ["front"] = await Side(option.Front, "正面")
                };
                if (option.Back is not null) entry["back"] = await Side(option.Back, "背面");
                variants.Add(entry);
            }
            var captured = new JsonObject
            {
                ["name"] = style.Name.Length > 0 ? style.Name : style.StyleNo,
                ["code"] = style.StyleNo,
                ["fabric"] = style.Composition,
                ["sizes"] = style.Length,
                ["target_scope"] = style.TargetScope,
                ["variants"] = variants
            };
            own();
            ct.ThrowIfCancellationRequested();
            // The request is stored before the post. If the post times out, fails on the network
            // or is cancelled, the next run verifies it against the listing instead of posting it
            // again.
            uncertainImportCodes[style] = captured.ToJsonString();
            active.Update(new BlankImportProgress(style.StyleNo, index + 1, styles.Count, total, total, "",
                "正在保存胚衫资料"));
            try
            {
                await client.SendAsync("blanks", HttpMethod.Post, captured, ct);
                own();
                savedImportStyles.Add(style);
                uncertainImportCodes.Remove(style);
            }
            catch (CloudPrintRequestException ex) when (ex.StatusCode >= 400 && ex.StatusCode < 500 && ex.StatusCode != 408)
            {
                uncertainImportCodes.Remove(style);
                throw;
            }
        }
    }
}
