// Stands in for macOS AVKit: AVPlayerView, the view that shows an AVPlayer with its transport
// controls. A plain stand-in: it holds its player and settings and draws nothing.
using AppKit;
using AVFoundation;

namespace AVKit;

public enum AVPlayerViewControlsStyle
{
    None = 0,
    Inline = 1,
    Floating = 2,
    Minimal = 3,
    Default = Inline
}

public class AVPlayerView : NSView
{
    public AVPlayer? Player { get; set; }
    public AVPlayerViewControlsStyle ControlsStyle { get; set; }
    public string VideoGravity { get; set; } = "";
}
