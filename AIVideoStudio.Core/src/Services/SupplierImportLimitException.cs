namespace AIVideoStudio.Core.Services;

/// <summary>Reports a supplier batch limit.</summary>
public sealed class SupplierImportLimitException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, so existing handlers of that type also catch it.
    /// </summary>
    public SupplierImportLimitException(string message) : base(message) { }
}
