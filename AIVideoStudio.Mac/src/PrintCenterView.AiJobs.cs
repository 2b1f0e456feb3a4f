/*
 * Handles the print center's AI job flow: submitting a quoted generation job, uploading reference
 * images, querying or re-sending a job whose submission was not confirmed, and opening image
 * previews. A submission is stored as a pending record before the request is sent. While that
 * record exists, new submissions are refused. A query clears it when the job reports failure, or
 * when it succeeds with a usable print. A usable result becomes the view's design. After each
 * await, the helpers re-check the view's session, render generation or dialog-open flags before
 * touching the UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using AIVideoStudio.Core.Services;
namespace AIVideoStudio.Mac;
internal sealed partial class PrintCenterView:UserControl {
 private sealed partial class cev{
  /// <summary>
  /// Refuses to submit while a pending record exists, while uploads are running, or when the quote
  /// is missing, is from an older brief, or lacks the fee consent.
  /// </summary>
  internal async Task SubmitAsync(){
   if(this.wku.ReadPending()is not null)
    throw new global::System.InvalidOperationException("请先查询上次原任务。");
   // `uploading` is a counter, not a flag, so several overlapping uploads all have to finish
   // before a submit is allowed.
   bool flag=this.uploading>0;
   if(flag)
    throw new global::System.InvalidOperationException("参考图仍在上传，请完成后重新获取报价。");
   if((this.quoteGeneration!=this.briefGeneration||this.quote.ValueKind!=JsonValueKind.Object)||this.consent.IsChecked!=true)
    throw new global::System.InvalidOperationException("请获取本次报价并勾选费用确认。");
   // The new GUID is both the job id inside the body and the pending record's id, so the job can
   // later be queried by this id.
   string text=Guid.NewGuid().ToString();
   // The price is cast straight to int, which truncates toward zero; for example, a price_cent of
   // 1299.0 gives 1299. The value 0.0 is passed to D as its fallback.
   br<string,string,string,string,int,string[],bs<string,string,string>> body=
    new br<string,string,string,string,int,string[],bs<string,string,string>>(
   	text,
   	this.prompt.Text,
   	this.name.Text,
   	PrintCenterView.S(this.quote,"model"),
   	(int)PrintCenterView.D(this.quote,"price_cent",0.0),
   	this.referenceIds.ToArray(),
   	new bs<string,string,string>(this.theme.Text,this.direction.Text,this.craft.Text)
   );
   string text2=JsonSerializer.Serialize<br<string,string,string,string,int,string[],bs<string,string,string>>>(body,(JsonSerializerOptions)null);
   PrintCenterView.PendingPrintJob pendingPrintJob=
    new PrintCenterView.PendingPrintJob(text,text2,"jobs",null,null);
   // The record is persisted before the request is sent. If the call fails or its outcome is
   // unknown, the job id and exact body are still on record for a later query or re-send.
   this.wku.Persist(pendingPrintJob);
   // The request body is parsed back from the stored JSON string, so what is sent is byte-for-byte
   // what was persisted.
   try{await this.wku.Api("jobs",JsonSerializer.Deserialize<JsonElement>(pendingPrintJob.Body,(JsonSerializerOptions)null),null);this.wku.notice.Text="任务已提交；请在已有任务中查询和选择候选。";}
   catch{this.wku.notice.Text="提交结果尚未确认。原任务号已保留，请只查询原任务。";
   	throw;
   }
  }

	internal async Task AddReferenceAsync(string suppliedPath=null)
	{
		// This check runs before any upload starts, so six is the cap on ids already held.
		if(this.referenceIds.Count>=6)
			throw new global::System.InvalidOperationException("参考图最多6张。");
		// The counter is raised before the file picker opens and lowered in finally, so
		// SubmitAsync is blocked for the whole pick-and-upload span, including cancellations and
		// errors.
		this.uploading++;
		try{
			string text=(suppliedPath ?? await this.wku.PickImage());
			if(text!=null && this.dialogOpen)
			{
				this.wkx();
				JsonElement jsonElement=await this.wku.client.UploadAsync(text,this.wku.life.Token);
				this.wku.Check();
				// The dialog may have closed while the upload was running. In that case the
				// uploaded id is dropped and no tile is added.
				if(this.dialogOpen){
					string id=PrintCenterView.S(jsonElement,"id");
					// A duplicate id is ignored, so uploading the same image twice does not add a
					// second tile.
					if(!this.referenceIds.Contains(id)){
					this.referenceIds.Add(id);
					this.wkx();StackPanel tile=PrintCenterView.Stack(new Control[]{this.wku.Photo(id,80.0)});
					// The remove action is only enabled while the dialog is open. It drops both
					// the id and its own tile.
					tile.Children.Add(this.wku.LocalAction("移除",()=>
					{
						this.referenceIds.Remove(id);
						this.tiles.Children.Remove(tile);
						this.wkx();
						return Task.CompletedTask;
					},() => this.dialogOpen));
					this.tiles.Children.Add(tile);}
				}
			}
		}
		finally{
			this.uploading--;
		}
	}
  }

	/// <summary>
	/// Holds state shared by the job list dialog and its per-job queries: the pending record to
	/// match against and whether the dialog is still open.
	/// </summary>
	private sealed class JobsScope
	{
		public PrintCenterView.PendingPrintJob pending;

		public PrintCenterView view;

		public bool dialogOpen;

		public Func<bool> canQuery;

		public Func<bool> canReconcile;

		internal bool IsPendingJob(JsonElement j)
		{
			return PrintCenterView.S(j,"id")==this.pending.Id;
		}

		internal bool IsOpen()
		{
			return this.dialogOpen;
		}

		internal bool IsOpenForAction()
		{
			return this.dialogOpen;
		}

		internal void Close()
		{
			this.dialogOpen=false;
		}
	}
	private sealed class JobQuery
	{
		public bool notFound;

		public string id;

		public TextBlock selected;

		public Button reconcile;

		public TextBlock status;

		public PrintCenterView.JobsScope scope;

		/// <summary>
		/// Re-sends the stored body only after a query returned 404 for this exact id, and only if
		/// the pending record still carries that id. Because the body holds the original GUID, the
		/// server sees the same job rather than a new one.
		/// </summary>
		internal async Task ReconcileAsync()
		{
			PrintCenterView.PendingPrintJob pendingPrintJob=this.scope.view.ReadPending();
			if(!this.notFound || pendingPrintJob ==null||pendingPrintJob.Id!=this.id)
				throw new InvalidOperationException("请先查询原任务状态。");
			await this.scope.view.Api("jobs",
				JsonSerializer.Deserialize<JsonElement>(pendingPrintJob.Body,(JsonSerializerOptions)null),null);
			if(this.scope.dialogOpen)
			{
				this.notFound=false;
				this.selected.Text="原提交已核对，请继续查询同一任务。";
			}
		}

		internal async Task QueryAsync()
		{
			JsonElement jsonElement;
			try
			{
				// The id is escaped because it becomes a path segment of the request URL.
				jsonElement=await this.scope.view
				.Api(
					"jobs/"+Uri.EscapeDataString(this.id)
					,null,null
					);
			}
			catch(CloudPrintRequestException ex)when(ex.StatusCode==404)
			{
				if(this.scope.dialogOpen)
				{
					this.notFound=true;
					this.reconcile.IsEnabled = this.scope.view.ReadPending()?.Id==this.id;
					this.selected.Text="后台尚未返回此任务。原记录保留；可显式核对同一原提交。";
				}
				return;
			}
			if(!this.scope.dialogOpen)
				return;
			this.notFound=false;
			this.reconcile.IsEnabled=false;
			string text=PrintCenterView.S(jsonElement,"status");
			this.status.Text=PrintCenterView.S(PrintCenterView.F(jsonElement,"request"),"name")+" · "+text;
			this.selected.Text=PrintCenterView.S(jsonElement,"error");
			// A failed job clears the pending record, so a new submission becomes possible.
			if(text=="failed")
				this.scope.view.ClearPending(this.id);
			if(text=="succeeded")
			{
				JsonElement jsonElement2=PrintCenterView.F(jsonElement,"result");
				// A success is accepted only if the result is an object with an id and P(result)
				// is an object with a file_id. Otherwise the exception leaves the pending record
				// in place, so the job can be queried again.
				if (jsonElement2.ValueKind!=JsonValueKind.Object
					||
					PrintCenterView.S(jsonElement2,"id").Length==0
					||
					(PrintCenterView.P(jsonElement2).ValueKind!=JsonValueKind.Object
					||
					PrintCenterView.S(PrintCenterView.P(jsonElement2),"file_id").Length==0))
					throw new InvalidOperationException("任务已完成但尚未返回可用印花，请稍后查询原任务。");
				this.scope.view.ClearPending(this.id);
				this.scope.view.design=jsonElement2;
				// The style is reset to default when a new design is selected, and then the face
				// is saved.
				this.scope.view.style=default(JsonElement);
				this.scope.view.SaveFace();
				this.selected.Text="已选择此印花候选；返回开发可继续调整。";
			}
		}
	}

	private sealed class ImageTap
	{
		public Image image;

		public PrintCenterView view;

		internal async void OnTapped(object a,TappedEventArgs e)
		{
			e.Handled=true;
			string text=this.image.Tag as string;
			if(text==null||text.Length==0)
				return;
			Window parent=(TopLevel.GetTopLevel(this.image) as Window)??this.view.owner;
			long generation=this.view.renderGeneration;
			bool Alive()
			{
				return
				!this.view.life.IsCancellationRequested&&
				(PrintCenterView.Session==this.view.session&&
				generation==this.view.renderGeneration)&&
				parent.IsVisible;
			}
			// Builds the gallery from every visible image under the window with a non-empty tag,
			// removing duplicates. For example, tags a, b, a, c become [a, b, c], and tapping b
			// opens at index 1.
			string[] array=
				parent.GetVisualDescendants().OfType<Image>()
				.Where(x=>x.IsEffectivelyVisible)
				.Select(x=>x.Tag as string).OfType<string>().Where(x=>x.Length>0).Distinct().ToArray();
			int num2=Array.IndexOf<string>(array,text);
			// The tapped image may not be in the list, for example when it is not effectively
			// visible. It is then shown alone.
			if(num2<0)
			{
				array=new string[]{text};
				num2=0;
			}
			ImagePreviewEntry[] array2=array.Select<string,ImagePreviewEntry>(this.ToEntry).ToArray();
			// When the owner is a MainWindow, that window's preview is used. Otherwise a modal
			// window is opened, but only if the view is still alive.
			if(this.view.owner is MainWindow mainWindow)
			{
				await mainWindow.ShowImagePreviewAsync(array2,num2,Alive,parent);
				return;
			}
			if(Alive())
				await new ImagePreviewWindow(parent,array2,num2,Alive).ShowDialog(parent);
		}

		/// <summary>
		/// Called through the indexed Select overload, so n is zero-based and the labels start at
		/// 1.
		/// </summary>
		internal ImagePreviewEntry ToEntry(string file,int n)
		{
			return new ImagePreviewEntry(
				"印花原图 "+(n+1).ToString(),
				ct=>this.view.PreviewOriginal(file,ct));
		}
	}

	private sealed class PreviewTrigger
	{
		public Control target;
		public PrintCenterView view;
		public Func<bool> active;
		public Func<IReadOnlyList<ImagePreviewEntry>>entries;
		internal async Task ShowAsync()
		{
			Window parent=(TopLevel.GetTopLevel(this.target) as Window)??this.view.owner;
			long generation=this.view.renderGeneration;
			// Besides the checks in ImageTap, this also requires the target to still be in a
			// visual tree and the optional active predicate to hold; a null predicate counts as
			// true.
			bool Alive()
			{
				return
				!this.view.life.IsCancellationRequested&&
				(PrintCenterView.Session==this.view.session&&
				generation==this.view.renderGeneration&&
				parent.IsVisible&&
				this.target.GetVisualRoot()!=null)&&
				(this.active?.Invoke()??true);
			}
			if (!Alive())return;
			if(!this.target.IsEffectivelyEnabled)
				return;
			try
			{
				IReadOnlyList<ImagePreviewEntry> array=
					this.entries();
				if(this.view.owner is MainWindow mainWindow)
				{
					await mainWindow.ShowImagePreviewAsync(
						array,0,Alive,parent);
					return;
				}
				if(Alive())
					await new ImagePreviewWindow(parent,array,0,Alive).ShowDialog(parent);
			}
			catch(OperationCanceledException){}
			catch(Exception ex)
			{
				if(Alive())
					this.view.notice.Text=ex.Message;
			}
		}
		internal async void OnTapped(object a,TappedEventArgs e)
		{
			e.Handled=true;
			await this.ShowAsync();
		}
		internal async void OnKeyDown(object a,KeyEventArgs e)
		{
			// Enter and Space open the preview from the keyboard, just like a tap.
			if(!e.Handled&&(e.Key==Key.Enter||e.Key==Key.Space))
			{
				e.Handled=true;
				await this.ShowAsync();
			}
		}
	}

 private sealed partial class cfu
 {
  public PrintCenterView view;
  public bool open;
  public CancellationTokenSource modal;
  public List<Task> work;
  public long revision;
  public long quoteRevision;
  public CheckBox consent;
  public long referenceRevision;
  public string analysisId;
  public CheckBox analysisConsent;
  public TextBlock analysis;
  public WrapPanel refs;
  public List<string> referenceIds;
  public bool analyzing;
  public bool uploading;
  public HashSet<string> selectedBrands;
  public TextBlock status;
  public JsonElement quote;
  public TextBlock price;
  public TextBox name;
  public TextBox prompt;
  public ComboBox mode;
  public ComboBox deform;
  public ComboBox strength;
  public TextBox theme;
  public TextBox direction;
  public TextBox craft;
  public EventHandler<SelectionChangedEventArgs> selectionChanged;
  public Func<IReadOnlyList<string>,Task> applyReferences;
  public Func<bool> canEdit;
  public Func<string,bw<string,string,string>> describe;
  /// <summary>
  /// The dialog counts as open only while its flag is set, its modal token is not cancelled, and
  /// its session matches the global one.
  /// </summary>
  internal bool IsOpen()
  {
   return
    this.open&&
    !this.modal.IsCancellationRequested&&
    this.view.session==PrintCenterView.Session;
  }
  internal async Task TrackAsync(Func<Task> action)
  {
   // The task is recorded in `work` before it is awaited, so it is on the list even while it is
   // still running.
   Task item=action();
   this.work.Add(item);
   await item;
  }
  internal Button ActionButton(string label,Func<Task>action)
  {
   return this.view.LocalAction(label,()=>this.TrackAsync(action),this.IsOpen);
  }
  /// <summary>
  /// Bumps the revision, sets quoteRevision to -1 and unchecks consent, which forces a fresh quote
  /// and a fresh confirmation.
  /// </summary>
  internal void InvalidateQuote()
  {
   long num=this.revision;
   this.revision=num+1L;
   this.quoteRevision=-1L;
   this.consent.IsChecked=new bool?(false);
  }
  /// <summary>
  /// Changing the references invalidates both the analysis and the quote.
  /// </summary>
  internal void InvalidateReferences()
  {
   long num=this.referenceRevision;
   this.referenceRevision=num+1L;
   this.analysisId="";
   this.analysisConsent.IsChecked=new bool?(false);
   this.analysis.Text="参考图已修改，请重新分析。";
   this.InvalidateQuote();
  }
  internal void OnOptionChanged(object a,SelectionChangedEventArgs b)
  {
   this.InvalidateQuote();
  }
  /// <summary>
  /// Rebuilds every tile from a snapshot of the ids, so a removal can change the list and re-render
  /// safely.
  /// </summary>
  internal void RenderReferences()
  {
   this.refs.Children.Clear();
   string[] array=this.referenceIds.ToArray();
   for(int i=0;i<array.Length;i++)
   {
    string id=array[i];
    Button item=this.ActionButton("移除",()=>
    {
    	// Removal does nothing while an analysis is running, which keeps the references stable
    	// during analysis.
    	bool flag=this.analyzing;
    	Task result;
    	if(flag)
    	{
    		result=Task.CompletedTask;
    	}
    	else
    	{
    		this.referenceIds.Remove(id);
    		this.InvalidateReferences();
    		this.RenderReferences();
    		result=Task.CompletedTask;
    	}
    	return result;
    });
    StackPanel item2=PrintCenterView.Stack(new Control[]
    {
     this.view.Photo(id,80.0),
     item
    });
    item2.Width=110.0;
    item2.Margin=new Thickness(4.0);
    this.refs.Children.Add(item2);
   }
  }
 }
}
