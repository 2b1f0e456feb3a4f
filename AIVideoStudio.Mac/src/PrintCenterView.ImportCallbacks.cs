/*
 * Handles the print center's supplier imports, style cards and style lifecycle. Import uploads
 * blank garment images and builds face records with default placement. Cards lists styles with
 * open, trash or restore actions. Trash, restore and group creation call the Api helper, and trash
 * and restore then reload and re-render. Export downloads a production package into a new zip
 * file.
 */
using Avalonia; using Avalonia.Controls; using Avalonia.Layout; using Avalonia.Media;
using System.Net.Http; using System.Net.Http.Json; using System.Text.Json; using System.Text.RegularExpressions;
using System.Runtime.CompilerServices; using System.Runtime.ExceptionServices; using System.Text.Json.Nodes; using AIVideoStudio.Core.Services;
namespace AIVideoStudio.Mac;
internal sealed partial class PrintCenterView : UserControl {
 /// <summary>
 /// The face record takes width and height from the upload response, centers x on half the width,
 /// and sets the printable box to the whole image; step advances only after the upload returns.
 /// </summary>
 async Task<JsonObject> UploadFace(SupplierImportImage image,string face) { own();ct.ThrowIfCancellationRequested();SupplierImportPlan.Verify(image);active.Update(new(importStyle.StyleNo,index+1,importStyles.Count,step,total,Path.GetFileName(image.Path),"正在上传"+option.Color+face));var r=await UploadBlank(client,image.Path,ct);own();step++;return new JsonObject{["file_id"]=S(r,"id"),["image_width"]=D(r,"width"),["image_height"]=D(r,"height"),["center_x"]=D(r,"width")/2,["neck_y"]=0,["px_per_cm"]=10,["printable_box"]=new JsonArray(0,0,D(r,"width"),D(r,"height")),["approved"]=false}; }
 /// <summary>
 /// Trashed styles show only when includeTrash is checked; trashed cards offer restore, others open
 /// and trash, with restore and trash enabled by canDevelop.
 /// </summary>
 void Cards() { list.Children.Clear();foreach(var s in styles.Where(s=>includeTrash.IsChecked==true||S(s,"status")!="trashed")){var p=A(P(s),"previews").FirstOrDefault();var st=S(s,"status");var card=Stack(Photo(S(p,"file_id"),180),Label(S(P(s),"name"),18),Label(S(P(s),"code")+" · "+(st=="confirmed"?"已确认":st=="trashed"?"已移入回收站":"草稿"),14));if(st=="trashed")card.Children.Add(Action("恢复款式",()=>restore(s),canDevelop));else{card.Children.Add(Action("打开款式",()=>OpenStyle(s),true));card.Children.Add(Action("移入回收站",()=>trash(s),canDevelop));}var b=Card(card);b.Width=240;b.Margin=new(0,0,12,12);list.Children.Add(b);} if(list.Children.Count==0)list.Children.Add(Label("尚无开发款式。请从胚衫库选择一款开始开发。",14)); }
 /// <summary>
 /// Matches on code equal to StyleNo, the same name and the same colors in the same order; yields a
 /// default JsonElement when nothing matches.
 /// </summary>
 static JsonElement RestoredStyle(IEnumerable<JsonElement> styles,SupplierImportStyle s,JsonElement expected)=>styles.FirstOrDefault(b=>S(P(b),"code")==s.StyleNo&&S(P(b),"name")==S(expected,"name")&&Colors(P(b)).SequenceEqual(Colors(expected)));
 async Task trash(JsonElement s){if(!await Confirm("移入回收站","款式及商品中心快照会保留，之后可从回收站恢复。"))return;await Api("styles/"+S(s,"id")+"/trash",null,HttpMethod.Post);await Reload();Render();}
 async Task restore(JsonElement s){await Api("styles/"+S(s,"id")+"/restore",null,HttpMethod.Post);await Reload();Render();}
 async Task confirm(){style=await Api("styles/"+S(style,"id")+"/confirm",new{});await Show("export");}
 async Task group(){var name=Field("分组名称","");await Form("新建商品分组",name,"创建分组",async()=>{await Api("production/groups",new{name=name.Text});Render();});}
 /// <summary>
 /// Generation and style id are checked before and after the download, so a package for a stale
 /// view is dropped; CreateNew fails rather than overwrite an existing file.
 /// </summary>
 async Task export(string? suppliedFolder=null){var folder=suppliedFolder??await PickFolder();if(folder is null||renderGeneration!=exportGeneration||S(style,"id")!=exportStyle)return;var bytes=await client.ProductionPackageAsync(exportStyle!,life.Token);Check();if(renderGeneration!=exportGeneration||S(style,"id")!=exportStyle)return;var path=Path.Combine(folder,"print-production-"+exportStyle+"-"+Guid.NewGuid().ToString("N")[..6]+".zip");await using(var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write)){await stream.WriteAsync(bytes,life.Token);Check();notice.Text="生产包已保存；原稿有效像素、300DPI输出及放大情况见 parameters.json。";}}
}
