/*
 * Drives the supplier bulk import for the garment library view. It scans a chosen directory off
 * the UI thread and can bind the scan to one target product. It then resumes or saves a JSON
 * journal of the plan under an account scope and opens the import window. The current plan and
 * activity are stored on the owning MainWindow, so they outlive this view, and journal and index
 * files are named by a digest of the full directory path plus product id. Once a plan records an
 * account scope, only a signed-in login or token that maps to that scope may continue it. The rest
 * arranges the page header and builds its action buttons, moving controls between containers
 * depending on window size and whether a product is shown.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using static AIVideoStudio.App.Services;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class GarmentLibraryView
    {
        /// <summary>
        /// Selects index 1 for a "MALE" model and 0 for anything else, including a null model, then
        /// disables the picker because the gender now follows the chosen model.
        /// </summary>
        private void ApplyStylingModelGender()
        {
            // The flag is raised only around this assignment and cleared in finally even if the
            // setter throws, so it can never stay set.
            restoringStylingGender = true;
            try { stylingGender.SelectedIndex = stylingModel?.Gender == "MALE" ? 1 : 0; }
            finally { restoringStylingGender = false; }
            stylingGender.IsEnabled = false;
            stylingGenderHint.Text = "搭配对象已随指定模特同步。";
        }
        /// <summary>
        /// Forwarded to the owner, so the activity and plan survive this view being rebuilt.
        /// </summary>
        private SupplierImportActivity supplierActivity
        {
            get => owner.supplierImportActivity;
            set => owner.supplierImportActivity = value;
        }
        private SupplierImportPlan supplierPlan
        {
            get => owner.supplierImportPlan;
            set => owner.supplierImportPlan = value;
        }
        /// <summary>
        /// The login is preferred; a blank login falls back to the token, and with neither the
        /// result is the empty string.
        /// </summary>
        private string CapturedSupplierLogin => string.IsNullOrWhiteSpace(principal.Login)
            ? principal.Token ?? ""
            : principal.Login;

        private string SupplierEffectiveToken
        {
            get
            {
                // The plan is read once into a local, so the scope test and the token filter
                // compare against the same object.
                var frozen = supplierPlan;
                // When the plan's scope is frozen, login and then token are tried, and the first
                // whose scope matches is returned; if none matches, it throws instead of falling
                // back to another identity.
                if (frozen?.AccountScope is { Length: > 0 })
                    return new[] { principal.Login, principal.Token }
                        .Where(token => !string.IsNullOrWhiteSpace(token) &&
                            CatalogMediaSync.AccountScope(principal.Model, token) == frozen.AccountScope)
                        .FirstOrDefault()
                        ?? throw new OperationCanceledException("原导入身份不可用，请切回原账号后继续；不会改用其他身份重放请求。");
                return CapturedSupplierLogin;
            }
        }

        /// <summary>
        /// Derived from the effective token, so whenever a plan has a scope this value equals it or
        /// the getter throws.
        /// </summary>
        private string SupplierScope => CatalogMediaSync.AccountScope(principal.Model, SupplierEffectiveToken);

        private void StopSupplierImport(bool preserve = false)
        {
            // Cancelling first lets pending dialog work stop before the bitmaps it may still use
            // are disposed; closing the window swallows any error so cleanup always finishes.
            supplierDialogLifetime?.Cancel();
            foreach (var bitmap in supplierBitmaps) bitmap.Dispose();
            supplierBitmaps.Clear();
            try { supplierWindow?.Close(); } catch { }
            supplierWindow = null;
            // With preserve set, the owner's session is kept so the import can be reopened later.
            if (!preserve) owner.ResetSupplierImportSession();
        }

        /// <summary>
        /// Layout is garment-cache/&lt;scope or "unscoped"&gt;/supplier-import/&lt;digest&gt;.json;
        /// the full path makes relative and absolute spellings of one directory hit the same file,
        /// and a null product id adds nothing after the newline.
        /// </summary>
        private string SupplierJournalPath(SupplierImportPlan plan, string productId) => Path.Combine(
            AppPaths.RootDirectory, "garment-cache", plan.AccountScope is { Length: > 0 } scope ? scope : "unscoped",
            "supplier-import",
            SupplierImportPlan.Digest(Path.GetFullPath(plan.Root) + "\n" + productId) + ".json");

        // A small ownership index records which account scope owns an import of
        // a directory and product.  Both files are rewritten atomically on every
        // checkpoint.
        private string SupplierIndexPath(string root, string productId)
        {
            // Uses the captured login rather than the plan's frozen scope, and returns null for an
            // empty scope so no index is written or consulted.
            var scope = CatalogMediaSync.AccountScope(principal.Model, CapturedSupplierLogin);
            return scope.Length == 0 ? null : Path.Combine(AppPaths.RootDirectory, "garment-cache", scope,
                "supplier-import-index", SupplierImportPlan.Digest(Path.GetFullPath(root) + "\n" + productId) + ".json");
        }

        private void PersistSupplierPlan(SupplierImportPlan plan, string productId)
        {
            // The first save stamps the plan with the current login's scope, freezing the identity
            // for every later checkpoint.
            if (plan.AccountScope.Length == 0)
                plan.AccountScope = CatalogMediaSync.AccountScope(principal.Model, CapturedSupplierLogin);
            // Keyed by directory and target product, so changing either never
            // overwrites an earlier job or silently replaces the wrong goods.
            var path = SupplierJournalPath(plan, productId);
            // A uniquely named temp file in the target directory is moved over the journal with
            // overwrite, so readers see either the old or the new file; the outer finally deletes
            // any leftover temp and ignores errors.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(temporary, JsonSerializer.Serialize(plan, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(temporary, path, true);
                // The index is written only after the journal move succeeded, so it never names a
                // scope whose journal was never saved.
                var index = SupplierIndexPath(plan.Root, productId);
                if (index != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(index)!);
                    var indexTemp = index + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        // The index body is just the scope serialized as a JSON string.
                        File.WriteAllText(indexTemp, JsonSerializer.Serialize(plan.AccountScope));
                        File.Move(indexTemp, index, true);
                    }
                    finally { try { File.Delete(indexTemp); } catch { } }
                }
            }
            finally { try { File.Delete(temporary); } catch { } }
        }

        // The scope recorded in the ownership index is tried first, then every
        // signed-in identity.  A journal from another scope is never reused.
        private SupplierImportPlan LoadSupplierPlan(string root, string productId)
        {
            // Candidates come from the supplier login token and the cloud subaccount token, with
            // blank tokens and empty scopes dropped and duplicates removed, login first.
            var scopes = new[] { MainWindow.SupplierLoginToken(),
                    Settings.CloudSubaccountToken }
                .Where(token => !string.IsNullOrWhiteSpace(token))
                .Select(token => CatalogMediaSync.AccountScope(MainWindow.ModelBaseUrl, token))
                .Where(scope => scope.Length > 0).Distinct().ToList();
            var index = SupplierIndexPath(root, productId);
            if (index is not null && File.Exists(index))
            {
                var recorded = JsonSerializer.Deserialize<string>(File.ReadAllText(index));
                // A recorded scope with no usable token stops the load with an error instead of
                // trying the other identities.
                if (string.IsNullOrWhiteSpace(recorded) || MainWindow.SupplierTokenForScope(recorded) == null)
                    throw new InvalidOperationException(
                        "这份导入的原身份暂不可用，请切回原计费子账号或登录身份继续；不会换身份重新提交。");
                // Moving the recorded scope to the front makes its journal win over any other
                // candidate's.
                scopes.Remove(recorded);
                scopes.Insert(0, recorded);
            }
            var digest = SupplierImportPlan.Digest(Path.GetFullPath(root) + "\n" + productId);
            // The first scope folder holding a journal decides the result; a scope mismatch
            // (including a JSON "null") or unreadable JSON throws, and null is returned only when
            // no folder has a journal.
            foreach (var scope in scopes)
            {
                var path = Path.Combine(AppPaths.RootDirectory, "garment-cache", scope,
                    "supplier-import", digest + ".json");
                if (!File.Exists(path)) continue;
                try
                {
                    var plan = JsonSerializer.Deserialize<SupplierImportPlan>(File.ReadAllText(path));
                    if (plan?.AccountScope == scope) return plan;
                    throw new InvalidOperationException("旧导入草稿的账号范围不一致，请保留草稿后检查。不会另建替代商品。");
                }
                catch (JsonException ex)
                {
                    throw new InvalidOperationException("旧导入草稿无法读取，请保留草稿后检查。不会另建替代商品。", ex);
                }
            }
            return null;
        }

        private Task OpenSupplierImport() => OpenSupplierImportFrom(null);

        /// <summary>
        /// When an activity is running or a plan is pending, that work is reopened instead of
        /// scanning again, so only one plan exists at a time.
        /// </summary>
        private async Task OpenSupplierImportFrom(string suppliedDirectory)
        {
            if (!Active || !CloudIdentity.IsSignedIn(Settings))
            { status.Text = "请先登录后使用供应商批量导入。"; return; }
            if (supplierActivity?.Running == true || supplierPlan != null)
            { await OpenSupplierActivity(); return; }
            // A supplied path, such as a dropped folder, skips the picker; the owner's custom
            // picker hook is preferred over the default folder picker.
            var directory = suppliedDirectory ?? (owner.GarmentFolderPicker is not null
                ? await owner.GarmentFolderPicker()
                : await owner.picker.PickFolderAsync());
            CheckOwnership();
            if (directory is null) return;
            await BeginSupplierImport(directory, null, null);
        }

        /// <summary>
        /// Only a running activity blocks this; the target's garment_id and name are passed on so
        /// the scan is bound to that product.
        /// </summary>
        private async Task OpenSupplierSupplement(JsonElement target, string suppliedDirectory = null)
        {
            if (!Active || !CloudIdentity.IsSignedIn(Settings))
            { status.Text = "请先登录后补充商品资料。"; return; }
            if (supplierActivity?.Running == true) { await OpenSupplierActivity(); return; }
            var directory = suppliedDirectory ?? (owner.GarmentFolderPicker is not null
                ? await owner.GarmentFolderPicker()
                : await owner.picker.PickFolderAsync());
            CheckOwnership();
            if (directory is null) return;
            await BeginSupplierImport(directory, S(target, "garment_id"), S(target, "name"));
        }

        private async Task OpenSupplierActivity()
        {
            // Reopens using the target product and name the owner stored when the import began.
            if (supplierPlan == null) { status.Text = "没有可恢复的供应商任务。"; return; }
            await OpenSupplierImportAsync(supplierPlan, owner.supplierImportTargetProduct,
                owner.supplierImportTargetName);
        }

        private async Task BeginSupplierImport(string directory, string targetProduct, string targetName)
        {
            // Revision and scope are captured before the scan; if either changed when it finishes,
            // such as the user opening another product or switching identity, the result is
            // dropped silently.
            var expectedRevision = detailRevision;
            var expectedScope = SupplierScope;
            // Linked to the view's lifetime, so closing the view cancels the scan.
            using var scanCts = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            supplierOwnsStatus = true;
            status.Text = "正在扫描供应商目录…";
            try
            {
                // The scan runs on the thread pool; each progress report is posted to the UI
                // thread and shown only while the view is active, e.g. style count, file count and
                // current file name.
                var plan = await Task.Run(() => SupplierImportPlan.ScanLight(directory, progress =>
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (Active)
                            status.Text = $"正在扫描 · {progress.Styles} 款 · {progress.Files} 个文件 · {Path.GetFileName(progress.CurrentPath)}";
                    }),
                    scanCts.Token), scanCts.Token);
                CheckOwnership();
                if (expectedScope != SupplierScope || expectedRevision != detailRevision) return;
                // Binding applies only for a non-empty target; the name falls back to the product
                // id, and the group comes from the product currently shown.
                if (targetProduct is { Length: > 0 }) plan = SupplierImportPlan.BindToProduct(plan, targetProduct, targetName ?? targetProduct, S(product, "group_id"));
                var previous = LoadSupplierPlan(directory, targetProduct);
                // An old-format journal (FormatVersion 0) holding exactly one style for this
                // target is marked single-product before the resume check compares it.
                if (previous is { FormatVersion: 0 } && targetProduct != null &&
                    previous.Styles.Count == 1 && previous.Styles[0].ProductId == targetProduct)
                    previous.IsSingleProduct = true;
                if (previous != null)
                {
                    // A changed directory or grouping throws rather than discarding the draft;
                    // otherwise the saved plan replaces the fresh scan so its progress is kept.
                    if (!plan.CanResume(previous)) throw new InvalidOperationException("原导入的文件或分组已改变，请恢复原始目录后继续；不会丢弃旧草稿另建商品。");
                    plan = previous;
                }
                // Session details are recorded on the owner before saving, and saving stamps the
                // scope on first use.
                supplierPlan = plan;
                owner.supplierImportDirectory = directory;
                owner.supplierImportTargetProduct = targetProduct;
                owner.supplierImportTargetName = targetName;
                owner.supplierImportScope = SupplierScope;
                owner.supplierImportLoginStamp = MainWindow.SupplierLoginStamp();
                PersistSupplierPlan(plan, targetProduct);
                await OpenSupplierImportAsync(plan, targetProduct, targetName);
            }
            catch (OperationCanceledException) { }
            catch (SupplierImportLimitException ex) { status.Text = ex.Message; }
            catch (Exception ex) { if (Active) status.Text = "供应商目录扫描失败：" + ex.Message; }
        }

        private void LayoutPageHeading()
        {
            if (pageHeader is null || pageHeaderCopy is null || shortPageActions is null) return;
            // Compact mode needs the model photo tab, no materials panel, a selected garment, a
            // window height of at most 700 and a detail width under 1000.
            var compact = generatedTab == "MODEL_PHOTO" && !materialsActive && garment != null
                && owner.Bounds.Height <= 700 && detail.Bounds.Width < 1000;
            if (compact)
            {
                // Each move checks the current parent and detaches first, because a control can
                // have only one parent.
                if (productNavigation.Parent != shortPageActions)
                {
                    Detach(productNavigation);
                    shortPageActions.Children.Add(productNavigation);
                }
                if (pageActions.Parent != shortPageActions)
                {
                    Detach(pageActions);
                    shortPageActions.Children.Add(pageActions);
                }
                pageActions.HorizontalAlignment = HorizontalAlignment.Left;
            }
            else
            {
                if (productNavigation.Parent != pageHeaderCopy)
                {
                    Detach(productNavigation);
                    pageHeaderCopy.Children.Add(productNavigation);
                }
                if (pageActions.Parent != pageHeader)
                {
                    Detach(pageActions);
                    pageHeader.Children.Add(pageActions);
                }
                // Below 760 px the actions drop to row 1 across both columns, left aligned; e.g. a
                // 700 px header gives row 1, column 0, span 2, while 900 px gives row 0, column 1,
                // span 1, right aligned.
                var narrow = pageHeader.Bounds.Width < 760;
                Grid.SetRow(pageActions, narrow ? 1 : 0);
                Grid.SetColumn(pageActions, narrow ? 0 : 1);
                Grid.SetColumnSpan(pageActions, narrow ? 2 : 1);
                Grid.SetColumnSpan(pageHeaderCopy, narrow ? 2 : 1);
                pageActions.HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            }
            shortPageActions.IsVisible = compact;
            // In compact mode the actions have moved to the short row, so the heading copy takes
            // both columns.
            if (compact) Grid.SetColumnSpan(pageHeaderCopy, 2);
            pageHeader.RowSpacing = compact || pageHeader.Bounds.Width < 760 ? 8 : 0;
            // In compact mode the status line is hidden only when its text starts with "ID " plus
            // the garment and " · "; any other status stays visible.
            status.IsVisible = !compact || status.Text == null
                || !status.Text.StartsWith("ID " + garment + " · ", StringComparison.Ordinal);
            ((Grid)Root).RowSpacing = compact ? 8 : 16;
        }

        private void UpdatePageHeader(bool productDetail)
        {
            // Actions are cleared and rebuilt on every call, so each button reflects the current
            // product and import state.
            BuildProductNavigation(productDetail);
            pageHeading.Text = productDetail ? S(product, "name") : "商品库";
            if (!productDetail)
                pageCaption.Text = "团队共享商品资料，原图与搭配素材归入同一个数字 ID。";
            else
            {
                var group = groups.FirstOrDefault(x => S(x, "group_id") == S(product, "group_id"));
                // A group with an empty name is shown under an ungrouped label.
                var groupName = S(group, "name").Length > 0 ? S(group, "name") : "未分组";
                pageCaption.Text = $"商品 ID · {garment}   ·   {groupName}   ·   {ScopeLabel(Scope(product))}"
                    + (Archived(product) ? "   ·   已删除，可恢复" : "   ·   团队共享");
            }
            pageActions.Children.Clear();
            ToolTip.SetTip(pageCaption, productDetail ? "商品 ID：" + garment : null);
            if (productDetail)
            {
                pageActions.Children.Add(Action("GarmentBack", "返回商品库", Refresh));
                pageActions.Children.Add(Action("GarmentEdit", "修改商品", () => EditProduct(product)));
                var more = MainWindow.ActionMenu("GarmentProductActions", "商品更多操作", new Button[]
                {
                    Action("GarmentSupplierSupplement", "批量补充资料", () => OpenSupplierSupplement(product)),
                    Action("GarmentRefresh", "刷新商品", RefreshCurrent),
                    Archived(product)
                        ? Action("GarmentRestore", "恢复商品", () => Archive(false))
                        : Action("GarmentArchive", "删除商品…", () => Archive(true))
                });
                // Dropping a folder on the more menu starts a supplement for this product using
                // the first dropped path.
                FileInput(more, FileInputKind.Folder, paths => OpenSupplierSupplement(product, paths[0]), true);
                pageActions.Children.Add(more);
            }
            else
                pageActions.Children.Add(Action("GarmentRefresh", "刷新", RefreshCurrent));

            if (!productDetail)
            {
                pageActions.Children.Add(create);
                // The label switches to a resume wording whenever an activity is running or a plan
                // is pending.
                var importButton = Action("GarmentSupplierImport",
                    supplierActivity?.Running == true || supplierPlan != null ? "继续批量导入" : "批量导入",
                    OpenSupplierImport);
                var canBatchImport = CloudIdentity.IsSignedIn(Settings);
                importButton.IsEnabled = CloudIdentity.IsSignedIn(Settings) && canBatchImport;
                importButton.IsVisible = canBatchImport;
                // Dropping a folder on the import button starts an import from the first path,
                // accepted only while the view is active and the user is signed in.
                FileInputBehavior.Attach(importButton, FileInputKind.Folder, paths => OpenSupplierImportFrom(paths[0]),
                    message => status.Text = message, () => Active && canBatchImport, () => MainWindow.ModelSession, true, true);
                pageActions.Children.Add(importButton);
                if (canBatchImport)
                    pageActions.Children.Add(Action("GarmentQianchuanImport", "从千川导入", OpenQianchuanImport));
            }
            else if (supplierActivity?.Running == true || supplierPlan != null)
                pageActions.Children.Add(Action("GarmentSupplierActivity", "供应商后台任务", OpenSupplierActivity));
        }

        private static void Detach(Control control)
        {
            // Clears whichever slot holds the control for panel, content and decorator parents;
            // any other parent, or none, is left untouched.
            switch (control?.Parent)
            {
                case Panel panel: panel.Children.Remove(control); break;
                case ContentControl content: content.Content = null; break;
                case Decorator decorator: decorator.Child = null; break;
            }
        }

        private void DetachWorkspaceControls()
        {
            // Removes the four workspace controls from their current parents so they can be added
            // to another container.
            Detach(drawerBackdrop);
            Detach(generationControls);
            Detach(generatedPanel);
            Detach(materialsPanel);
        }
    }
}
