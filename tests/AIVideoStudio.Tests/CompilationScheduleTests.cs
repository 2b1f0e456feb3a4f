using System.Text.Json.Nodes;
using AIVideoStudio.Core.Video;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Multi-look compilation: the reference phases read from an analysis. An entry swallowed by the
/// phase before it merges into that phase and adds no outfit phase of its own.
/// </summary>
public class CompilationScheduleTests
{
    [Fact]
    public void SwallowedPhaseAddsNoOutfitPhase()
    {
        var analysis = JsonNode.Parse("""
            { "reference_phases": ["0-1.2: black coat", "0.2-1: black coat", "1.2-5: white dress"] }
            """);

        Assert.True(CompilationSchedule.TryReadPhases(analysis, 5, out var phases));

        Assert.Equal(["black coat", "white dress"], phases.Select(phase => phase.ReferenceOutfit));
    }
}
