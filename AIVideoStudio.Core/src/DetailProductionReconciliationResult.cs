/*
 * Reports a reconciliation outcome as separate cleared and blocked flags, a message and a nullable
 * usage id.
 */
using System.Collections.Concurrent;using System.Threading;using AIVideoStudio.Core.Models;using AIVideoStudio.Core.Services;namespace AIVideoStudio.Core.Services;
public sealed record DetailProductionReconciliationResult(bool Cleared,bool Blocked,string Message,long? UsageId);
