using AIVideoStudio.Core.Models;
namespace AIVideoStudio.Core.Services;public sealed record DetailProductionAnalysisResult(string JournalId,DetailProductionFacts Facts,int ChargedCent,bool SettlementPending,bool SourceChangedAfterAnalysis);
