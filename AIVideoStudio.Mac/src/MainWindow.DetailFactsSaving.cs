/*
 * Turns the facts editor's input controls into a new facts record, saves it, and lets the user
 * reorder main images for each size. SaveAsync reads the fields, size rows, image roles, sale
 * sizes, attributes, colors and orders, and tags each entered value as confirmed with USER
 * evidence. It drops the conflicts these edits settle, saves through the view, then re-renders.
 * RenderOrder rebuilds one size's list with up and down buttons. MoveOrder and ResetOrder change
 * the shared orders dictionary and redraw, doing nothing while a view operation runs or when the
 * editor is no longer current.
 */
using Avalonia.Controls;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow:Window{
 private sealed partial class DetailProductionView{
  internal sealed partial class FactsEditor{
   internal async Task SaveAsync(){
    var updatedFields=facts.Fields.ToDictionary(x=>x.Key,x=>x.Value);
    var changed=new HashSet<string>();
    foreach(var field in fields){
     string text=field.Value.Text?.Trim()??"";
     // Blank input for a field that was never saved is skipped, but a blank for a saved field is
     // still written as an empty confirmed value.
     if(text.Length==0&&!facts.Fields.ContainsKey(field.Key))continue;
     // If the text equals the saved value, the saved entry keeps its evidence and gains a USER
     // entry; otherwise a fresh value replaces it.
     updatedFields[field.Key]=facts.Fields.TryGetValue(field.Key,out var saved)&&text==saved.Value
      ?saved with{UserConfirmed=true,Evidence=saved.Evidence.Append(new DetailProductionEvidence("USER","用户确认")).Distinct().ToArray()}
      :new DetailProductionValue(text,[new DetailProductionEvidence("USER","用户确认")],true);
     // Keys gathered here later remove conflicts on the same field.
     changed.Add(field.Key);
    }
    // Rows with no size name are dropped, and empty cells within a row are dropped too, so a row
    // can hold fewer keys than there are columns.
    var sizeTable=sizeRows.Where(x=>!string.IsNullOrWhiteSpace(x.Item1.Text)).Select(x=>new DetailProductionSizeRow(
     new DetailProductionValue(x.Item1.Text!.Trim(),[new DetailProductionEvidence("USER","用户确认尺码")],true),
     x.Item2.Where(v=>!string.IsNullOrWhiteSpace(v.Value.Text)).ToDictionary(v=>v.Key,v=>new DetailProductionValue(v.Value.Text!.Trim(),[new DetailProductionEvidence("USER","用户确认尺寸")],true)))).ToArray();
    var updatedRoles=row.Input.Images.Select((image,index)=>{
     var saved=facts.ImageRoles.FirstOrDefault(x=>x.ImageId==image.ImageId);
     // The roleInputs lookup needs an entry for every image id or it throws.
     string role=roles[roleInputs[image.ImageId].SelectedIndex];
     // The order comes from ResolveEditorOrder, with the 1-based list position as fallback, and
     // existing non-blank evidence text is kept.
     return new DetailProductionImageRole(image.ImageId,role,DetailProductionImageRole.ResolveEditorOrder(saved,index+1),saved?.ColorName,string.IsNullOrWhiteSpace(saved?.Evidence)?"用户确认图片用途":saved.Evidence,true);
    }).ToArray();
    row.Facts=facts with{
     Fields=updatedFields,
     SizeTable=sizeTable,
     ImageRoles=updatedRoles,
     Missing=[],
     CoveredDocuments=row.Input.Documents.Select(x=>x.FileId).ToArray(),
     CoveredImages=row.Input.Images.Select(x=>x.ImageId).ToArray(),
     SaleSizes=(saleSizes.Text??"").Split(['、',',','，',';','；','\n'],StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Distinct(StringComparer.Ordinal).Select(value=>new DetailProductionValue(value,[new DetailProductionEvidence("USER","用户确认销售尺码")],true)).ToArray(),
     Attributes=attributeInputs.Where(x=>!string.IsNullOrWhiteSpace(x.Item1.Text)&&!string.IsNullOrWhiteSpace(x.Item2.Text)).GroupBy(x=>x.Item1.Text!.Trim(),StringComparer.Ordinal)
      .Select(group=>new DetailProductionAttribute(group.Key,new DetailProductionValue(group.Last().Item2.Text!.Trim(),[new DetailProductionEvidence("USER","用户确认商品属性")],true))).ToArray(),
     Colors=colorInputs.Where(x=>!string.IsNullOrWhiteSpace(x.Item1.Text)&&x.Item2.SelectedIndex>=0&&x.Item2.SelectedIndex<imageList.Length)
      .Select(x=>new DetailProductionColor(new DetailProductionValue(x.Item1.Text!.Trim(),[new DetailProductionEvidence("USER","用户确认颜色")],true),imageList[x.Item2.SelectedIndex].ImageId,x.Item3.IsChecked==true)).ToArray(),
     MainImageOrders=orders.Select(x=>new DetailProductionMainImageOrder(x.Key,x.Value,!x.Value.SequenceEqual(automaticOrders[x.Key],StringComparer.OrdinalIgnoreCase))).ToArray(),
     Conflicts=facts.Conflicts.Where(x=>!changed.Contains(x.Field)&&!x.Field.StartsWith("size_table",StringComparison.Ordinal)&&!updatedRoles.Any(r=>r.UserConfirmed&&x.Field=="image:"+r.ImageId)).ToArray()
    };
    await view.SaveFacts(row,CancellationToken.None);
    row.Message="修改已保存，本机排版与主图将使用这些资料。";
    view.Render();
   }
   internal void OpenImage(DetailProductionImage image){
    if(!IsCurrent())return;
    // Page images open by their analysis path and other images by their source path, with the
    // whole list passed for browsing.
    view.owner.OpenImagePreview(image.PageNumber.HasValue?image.AnalysisPath:image.SourcePath,row.Input.Images.Select(x=>x.PageNumber.HasValue?x.AnalysisPath:x.SourcePath).ToArray(),null,IsCurrent);
   }
   internal void RenderOrder(MainImageSize size,StackPanel list){
    list.Children.Clear();
    var files=orders[size.Key];
    for(int i=0;i<files.Count;i++){
     // Copies i so that each click handler captures its own row.
     int index=i;
     var line=new Grid{ColumnDefinitions=new ColumnDefinitions("*,Auto,Auto"),ColumnSpacing=6};
     line.Children.Add(MainWindow.Text($"{i+1}. {Path.GetFileName(files[i])}",12,"#F2F3F5"));
     // The first row cannot move up and the last row cannot move down, so MoveOrder always has a
     // neighbour to swap with.
     var up=new Button{Name="DetailOrderUp-"+size.Key.Replace(':','_')+"-"+i,Content="↑",IsEnabled=i>0};
     var down=new Button{Name="DetailOrderDown-"+size.Key.Replace(':','_')+"-"+i,Content="↓",IsEnabled=i<files.Count-1};
     up.Click+=(_,_)=>MoveOrder(size,list,files,index,-1);
     down.Click+=(_,_)=>MoveOrder(size,list,files,index,1);
     Grid.SetColumn(up,1);line.Children.Add(up);
     Grid.SetColumn(down,2);line.Children.Add(down);
     list.Children.Add(line);
    }
   }
   internal void ResetOrder(MainImageSize size,StackPanel list){
    if(!IsCurrent()||view.operation!=null)return;
    // ToList copies the automatic order so that later swaps leave it unchanged.
    orders[size.Key]=automaticOrders[size.Key].ToList();
    RenderOrder(size,list);
   }
   void MoveOrder(MainImageSize size,StackPanel list,List<string> files,int index,int delta){
    if(!IsCurrent()||view.operation!=null)return;
    (files[index],files[index+delta])=(files[index+delta],files[index]);
    RenderOrder(size,list);
   }
  }
 }
}
