/*
 * Names the phase a supplier import reports as its progress.
 */
namespace AIVideoStudio.Core.Services;

public enum SupplierImportProgressPhase
{
    Scanning,
    Analyzing,
    Uploading,
    Saving,
    Completed,
    Stopping,
    Verifying,
    Compressing
}
