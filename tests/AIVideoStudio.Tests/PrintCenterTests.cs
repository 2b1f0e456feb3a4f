using System.Globalization;
using System.Reflection;
using System.Text.Json.Nodes;
using AIVideoStudio.Mac.Platform;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Print center view: its private number reader is reached by reflection (the view is internal).
/// </summary>
public class PrintCenterTests
{
    [Fact]
    public void JsonFractionReadsTheSameUnderACommaDecimalLocale()
    {
        var read = typeof(MacKeychainSecretProtector).Assembly.GetType("AIVideoStudio.Mac.PrintCenterView")!
            .GetMethod("N", BindingFlags.NonPublic | BindingFlags.Static)!;
        var culture = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Assert.Equal(1.5, (double)read.Invoke(null, [JsonValue.Create(1.5), 0d])!);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
