using System.Collections.Concurrent;
using AIVideoStudio.Core.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Text.Json;
using AIVideoStudio.Core.Services;
namespace AIVideoStudio.Mac;
// Centralized resources for Windows-equivalent interactions.
internal static class MacDesignTokens
{
    // DESIGN.md dark palette.
    internal const string Canvas = "#14171B";
    /// <summary>
    /// Colours are hex strings, parsed by whatever consumes them.
    /// </summary>
    internal const string Sidebar = "#1B2026";
    internal const string Surface = "#1D222C";
    internal const string SurfaceRaised = "#242831";
    internal const string ImageSurface = "#151922";
    internal const string Border = "#343B4A";
    internal const string Accent = "#A68FF8";
    internal const string AccentSoft = "#302A4B";
    internal const string Text = "#F2F3F5";
    internal const string TextMuted = "#A2A7B0";
    // WCAG-compatible semantic status colors: error text reaches 6.5:1 on
    // Surface, the most restrictive dark background used elsewhere.
    internal const string Error = "#F2A0A2";
    internal const string Success = "#8ED5A1";
}
