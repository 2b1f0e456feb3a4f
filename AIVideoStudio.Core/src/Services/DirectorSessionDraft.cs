/*
 * Immutable snapshot of a director session draft; trailing parameters default to no operation,
 * state or error, workflow version 1 and an unsubmitted request.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using AIVideoStudio.Core.Models;
namespace AIVideoStudio.Core.Services;
public sealed record DirectorSessionDraft(string Garment,string Style,string Key,int Count,string[] Sources,string Gender,
    CloudGarmentClient.BoardModelReference? ModelReference,string[] SavedItemIds,long CreatedAt,string? Operation=null,string? State=null,string? Error=null,int WorkflowVersion=1,bool RequestSubmitted=false);
