/*
 * Checks that each face's design still fits the printable area on every selected color's
 * calibrated base image, and also holds the calibration JSON helpers and small records of the
 * print center view. For each face, the artwork's opaque bounding box gives an aspect ratio. For
 * each color, the stored geometry is read, the base image size is compared with the calibrated
 * size, and PrintLayoutRules.FitAxes re-fits the draft's width, offset and center. The calibration
 * keys written by ApplyCalibrationDraft are the same ones this check reads back.
 */
using Avalonia.Controls;
using System.Globalization;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using SkiaSharp;
using System.Collections.Concurrent;
using System.Text.Json;
using AIVideoStudio.Core.Services;
using G = Avalonia.Controls.Grid;
namespace AIVideoStudio.Mac;
internal sealed partial class PrintCenterView : UserControl
{
    /// <summary>
    /// Stops at the first face and color that fails, throwing InvalidOperationException with a
    /// message naming that color.
    /// </summary>
    async Task ValidatePlacementForAllColors()
    {
        foreach((string face,FaceDraft draft)in faces)
        {
            byte[] bytes=await client.FileAsync(S(P(draft.Design),"file_id"),life.Token);Check();
            using SKBitmap art=SKBitmap.Decode(bytes)??throw new InvalidOperationException("印花原稿无法读取。");
            // Min starts at the full size and max at zero so the first opaque pixel sets both. Max
            // is exclusive (x+1): a single opaque pixel at (3,5) gives a 1×1 box.
            int minX=art.Width,minY=art.Height,maxX=0,maxY=0;
            for(int y=0;y<art.Height;y++)for(int x=0;x<art.Width;x++)if(art.GetPixel(x,y).Alpha>0){minX=Math.Min(minX,x);minY=Math.Min(minY,y);maxX=Math.Max(maxX,x+1);maxY=Math.Max(maxY,y+1);}
            // No pixel with alpha above zero leaves max at or below min.
            if(maxX<=minX||maxY<=minY)throw new InvalidOperationException("印花原稿完全透明，请更换印花。");
            // Height over width of the visible content only; 200 px tall by 100 px wide gives 2.0.
            double aspect=(double)(maxY-minY)/(maxX-minX);
            foreach(string color in colors)
            {
                JsonElement geo=F(Variant(P(blank),color),face);JsonElement[] box=A(geo,"printable_box");
                Bitmap b=await ReadBitmap(S(geo,"file_id"));
                // The calibrated coordinates and px-per-cm values are in pixels of the calibrated
                // image, so a base image of another size would place the print wrongly.
                if(b.PixelSize.Width!=D(geo,"image_width",0)||b.PixelSize.Height!=D(geo,"image_height",0))throw new InvalidOperationException(color+"底图像素与标定不一致，请重新标定。");
                PrintLayoutResult r=PrintLayoutRules.FitAxes(draft.Width,draft.Offset,draft.Center,aspect,D(geo,"px_per_cm_x",0),D(geo,"px_per_cm_y",0),D(geo,"center_x",0),D(geo,"neck_y",0),new(box[0].GetDouble(),box[1].GetDouble(),box[2].GetDouble(),box[3].GetDouble()));
                // If FitAxes returned any of width, offset or center more than 0.02 away from the
                // draft, the requested placement is reported as outside the printable box.
                if(Math.Abs(r.Width-draft.Width)>.02||Math.Abs(r.Offset-draft.Offset)>.02||Math.Abs(r.Center-draft.Center)>.02)
                    throw new InvalidOperationException(color+" · "+(face=="front"?"正面":"背面")+"：印花超出可印区，请调整大小/位置或取消该颜色。");
            }
        }
    }
    static readonly string[] DeformationStyles={"follow","warp","handmade","deconstruct"};
    static readonly string[] DeformationStrengths={"light","medium","deep"};
    static string importIdentity="";
    static readonly HashSet<SupplierImportStyle> savedImportStyles=new();
    static readonly Dictionary<SupplierImportStyle,string> uncertainImportCodes=new();
    internal static System.Text.Json.Nodes.JsonObject CalibrationReferenceJson(LPrintReference r)=>new(){
        ["x1"]=r.X1,["y1"]=r.Y1,["x2"]=r.X2,["y2"]=r.Y2};
    static LPrintReference CalibrationReference(string key,System.Text.Json.Nodes.JsonNode? captured)=>new(
        N(captured?[key]?["x1"],0),
        N(captured?[key]?["y1"],0),
        N(captured?[key]?["x2"],0),
        N(captured?[key]?["y2"],0));
    internal static void ApplyCalibrationDraft(
        System.Text.Json.Nodes.JsonObject target,LPrintCalibrationState draft,string fileId)
    {
        PrintCalibrationValue calibration=draft.Value;
        target["center_x"]=calibration.CenterX;
        target["neck_y"]=calibration.NeckY;
        target["printable_box"]=new System.Text.Json.Nodes.JsonArray(
        calibration.Left,calibration.Top,calibration.Right,calibration.Bottom);
        // px_per_cm and px_per_cm_x both store the horizontal scale; the placement check reads
        // px_per_cm_x and px_per_cm_y.
        target["px_per_cm"]=draft.PixelsPerCm;
        target["px_per_cm_x"]=draft.PixelsPerCm;
        target["px_per_cm_y"]=draft.PixelsPerCmY;
        target["chest_reference"]=CalibrationLine(draft.ChestReference);
        target["length_reference"]=CalibrationLine(draft.LengthReference);
        target["reference_size"]="L";target["reference_length_cm"]=draft.LengthCm;
        target["reference_chest_width_cm"]=draft.ChestCm;target["l_image_confirmed"]=draft.ImageConfirmed;
        target["image_width"]=draft.Width;target["image_height"]=draft.Height;
        target["approved"]=calibration.Approved;target["calibration_version"]=3;
        target["source_file_id"]=fileId;
        // Left empty unless the calibration is approved.
        target["confirmed_file_id"]=calibration.Approved?fileId:"";
    }
    internal static System.Text.Json.Nodes.JsonObject CalibrationLine(LPrintReference line)=>new(){
        ["x1"]=line.X1,["y1"]=line.Y1,["x2"]=line.X2,["y2"]=line.Y2};
    /// <summary>
    /// Parses the element's text with invariant culture and scales a 0–1000 coordinate to the span,
    /// e.g. 250 over 800 px gives 200. Non-numeric, infinite or out-of-range input throws; NaN also
    /// fails the range test.
    /// </summary>
    internal static double RatioToPixel(JsonElement element,double span)
    {
        if(!double.TryParse(element.ToString(),System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,out double value)
            || !double.IsFinite(value)
            || !(value>=0&&value<=1000))
            throw new InvalidOperationException("AI 坐标超出范围。");
        return value/1000*span;
    }
    /// <summary>
    /// Gathers front and back file ids from every variant, drops empty ones and sorts them, so the
    /// same set always yields the same order; duplicates stay.
    /// </summary>
    internal static string[] RenderFileIds(JsonElement payload)=>A(payload,"variants")
        .SelectMany(v=>new[]{S(F(v,"front"),"file_id"),S(F(v,"back"),"file_id")})
        .Where(id=>id.Length>0).OrderBy(id=>id).ToArray();
    sealed record PendingPrintJob(string Id,string Action,string Endpoint,string Body,DateTimeOffset Created);
    sealed record ColorOption(string Color,string ServerColor,JsonElement Variant);
    sealed record FaceDraft(JsonElement Design,double Width,double Offset,double Center,string Process);
    sealed partial record EditSnapshot(JsonElement Design,string Side,string Process,double Width,double Offset,
        double Center,string Name,string Code,string Preview,string[] Colors,Dictionary<string,FaceDraft> Faces);
}
