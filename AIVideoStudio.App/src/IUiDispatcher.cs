/*
 * Lets code queue work onto the UI thread and check whether it already runs there.
 */
using System;

namespace AIVideoStudio.App;

public interface IUiDispatcher
{
    void Post(Action action);
    bool HasThreadAccess { get; }
}
