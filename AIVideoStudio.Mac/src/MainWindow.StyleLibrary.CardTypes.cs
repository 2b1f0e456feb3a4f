/*
 * Nested helper types for the style library view: a gallery card record, the dialog-hosting part
 * of an owned form, image match cards, cover generation work items and generated outfit cards.
 * OwnedForm.Show builds the dialog layout around the form and its message, registers the window
 * with the view, and shows it modally over the owner. After the window closes, Show awaits any
 * owned work when drainOwnedWork is set. MatchCard owns a cancellation source linked to a parent
 * token, plus a bitmap that it releases on disposal. CoverWork keeps the fixed inputs for one
 * cover render alongside mutable progress fields.
 */
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace AIVideoStudio.Mac;
public sealed partial class MainWindow
{
    private sealed partial class StyleLibraryView
    {
                private sealed record GalleryCard(
            StyleLibraryStyle Style,
            StyleLibraryItem Item,
            PublicStyle Public)
        {
            /// <summary>
            /// Picks the first available title: the public display title, then the style name, then
            /// the item name. An English name is appended only when it is not blank, so Name "A"
            /// with NameEnglish "B" gives "A · B". Item is dereferenced without a null check, so it
            /// must be set whenever the other two yield null.
            /// </summary>
            internal string Name => Public?.DisplayTitle ?? Style?.Name ?? (string.IsNullOrWhiteSpace(Item.NameEnglish) ? Item.Name : Item.Name + " · " + Item.NameEnglish);
        }
        private sealed partial class OwnedForm : IDisposable
        {
            internal async Task Show(StackPanel? fixedFooter, Button? confirmation, Control? fixedBody, string cancelLabel)
            {
                view.Check();
                // Only one style library dialog may be open at a time; any registered dialog
                // blocks a new one.
                if (view.dialogs.Count > 0) throw new InvalidOperationException("请先关闭当前风格库窗口。");
            var cancel = view.B(cancelLabel, "StyleLibraryDialogCancel", () =>
            {
                if (Window.IsVisible) Window.Close();
                return Task.CompletedTask;
            });
            // IsCancel lets Escape trigger this button; it closes the window only if it is still
            // visible.
            cancel.IsCancel = true;
                if (fixedFooter is null)
                {
                    // Without a fixed footer, a trailing Button in the form is treated as the
                    // primary action and moved into the footer beside cancel. The message takes
                    // its place at the end of the form. If the last child is not a Button, only
                    // cancel is shown.
                    var existingAction = Form.Children.LastOrDefault() as Button;
                    if (existingAction is not null) Form.Children.Remove(existingAction);
                    Form.Children.Add(Message);
                    DetachForm();
                    // The form's margin is zeroed because the surrounding layout supplies the
                    // 20-pixel padding.
                    Form.Margin = new Thickness(0);
                    var actions = existingAction is null ? DialogLayout.Actions(cancel) : DialogLayout.Actions(cancel, existingAction);
                    Window.Content = DialogLayout.WithFooter(Form, actions, new Thickness(20), 16);
                }
                else
                {
                    DetachForm();
                    Form.Margin = new Thickness(0);
                    fixedFooter.Spacing = 10;
                    // The message scrolls within 72 pixels, so a long text cannot push the buttons
                    // out of view.
                    fixedFooter.Children.Add(new ScrollViewer { Content = Message, MaxHeight = 72, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
                    var actions = DialogLayout.Actions();
                    // Buttons in the fixed footer get a larger, matching size.
                    cancel.MinHeight = 46; cancel.FontSize = 15; cancel.Padding = new Thickness(20, 10);
                    if (confirmation is not null) { confirmation.MinHeight = 46; confirmation.FontSize = 15; confirmation.Padding = new Thickness(20, 10); }
                    actions.Children.Add(cancel);
                    if (confirmation is not null) actions.Children.Add(confirmation);
                    fixedFooter.Children.Add(actions);
                    // Row 0 takes the remaining height for the body, and row 1 sizes to the
                    // footer. A supplied fixedBody replaces the default scrolling form.
                    var layout = new Grid
                    {
                    Name = "StyleBatchFixedLayout", RowDefinitions = new RowDefinitions("*,Auto"), RowSpacing = 12, Margin = new Thickness(20),
                    Children = { fixedBody ?? new ScrollViewer { Content = Form, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled } }
                };
                Grid.SetRow(fixedFooter, 1);
                layout.Children.Add(fixedFooter);
                Window.Content = layout;
                // Focus goes to cancel only in the fixed-footer layout, and only once the window
                // has opened.
                Window.Opened += (_, _) => cancel.Focus();
                }
                DialogLayout.Fit(Window, view.owner);
                // Registering the window before showing it makes any later Show call fail until
                // the window is removed from the list.
                view.dialogs.Add(Window);
                view.dialogMessage = Message;
                await Window.ShowDialog(view.owner);
                // ToArray snapshots the work list, so the wait covers only the tasks present when
                // the dialog closed.
                if (drainOwnedWork) await Task.WhenAll(ownedWork.ToArray());
            }

            // Asks over this dialog through the app dialog; returns the label of the button chosen,
            // or null when the question is dismissed.
            internal async Task<string?> Ask(string title, string message, string primary, string? cancel = null)
            {
                var result = await AppDialogs.ShowAsync(Window, new AppDialogRequest(title, message,
                    cancel is null ? AppDialogKind.Info : AppDialogKind.Confirmation, primary, null, cancel), () => Window.IsVisible, Cancellation.Token);
                // Any result other than primary or cancel, such as a dismissal, maps to null.
                return result switch { AppDialogResult.Primary => primary, AppDialogResult.Cancel => cancel, _ => null };
            }
        }
        private sealed record MatchReview(string Fingerprint, string[] Selected, int Cost);
        private sealed class MatchCard : IDisposable
        {
            internal readonly string Signature;
            internal readonly CancellationTokenSource Cancellation;
            internal Border? Root;
            internal Image? Image;
            internal Bitmap? Bitmap;
            internal Task Load = Task.CompletedTask;
            internal bool Disposed;

            internal MatchCard(string signature, CancellationToken parent)
            {
                Signature = signature;
                // Cancelling the parent cancels this card's loading, but cancelling the card
                // leaves the parent untouched.
                Cancellation = CancellationTokenSource.CreateLinkedTokenSource(parent);
            }
            public void Dispose()
            {
                // The Disposed flag makes repeated calls harmless.
                if (Disposed) return;
                Disposed = true;
                Cancellation.Cancel();
                // The image source is cleared before the bitmap is disposed, so the control never
                // keeps a disposed bitmap. Image must already be assigned before disposal.
                Image!.Source = null;
                Bitmap?.Dispose();
                Bitmap = null;
                // The token source is disposed only after Load finishes, so a running load can
                // still read the token.
                if (Load.IsCompleted) Cancellation.Dispose();
                else _ = Load.ContinueWith(_ => Cancellation.Dispose(), TaskScheduler.Default);
            }
        }
        private sealed class CoverWork(
            StyleLibraryStyle style,
            LibraryModel model,
            string identity,
            string reference,
            string output,
            string background,
            StyleMakeupAsset grooming,
            CoverPosterGenerator generator)
        {
            internal readonly StyleLibraryStyle Style = style;
            internal readonly LibraryModel Model = model;
            internal readonly string Identity = identity;
            internal readonly string Reference = reference;
            internal readonly string Output = output;
            internal readonly string Background = background;
            internal readonly StyleMakeupAsset Grooming = grooming;
            internal readonly CoverPosterGenerator Generator = generator;
            /// <summary>
            /// Progress state for one cover render, starting with the status text for a job that
            /// has not yet run.
            /// </summary>
            internal bool Running, Completed;
            internal string Status = "准备生成封面", Generated;
            internal StyleLibraryStyle? Updated;
        }
        private sealed class GeneratedCard(StyleGeneratedOutfit record)
        {
            internal readonly StyleGeneratedOutfit Record = record;
            internal readonly Image Image = new() { Height = 230, Stretch = Stretch.Uniform };
            internal readonly TextBlock State = T("双击查看原图", 12);
            internal CancellationTokenSource? Request;
            internal Bitmap? Bitmap;
            internal Button? Retry;
            internal int Generation;
            internal bool Visible, Opening;
        }
    }
}
