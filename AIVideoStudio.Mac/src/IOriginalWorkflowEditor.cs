/*
 * Contract for an editor that exposes a view, starts, and closes asynchronously.
 */
using Avalonia.Controls;

namespace AIVideoStudio.Mac;

internal interface IOriginalWorkflowEditor
{
    Control View { get; }

    void Start();

    Task CloseAsync();
}
