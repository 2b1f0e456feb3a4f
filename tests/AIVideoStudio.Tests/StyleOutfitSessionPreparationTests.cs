/*
 * Checks that StyleOutfitSessionPreparation.PrepareAsync keeps each session its author answers
 * with, under one scope and a session folder inside this test's own temp directory, and reuses it
 * instead of asking the author again. Each test builds inputs from tiny image files hashed with
 * SHA-256 and passes a stub author that counts its calls in a shared array. The tests then compare
 * paths, hashes and call counts across repeated calls. xUnit creates a new class instance for each
 * test, so no records carry over between facts.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// StyleOutfitSessionPreparation.PrepareAsync's retained records under one account scope: a
/// headless one-shot outfit whose author answers with a valid session.
/// </summary>
public class StyleOutfitSessionPreparationTests
{
    private const string Scope = "account-1";
    /// <summary>
    /// A GUID in "N" format is 32 hex digits with no hyphens, which gives each test instance its
    /// own empty folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "aivideo-outfit-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task RetainedRecordsAreReusedAcrossCallsOfOneScope()
    {
        var (calls, author) = Author("receipt");
        var first = await Prepare(Inputs("wool"), author);
        await Prepare(Inputs("cotton"), author);
        // Same facts as the first call, so this should hit the wool record rather than author a
        // new one.
        var again = await Prepare(Inputs("wool"), author);

        Assert.Equal(first.RawPath, again.RawPath);
        // Only wool and cotton reach the author: 2 calls, not 3.
        Assert.Equal(2, calls[0]);
    }

    [Fact]
    public async Task AnAnswerWithoutReceiptIsRetainedAndReused()
    {
        var (calls, author) = Author(null);
        await Prepare(Inputs("wool"), author);
        var again = await Prepare(Inputs("wool"), author);

        // With no receipt, the reused record's receipt file holds this fixed marker text, and the
        // author still ran only once.
        Assert.Equal("retained_receipt_not_proof_bearing", File.ReadAllText(again.ReceiptPath));
        Assert.Equal(1, calls[0]);
    }

    [Fact]
    public async Task AnAcceptedRecordIsRestoredFromItsRawPath()
    {
        var (_, author) = Author("receipt");
        var prepared = await Prepare(Inputs("wool"), author);
        // RestoreAccepted is private and static. If it is renamed, GetMethod returns null and the
        // Invoke below throws.
        var restore = typeof(StyleOutfitSessionPreparation).GetMethod("RestoreAccepted", BindingFlags.NonPublic | BindingFlags.Static)!;

        var restored = (StyleOutfitPreparedSession)restore.Invoke(null, [prepared.RawPath, Scope])!;

        Assert.Equal(prepared.CacheKey, restored.CacheKey);
        Assert.Equal(prepared.OutfitHash, restored.OutfitHash);
    }

    private Task<StyleOutfitPreparedSession> Prepare(StyleOutfitInputs inputs,
        Func<StyleOutfitAuthorRequest, int, CancellationToken, Task<StyleOutfitAuthorResponse>> author) =>
        new StyleOutfitSessionPreparation().PrepareAsync(inputs, "", "", Path.Combine(_dir, "sessions"), Scope, author);

    private StyleOutfitInputs Inputs(string facts)
    {
        // The image bytes and ids are fixed, so their hashes are equal on every call; only the
        // facts text differs between inputs.
        var product = Image("p1-front", [1, 2, 3]);
        var reference = Image("ref", [4, 5, 6]);
        return new StyleOutfitInputs("style-1", "", [reference],
            [new StyleOutfitProduct("p1", "Coat", [product], facts, true)], 1, [], Headless: true);
    }

    private StyleOutfitImage Image(string id, byte[] bytes)
    {
        Directory.CreateDirectory(_dir);
        var path = Path.Combine(_dir, id + ".jpg");
        File.WriteAllBytes(path, bytes);
        // Convert.ToHexString gives uppercase hex; for example, the three bytes 1, 2, 3 hash to a
        // 64-character string.
        return new StyleOutfitImage(id, Convert.ToHexString(SHA256.HashData(bytes)), path);
    }

    /// <summary>Answers every request with one valid session; calls[0] counts the author calls.</summary>
    private static (int[] Calls, Func<StyleOutfitAuthorRequest, int, CancellationToken, Task<StyleOutfitAuthorResponse>> Author) Author(string? receipt)
    {
        // A one-element array lets the lambda and the test share one mutable counter.
        var calls = new int[1];
        return (calls, (request, _, _) =>
        {
            calls[0]++;
            const string shared = "A navy wool coat worn open over a plain base, soft daylight.";
            // ProductImageSha256 is copied from the request's first media item, so the session
            // names the same image the request carried.
            var session = new StyleOutfitSession(1, "style-1", "",
                new StyleOutfitBrief(["ref"], "straight", "single layer", "navy", "wool", "worn open", "the coat",
                    [new StyleOutfitEvidence("ref", "torso", "a straight navy coat")]),
                new StyleLookPlan("A navy coat look", "coat", [new StyleLookPlanPiece("coat", "navy wool coat", IsTarget: true,
                    WearingRole: "outerwear", Source: StyleCompanionSource.SelectedProduct, ProductId: "p1",
                    ProductImageSha256: request.Media[0].Sha256)], []),
                [], [],
                [new StyleOutfitShot("shot-1", ["coat"], [], [new StyleOutfitView("coat", "front", ["p1-front"], false)],
                    "eye level", "standing", "calm", "as in the reference", shared + " Photo of @Image1 styled like @Image2.", [])],
                shared + " Board of @Image1 styled like @Image2.", SharedPromptEnglish: shared);
            return Task.FromResult(new StyleOutfitAuthorResponse(
                JsonSerializer.Serialize(session, StyleOutfitAuthoring.JsonOptions), receipt!));
        });
    }
}
