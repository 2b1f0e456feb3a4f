/*
 * Drives the product card list of a production view: a ListBox bound to the presented collection
 * shows one card per product. Render reconciles presented with products in order, then refreshes
 * each card that is currently realized on screen. Cards are tracked in the realized map, which
 * attach and detach events keep, and rebuild their content only when a tracked value of the row
 * has changed. Template and selection handlers edit the checked products or their checkboxes, then
 * call SaveSession and Render in that order. Lifecycle handlers load templates, restore the
 * session once, and cancel any running operation.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.VisualTree;
using AIVideoStudio.Core;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class DetailProductionView
    {
        private void ConfigureProductList()
        {
            // Zeroes container padding, margin and border and stretches the content, so the card
            // Border alone sets each row's look.
            Style container = new(s => s.OfType<ListBoxItem>());
            container.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0)));
            container.Setters.Add(new Setter(MarginProperty, new Thickness(0)));
            container.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0)));
            container.Setters.Add(new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            cards.Styles.Add(container);
            // Selected, hovered and keyboard-focused rows keep a transparent background and
            // border, so the ListBox adds no highlight of its own over the card.
            foreach (string state in new[] { ":selected", ":pointerover", ":focus-visible" })
            {
                Style selected = new(s => s.OfType<ListBoxItem>().Class(state));
                selected.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent));
                selected.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent));
                cards.Styles.Add(selected);
            }
            ScrollViewer.SetHorizontalScrollBarVisibility(cards, ScrollBarVisibility.Disabled);
            cards.ItemsSource = presented;
            // Recycling is off (the false argument), so each built Border stays tied to the single
            // row captured here.
            cards.ItemTemplate = new FuncDataTemplate<Product>((row, _) =>
            {
                if (row is null) return new Border();
                Border border = Card(new StackPanel());
                border.Tag = row;
                ProductCard entry = new(border);
                // Attaching records the card as realized and builds its content; detaching drops
                // the mapping only if it still points to this entry, since another container for
                // the same row may already have replaced it.
                border.AttachedToVisualTree += (_, _) => { realized[row] = entry; RefreshCard(row, entry); };
                border.DetachedFromVisualTree += (_, _) =>
                {
                    if (realized.GetValueOrDefault(row) == entry) realized.Remove(row);
                    // The row's checkbox is removed from its panel only when it sits inside this
                    // card, which frees it to be placed in another card.
                    if (row.Selected.GetVisualAncestors().Contains(border) && row.Selected.Parent is Panel panel) panel.Children.Remove(row.Selected);
                    border.Child = null;
                    // Index -1 forces the next RefreshCard to rebuild this entry, unless the row
                    // has left products and IndexOf also returns -1.
                    entry.Index = -1;
                };
                return border;
            }, false);
        }

        private void RefreshCard(Product row, ProductCard entry)
        {
            int index = products.IndexOf(row);
            // The rebuild is skipped when the position, the Input and Facts references, the
            // message, the template, the output and the checkbox placement all match the last
            // build. Input and Facts are compared by reference, so a change is only seen if it
            // comes as a new object.
            if (entry.Index == index &&
                ReferenceEquals(entry.Input, row.Input) &&
                ReferenceEquals(entry.Facts, row.Facts) &&
                entry.Message == row.Message &&
                entry.Template == row.TemplateId &&
                entry.Output == row.OutputDirectory &&
                (row.Selected.GetVisualAncestors().Contains(entry.Border))) return;
            // Clearing the child first detaches the old content before the new content is built.
            entry.Border.Child = null;
            entry.Border.Child = BuildProductContent(row);
            entry.Input = row.Input; entry.Facts = row.Facts; entry.Message = row.Message;
            entry.Template = row.TemplateId; entry.Output = row.OutputDirectory; entry.Index = index;
        }

        private void Render()
        {
            // Walks backward so RemoveAt does not shift indices that are still to be visited.
            for (int index = presented.Count - 1; index >= 0; index--)
                if (!products.Contains(presented[index])) presented.RemoveAt(index);
            // Example: products [A,B,C] and presented [C,A]: at 0, A is moved from 1 to give
            // [A,C]; at 1, B is missing and is inserted to give [A,B,C]; at 2, C already matches.
            for (int index = 0; index < products.Count; index++)
            {
                if (index >= presented.Count || !ReferenceEquals(presented[index], products[index]))
                {
                    int current = presented.IndexOf(products[index]);
                    if (current >= 0) presented.Move(current, index);
                    else presented.Insert(index, products[index]);
                }
            }
            // Iterates a snapshot, so changes to realized during the refreshes cannot break the
            // enumeration.
            foreach (KeyValuePair<Product, ProductCard> item in realized.ToArray())
                if (products.Contains(item.Key)) RefreshCard(item.Key, item.Value);
            RefreshPending();
        }

        /// <summary>
        /// Every slider has a fixed width of 210.
        /// </summary>
        internal static Slider CreateSlider(string name, double value, double min, double max) { Slider slider = new() { Name = name, Value = value, Minimum = min, Maximum = max, Width = 210 }; return slider; }
        internal static StackPanel LabeledSlider(string label, Slider slider) { StackPanel panel = Column(Text(label, 12, "#F2F3F5"), slider); panel.Spacing = 0; return panel; }
        private Task OnRunClicked() => Run(true);

        private Task OnApplyTemplateClicked()
        {
            // Only checked products take the picked template.
            foreach (Product product in products.Where(x => x.Selected.IsChecked == true)) product.TemplateId = SelectedTemplate;
            SaveSession();
            Render();
            return Task.CompletedTask;
        }

        private Task OnRunAgainClicked() => Run(true);
        private Task OnRunPartialClicked() => Run(false);
        private void OnCancelClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { operation?.Cancel(); }

        private Task OnSelectAllClicked()
        {
            foreach (Product product in products) product.Selected.IsChecked = true;
            SaveSession();
            Render();
            return Task.CompletedTask;
        }

        private Task OnSelectNoneClicked()
        {
            foreach (Product product in products) product.Selected.IsChecked = false;
            SaveSession();
            Render();
            return Task.CompletedTask;
        }

        private void OnTemplateSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Picker changes are ignored while an operation is in progress.
            if (operation is not null) return;
            foreach (Product product in products.Where(x => x.Selected.IsChecked == true)) product.TemplateId = SelectedTemplate;
            SaveSession();
            Render();
        }

        private async void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            RefreshPending();
            LoadPrivateTemplates();
            RefreshTemplatePicker();
            // The restored flag is set before the await, so a reattach during Restore cannot start
            // a second restore.
            if (!restored) { restored = true; await Restore(); }
        }

        /// <summary>
        /// Detaching cancels any running operation; closing disposes the view.
        /// </summary>
        private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e) { operation?.Cancel(); }
        private void OnClosed(object? sender, EventArgs e) { Dispose(); }

        private sealed record SizeDraft(string Size, Dictionary<string, string> Values);
        private sealed record ColorDraft(string Name, int Image, bool Selected);
        private sealed partial record FactsDraft(string Context, Dictionary<string, string> Fields, List<SizeDraft> Sizes, string SaleSizes, List<(string Name, string Value)> Attributes, List<ColorDraft> Colors, Dictionary<string, int> Roles, Dictionary<string, List<string>> Orders, HashSet<string> Expanded);
    }
}
