/*
 * Handles several print-center tasks. It picks and uploads a blank base image for the current row
 * and face. It updates an analysis status line with elapsed time and rescales calibration
 * geometry. It runs a transparent-background editor whose painted strokes are rasterized into a
 * PNG mask, uploaded and sent with a new design request. It also tracks brief and quote state so
 * that a quote is dropped once its inputs change. Each async path records the row, face or
 * generation before awaiting and throws away the result if that value changed meanwhile.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using AIVideoStudio.Core.Services;
using SkiaSharp;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace AIVideoStudio.Mac;
sealed partial class PrintCenterView:UserControl{
/// <summary>
/// Records the row and face before awaiting the picker, then drops the result if the view is gone
/// or the selection moved. During the upload, both selectors are disabled, and the finally block
/// re-enables them on success or failure.
/// </summary>
async Task PickImgAsync(string? suppliedPath=null){
 if(loading||uploading)return;
 int r=current;string f=face;
 string? p=suppliedPath??await session.PickImage();
 if(p==null||!Alive()||r!=current||f!=face)return;
 ClearMessage();
 uploading=true;choices.IsEnabled=faceSelect.IsEnabled=false;
 try{
  var up=await UploadBlank(session.client,p,modalLife.Token);
  session.Check();
  if(!Alive())return;
  // The replaced variant starts unapproved, holding only the new file id, before the view
  // re-renders.
  variants[r][f]=new JsonObject{["file_id"]=S(up,"id"),["approved"]=false};
  await Guard(RenderAsync);
 }finally{uploading=false;choices.IsEnabled=faceSelect.IsEnabled=true;}
}
sealed class ValidationTicker{
public JsonArray requests=null!;
public DateTimeOffset started;
public PrintCenterView view=null!;
internal void Tick(object? sender,EventArgs e){
 // Seconds are rounded to whole numbers, measured from the started field.
 if(view.Alive())view.aiStatus.Text=$"正在分析 {requests.Count} 张底图 · 已用 {(DateTimeOffset.UtcNow-started).TotalSeconds:0} 秒";
}
}
sealed class CalibrationCapture{
public LPrintCalibrationState source=null!;
}
sealed class CalibrationScaler{
public double sx;
public double sy;
public CalibrationCapture capture=null!;
/// <summary>
/// The six geometric fields of v are ignored and replaced by the captured source scaled per axis.
/// For example, with sx=2 a source CenterX of 100 becomes 200. Other fields come from v.
/// </summary>
internal PrintCalibrationValue Scale(PrintCalibrationValue v){
 var a=v;
 a.CenterX=capture.source.Value.CenterX*sx;
 a.NeckY=capture.source.Value.NeckY*sy;
 a.Left=capture.source.Value.Left*sx;
 a.Top=capture.source.Value.Top*sy;
 a.Right=capture.source.Value.Right*sx;
 a.Bottom=capture.source.Value.Bottom*sy;
 return a;
}
}
/// <summary>
/// Each stroke keeps its points, its brush width at press time and its own overlay canvas, so undo
/// can remove exactly one stroke.
/// </summary>
sealed class TransparentEditor{
public PrintCenterView view=null!;
public JsonElement original;
public bool open;
public ComboBox tool=null!;
public Canvas mask=null!;
public NumericUpDown brush=null!;
public Canvas? marks;
public List<Point>? current;
public List<(List<Point> points,double width,Canvas layer)> strokes=null!;
public Bitmap bitmap=null!;
public CheckBox remove=null!;
public NumericUpDown tolerance=null!;
internal IReadOnlyList<ImagePreviewEntry> Previews()=>new[]{new ImagePreviewEntry("透明底处理 · 原稿",LoadOriginal)};
internal Task<string> LoadOriginal(CancellationToken ct)=>view.PreviewOriginal(S(P(original),"file_id"),ct);
/// <summary>
/// Tool index 0 is the brush, and mask painting only applies while the editor is open.
/// </summary>
internal bool Brushing()=>open&&tool.SelectedIndex==0;
internal void ToolChanged(object? sender,SelectionChangedEventArgs e){
 // The mask takes pointer input only when the brush tool is selected.
 mask.IsHitTestVisible=tool.SelectedIndex==0;
}
internal void Dot(Point p){
 // The dot is centered on p with a diameter equal to the current brush value.
 var dot=new Ellipse{Width=Value(brush),Height=Value(brush),Fill=Brush.Parse("#88FF3250")};
 Canvas.SetLeft(dot,p.X-Value(brush)/2);
 Canvas.SetTop(dot,p.Y-Value(brush)/2);
 marks?.Children.Add(dot);
}
/// <summary>
/// Each left press starts a new stroke and layer. Pointer capture keeps move events arriving even
/// when the pointer leaves the mask.
/// </summary>
internal void Pressed(object? sender,PointerPressedEventArgs e){
 if(!e.GetCurrentPoint(mask).Properties.IsLeftButtonPressed)return;
 current=new List<Point>();
 marks=new Canvas{IsHitTestVisible=false};
 mask.Children.Add(marks);
 strokes.Add((current,Value(brush),marks));
 var p=e.GetPosition(mask);
 current.Add(p);
 Dot(p);
 e.Pointer.Capture(mask);
 e.Handled=true;
}
internal void Moved(object? sender,PointerEventArgs e){
 if(current==null)return;
 var p=e.GetPosition(mask);
 // The segment uses the width stored with the stroke, so changing the brush mid-stroke does not
 // alter it.
 marks?.Children.Add(new Line{StartPoint=current[^1],EndPoint=p,Stroke=Brush.Parse("#88FF3250"),StrokeThickness=strokes[^1].width});
 current.Add(p);
 Dot(p);
 e.Handled=true;
}
internal void Released(object? sender,PointerReleasedEventArgs e){
 // Clearing current makes Moved ignore input until the next press.
 current=null;
 e.Pointer.Capture(null);
}
internal void CaptureLost(object? sender,PointerCaptureLostEventArgs e){
 current=null;
}
internal Task Undo(){
 if(strokes.Count>0){
  // Removing the stroke's layer erases its dots and lines together.
  mask.Children.Remove(strokes[^1].layer);
  strokes.RemoveAt(strokes.Count-1);
 }
 return Task.CompletedTask;
}
internal Task ClearAll(){
 strokes.Clear();
 mask.Children.Clear();
 return Task.CompletedTask;
}
internal async Task ApplyAsync(){
 string? maskId=null;
 // A mask is built only when some stroke has points. Otherwise the mask id stays null.
 if(strokes.Any(s=>s.points.Count>0)){
  using var bmp=new SKBitmap(bitmap.PixelSize.Width,bitmap.PixelSize.Height,false);
  using var canvas=new SKCanvas(bmp);
  canvas.Clear(SKColors.Transparent);
  using var paint=new SKPaint{Color=SKColors.Red,StrokeCap=SKStrokeCap.Round,IsAntialias=true,Style=SKPaintStyle.Stroke};
  foreach(var s in strokes){
   if(s.points.Count==0)continue;
   paint.StrokeWidth=(float)s.width;
   using var path=new SKPath();
   path.MoveTo((float)s.points[0].X,(float)s.points[0].Y);
   foreach(var p in s.points.Skip(1))path.LineTo((float)p.X,(float)p.Y);
   // A single-point stroke gets a tiny second point so the round cap renders as a visible dot.
   if(s.points.Count==1)path.LineTo((float)s.points[0].X+0.01f,(float)s.points[0].Y);
   canvas.DrawPath(path,paint);
  }
  using var image=SKImage.FromBitmap(bmp);
  using var data=image.Encode(SKEncodedImageFormat.Png,100);
  // The random name keeps concurrent exports apart, and finally deletes the file even when the
  // upload throws.
  string file=System.IO.Path.Combine(System.IO.Path.GetTempPath(),"aivideo-print-mask-"+Guid.NewGuid()+".png");
  try{
   await File.WriteAllBytesAsync(file,data.ToArray(),view.life.Token);
   var up=await view.client.UploadAsync(file,view.life.Token);
   view.Check();
   maskId=S(up,"id");
  }finally{if(File.Exists(file))File.Delete(file);}
 }
 // The name gets a suffix, and an unchecked remove box counts as false.
 var design=await view.Api("designs",new{name=S(P(original),"name")+" · 清理",file_id=S(P(original),"file_id"),remove_background=remove.IsChecked??false,tolerance=Value(tolerance),mask_file_id=maskId},null);
 view.design=design;
 // The style is reset because a new design was just created.
 view.style=default;
 view.SaveFace();
}
internal void Close(){
 open=false;
}
}
sealed partial class BriefDialog{
public long briefGeneration;
public long quoteGeneration;
public JsonElement quote;
public CheckBox consent=null!;
public TextBlock price=null!;
public List<string> referenceIds=null!;
public int uploading;
public PrintCenterView view=null!;
public bool dialogOpen;
public WrapPanel tiles=null!;
public TextBox prompt=null!;
public TextBox name=null!;
public TextBox theme=null!;
public TextBox direction=null!;
public TextBox craft=null!;
/// <summary>
/// Bumping the generation makes any in-flight quote discard its result. A quoteGeneration of -1
/// marks that no quote is valid, and consent must be given again.
/// </summary>
internal void Invalidate(){
 briefGeneration++;
 quoteGeneration=-1;
 quote=default;
 consent.IsChecked=false;
 price.Text="开发要求或参考图已修改，请重新获取本次报价。";
}
internal bool IsOpen()=>dialogOpen;
internal Task PickAsync()=>PickReferenceAsync(null);
/// <summary>
/// Only the first dropped path is used.
/// </summary>
internal Task DropAsync(IReadOnlyList<string> paths)=>PickReferenceAsync(paths[0]);
internal bool CanEdit()=>dialogOpen&&uploading==0;
internal async Task QuoteAsync(){
 if(uploading>0)throw new InvalidOperationException("参考图仍在上传，请完成后再获取报价。");
 if(string.IsNullOrWhiteSpace(prompt.Text)||string.IsNullOrWhiteSpace(name.Text))throw new InvalidOperationException("请先填写名称和描述。");
 quote=default;
 quoteGeneration=-1;
 consent.IsChecked=false;
 long generation=briefGeneration;
 var result=await view.Api("quote",null,null);
 // The result is kept only if the dialog is still open, the brief is unchanged and no upload has
 // started.
 if(!dialogOpen||generation!=briefGeneration||uploading>0)return;
 quote=result;
 quoteGeneration=generation;
 // Cents are divided by 100, so a price_cent of 1990 shows as ¥19.90.
 price.Text=$"1张 · {S(quote,"size")} · ¥{D(quote,"price_cent",0d)/100d:0.00} · 生成成功后结算";
}
internal void Close(){
 dialogOpen=false;
}
}
}
