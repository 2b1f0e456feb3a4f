/*
 * Builds the blank panels of the print center: a detail view for the selected blank and a
 * filterable card grid, plus a reset for starting a new development. Both views clear their
 * container and rebuild it from the in-memory blank data each time they are called. Archive and
 * delete actions call the API, then reload the data and re-render.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using AIVideoStudio.Core.Services;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Controls.ApplicationLifetimes;
using SkiaSharp;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Threading;

namespace AIVideoStudio.Mac;

sealed partial class PrintCenterView : UserControl
{
    private sealed partial record EditSnapshot;

    private void ShowBlankDetails(StackPanel details)
    {
        details.Children.Clear();
        // With no selected blank, only this prompt is shown and no action buttons are added.
        if(blank.ValueKind!=JsonValueKind.Object){details.Children.Add(Label("先新增或导入胚衫，保存底图和印花区域标定。",14));return;}
        var profile=P(blank);
        details.Children.Add(Label(S(profile,"name"),20));
        details.Children.Add(Photo(FirstFile(blank),240));
        foreach(var key in new[]{"code","fabric","weight","sizes","supplier"})
            if(!string.IsNullOrWhiteSpace(S(profile,key)))details.Children.Add(Label((key switch{"code"=>"款号：","fabric"=>"面料：","weight"=>"克重：","sizes"=>"尺码：",_=>"供应商："})+S(profile,key),14));
        details.Children.Add(Label("颜色："+string.Join("、",ColorOptions(profile).Select(x=>x.Color)),14));
        details.Children.Add(Action("编辑资料 / 印花区域标定",()=>EditBlank(blank),canManage));
        details.Children.Add(Action(S(blank,"status")=="active"?"归档胚衫":"恢复胚衫",async()=>
        {
            // The PUT body is a copy of the profile plus the current revision (0 if absent).
            // archived is the inverse of the current state: an active blank is sent as true, any
            // other status as false.
            var body=JsonNode.Parse(P(blank).GetRawText())!.AsObject();
            body["revision"]=D(blank,"revision",0);
            body["archived"]=S(blank,"status")=="active";
            // The server response replaces blank, so later actions use the new revision and
            // status.
            blank=await Api($"blanks/{S(blank,"id")}",body,HttpMethod.Put);
            await Reload();
            Render();
        },canManage));
        details.Children.Add(Action("删除胚衫",async()=>
        {
            if(!await Confirm("删除胚衫","仅未被开发款引用的胚衫可删除。已引用的胚衫请使用归档。"))return;
            await Api($"blanks/{S(blank,"id")}",null,HttpMethod.Delete);
            // Clearing blank makes the rebuilt detail panel show the empty prompt.
            blank=default;
            await Reload();
            Render();
        },canManage));
    }

    private void ShowBlankList(WrapPanel list,TextBox search,CheckBox archived,ComboBox category)
    {
        list.Children.Clear();
        var q=search.Text?.Trim()??"";
        // Category index 0 means no filter; index 2, for example, keeps only blanks whose
        // target_scope is "LOWER".
        var scopes=new[]{"","UPPER","LOWER","FULL_BODY","SET"};
        // The search matches anywhere in the profile's raw JSON text, ignoring case. Archived
        // blanks appear only when the checkbox is ticked.
        foreach(var b in blanks.Where(b=>(archived.IsChecked==true||S(b,"status")=="active")&&(category.SelectedIndex<=0||S(P(b),"target_scope")==scopes[category.SelectedIndex])&&(q.Length==0||P(b).GetRawText().Contains(q,StringComparison.OrdinalIgnoreCase))))
        {
            var pick=Action("选择胚衫",()=>SelectBlank(b),true);
            var card=Card(Stack(new Control[]{Photo(FirstFile(b),160),Label(S(P(b),"name"),16),Label(S(P(b),"code")+" · "+string.Join(" / ",ColorOptions(P(b)).Select(x=>x.Color)),14),pick}));
            card.Width=205;
            card.Margin=new Thickness(0,0,12,12);
            // The currently selected blank is highlighted by matching ids.
            if(S(b,"id")==S(blank,"id"))card.BorderBrush=Brush.Parse("#B19CF4");
            list.Children.Add(card);
        }
        if(list.Children.Count==0)list.Children.Add(Label("暂无符合条件的胚衫。",14));
    }

    private Task NewDevelop()
    {
        // Clears the previous development's state before switching views, so the develop page
        // opens empty.
        design=style=default;
        faces.Clear();
        colors.Clear();
        styleName=styleCode="";
        return Show("develop");
    }
}
