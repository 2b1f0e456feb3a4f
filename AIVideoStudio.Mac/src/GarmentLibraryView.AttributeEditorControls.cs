/*
 * Builds and runs the modal dialog for editing a garment's basic attributes: category, colors with
 * their source images, fit, length, features and summary. The editor records the view's garment
 * id, detail revision and catalog generation when it opens. Every click and fill step rechecks
 * them through Current, so a dialog that no longer matches the view stops acting. The constructor
 * lays out the form in the order its helper calls append to the shared fields panel. Show runs the
 * dialog, and on any exit Revoke cancels work, closes child windows and frees bitmaps before
 * pending workers are awaited.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using AIVideoStudio.Core.Services;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia.Layout;
using Controls = Avalonia.Controls;
using Avalonia;using Avalonia.Controls;using Avalonia.Input;using Avalonia.Layout;using Avalonia.Media;using System.Text.Json;using Avalonia.Controls.Primitives;using Avalonia.Interactivity;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using SkiaSharp;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Models;
using System.Net.Http;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window {
    private sealed partial class GarmentLibraryView {
    /// <summary>
    /// Wraps the given controls in a wrap panel and replaces each control's margin with 6 on the
    /// right and bottom, so items keep a gap when they flow onto new lines.
    /// </summary>
    internal static Controls.WrapPanel P(params Control[] c) { Controls.WrapPanel p = new(); foreach (Control x in c) { x.Margin = new(0, 0, 6, 6); p.Children.Add(x); } return p; }
    private sealed partial class AttributeEditor {
        /// <summary>
        /// Identity and staleness keys taken from the view when the editor opens; Current compares
        /// them with the view's live values.
        /// </summary>
        private readonly GarmentLibraryView view; private readonly string id; private readonly long version, catalog;
        private readonly CancellationTokenSource lifetime; private readonly Window window;
        private readonly List<Window> childWindows = []; private readonly List<Task> workers = [];
        /// <summary>
        /// Maps each image control to its bitmap; Revoke detaches the source before disposing the
        /// bitmap, then empties the map.
        /// </summary>
        private readonly Dictionary<Image, Bitmap> photos = [];
        private readonly JsonElement initialAttributes; private readonly JsonElement[] originals;
        private readonly GarmentSourceReview[] reviews; private readonly Dictionary<string, string> acknowledgedReviews = [];
        private readonly HashSet<string> selectedSources;
        private readonly List<ColorField> colors = [];
        private readonly Controls.StackPanel fields = new(){Spacing=16,MaxWidth=600,HorizontalAlignment=HorizontalAlignment.Stretch};
        private readonly Controls.StackPanel colorPanel=new(){Spacing=8},reportPanel=new(){Spacing=8};
        private readonly TextBlock notice=Text("",13,"#F0A894");
        private readonly ScrollViewer scroll; private readonly ContentControl center = new();
        private readonly WrapPanel footer = new() { ItemSpacing=8,LineSpacing=8 };
        private readonly Button save,cancel,recognize,apply;
        private readonly TextBox category,features,summary; private readonly ComboBox fit,length;
        /// <summary>
        /// True only while the dialog is open, its token is live, and the view is active. The view
        /// must also still show the same garment at the same detail revision and catalog
        /// generation, with an unarchived product. Any mismatch makes clicks do nothing and makes
        /// Guard throw.
        /// </summary>
        private JsonElement?draftReport; private bool Current=>!closed&&!lifetime.IsCancellationRequested&&view.Active&&view.garment==id&&view.detailRevision==version&&view.catalogGeneration==catalog&&!Archived(view.product);
        /// <summary>
        /// Turns a stale editor into an OperationCanceledException, so async steps abort instead of
        /// writing into a form that no longer matches the view.
        /// </summary>
        private void Guard(){ if(!Current) throw new OperationCanceledException(); }
        private bool closed,working,metadataSaved,attributesSaved; private int operations,nextColor;
        /// <summary>
        /// When set, Cancel runs this instead of closing the dialog.
        /// </summary>
        private Action? cancelPicker;
        private int sourcePage;
        public AttributeEditor(GarmentLibraryView view,string id,long version,long catalog) {
            this.view=view;this.id=id;this.version=version;this.catalog=catalog;
            // Linked to the view's lifetime, so ending the view also cancels this editor; Revoke
            // cancels only this editor's token.
            lifetime=CancellationTokenSource.CreateLinkedTokenSource(view.lifetime.Token);
            // Cloned JsonElements stay valid independently of the document the view holds.
            initialAttributes=view.basicAttributes.Clone();draftReport=view.basicAttributeReport?.Clone();
            // Preselects up to 26 non-duplicate originals, with size charts first (sort key 0
            // against 1) and then presentation order. For example, 30 eligible records with two
            // size charts select both charts plus the first 24 others.
            originals=view.records.Where(r=>OriginalSource(r)&&GarmentMaterialPresentation.IsProductMaterial(S(P(r),"asset_type"),S(P(r),"reference_role"))).Select(r=>r.Clone()).ToArray();selectedSources=originals.Where(r=>!view.DisplayDuplicate(r)).OrderBy(r=>view.SourceDisplayType(r)!="SIZE_CHART"?1:0).ThenBy(r=>GarmentMaterialPresentation.Order(view.SourceDisplayType(r))).Take(26).Select(Id).ToHashSet(StringComparer.Ordinal);
            // An explicit source_material_type wins; otherwise the four product display types
            // collapse to PRODUCT_SOURCE, WEAR_REFERENCE becomes WORN, and any other type passes
            // through unchanged.
            reviews=originals.Select(r=>new GarmentSourceReview(Id(r),S(P(r),"source_material_type") is {Length:>0}v?v:view.SourceDisplayType(r) switch{"PRODUCT_FRONT" or "PRODUCT_BACK" or "PRODUCT_UNKNOWN" or "PRODUCT_MULTI"=>"PRODUCT_SOURCE","WEAR_REFERENCE"=>"WORN",var x=>x},view.SourceView(r),view.SourceColors(Id(r)))).ToArray();
            // The dialog starts with an empty Border; the real grid is assigned as the
            // constructor's last step.
            window=view.owner.ModelDialog("商品基础属性",new Border(),720,760);  window.Name="GarmentAttributesDialog";window.MinWidth=380;
            notice.Name="GarmentAttributesNotice";
            TextBlock title=Text(S(view.product,"name"),14,"#F2F3F5");title.FontWeight=FontWeight.SemiBold;fields.Children.Add(title);
            fields.Children.Add(Text("结合商品图、上身图、尺寸表和细节资料识别。结果先核对，保存后才更新商品。",13,"#F2F3F5"));
            // Input and Choice append their labelled control to fields as a side effect, so the
            // order of these calls is the on-screen order.
            category=Input("GarmentAttributesCategory","品类",S(initialAttributes,"category"),80);
            fields.Children.Add(Text("颜色及对应图片",14,"#F2F3F5"));fields.Children.Add(colorPanel);FillColors(ArrayValue(initialAttributes,"colors"));
            // Caps the list at 16 colors, the same limit FillRecognized enforces after merging.
            fields.Children.Add(Button("GarmentAttributesAddColor","添加颜色",()=>{if(colors.Count>=16){notice.Text="颜色最多16个。";return;}
                AddColor("",[],default);
            }));
            fit=Choice("GarmentAttributesFit","宽松程度（尺码表自动判断，可修改）","fit",["未填写","待确认","紧身","修身","合体","宽松","廓形"]);length=Choice("GarmentAttributesLength","衣长 / 裤长（尺码表自动判断，可修改）","length",["未填写","待确认","短款","常规","中长","长款"]);
            features=Input("GarmentAttributesFeatures","关键特征",S(initialAttributes,"features"),1000,true);summary=Input("GarmentAttributesSummary","版型简述",S(initialAttributes,"summary"),1500,true);
            fields.Children.Add(SourceReviewPanel());
            // Recognize is disabled when there are no original sources. Apply starts hidden and
            // changes the form only when FillRecognized accepts the draft.
            recognize=Button("GarmentAttributesRecognize","综合识别资料",()=>Start(Recognize));recognize.IsEnabled=originals.Length!=0;apply=Button("GarmentAttributesApplyDraft","采用识别草稿",()=>{if(draftReport is {} report&&FillRecognized(report))notice.Text="已填入识别草稿，可以继续修改；点击保存才更新商品。";});apply.IsVisible=false;recognize.Classes.Add("primary");apply.Classes.Add("primary");
            Controls.WrapPanel actions=new(){ItemSpacing=8,LineSpacing=8};actions.Children.Add(recognize);actions.Children.Add(apply);fields.Children.Add(actions);
            fields.Children.Add(new Controls.Expander{Name="GarmentAttributesReportExpander",Header="资料类型、尺寸与识别依据",Content=reportPanel,HorizontalAlignment=HorizontalAlignment.Stretch});
            // A draft report carried over from the view is shown in the report panel at once but
            // is not copied into the inputs.
            if(draftReport is {} savedReport) ShowReport(savedReport);
            scroll=new(){Name="GarmentAttributesScroll",Content = fields,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Padding=new(0,0,12,0)}; center.Content = scroll;
            save=Button("GarmentAttributesSave","保存属性",()=>Start(Save));save.Classes.Add("primary");
            // allowBusy lets Cancel work while another operation is running.
            cancel=Button("GarmentAttributesCancel","取消",()=>{Action? current=cancelPicker;if(current is not null) current();else Close();},true);
            footer.Children.Add(cancel);footer.Children.Add(save);
            // Closing the window by any route runs Revoke; Close calls it first, and the closed
            // flag turns the second call into a no-op.
            Controls.Grid root=new(){RowDefinitions=new("*,Auto,Auto"),RowSpacing=12,Margin=new(24)};root.Children.Add(center);Grid.SetRow(notice,1);root.Children.Add(notice);Grid.SetRow(footer,2);root.Children.Add(footer);window.Content=root;window.Closed+=(_,_)=>Revoke();
        }
        /// <summary>
        /// A click runs the action only if the editor is current, not busy (unless allowed), and
        /// the button is enabled, visible and attached to a top level.
        /// </summary>
        private Button Button(string name,string label,Action action,bool allowBusy = false){Button b=new(){Name=name,Content=label};GarmentLibraryView.AttributeActionTokens(b);b.Click+=(_,_)=>{if(Current&&(allowBusy||!working)&&b.IsEffectivelyEnabled&&b.IsEffectivelyVisible&&TopLevel.GetTopLevel(b)!=null)action();};return b;}
        private TextBox Input(string name,string label,string value,int maximum,bool multiline=false){TextBox x=DraftInput(name,label,value,maximum,multiline);fields.Children.Add(Column(Text(label,13,"#F2F3F5"),x));return x;}
        private static TextBox DraftInput(string name,string label,string value,int maximum,bool multiline=false){
            TextBox x=new(){Name=name,Text=value,Watermark=label,MaxLength=maximum,AcceptsReturn=multiline,TextWrapping=TextWrapping.Wrap,FontSize=14,MinHeight=multiline?80:40,MinWidth=0,Padding=new(12,8),CornerRadius=new(8),HorizontalAlignment=HorizontalAlignment.Stretch};
            AutomationProperties.SetName(x,label);return x;
        }
        private ComboBox Choice(string name,string label,string key,string[] values){
            // IndexOf returns -1 for a stored value not in the list; Math.Max turns that into
            // index 0, the first option.
            ComboBox c=DraftChoice(name,label,values,Math.Max(0,Array.IndexOf(values,S(initialAttributes,key))));
            fields.Children.Add(Column(Text(label,13,"#F2F3F5"),c));return c;
        }
        private static ComboBox DraftChoice(string name,string label,string[] values,int selected){
            ComboBox c=new(){Name=name,ItemsSource=values,SelectedIndex=selected,MinWidth=0,MinHeight=40,FontSize=14,Padding=new(12,8),CornerRadius=new(8),HorizontalAlignment=HorizontalAlignment.Stretch};
            AutomationProperties.SetName(c,label);return c;
        }

        /// <summary>
        /// Workers are awaited before the token source is disposed, so running tasks can still
        /// observe cancellation; the finally block runs even when Guard throws before the dialog
        /// opens.
        /// </summary>
        public async Task Show(){try{Guard();view.dialogs.Add(window);await window.ShowDialog(view.owner);}finally{Revoke();view.dialogs.Remove(window);await Task.WhenAll(workers.ToArray());lifetime.Dispose();}}
        public void Close() {Revoke();window.Close();}
        /// <summary>
        /// Iterates a copy of the child window list, so it may change while windows close. Image
        /// sources are cleared before their bitmaps are disposed, and every input and action button
        /// is disabled.
        /// </summary>
        private void Revoke(){if(closed)return;closed=true;lifetime.Cancel();foreach(var child in childWindows.ToArray())child.Close();foreach(var(control,bitmap)in photos){control.Source=null;bitmap?.Dispose();}photos.Clear();fields.IsEnabled=false;save.IsEnabled=false;recognize.IsEnabled=false;apply.IsEnabled=false;}
        /// <summary>
        /// Applies confirmed color/category details from an AI draft without writing the profile.
        /// </summary>
        private bool FillRecognized(JsonElement report){
            // A stale editor throws here before any field is touched.
            Guard();
            JsonElement found=AttributeValue(report,"attributes");if(found.ValueKind!=JsonValueKind.Object)return false;
            (string Label,string[] Sources)[]remote=[.. colors.Select(c=>(c.Name.Text??"",Sources:c.Sources.Where(s=>!originals.Any(r=>Id(r)==s)).ToArray())).Where(c=>c.Sources.Length!=0)];
            List<(string Label,HashSet<string>Sources)>recognized=[.. ArrayValue(found,"colors").Select(c=>(S(c,"name"),StringArray(c,"source_ids").ToHashSet(StringComparer.Ordinal)))];
            // Merges these into the draft colors by exact label. For example, draft red [a] with
            // kept red [x] and blue [y] yields red {a, x} and blue {y}.
            foreach(var old in remote){int index=recognized.FindIndex(c=>c.Label==old.Label);if(index>=0)recognized[index].Sources.UnionWith(old.Sources);else recognized.Add((old.Label,old.Sources.ToHashSet(StringComparer.Ordinal)));}
            // More than 16 merged colors returns before any input changes, so the form keeps its
            // previous values.
            if(recognized.Count>16){notice.Text="识别颜色与历史关联合并后超过16个，已保留原草稿；请先核对合并颜色后再采用识别草稿。";return false;}
            category.Text=S(found,"category");FillColors(recognized.Select(c=>JsonSerializer.SerializeToElement(new{name=c.Label,source_ids=c.Sources.ToArray()})));
            // An empty fit or length falls back to the first option of its list; the other fields
            // take the draft text as given.
            fit.SelectedItem=S(found,"fit") is{Length:>0}f?f:"未填写";length.SelectedItem=S(found,"length") is{Length:>0}l?l:"未填写";features.Text=S(found,"features");summary.Text=S(found,"summary");return true;
        }
    }
}
}
