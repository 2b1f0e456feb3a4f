/*
 * Runs the print tab's asynchronous UI flows. One flow exports a style to the catalog and swaps
 * the footer buttons. Another creates a group and selects it. A layout holder switches two panes
 * between a side-by-side grid and tabs at 800 pixels wide. A brand manager lists brands and opens
 * an add/edit form that saves with PUT or POST. The manager's `open` flag and `modal` token gate
 * every button. Each edit has a linked `editLife` token and its own `editWork` list, which are
 * cancelled and drained after the form closes and before the list reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using AIVideoStudio.Core.Services;
namespace AIVideoStudio.Mac;

/// <summary>印花 tab：≥800px 左右双栏，&lt;800px 嵌套 TabControl。</summary>
internal sealed partial class PrintCenterView : UserControl
{
    private sealed partial class cdj
    {
        internal partial struct cdl : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            /// <summary>
            /// Resumable body of the catalog export. State 0 means it is resuming after the export
            /// request; any other value starts from the top. Success replaces the notice text and
            /// the footer, and any failure faults the returned task.
            /// </summary>
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int num = this.wce;
                PrintCenterView.cdj cdj = this.wcg;
                try
                {
                    TaskAwaiter<System.Text.Json.JsonElement> awaiter;
                    if (num != 0)
                    {
                        // Gives null when nothing is selected, when the selection is not a
                        // ComboBoxItem, or when its Tag is not a string, so groups must carry
                        // string tags to be exported.
                        string groupId = (cdj.groups.SelectedItem as ComboBoxItem)?.Tag as string;
                        // The request body pairs the name box text with the group id, and an empty
                        // id is sent as null rather than "".
                        awaiter = cdj.wbx.waw.Api("styles/" + PrintCenterView.S(cdj.wbx.waw.style, "id") + "/catalog-export", new ck<string, string>(cdj.wbx.name.Text, string.IsNullOrEmpty(groupId) ? null : groupId), null).GetAwaiter();
                        // If the request has not finished, the method records state 0, keeps the
                        // awaiter and returns; the builder calls MoveNext again when the request
                        // completes.
                        if (!awaiter.IsCompleted)
                        {
                            num = 0;
                            this.wce = 0;
                            this.wch = awaiter;
                            this.wcf.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        // Resume path: the stored awaiter is taken and the field is reset so the
                        // finished task is not held. State -1 marks the method as running.
                        awaiter = this.wch;
                        this.wch = default(TaskAwaiter<System.Text.Json.JsonElement>);
                        num = -1;
                        this.wce = -1;
                    }
                    // GetResult rethrows a failed request, which jumps to the catch, so the notice
                    // and footer keep their old content.
                    System.Text.Json.JsonElement jsonElement = awaiter.GetResult();
                    cdj.wbx.waw.notice.Text = "已存入商品中心：" + PrintCenterView.S(jsonElement, "name");
                    ((Panel)cdj.wbx.waw.footer).Children.Clear();
                    cdj.wbx.waw.Footer(new Control[]
                    {
                        cdj.wbx.waw.Action("打开商品中心", cdj.wbx.wax ?? (cdj.wbx.wax = () =>
                        {
                            // Opening the catalog is synchronous, so a completed task is returned
                            // to fit the Func<Task> shape.
                            cdj.wbx.waw.openCatalog();
                            return Task.CompletedTask;
                        }), true),
                        cdj.wbx.waw.Action("返回开发款式", cdj.wbx.way ?? (cdj.wbx.way = cdj.wbx.wbf), true)
                    });
                }
                catch (Exception ex)
                {
                    // State -2 marks the method as finished, and the exception is stored on the
                    // task the caller awaits.
                    this.wce = -2;
                    this.wcf.SetException(ex);
                    return;
                }
                this.wce = -2;
                this.wcf.SetResult();
            }

            /// <summary>
            /// Forwards to the builder so that a boxed copy of this struct is the one resumed after
            /// an await.
            /// </summary>
            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                this.wcf.SetStateMachine(stateMachine);
            }
        }
    }

    /// <summary>
    /// Holds the group-name box and a link back to the owning cdj, whose `groups` combo box
    /// receives the created group.
    /// </summary>
    private sealed class cdm
    {
        public TextBox @field;
        public PrintCenterView.cdj wci;

        /// <summary>
        /// Starts cdn with state -1. The body runs synchronously until its first incomplete await,
        /// and the returned task completes when the body ends.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(cdn))]
        internal System.Threading.Tasks.Task wcj()
        {
            cdn a = default;a.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();a.owner = this;a.state = -1;a.builder.Start<cdn>(ref a);return a.builder.Task;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        internal struct cdn : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int state;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder builder;
            public PrintCenterView.cdm owner;
            private TaskAwaiter<System.Text.Json.JsonElement> awaiter;

            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int num = this.state;
                PrintCenterView.cdm cdm = this.owner;
                try
                {
                    TaskAwaiter<System.Text.Json.JsonElement> awaiter;
                    if (num != 0)
                    {
                        // Builds a fresh CloudGarmentClient on the shared HttpClient for each
                        // request. A null name is sent as an empty string, and the request uses
                        // the life token as its cancellation token.
                        awaiter = new CloudGarmentClient(AIVideoStudio.App.Services.HttpClient, PrintCenterView.Endpoint, PrintCenterView.Token, (string)null, (Action<string>)null).CreateGroupAsync(cdm.@field.Text ?? "", cdm.wci.wbx.waw.life.Token).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            num = 0;
                            this.state = 0;
                            this.awaiter = awaiter;
                            this.builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = this.awaiter;
                        this.awaiter = default(TaskAwaiter<System.Text.Json.JsonElement>);
                        num = -1;
                        this.state = -1;
                    }
                    System.Text.Json.JsonElement jsonElement = awaiter.GetResult();
                    cdm.wci.wbx.waw.Check();
                    // The Tag holds the new group id as a string, which is the form the catalog
                    // export reads back with `as string`.
                    var comboBoxItem = new ComboBoxItem
                    {
                        Content = PrintCenterView.S(jsonElement, "name"),
                        Tag = PrintCenterView.S(jsonElement, "group_id")
                    };
                    cdm.wci.groups.Items.Add(comboBoxItem);
                    // Selecting the new item makes the next catalog export use this group.
                    cdm.wci.groups.SelectedItem = comboBoxItem;
                }
                catch (Exception ex)
                {
                    this.state = -2;
                    this.builder.SetException(ex);
                    return;
                }
                this.state = -2;
                this.builder.SetResult();
            }

            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                this.builder.SetStateMachine(stateMachine);
            }
        }
    }

    /// <summary>
    /// Places two panes, `a` and `b`, either side by side in `grid` or as two tabs, depending on
    /// the width reported by SizeChanged.
    /// </summary>
    private sealed class cdo
    {
        /// <summary>
        /// Null until the first layout, so the first call to wco always builds a layout, because
        /// null equals neither true nor false.
        /// </summary>
        public bool? compact;
        public ContentControl host;
        public Grid grid;
        public string firstTitle;
        public ScrollViewer a;
        public string secondTitle;
        public Control b;

        /// <summary>
        /// Widths under 800 give tabs, and 800 or more give the grid. For example, 799.5 gives tabs
        /// and 800.0 gives the grid. A width in the same mode as the current one returns at once,
        /// so resizing within a mode does not rebuild anything.
        /// </summary>
        internal void wco(double width)
        {
            bool flag = width < 800.0;
            if (this.compact == flag)
            {
                return;
            }
            this.compact = new bool?(flag);
            // Each tab's content is cleared first, because an Avalonia control can have only one
            // parent at a time. Without this, adding `a` or `b` to the grid would fail while a tab
            // still holds them.
            if (this.host.Content is TabControl tabControl)
            {
                foreach (TabItem tabItem in tabControl.Items.OfType<TabItem>())
                {
                    tabItem.Content = null;
                }
            }
            // The host and grid are emptied so that both panes are detached before either layout
            // adopts them.
            this.host.Content = null;
            this.grid.Children.Clear();
            if (flag)
            {
                this.host.Content = new TabControl
                {
                    Items =
                        {
                            new TabItem
                            {
                                Header = this.firstTitle,
                                Content = this.a
                            },
                            new TabItem
                            {
                                Header = this.secondTitle,
                                Content = this.b
                            }
                        }
                };
                return;
            }
            // Column 0 takes the scrolling pane and column 1 takes the second pane in the wide
            // layout.
            Grid.SetColumn(this.a, 0);
            Grid.SetColumn(this.b, 1);
            this.grid.Children.Add(this.a);
            this.grid.Children.Add(this.b);
            this.host.Content = this.grid;
        }

        /// <summary>
        /// Size-change handler that passes only the new width on to wco.
        /// </summary>
        internal void wcp(object c, SizeChangedEventArgs e)
        {
            this.wco(e.NewSize.Width);
        }
    }

    /// <summary>
    /// Shared state of the brand manager. `open` and `modal` are checked or cancelled by every
    /// action, `work` collects the tasks that its buttons start, and `list` is rebuilt on every
    /// reload.
    /// </summary>
    private sealed class cdr
    {
        public PrintCenterView wcs;
        public List<Task> work;
        public bool open;
        public CancellationTokenSource modal;
        public StackPanel list;
        public Func<bool> wct;
        public Func<bool> wcu;

        /// <summary>
        /// Runs the action and records the task it returns in `work`. An exception thrown before
        /// the action returns a task propagates to the caller and nothing is recorded.
        /// </summary>
        internal Task wcv(Func<Task> action)
        {
            Task task = action();
            this.work.Add(task);
            return task;
        }

        /// <summary>
        /// Every button made here is enabled only while the manager is open, and a null `owns`
        /// counts as true.
        /// </summary>
        internal Button wcw(string label, Func<Task> action, Func<bool> owns = null)
        {
            return this.wcs.LocalAction(label, () => this.wcv(action), () => this.open && (owns?.Invoke() ?? true));
        }

        /// <summary>
        /// Opens the add/edit form for a brand item. wdb passes a default JsonElement, and whether
        /// the form edits or adds follows from the id read from the item being empty or not.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(cds))]
        internal System.Threading.Tasks.Task wcx(System.Text.Json.JsonElement item)
        {
            cds a = default;a.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();a.owner = this;a.item = item;a.state = -1;a.builder.Start<cds>(ref a);return a.builder.Task;
        }

        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(cdt))]
        internal System.Threading.Tasks.Task wcy()
        {
            cdt a = default;a.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();a.owner = this;a.state = -1;a.builder.Start<cdt>(ref a);return a.builder.Task;
        }

        /// <summary>
        /// Same check as wda and wdc: the manager is open and the view allows development.
        /// </summary>
        internal bool wcz()
        {
            return this.open && this.wcs.canDevelop;
        }

        internal bool wda()
        {
            return this.open && this.wcs.canDevelop;
        }

        internal Task wdb()
        {
            return this.wcx(default(System.Text.Json.JsonElement));
        }

        internal bool wdc()
        {
            return this.open && this.wcs.canDevelop;
        }

        /// <summary>
        /// `open` is cleared before the token is cancelled, so button predicates and the reload
        /// check already see a closed manager. Cancelling `modal` also cancels each edit's linked
        /// `editLife`.
        /// </summary>
        internal void wdd()
        {
            this.open = false;this.modal.Cancel();
        }


        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        internal struct cds : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int state;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder builder;
            public PrintCenterView.cdr owner;
            public System.Text.Json.JsonElement item;
            private PrintCenterView.cdv edit;
            private object pendingError;
            private int exitKind;
            private System.Runtime.CompilerServices.TaskAwaiter awaiter;

            /// <summary>
            /// States: -1 starts the method, 0 waits on the form, 1 waits on draining the edit's
            /// work, and 2 waits on reloading the list. The form error is held in `pendingError`
            /// until the cleanup after the form has run.
            /// </summary>
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                Button upload = default;
                int num = this.state;
                PrintCenterView.cdr cdr = this.owner;
                try
                {
                    // Seen as unsigned, -1 becomes 4294967295, which is greater than 2, so only a
                    // fresh start builds the edit state. States 0 to 2 skip straight to their
                    // resume point.
                    if ((uint)num > 2u)
                    {
                        this.edit = new PrintCenterView.cdv();
                        this.edit.wds = cdr;
                        // Linked to the manager's token, so closing the manager also ends this
                        // edit.
                        this.edit.editLife = CancellationTokenSource.CreateLinkedTokenSource(cdr.modal.Token);
                    }
                    try
                    {
                        TaskAwaiter awaiter = default;
                        if ((uint)num > 2u)
                        {
                            this.edit.editWork = new List<Task>();
                            this.edit.id = PrintCenterView.S(this.item, "id");
                            this.edit.logo = PrintCenterView.S(this.item, "logo_file_id");
                            this.edit.name = PrintCenterView.Field("品牌名称", PrintCenterView.S(this.item, "name"));
                            ((StyledElement)this.edit.name).Name = "PrintBrandName";
                            this.edit.text = PrintCenterView.Field("品牌文字（可选）", PrintCenterView.S(this.item, "brand_text"));
                            this.edit.style = PrintCenterView.Select(new string[] { "贴合版式", "沿花型", "手绘做旧", "解构重组" });
                            // An unknown or missing style gives IndexOf -1, which Math.Max turns
                            // into index 0. These labels and DeformationStyles are matched by
                            // position, and the save step maps the selected index back through
                            // that array.
                            this.edit.style.SelectedIndex = Math.Max(0, Array.IndexOf<string>(PrintCenterView.DeformationStyles, PrintCenterView.S(this.item, "deformation_style")));
                            this.edit.strength = PrintCenterView.Select(new string[] { "轻融合", "中融合", "深融合" });
                            // Same rule as the style box: an unknown strength selects the first
                            // entry, and the labels must stay aligned with DeformationStrengths.
                            this.edit.strength.SelectedIndex = Math.Max(0, Array.IndexOf<string>(PrintCenterView.DeformationStrengths, PrintCenterView.S(this.item, "deformation_strength")));
                            this.edit.preferred = new CheckBox
                            {
                                Name = "PrintBrandDefault",
                                Content = "设为默认品牌",
                                IsChecked = new bool?(PrintCenterView.Yes(this.item, "is_default"))
                            };
                            // With no logo id, a text label is shown in place of the 80-pixel
                            // photo.
                            this.edit.preview = new ContentControl
                            {
                                Content = ((this.edit.logo.Length <= 0) ? PrintCenterView.Label("未上传 Logo", 14.0) : cdr.wcs.Photo(this.edit.logo, 80.0))
                            };
                            this.edit.editing = true;
                            this.edit.uploading = false;
                            // The upload button is gated by wdw, and its click runs through wcv,
                            // so the task is recorded in both `work` and `editWork`.
                            upload = cdr.wcw("上传透明 Logo", new Func<Task>(this.edit.wdv), new Func<bool>(this.edit.wdw));
                            ((StyledElement)upload).Name = "PrintBrandLogoUpload";
                            // Sets the starting enabled state of the upload button.
                            upload.IsEnabled = cdr.wcs.canDevelop;
                            // Both the upload button and the preview accept image files, which go
                            // to wdy. The wdz gate refuses new files while an upload is running.
                            // Both delegates are cached so the two controls share one instance of
                            // each.
                            foreach (Control control in new Control[] { upload, this.edit.preview })
                            {
                                cdr.wcs.FileInput(control, FileInputKind.Image, this.edit.wdt ?? (this.edit.wdt = new Func<IReadOnlyList<string>, Task>(this.edit.wdy)), this.edit.wdu ?? (this.edit.wdu = new Func<bool>(this.edit.wdz)), null, true);
                            }
                            // Clears any form error left from an earlier run before the form is
                            // shown.
                            this.pendingError = null;
                            this.exitKind = 0;
                        }
                        // States 1 and 2 resume after the form has already closed, so the form and
                        // its cleanup are skipped.
                        if (num != 1 && num != 2)
                        {
                            try
                            {
                                if (num != 0)
                                {
                                    // The title depends on whether the edit has an id. The save
                                    // button runs wea and closing the form runs web.
                                    awaiter = cdr.wcs.Form((this.edit.id.Length > 0) ? "编辑品牌" : "添加品牌", PrintCenterView.Stack(new Control[]
                                    {
                                        this.edit.name,
                                        this.edit.text,
                                        this.edit.preview,
                                        upload,
                                        this.edit.style,
                                        this.edit.strength,
                                        this.edit.preferred
                                    }), "保存品牌", new Func<Task>(this.edit.wea), new Action(this.edit.web), false, false).GetAwaiter();
                                    if (!awaiter.IsCompleted)
                                    {
                                        num = 0;
                                        this.state = 0;
                                        this.awaiter = awaiter;
                                        this.builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                        return;
                                    }
                                }
                                else
                                {
                                    awaiter = this.awaiter;
                                    this.awaiter = default(TaskAwaiter);
                                    num = -1;
                                    this.state = -1;
                                }
                                awaiter.GetResult();
                            }
                            catch (Exception ex)
                            {
                                // The form's exception is held rather than rethrown, so that
                                // `editing` is cleared, `editLife` is cancelled and pending work
                                // is drained first.
                                this.pendingError = ex;
                            }
                            // After this point the upload and file-drop gates refuse new work for
                            // this edit.
                            this.edit.editing = false;
                            this.edit.editLife.Cancel();
                        }
                        if (num != 2)
                        {
                            try
                            {
                                if (num != 1)
                                {
                                    // Waits for the uploads recorded in `editWork` through
                                    // DrainModalWork. Cancellations from the token just cancelled
                                    // are swallowed below.
                                    awaiter = PrintCenterView.DrainModalWork(this.edit.editWork).GetAwaiter();
                                    if (!awaiter.IsCompleted)
                                    {
                                        num = 1;
                                        this.state = 1;
                                        this.awaiter = awaiter;
                                        this.builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                        return;
                                    }
                                }
                                else
                                {
                                    awaiter = this.awaiter;
                                    this.awaiter = default(TaskAwaiter);
                                    num = -1;
                                    this.state = -1;
                                }
                                awaiter.GetResult();
                            }
                            catch (OperationCanceledException)
                            {
                            }
                            // A held form error is rethrown here with its original stack trace, so
                            // the list is not reloaded after a failed form.
                            object error = this.pendingError;
                            if (error != null)
                            {
                                if (!(error is Exception exception))
                                {
                                    throw (Exception)error;
                                }
                                ExceptionDispatchInfo.Capture(exception).Throw();
                            }
                            this.pendingError = null;
                            // The list is reloaded only if the manager was not closed while the
                            // form or drain was running.
                            if (cdr.open)
                            {
                                awaiter = cdr.wcy().GetAwaiter();
                                if (!awaiter.IsCompleted)
                                {
                                    num = 2;
                                    this.state = 2;
                                    this.awaiter = awaiter;
                                    this.builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                    return;
                                }
                                awaiter.GetResult();
                            }
                        }
                        else
                        {
                            // Resumes after the reload and surfaces any failure it raised.
                            awaiter = this.awaiter;
                            this.awaiter = default(TaskAwaiter);
                            num = -1;
                            this.state = -1;
                            awaiter.GetResult();
                        }
                    }
                    finally
                    {
                        // `num` is below 0 only when the method finishes or faults, not when it
                        // suspends in states 0 to 2. This keeps `editLife` alive across awaits and
                        // disposes it exactly once.
                        if (num < 0 && this.edit.editLife != null)
                        {
                            ((IDisposable)this.edit.editLife).Dispose();
                        }
                    }
                }
                catch (Exception ex2)
                {
                    // Faults the task that wcx returned, and with it the button task recorded in
                    // `work`.
                    this.state = -2;
                    this.builder.SetException(ex2);
                    return;
                }
                this.state = -2;
                this.builder.SetResult();
            }

            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                this.builder.SetStateMachine(stateMachine);
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        internal struct cdt : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int state;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder builder;
            public PrintCenterView.cdr owner;
            private System.Runtime.CompilerServices.TaskAwaiter<System.Text.Json.JsonElement> awaiter;

            /// <summary>
            /// Fetches the brand list under the modal token and rebuilds the card list only if the
            /// manager is still open. Each item gets its own closure objects, so its buttons act on
            /// that item.
            /// </summary>
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int num = this.state;
                PrintCenterView.cdr cdr = this.owner;
                try
                {
                    TaskAwaiter<System.Text.Json.JsonElement> awaiter;
                    if (num != 0)
                    {
                        awaiter = cdr.wcs.client.SendAsync("brands", null, null, cdr.modal.Token).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            num = 0;
                            this.state = 0;
                            this.awaiter = awaiter;
                            this.builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = this.awaiter;
                        this.awaiter = default(TaskAwaiter<System.Text.Json.JsonElement>);
                        num = -1;
                        this.state = -1;
                    }
                    System.Text.Json.JsonElement jsonElement = awaiter.GetResult();
                    cdr.wcs.Check();
                    System.Text.Json.JsonElement[] items = PrintCenterView.A(jsonElement, "items");
                    if (cdr.open)
                    {
                        // The old cards and add button are removed before new ones are added, so
                        // repeated reloads do not duplicate them.
                        cdr.list.Children.Clear();
                        foreach (System.Text.Json.JsonElement element in items)
                        {
                            PrintCenterView.cea cea = new PrintCenterView.cea();
                            cea.wet = cdr;
                            cea.item = element;
                            PrintCenterView.ceb ceb = new PrintCenterView.ceb();
                            ceb.wev = cea;
                            ceb.id = PrintCenterView.S(ceb.wev.item, "id");
                            // The predicate is created once and cached in wct, so every edit
                            // button shares it.
                            Button editButton = cdr.wcw("编辑", new Func<Task>(ceb.wev.weu), cdr.wct ?? (cdr.wct = () => cdr.open && cdr.wcs.canDevelop));
                            Button deleteButton = cdr.wcw("删除", new Func<Task>(ceb.wew), cdr.wcu ?? (cdr.wcu = () => cdr.open && cdr.wcs.canDevelop));
                            // Sets the starting enabled state of both buttons. Their predicates
                            // recheck `open` and `canDevelop` later.
                            editButton.IsEnabled = (deleteButton.IsEnabled = cdr.wcs.canDevelop);
                            cdr.list.Children.Add(PrintCenterView.Card(PrintCenterView.Stack(new Control[]
                            {
                                    cdr.wcs.Photo(PrintCenterView.S(ceb.wev.item, "logo_file_id"), 64.0),
                                    PrintCenterView.Label(PrintCenterView.S(ceb.wev.item, "name") + (PrintCenterView.Yes(ceb.wev.item, "is_default") ? " · 默认" : ""), 14.0),
                                    PrintCenterView.Label(PrintCenterView.S(ceb.wev.item, "brand_text"), 14.0),
                                    PrintCenterView.Row(new Control[] { editButton, deleteButton })
                            })));
                        }
                        Button addButton = cdr.wcw($"添加品牌（{items.Length}/3）", () => cdr.wcx(default(System.Text.Json.JsonElement)), () => cdr.open && cdr.wcs.canDevelop);
                        ((StyledElement)addButton).Name = "PrintBrandAdd";
                        addButton.IsEnabled = (cdr.wcs.canDevelop && items.Length < 3);
                        cdr.list.Children.Add(addButton);
                    }
                }
                catch (Exception ex)
                {
                    this.state = -2;
                    this.builder.SetException(ex);
                    return;
                }
                this.state = -2;
                this.builder.SetResult();
            }

            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                this.builder.SetStateMachine(stateMachine);
            }
        }
    }

    /// <summary>
    /// Holds a button's action and ownership check. wdq records the action's task through wcv, and
    /// wdr applies the same open-and-owns rule as wcw.
    /// </summary>
    private sealed class cdu
    {
        public Func<Task> action;
        public Func<bool> owns;
        public PrintCenterView.cdr wdp;

        internal Task wdq()
        {
            return this.wdp.wcv(this.action);
        }

        internal bool wdr()
        {
            if (this.wdp.open)
            {
                // A null `owns` counts as owned, so only the open flag decides.
                return this.owns?.Invoke() ?? true;
            }
            return false;
        }
    }

    private sealed partial class cdv
    {
        /// <summary>
        /// Per-edit state. `editWork` collects the upload tasks that must finish before the list
        /// reloads, and `logo` holds the current logo file id that the save step requires.
        /// </summary>
        public List<Task> editWork;
        public bool editing;
        public bool uploading;
        public CancellationTokenSource editLife;
        public string logo;
        public ContentControl preview;
        public TextBox name;
        public string id;
        public TextBox text;
        public ComboBox style;
        public ComboBox strength;
        public CheckBox preferred;
        public PrintCenterView.cdr wds;
        public Func<IReadOnlyList<string>, Task> wdt;
        public Func<bool> wdu;

        /// <summary>
        /// Uploads with no supplied path and records the task so the drain after the form waits for
        /// it.
        /// </summary>
        internal async Task wdv()
        {
            Task task = this.wdx(null);
            this.editWork.Add(task);
            await task;
        }

        /// <summary>
        /// Gates the upload button: the form must still be editing, the manager open and
        /// development allowed.
        /// </summary>
        internal bool wdw()
        {
            if (this.editing & this.wds.open)
            {
                return this.wds.wcs.canDevelop;
            }
            return false;
        }

        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(cdz))]
        internal System.Threading.Tasks.Task wdx(string? suppliedPath = null)
        {
            cdz a = default;a.wep = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();a.weq = this;a.suppliedPath = suppliedPath;a.weo = -1;a.wep.Start<cdz>(ref a);return a.wep.Task;
        }

        /// <summary>
        /// Only the first dropped path is uploaded. An empty list makes `paths[0]` throw before any
        /// upload starts.
        /// </summary>
        internal async Task wdy(IReadOnlyList<string> paths)
        {
            Task task = this.wdx(paths[0]);
            this.editWork.Add(task);
            await task;
        }

        /// <summary>
        /// Adds `!uploading` to the upload gate, so a second file is refused while one is still in
        /// progress.
        /// </summary>
        internal bool wdz()
        {
            if (this.editing & this.wds.open && this.wds.wcs.canDevelop)
            {
                return !this.uploading;
            }
            return false;
        }

        /// <summary>
        /// Save handler for the form, which validates and then sends the brand.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(cdw))]
        internal System.Threading.Tasks.Task wea()
        {
            cdw a = default;a.wed = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();a.wee = this;a.wec = -1;a.wed.Start<cdw>(ref a);return a.wed.Task;
        }

        /// <summary>
        /// Close handler. It does the same as the cleanup after the form closes, so uploads stop
        /// being accepted as soon as the form closes either way.
        /// </summary>
        internal void web()
        {
            this.editing = false;this.editLife.Cancel();
        }
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        internal partial struct cdw : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int wec;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder wed;
            public PrintCenterView.cdv wee;
            private System.Runtime.CompilerServices.TaskAwaiter<System.Text.Json.JsonElement> wef;

            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int num = this.wec;
                PrintCenterView.cdv cdv = this.wee;
                try
                {
                    TaskAwaiter<System.Text.Json.JsonElement> awaiter;
                    if (num != 0)
                    {
                        // Rejects the save if development is not allowed, an upload is still
                        // running, the name is blank or no logo has been uploaded. The exception
                        // faults the save task with the message shown.
                        if (!cdv.wds.wcs.canDevelop | cdv.uploading || string.IsNullOrWhiteSpace(cdv.name.Text) || cdv.logo.Length == 0)
                        {
                            throw new InvalidOperationException("请填写品牌名称、上传 Logo 并等待上传完成。");
                        }
                        // An existing id sends PUT to "brands/{escaped id}", and no id sends POST
                        // to "brands". The name and text are trimmed, a SelectedIndex of -1 maps
                        // to the first style or strength, and an unset checkbox counts as false.
                        awaiter = cdv.wds.wcs.Api((cdv.id.Length > 0) ? ("brands/" + Uri.EscapeDataString(cdv.id)) : "brands", new bx<string, string, string, string, string, bz, bool>(cdv.name.Text.Trim(), cdv.logo, cdv.text.Text?.Trim(), PrintCenterView.DeformationStyles[Math.Max(0, cdv.style.SelectedIndex)], PrintCenterView.DeformationStrengths[Math.Max(0, cdv.strength.SelectedIndex)], new bz(), cdv.preferred.IsChecked.GetValueOrDefault()), (cdv.id.Length > 0) ? HttpMethod.Put : HttpMethod.Post).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            num = 0;
                            this.wec = 0;
                            this.wef = awaiter;
                            this.wed.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = this.wef;
                        this.wef = default(System.Runtime.CompilerServices.TaskAwaiter<System.Text.Json.JsonElement>);
                        num = -1;
                        this.wec = -1;
                    }
                    // The response body is discarded. A failed request faults the save task here.
                    awaiter.GetResult();
                }
                catch (Exception ex)
                {
                    this.wec = -2;
                    this.wed.SetException(ex);
                    return;
                }
                this.wec = -2;
                this.wed.SetResult();
            }
        }
    }
}
