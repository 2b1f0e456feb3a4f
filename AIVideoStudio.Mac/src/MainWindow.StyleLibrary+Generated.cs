/*
 * Holds the state of one session that loads generated outfit cards for a selected style. IsCurrent
 * is true only while the view still owns it, its token is not cancelled, the view's
 * generatedLifetime is still this session's cancellation source, version equals detailVersion, and
 * the view's selected style is this same object. Results from a replaced or stale session can
 * therefore be detected and dropped.
 */
using System.Collections.Generic;
using System.Threading;
using AIVideoStudio.Core.Services;
using Avalonia.Controls;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class StyleLibraryView
    {
        internal sealed partial class GeneratedOutfitsSession
        {
            internal StyleLibraryView view;
            internal CancellationToken token;
            internal CancellationTokenSource cancellation;
            internal int version;
            internal StyleLibraryStyle style;
            internal bool loading;
            internal Button action;
            internal TextBlock state;
            internal StyleGeneratedOutfitsClient generatedClient;
            internal int offset;
            /// <summary>
            /// Holds pairs of strings that have already been handled.
            /// </summary>
            internal HashSet<(string, string)> seen;
            internal Grid grid;
            internal TextBlock heading;

            internal bool IsCurrent() =>
                view.Owns() && !token.IsCancellationRequested &&
                ReferenceEquals(view.generatedLifetime, cancellation) &&
                version == view.detailVersion &&
                ReferenceEquals(view.selected, style);

            internal bool IsCancelled() => token.IsCancellationRequested;

            private ImagePreviewEntry OriginalPreview(GeneratedCard card) =>
                new("搭配成图", ct => generatedClient.OriginalAsync(card.Record, ct));
        }
    }
}
