using System.Reflection;
using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Mac;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Settings, 拍摄风格: the label picked in the window's list (its index handed to
/// SettingsViewModel.PhotoLineSetIndex, as both lists do) is the style saved and the one reported.
/// </summary>
[Collection("Services hub")]
public class PhotoLineSetTests
{
    [Fact]
    public void ThePickedLabelIsTheStyleSavedAndReported()
    {
        var labels = (string[])typeof(MainWindow).GetField("PhotoLineSetLabels", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        var start = Services.CloneCurrentSettings();
        start.PhotoLineSet = "A";
        Services.SaveSettings(start);
        var settings = new SettingsViewModel();

        foreach (var (label, saved) in new[] { ("偏风格化", "B"), ("偏写实", "A") })
        {
            settings.PhotoLineSetIndex = Array.IndexOf(labels, label);

            Assert.Equal(saved, Services.Settings.PhotoLineSet);
            Assert.Contains("已切换拍摄风格：" + label, settings.StatusMessage);
        }
    }
}
