/*
 * Wires the supplier-import controls of the garment library view to a shared SupplierImportPlan
 * and runs AI recognition of its styles in the background. The two picker bindings write a style's
 * scope or size chart into the plan, and save the plan, only while isEditable returns true.
 * StartSupplierAnalyze keeps one SupplierImportActivity in the supplierActivity field and does
 * nothing while that activity is running. It hands AnalyzeSupplierStylesAsync a token linked to
 * both the owner's supplierImportLifetime and the activity's own cancellation. Results reach the
 * UI only through Dispatcher posts, and the final refresh runs only while the view is Active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        /// <summary>款式的上装 / 下装 / 全身范围选择：仅在允许重新分组时写回并保存计划。</summary>
        private void BindSupplierScopePicker(ComboBox scope, SupplierImportStyle style, SupplierImportPlan plan, string targetProduct, Func<bool> isEditable)
        {
            scope.SelectionChanged += (_, _) =>
            {
                // When the plan is not editable or CanRegroup rejects the style, the change is
                // ignored and nothing is saved.
                if (!isEditable() || !SupplierImportPlan.CanRegroup(style)) return;
                // Index 1 maps to LOWER and 2 to FULL_BODY; 0, -1 (no selection) or any other
                // index falls back to UPPER.
                style.TargetScope = scope.SelectedIndex switch
                {
                    1 => "LOWER",
                    2 => "FULL_BODY",
                    _ => "UPPER",
                };
                PersistSupplierPlan(plan, targetProduct);
            };
        }

        /// <summary>款式的规格表选择：换表后清除旧的识别报告并保存计划。</summary>
        private void BindSupplierSizeChartPicker(ComboBox chart, IReadOnlyList<string> chartIds, SupplierImportStyle style, SupplierImportPlan plan, string targetProduct, Func<bool> isEditable)
        {
            chart.SelectionChanged += (_, _) =>
            {
                if (!isEditable()) return;
                // A cleared selection (index -1) stores an empty id; otherwise chartIds must line
                // up with the combo box items index for index.
                style.SizeChartId = chart.SelectedIndex >= 0 ? chartIds[chart.SelectedIndex] : "";
                // The old report belongs to the previous chart, so it is dropped.
                style.RecognitionReport = null;
                PersistSupplierPlan(plan, targetProduct);
            };
        }

        /// <summary>以新的供应商后台任务识别所选款；关闭窗口后继续运行。</summary>
        private void StartSupplierAnalyze(SupplierImportPlan plan, string targetProduct, CloudGarmentClient client,
            TextBlock notice, TextBlock error, Button analyze, Button confirm, Action refresh, Action updateButtons)
        {
            // Only one run at a time; a previous, finished activity is disposed before it is
            // replaced.
            if (supplierActivity?.Running == true) return;
            supplierActivity?.Dispose();
            var activity = supplierActivity = new SupplierImportActivity();
            // Both buttons are disabled before the run starts, so a second click cannot start a
            // second run.
            analyze.IsEnabled = confirm.IsEnabled = false;
            error.Text = "";
            // The returned task is discarded, so the run is not awaited here and continues on its
            // own.
            _ = activity.Run(() => AnalyzeSupplierStylesAsync(client, plan, activity, targetProduct, notice, error,
                refresh, updateButtons, owner.supplierImportLifetime.Token));
            updateButtons();
        }

        /// <summary>逐款 AI 识别选中且尚未完成的款式；单款失败只记错误并继续，停止时保留进度。</summary>
        private async Task AnalyzeSupplierStylesAsync(
            CloudGarmentClient client,
            SupplierImportPlan plan,
            SupplierImportActivity activity,
            string targetProduct,
            TextBlock notice,
            TextBlock error,
            Action refresh,
            Action updateButtons,
            CancellationToken sessionToken)
        {
            // Either the owner's session token or the activity's stop request cancels the run; the
            // linked source is disposed when the method exits.
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(sessionToken, activity.Cancellation.Token);
            var token = cancellation.Token;
            try
            {
                try
                {
                    activity.Status = "AI 分类 · 正在准备…";
                    // The work list is taken once, before the loop, and holds styles that are
                    // selected, not completed, not yet analyzed and have at least one analyzable
                    // image. For example, with three selected styles of which one is already
                    // analyzed, two are pending and progress counts 1/2, then 2/2.
                    var pending = plan.Styles
                        .Where(s => s.Selected && !s.Completed && !s.Analyzed && s.Images.Any(SupplierImportPolicy.IsAnalyzable))
                        .ToArray();
                    for (var i = 0; i < pending.Length; i++)
                    {
                        var style = pending[i];
                        try
                        {
                            await SupplierImportRunner.AnalyzeWithProgressAsync(
                                client,
                                style,
                                progress => activity.Status = progress.Message,
                                () => PersistSupplierPlan(plan, targetProduct),
                                token,
                                i + 1,
                                pending.Length,
                                plan.IsSingleProduct);
                        }
                        catch (OperationCanceledException)
                        {
                            // Rethrown so that a stop ends the whole loop instead of being
                            // recorded as this style's error.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Any other failure is stored on the style and saved, and the loop
                            // moves on to the next style.
                            style.Error = ex.Message;
                            PersistSupplierPlan(plan, targetProduct);
                        }
                    }

                    Dispatcher.UIThread.Post(() =>
                    {
                        // Failed styles stay unanalyzed, so a single selected unanalyzed style
                        // switches the notice to the retry message.
                        notice.Text = plan.Styles.Any(s => s.Selected && !s.Analyzed)
                            ? "识别未全部完成，请修复左侧失败款式后重试。"
                            : "识别完成，请逐张核对资料后确认导入。";
                        error.Text = "";
                    });
                }
                catch (OperationCanceledException)
                {
                    // Cancellation reaches this point either through the rethrow above or from any
                    // await in the loop; the error text is left unchanged.
                    Dispatcher.UIThread.Post(() => notice.Text = "识别已停止，进度已保存，可重新打开继续。");
                }
            }
            finally
            {
                Dispatcher.UIThread.Post(() =>
                {
                    // This runs after both completion and stop, but is skipped once the view is no
                    // longer active, because the run can outlive the window.
                    if (Active)
                    {
                        refresh();
                        updateButtons();
                        UpdatePageHeader(garment != null);
                    }
                });
            }
        }
    }
}
