/*
 * Runs the modal editor for one blank garment. It reads an existing record as JSON or starts an
 * empty one, then lays out a profile form with a measurement chart beside a visual calibration
 * workspace. Colour, face and tool selectors all drive one shared calibration editor. The local
 * flags switching, uploading, calibrating, loading and closed make handlers return early while
 * another step is running. When the form ends, the modal token is cancelled, queued work is
 * drained, and the blank list is reloaded and redrawn.
 */
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia.Platform.Storage;
using System.Diagnostics;
using System.Text.Json; using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace AIVideoStudio.Mac;

internal sealed partial class PrintCenterView : UserControl
{
    /// <summary>
    /// Throws before building any UI when the account cannot manage blanks. Only an Object-kind
    /// element counts as an existing record; any other kind opens a new blank.
    /// </summary>
    private async Task EditBlank(JsonElement original) {
        if(!canManage) throw new InvalidOperationException("当前账号不能管理胚衫。");
        var existing = original.ValueKind == JsonValueKind.Object;
        // Re-parsing the raw text gives a mutable JsonObject, so edits to node leave original
        // untouched.
        var node = existing ? JsonNode.Parse(P(original).GetRawText())!.AsObject() : new();
        var variants = node["variants"] as JsonArray ?? new JsonArray();
        // At least one variant is guaranteed, so index 0 in current is always valid; a new blank
        // starts as white, size L.
        if(variants.Count == 0) variants.Add(new JsonObject { ["color"] = "白色", ["size"] = "L" });
        // The chart is deep-cloned, so adding rows here does not change node's own size_chart
        // array.
        var chart = (JsonArray)((node["size_chart"] as JsonArray)?.DeepClone() ?? new JsonArray());
        // L is the fixed print base size, so an L row is added when missing; this means First on
        // the next line cannot throw. Sizes are compared as exact strings.
        if(!chart.Any(r=>r?["size"]?.ToString()=="L")) chart.Add(new JsonObject{["size"]="L"});
        var lRow = chart.First(r=>r?["size"]?.ToString()=="L")!;
        double lLength = N(lRow["length_cm"],0), lChest = N(lRow["chest_width_cm"],0);
        var name=Field("胚衫名称",node["name"]?.ToString()??""); name.Name="PrintBlankName";
        var code=Field("款号",node["code"]?.ToString()??""); code.Name="PrintBlankCode";
        var fabric=Field("面料成分",node["fabric"]?.ToString()??""); var weight=Field("克重",node["weight"]?.ToString()??""); var sizes=Field("尺码范围",node["sizes"]?.ToString()??""); var supplier=Field("供应商",node["supplier"]?.ToString()??"");
        string[] scopes={"UPPER","LOWER","FULL_BODY","SET"};
        // The stored target_scope is mapped to the dropdown by its position in scopes, for example
        // SET gives 3. An unknown value gives IndexOf -1, which Math.Max turns into 0.
        var category=Select("上装","下装","连身服装","套装"); category.SelectedIndex=Math.Max(0,Array.IndexOf(scopes,node["target_scope"]?.ToString()??"UPPER"));
        ComboBox choices=new() { Name="PrintCalibrationColor", HorizontalAlignment=HorizontalAlignment.Stretch }; var color=Field("独立颜色名称","");
        var faceSelect=Select("正面","背面（可选）"); faceSelect.Name="PrintCalibrationSide"; var tools=Select("中线","领口","可印区","胸宽尺线","衣长尺线","平移"); tools.Name="PrintCalibrationTool"; tools.SelectedIndex=5;
        var editor=new PrintCenterCalibration { Name="PrintCalibrationCanvas" };
        var status=Label("选择原始底图开始标定。",14); status.Name="PrintCalibrationStatus"; var error=Label("",14); var summary=Label("",14);
        var imageConfirmed=new CheckBox { Name="PrintLImageConfirmed",Content="已核对当前原始底图确为 L 码" };
        var center=Number(0,0,10000); var neck=Number(0,0,10000); var left=Number(0,0,10000); var top=Number(0,0,10000); var right=Number(0,0,10000); var bottom=Number(0,0,10000);
        center.Name="PrintCalibrationCenter"; neck.Name="PrintCalibrationNeck";
        // The maximum of 10000 set at creation is lifted here, so pixel coordinates from large
        // images are not clamped.
        foreach(var n in new[]{center,neck,left,top,right,bottom}) n.Maximum=decimal.MaxValue;
        // Shared by every handler below: states holds drafts keyed by colour index and face,
        // current is the selected variant index, and the bool flags act as re-entrancy guards.
        var states = new Dictionary<string, LPrintCalibrationState>(); TabControl? calibrationTabs = null; int current = 0; string face = "front"; bool switching = false, loading = false, uploading = false, calibrating = false, closed = false;
        long epoch = 0; JsonObject geo = new();
        // modalLife is linked to the view's life token, so cancelling that token also stops work
        // started here; it is also cancelled explicitly in the finally block below.
        var work = new List<Task>(); using var modalLife = CancellationTokenSource.CreateLinkedTokenSource(life.Token); LPrintCalibrationState? state = null;
        // The lambdas capture the locals, so the preview reads the current values of prepared and
        // the busy flags on every call.
        AttachPreview(editor, () => prepared, () => loading || uploading || switching || calibrating || closed);
        ToolTip.SetTip(editor, "平移模式下双击查看原图；切换标定工具后绘制测量线");
        var chart_panel=new StackPanel { Spacing=10 };
        var calibrationDefaults = ((node["calibration_defaults"] as JsonObject)?.DeepClone() as JsonObject) ?? new JsonObject();
        // Ignores changes made during another operation and re-selection of the current colour. If
        // a complete, confirmed colour has been edited away from its confirmed values, declining
        // the prompt calls Cancel.
        choices.SelectionChanged += async(_,__)=>{ if(switching||uploading||calibrating) return; if(choices.SelectedIndex<0 || choices.SelectedIndex==current) return; var old=current;
            if(state!=null && state.Complete && confirmed.TryGetValue(state.ColorKey, out var value) && !same(VVal(state), value) && !await Ask("修改已确认颜色", $"修改「{state.ColorName}」会让该颜色需要重新确认。\n同面其它颜色不会到货时自动清除。", "确定修改")) { Cancel(); return; }
            // The draft is saved before current moves. A failed save, a false result from RunModal
            // or any exception restores the old selection; that reselection returns early whenever
            // current still equals old.
            try { var next=choices.SelectedIndex; if(!await RunModal(async()=>{ switching=true; try { if(!await Save()) throw new InvalidOperationException("颜色草稿保存失败，请重试。"); current=next; Load(); await LoadImage(); } finally { switching=false; } }, "正在切换颜色图片...", true, false)) choices.SelectedIndex=old; } catch { choices.SelectedIndex=old; }
        };
        // With unsaved changes the user is asked to save before switching faces. Declining, a
        // failed save or a failed switch restores the previous index, 1 for back and 0 for front.
        faceSelect.SelectionChanged += async(_,__)=>{ if(switching||uploading||calibrating) return; var next=faceSelect.SelectedIndex==1?"back":"front"; if(next==face) return; var old=face; if(!Dirty() || await Ask("切换原图面", $"当前「{result.Variants[current].Color}」{FaceName(face)}草稿尚未保存。\n需要将其保存为当前胚衫的一部分后再切换吗？", "保存后切换")) { try { if(!await Save()) { faceSelect.SelectedIndex = old == "back" ? 1 : 0; return; } await Switch(next); } catch { faceSelect.SelectedIndex = old == "back" ? 1 : 0; } } else faceSelect.SelectedIndex = old == "back" ? 1 : 0; };
        // The cast assumes the enum order matches the six dropdown items; index 5, pan, is the
        // default set above.
        tools.SelectionChanged += async(_,__)=>{if(switching||uploading||calibrating) return;editor.Tool=(LPrintCalibrationTool)tools.SelectedIndex;await Draw();};
        // Errors while refreshing this colour's preview image are swallowed, so toggling the
        // checkbox never throws.
        imageConfirmed.IsCheckedChanged += (_,__)=>{ if(!loading && current < result.Variants.Count) { try { style.images[current]=VImg(result.Variants[current]); Render(); } catch { } } };
        // Changes are ignored until geometry exists. During loading the editor state is not copied
        // back into state, but Draw still runs.
        editor.Changed=()=>{if(geo.Count==0)return;if(!loading)state=editor.State;Draw();};
        foreach(var n in new[]{center,neck,left,top,right,bottom}) n.ValueChanged+=(_,__)=>{ if(geo.Count==0) return; if(!loading)state=editor.State;Draw(); };
        bool CanAct() => !loading && !switching && !uploading;
        // A front upload also becomes the style's main image. For the back face, the stored image
        // path must equal the path returned by the upload, or the handler throws before reloading.
        var upload = LocalAction("上传此面底图", async()=>{ await EnsureProjectContinuity(); var url=Source?.File?.Uri.AbsolutePath.EncodeUriPath(); var r=await center_.UploadPrintBlankImageAsync(11300029,L,style.title,A(),()=>OpenStream(Source!),context.Cancellation.Token,"",face,result.Variants[current].Color,url); style.images[current]=VImg(result.Variants[current]);if(face=="front")style.image=style.images[current];else if(style.images[current].Path!=r.LPrintImage.ImagePath)throw new InvalidOperationException("后台图片路径与预检结果不一致，请刷新后重试。");await Reload();},CanAct);upload.Name="PrintCalibrationUpload";
        // The button and the canvas both accept image input, and only the first file is used.
        foreach(var c in new Control[]{upload,editor})FileInput(c,FileInputKind.Image,images=>ReplaceImage(images.FirstOrDefault(), ((Button?)upload).IsEnabled),()=>loading || switching || uploading,()=>ApplicableColorKeys(),true);
        // Adding a colour saves the draft first, uses a default name for blank text and selects
        // the new last variant. Removing keeps at least one variant, drops that colour's draft and
        // image, and clamps current; for example, removing index 2 of 3 leaves current at 1.
        var addColor=Action("添加独立颜色",()=>{Save();result.Variants.Add(new ColorVariant{Color=string.IsNullOrWhiteSpace(color.Text)?"独立颜色":color.Text!.Trim(),SizeTo=result.BaseSize});Sync();current=result.Variants.Count-1;Load();_=LoadImage();}); var removeColor=Action("移除此颜色",async()=>{if(result.Variants.Count<=1){await Alert("无法移除","至少需要保留一个当前胚衫自己的颜色。");return;}var removed=result.Variants[current].Color;if(!await Ask("移除颜色",$"移除「{removed}」会删除该颜色在本胚衫中的印花图片和标定草稿。\n确定继续吗？","移除颜色"))return;result.Variants.RemoveAt(current);states.Remove(LPrintCalibrationState.CompositeKey(current,face));style.images.RemoveAt(current);if(S(node,"style_id").Length==0&&style.variants.Count==result.Variants.Count+1)style.variants.RemoveAt(current);Sync();current=Math.Min(current,result.Variants.Count-1);Load();await LoadImage();});
        var confirm=Action("核对完成，确认此面标定",()=>ConfirmCurrent(false));confirm.Name="PrintCalibrationConfirm";
        var aiConsent=new CheckBox { Name="PrintCalibrationAiConsent",Content="确认本次全部底图 AI 预标定，分析费用 ¥0.20；草稿须逐张核对" };
        var aiStatus=Label("",14); aiStatus.Name="PrintCalibrationAiStatus"; var aiProgress=new ProgressBar { Name="PrintCalibrationAiProgress",IsVisible=false,IsIndeterminate=true };
        var toolsPanel=new StackPanel();
        var automation=LocalAction("AI 预标定全部颜色",RunAi,CanAct);automation.Name="PrintCalibrationAi";
        var apply=LocalAction("将当前已确认标定应用到同面全部颜色",ApplyColorBatch,CanAct);apply.Name="PrintCalibrationApplyColors";
        var undo=Action("撤销",editor.Undo); undo.Name="PrintCalibrationUndo"; var redo=Action("重做",editor.Redo); redo.Name="PrintCalibrationRedo";
        // In pan mode the plus and minus buttons zoom by a factor of 1.2; in any other tool they
        // scale the neck length by 1.0001 instead.
        var zoom=Row(Action("适合窗口",editor.Fit),Action("100%",editor.ActualPixels),Action("＋",()=>{if(editor.Tool==LPrintCalibrationTool.Pan)editor.Zoom*=1.2;else EditLength(editor.NeckLength*1.0001,"领口纵轴长度");}),Action("－",()=>{if(editor.Tool==LPrintCalibrationTool.Pan)editor.Zoom/=1.2;else EditLength(editor.NeckLength/1.0001,"领口纵轴长度");}),undo,redo);
        var panel=Stack(Label("颜色与视角",17),choices,color,Row(addColor,removeColor)!,Label("印花基准尺码：L",14),faceSelect,upload,tools,Label("拖动中线和领口；拖动可印区内部移动，角部手柄缩放。方向键微调1px；⌘Z / ⌘⇧Z 撤销重做。",12),summary,imageConfirmed,Label("胸宽：左右腋下平铺单面宽度（非胸围）；衣长：肩部最高测量点至下摆。选择尺线工具，分别点击起点和终点。实测尺寸在“胚衫资料”填写。",12),Label("中线 X / 领口 Y · px",12),center,neck,Label("可印区左 / 上 / 右 / 下 · px",12),left,top,right,bottom,confirm,aiConsent,automation,apply);
        toolsPanel.Children.Add(panel);
        Grid right_=new() {RowDefinitions=new("Auto,*,Auto"),RowSpacing=8}; right_.Children.Add(zoom); Grid.SetRow(editor,1); right_.Children.Add(editor);var ai=Stack(status,aiProgress,aiStatus);Grid.SetRow(ai,2);right_.Children.Add(ai);
        var columns=ResponsiveColumns(toolsPanel,right_,"标定工具","原图标定",false);
        // A new row takes the first standard size not yet in the chart, or S once all of them are
        // used.
        var chart_add=Action("增加尺码",()=>{Save();var row=new JsonObject{["size"]="S,M,L,XL,2XL,3XL,4XL".Split(',').FirstOrDefault(x=>chart.All(o=>o?["size"]?.ToString()!=x))??"S"};chart.Add(row);chart_panel.Children.Add(Chart(row));});
        var editInfo=Stack(Label("胚衫资料",20),name,code,category,fabric,weight,sizes,supplier,Label("实测尺寸表 · L 为固定印花基准",17),chart_panel,chart_add);
        calibrationTabs=new TabControl{Name="PrintCalibrationTabs",ItemsSource=new[]{new TabItem{Header="可视化标定",Content=columns},new TabItem{Header="胚衫资料",Content=Scroll(editInfo)}}};
        var body=new Grid { RowDefinitions=new("*,Auto") };body.Children.Add(calibrationTabs);Grid.SetRow(error,1);body.Children.Add(error);
        // The initial image load runs in its own modal and loads the blank list first if it is
        // still empty.
        Set(0);LoadChart();RefreshStatus();_=RunModal(async()=>{if(styles.Count==0)await LoadBlanks();await LoadImage();},"正在读取白色 L 码印花底图...",true,false);
        // Saving closes the form only when nothing is dirty or the matched save succeeds, and the
        // finally block runs on every exit.
        try { await Form(existing?"胚衫标定工作区":"新增胚衫",body,"保存胚衫（含未完成草稿）",async()=>{if(!Dirty()||await RunModal(SaveMatched,"正在保存胚衫及标定草稿...",true,false))Close(null);},()=>Close(null),true,false); }
        finally { closed=true; modalLife.Cancel(); await DrainModalWork(work); }
        await Reload();Render();
    }
}
