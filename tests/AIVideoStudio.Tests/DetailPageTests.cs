using System.Reflection;
using System.Runtime.CompilerServices;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac;
using Avalonia.Controls;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Detail page (MainWindow.DetailTemplates.cs): a private template applied to the checked
/// products from the "my templates" dialog stays theirs when the page's template picker is
/// rebuilt afterwards, as it is when the dialog closes.
/// </summary>
[Collection("Services hub")]
public class DetailPageTests
{
    const BindingFlags Member = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    [Fact]
    public void PickerRebuildKeepsTheAppliedPrivateTemplate()
    {
        // Another test's program code may have made a pool thread Avalonia's UI thread; the page is
        // built on this one, as Avalonia's own unit tests do.
        typeof(Avalonia.Threading.Dispatcher).GetMethod("ResetBeforeUnitTests", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, null);
        var viewType = typeof(MainWindow).GetNestedType("DetailProductionView", BindingFlags.NonPublic)!;
        var owner = (MainWindow)RuntimeHelpers.GetUninitializedObject(typeof(MainWindow));
        var view = Activator.CreateInstance(viewType, owner)!;
        viewType.GetField("privateTemplates", Member)!.SetValue(view,
            new[] { DetailProductionTemplateCatalog.Hu with { Id = "private-1", Name = "我的" } });
        viewType.GetField("restored", Member)!.SetValue(view, true);
        var product = Activator.CreateInstance(viewType.GetNestedType("Product", BindingFlags.NonPublic)!, "/tmp/product-a", "/tmp/work-a")!;
        var products = (System.Collections.IList)viewType.GetField("products", Member)!.GetValue(view)!;
        products.Add(product);
        var templateId = product.GetType().GetField("TemplateId")!;
        templateId.SetValue(product, "private-1");

        viewType.GetMethod("RefreshTemplatePicker", Member)!.Invoke(view, null);

        Assert.Equal("private-1", templateId.GetValue(product));
        Assert.Equal("yep-original-v1", ((ComboBoxItem)((ComboBox)viewType.GetField("template", Member)!.GetValue(view)!).SelectedItem!).Tag);
        viewType.GetMethod("Dispose")!.Invoke(view, null);
    }
}
