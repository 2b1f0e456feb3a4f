/*
 * Lists and polls the jobs of one print batch, and offers a mask editor for cleaning up a print
 * design. Refresh merges the job ids saved in the pending record with matching ids from the server
 * job list, then persists the merged set. It then builds one card per id, whose button queries
 * that job, records terminal states and, on success, offers the design for selection. Server calls
 * go through Request. Edit collects brush strokes in image pixels and posts them with the removal
 * options when the form is applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;

namespace AIVideoStudio.Mac;

internal sealed partial class PrintCenterView : UserControl
{
    private sealed partial class BatchSession
    {
        private async Task Refresh()
        {
            var items = A(await Request("jobs", null), "items");
            // The dialog may have closed during the await, so nothing after this point touches the
            // view or the pending record.
            if (!IsOpen()) return;
            var pending = owner.view.ReadPending();
            // The pending record's ids are used only when it belongs to this batch, since Persist
            // below may have stored ids found after the batch was loaded. Otherwise the batch's
            // own list is used.
            var known = pending?.Id == owner.original.Id
                ? pending.JobIds ?? Array.Empty<string>()
                : owner.original.JobIds ?? Array.Empty<string>();
            // A job counts when its batch id matches at top level or inside its request. Empty ids
            // are dropped, duplicates collapse, and known ids stay first.
            var ids = known
                .Concat(items
                    .Where(j => S(j, "batch_id") == owner.original.Id || S(F(j, "request"), "batch_id") == owner.original.Id)
                    .Select(j => S(j, "id")))
                .Where(x => x.Length > 0)
                .Distinct()
                .ToArray();
            // Writes back only for this batch's pending record and never with an empty list, so an
            // empty server reply cannot wipe saved ids.
            if (pending?.Id == owner.original.Id && ids.Length != 0)
                owner.view.Persist(pending with { JobIds = ids });
            rows.Children.Clear();
            foreach (var id in ids)
            {
                var status = Label(id, 14);
                var result = new ContentControl();
                rows.Children.Add(Card(Stack(status, result, Tracked("查询原任务 / 使用完成印花", async () =>
                {
                    JsonElement job;
                    try
                    {
                        job = await Request("jobs/" + Uri.EscapeDataString(id), null);
                    }
                    catch (CloudPrintRequestException ex) when (ex.StatusCode == 404)
                    {
                        // A 404 leaves the saved id in place so the job can be queried again
                        // later.
                        if (IsOpen()) status.Text = "后台暂未返回原任务，原记录保留。";
                        return;
                    }
                    if (!IsOpen()) return;
                    var state = S(job, "status");
                    status.Text = S(F(job, "request"), "name") + " · " + state + " · " + S(job, "error");
                    var item = F(job, "result");
                    // A success without a result id or file id throws before any terminal state is
                    // saved, so the job stays open to a later query.
                    if (state == "succeeded" && (S(item, "id").Length == 0 || S(P(item), "file_id").Length == 0))
                        throw new InvalidOperationException("已完成但印花结果尚未可用，请继续查询原任务。");
                    // Re-read because the pending record may have changed while the request was
                    // awaited.
                    var current = owner.view.ReadPending();
                    if (current?.Id == owner.original.Id && (state == "succeeded" || state == "failed"))
                    {
                        var terminal = (current.TerminalIds ?? Array.Empty<string>()).Append(id).Distinct().ToArray();
                        owner.view.Persist(current with { TerminalIds = terminal });
                        // Pending clears only when both the saved job count and the distinct
                        // terminal count reach expected. For example, with expected 3, the third
                        // distinct succeeded or failed id clears it.
                        if ((current.JobIds?.Length ?? 0) >= expected && terminal.Length >= expected)
                            owner.view.ClearPending(owner.original.Id);
                    }
                    if (state != "succeeded") return;
                    result.Content = Stack(owner.view.Photo(S(P(item), "file_id"), 180), Tracked("使用到当前胚衫", async () =>
                    {
                        await owner.view.SelectDesign(item);
                        note.Text = "已选择此品牌印花，返回开发可调整位置。";
                    }));
                }))));
            }
            note.Text = $"已找到 {ids.Length}/{expected} 个品牌版本。未知结果保留原批次号；核对提交会复用相同编号及冻结请求。";
        }

        private async Task<JsonElement> Request(string path, object? data)
        {
            // Check runs on both sides of the await, so a reply is returned only if the view still
            // passes it afterwards.
            owner.view.Check();
            // Null data sends a GET, anything else a POST, and the modal's token can cancel the
            // call.
            var response = await owner.view.client.SendAsync(path, data == null ? HttpMethod.Get : HttpMethod.Post, data, modal.Token);
            owner.view.Check();
            return response;
        }
    }

    private async Task Edit()
    {
        var original = design;
        var bitmap = await ReadBitmap(S(P(original),"file_id"));
        // 坐标以原始像素换算，避免显示缩小造成定位误差。
        PixelSize size=bitmap.PixelSize; var brush=Number(24,6,100); var tolerance=Number(30,0,100);
        var remove=new CheckBox{Content="同时自动去除外边缘白底",IsChecked=true};
        var mask=new Canvas{Width=size.Width,Height=size.Height,Background=Brushes.Transparent};
        var image=new Image{Source=bitmap,Width=size.Width,Height=size.Height};
        var artboard=new Grid{Width=size.Width,Height=size.Height,Background=Brush.Parse("#C7C7CB"),Children={image,mask}};
        var tool=Select("查看原图","擦除标记");tool.Name="PrintCleanupTool";
        // The mask ignores pointer input until the second tool mode is chosen (see the handler
        // below), so the artboard beneath receives input for preview.
        mask.IsHitTestVisible=false;
        // open becomes false when the form closes, which lets the preview callback know the editor
        // is gone.
        var open=true;AttachPreview(artboard,()=>new[]{new ImagePreviewEntry{Title="原始印花设计图",FilePath=S(P(original),"file_id"),Description="涂抹预览与最终处理共享同一张原图"}},()=>open);
        tool.SelectionChanged+=(_,_)=>mask.IsHitTestVisible=tool.SelectedIndex==1;
        // Each stroke keeps its sampled points, its radius and its own canvas inside mask, so
        // undoing a stroke can remove its drawing.
        var strokes=new List<(List<Point> points,double radius,Canvas line)>();(List<Point> points,double radius,Canvas line)? current=null;
        Point? marks=null;
        // A single point draws a filled circle of the brush radius. More points become a polyline
        // twice the radius wide with round caps, which covers the same band.
        void draw(){if(current is null)return;var c=current.Value.line;c.Children.Clear();if(current.Value.points.Count==1){var p=current.Value.points[0];c.Children.Add(new Ellipse{Width=current.Value.radius*2,Height=current.Value.radius*2,Fill=new SolidColorBrush(Color.FromArgb(135,255,208,208)),Stroke=Brushes.Red,StrokeThickness=2,[Canvas.LeftProperty]=p.X-current.Value.radius,[Canvas.TopProperty]=p.Y-current.Value.radius});return;}var poly=new Polyline{Stroke=new SolidColorBrush(Color.FromArgb(140,255,0,0)),StrokeThickness=current.Value.radius*2,StrokeLineCap=PenLineCap.Round,StrokeJoin=PenLineJoin.Round};foreach(var p in current.Value.points)poly.Points.Add(p);c.Children.Add(poly);}
        // No stroke starts once mask holds 200 children. Radius is half the brush size with a
        // floor of 3, so brush 24 gives 12 and brush 4 gives 3. Capture keeps moves arriving from
        // outside the mask.
        void press(object sender,PointerPressedEventArgs e){if(tool.SelectedIndex!=1)return;if(mask.Children.Count>=200)return;var p=e.GetPosition(mask);p=new Point(p.X/mask.Bounds.Width*size.Width,p.Y/mask.Bounds.Height*size.Height);var line=new Canvas();mask.Children.Add(line);var r=Math.Max(3,brush.Value/2);current=(new List<Point>{p},r,line);draw();e.Pointer.Capture(mask);e.Handled=true;}
        // Fills the gap to the pointer with points 4 pixels apart so fast moves leave no holes.
        // From (0,0) to (10,0) it adds (4,0) and (8,0), then stops with 2 left.
        void move(object sender,PointerEventArgs e){if(current is null)return;var q=e.GetPosition(mask);q=new Point(q.X/mask.Bounds.Width*size.Width,q.Y/mask.Bounds.Height*size.Height);var p=current.Value.points[^1];var list=current.Value.points;while(Math.Sqrt(Math.Pow(q.X-p.X,2)+Math.Pow(q.Y-p.Y,2))>=4){var step=4/Math.Sqrt(Math.Pow(q.X-p.X,2)+Math.Pow(q.Y-p.Y,2));p=new Point(p.X+(q.X-p.X)*step,p.Y+(q.Y-p.Y)*step);list.Add(p);}draw();e.Handled=true;}
        // Only a released stroke is added to strokes.
        void release(object sender,PointerReleasedEventArgs e){if(current is not null)strokes.Add(current.Value);current=null;marks=null;e.Handled=true;}
        void capturelost(object sender,PointerCaptureLostEventArgs e)=>current=null;
        mask.PointerPressed+=press;mask.PointerMoved+=move;mask.PointerReleased+=release;mask.PointerCaptureLost+=capturelost;
        // Removes both the last stroke and the last mask child, relying on both being appended in
        // the same order.
        var undo=LocalAction("撤销上一笔",()=>{if(strokes.Count>0){strokes.RemoveAt(strokes.Count-1);marks=null;mask.Children.RemoveAt(mask.Children.Count-1);}return Task.CompletedTask;});
        var clear=LocalAction("清空标记",()=>{strokes.Clear();marks=null;mask.Children.Clear();return Task.CompletedTask;});
        // Applying posts each stroke as rounded integer points with its radius in bitmap pixels,
        // plus the brush size, the removal flag and the rounded tolerance. EndRemote sits in
        // finally, so a failed call still ends the remote state.
        await Form("透明底处理 · 局部擦除",Stack(Label("双击查看原稿；选择“擦除标记”后涂抹。红色区域将被擦除，处理结果另存一个版本。",14),tool,new Viewbox{Child=artboard,Height=360,Stretch=Stretch.Uniform},Label("画笔大小（原图像素）",14),brush,Label("去底容差",14),tolerance,remove,Row(undo,clear)),"应用处理",async()=>{BeginRemote("对父图印花处理");try{await API("ai-tools/print-cleanup",HttpMethod.Post,new{path=original.GetProperty("tool_path").GetString()!,strokes=strokes.ConvertAll(s=>new{radius=s.radius/size.Width*bitmap.PixelSize.Width,points=s.points.ConvertAll(p=>new[]{(int)Math.Round(p.X/size.Width*bitmap.PixelSize.Width),(int)Math.Round(p.Y/size.Height*bitmap.PixelSize.Height)})}),remove=remove.IsChecked==true,brush=brush.Value/size.Width*bitmap.PixelSize.Width,up_thr=(int)Math.Round(tolerance.Value)});}finally{EndRemote();}},()=>open=false,modal:false,scroll:false);
        // Runs only after the form's await completes.
        await Reload();Render();
    }
}
