/*
 * Holds the editable print calibration for an image of fixed width and height. It stores a centre
 * line, a neck line, a box, the real L-size length and chest in cm, a chest line and a length
 * line, and an image-confirmed flag. Every edit clears Approved, and only Confirm sets it, once
 * CanConfirm checks all values. Undo and redo stacks keep snapshots of the value and both lines,
 * and SetDimensions clears both stacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AIVideoStudio.Core.Services;

public readonly record struct LPrintReference(double X1, double Y1, double X2, double Y2);

public sealed class LPrintCalibrationState
{
    public double Width { get; }
    public double Height { get; }
    public PrintCalibrationValue Value { get; private set; }
    public double LengthCm { get; private set; }
    public double ChestCm { get; private set; }
    public bool ImageConfirmed { get; private set; }
    public LPrintReference ChestReference { get; private set; }
    public LPrintReference LengthReference { get; private set; }
    /// <summary>
    /// The horizontal span of the chest line divided by the chest in cm. For example, a line from x
    /// 100 to x 500 with a 50 cm chest gives 8 px/cm. PixelsPerCmY works the same way with the
    /// vertical span of the length line.
    /// </summary>
    public double PixelsPerCm => Valid(ChestCm) ? Math.Abs(ChestReference.X2 - ChestReference.X1) / ChestCm : 0;
    public double PixelsPerCmY => Valid(LengthCm) ? Math.Abs(LengthReference.Y2 - LengthReference.Y1) / LengthCm : 0;
    private static bool Valid(double n) => double.IsFinite(n) && n > 0;
    /// <summary>
    /// Both endpoints must be finite and lie inside the image, edges included.
    /// </summary>
    private bool Inside(LPrintReference r) =>
        new[] { r.X1, r.X2 }.All(x => double.IsFinite(x) && x >= 0 && x <= Width) &&
        new[] { r.Y1, r.Y2 }.All(y => double.IsFinite(y) && y >= 0 && y <= Height);
    /// <summary>
    /// Lengths must be between 0.1 and 300 cm and both scales between 0.1 and 10000 px/cm. The box
    /// must have a strictly positive width and height, and the image must be confirmed.
    /// </summary>
    public bool CanConfirm => Valid(Width) && Valid(Height) &&
        new[] { Value.CenterX, Value.NeckY, Value.Left, Value.Top, Value.Right, Value.Bottom }.All(double.IsFinite) &&
        Value.CenterX >= 0 && Value.CenterX <= Width && Value.NeckY >= 0 && Value.NeckY <= Height &&
        Value.Left >= 0 && Value.Top >= 0 && Value.Right <= Width && Value.Bottom <= Height &&
        ImageConfirmed && LengthCm >= .1 && LengthCm <= 300 && ChestCm >= .1 && ChestCm <= 300 &&
        Inside(ChestReference) && Inside(LengthReference) &&
        PixelsPerCm >= .1 && PixelsPerCm <= 10000 && PixelsPerCmY >= .1 && PixelsPerCmY <= 10000 &&
        Value.Right > Value.Left && Value.Bottom > Value.Top;
    public LPrintCalibrationState(double width, double height, PrintCalibrationValue? value = null)
    {
        Width = width;
        Height = height;
        // Approved is forced to false even when the value passed in is approved.
        Value = (value ?? new PrintCalibrationValue(width/2,0,0,0,width,height,0,false)) with { Approved = false };
    }
    private readonly Stack<(PrintCalibrationValue, LPrintReference, LPrintReference)> undo=new();
    private readonly Stack<(PrintCalibrationValue, LPrintReference, LPrintReference)> redo=new();
    public void SetDimensions(double length, double chest)
    {
        // If nothing changed, the call returns early and the history is kept; Equals treats NaN as
        // equal to NaN.
        if (length.Equals(LengthCm) && chest.Equals(ChestCm)) return;
        LengthCm = length;
        ChestCm = chest;
        ImageConfirmed = false;
        Value = Value with { Approved = false };
        // New sizes change both scales, so older snapshots are discarded.
        undo.Clear();
        redo.Clear();
    }
    public void SetImageConfirmed(bool confirmed)
    {
        ImageConfirmed = confirmed;
        Value = Value with { Approved = false };
    }
    public void Restore(LPrintReference chest, LPrintReference length, bool confirmed, bool approved)
    {
        ChestReference = chest;
        LengthReference = length;
        ImageConfirmed = confirmed;
        // A restored approval stands only if the restored state passes CanConfirm.
        Value = Value with { Approved = approved && CanConfirm };
    }
    public void Checkpoint()
    {
        undo.Push((Value, ChestReference, LengthReference));
        redo.Clear();
    }
    public void Change(Func<PrintCalibrationValue, PrintCalibrationValue> edit, bool checkpoint = true)
    {
        var next = edit(Value);
        // Any non-finite coordinate makes the edit a no-op, and no checkpoint is taken.
        if (new[] { next.CenterX, next.NeckY, next.Left, next.Top, next.Right, next.Bottom }.Any(x => !double.IsFinite(x)))
            return;
        if (checkpoint) Checkpoint();
        // Left and Top are capped at one pixel below the size, and Right and Bottom are kept at
        // least 1. For example, Left -5 becomes 0 and Right 0 becomes 1; Right > Left is enforced
        // only by CanConfirm.
        Value = next with
        {
            CenterX=Math.Clamp(next.CenterX,0,Width), NeckY=Math.Clamp(next.NeckY,0,Height),
            Left=Math.Clamp(next.Left,0,Width-1), Top=Math.Clamp(next.Top,0,Height-1),
            Right=Math.Clamp(next.Right,1,Width), Bottom=Math.Clamp(next.Bottom,1,Height),
            Approved=false
        };
    }
    /// <summary>
    /// A checkpoint is taken first, so a measurement can be undone.
    /// </summary>
    public void MeasureChest(double x1,double y1,double x2,double y2)
    { Checkpoint(); ChestReference=new(x1,y1,x2,y2); Value=Value with{Approved=false}; }
    public void MeasureLength(double x1,double y1,double x2,double y2)
    { Checkpoint(); LengthReference=new(x1,y1,x2,y2); Value=Value with{Approved=false}; }
    public void Confirm()
    {
        if (!CanConfirm)
            throw new InvalidOperationException("请填写真实L码衣长/平铺胸宽、确认底图为L码，并完成两条测量线。");
        Value=Value with{Approved=true};
    }
    /// <summary>
    /// The current state moves to redo, and the restored value always comes back unapproved.
    /// </summary>
    public void Undo()
    {
        if(undo.TryPop(out var previous))
        {
            redo.Push((Value, ChestReference, LengthReference));
            Value=previous.Item1; ChestReference=previous.Item2; LengthReference=previous.Item3; Value=Value with{Approved=false};
        }
    }
    public void Redo()
    {
        if(redo.TryPop(out var next))
        {
            undo.Push((Value, ChestReference, LengthReference)); Value=next.Item1; ChestReference=next.Item2; LengthReference=next.Item3; Value=Value with{Approved=false};
        }
    }
}
