/*
 * Pairs a fixed PhotoFinishRange with an observable Value, so a slider can take its label, bounds
 * and step from the range and bind the value both ways.
 */
using AIVideoStudio.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AIVideoStudio.App.ViewModels;

/// <summary>视界的<b>调色旋钮</b>（<c>PhotoFinishParameter</c>）—— 每个旋钮自己的范围与单位。</summary>
public sealed partial class PhotoFinishParameter : ObservableObject
{
    public PhotoFinishRange Range { get; }

    [ObservableProperty] private double _value;
    public string Label => Range.Label;
    public double Minimum => Range.Minimum;
    public double Maximum => Range.Maximum;
    public double Step => Range.Step;

    public PhotoFinishParameter(PhotoFinishRange range, double value)
    {
        Range = range;
        // Setting the field directly skips change notification during construction.
        _value = value;
    }
}
