using AIVideoStudio.Core.Services;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Print center, AI calibration draft: the chest line the analysis returns may run right to left;
/// the draft's print area still spans the chest, inset 15% at each end.
/// </summary>
public class PrintCalibrationDraftTests
{
    [Fact]
    public void ChestLineDrawnRightToLeftKeepsThePrintAreaAcrossTheChest()
    {
        var draft = PrintCalibrationDefaults.CreateDraft(1000, 1200, 70, 50, 500, 100,
            new LPrintReference(700, 400, 300, 400), new LPrintReference(500, 100, 500, 1100));

        Assert.Equal(360, draft.Value.Left, 6);
        Assert.Equal(640, draft.Value.Right, 6);
    }
}
