using System.Security.Cryptography;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>A copied garment image that led a runtime to a specific frozen Look.</summary>
public sealed record StyleOutfitBoardAssociation(
    string GarmentId,
    string LookId,
    string AssetId,
    string BoardSha256,
    StyleOutfitInputs Inputs,
    StyleOutfitSession Session,
    StyleOutfitAuthorRequest Request,
    string IdentityPath,
    string OutfitHash,
    string RawPath,
    string ReceiptPath,
    string CacheKey,
    string BoardPath = "")
{
    /// <summary>Copies the original identity and frozen Look with another shot count.</summary>
    public StyleOutfitInputs CreatePhotoInputs(int shotCount)
    {
        // Shot counts outside 1 to 30 are rejected before the board is read.
        if (shotCount is < 1 or > 30) throw new ArgumentOutOfRangeException(nameof(shotCount));
        if (Inputs.GeneratedIdentity)
        {
            // Fail locally when the accepted board changed or is unavailable instead of
            // letting the remote preflight discover the mismatch.
            if (string.IsNullOrWhiteSpace(BoardPath) || !File.Exists(BoardPath)
                || Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(BoardPath))) != BoardSha256)
            {
                throw new StyleOutfitPreparationException(
                    "outfit_board_association_invalid",
                    "The accepted generated identity board changed or is unavailable.",
                    null);
            }
        }

        // The frozen look is rebuilt from the session so the new inputs carry the original look
        // decisions rather than asking for a new plan.
        var frozenLook = new StyleOutfitFrozenLook(
            Session.LookPlan,
            Session.Relations,
            Session.BaseStates,
            Session.SharedPromptEnglish,
            Session.BoardStateInstructions,
            Session.GeneratedIdentity,
            Session.GeneratedIdentityEnglish,
            Session.Brief,
            Session.RecolorDecisions,
            Session.CandidateAssessments,
            Session.Context);
        // The original framing plan is exact only for the original shot count.
        var inputs = Inputs with
        {
            ShotCount = shotCount,
            FramingPlan = shotCount == Inputs.ShotCount ? Inputs.FramingPlan : null,
            FrozenLook = frozenLook,
            GeneratedIdentityImage = Inputs.GeneratedIdentity
                ? new StyleOutfitImage("generated-person-" + BoardSha256, BoardSha256,
                    Path.GetFullPath(BoardPath))
                : Inputs.GeneratedIdentityImage
        };
        // A JSON round trip with the authoring options returns a fresh object graph, so later
        // changes do not reach the stored Inputs or Session.
        return JsonSerializer.Deserialize<StyleOutfitInputs>(
            JsonSerializer.Serialize(inputs, StyleOutfitAuthoring.JsonOptions),
            StyleOutfitAuthoring.JsonOptions)!;
    }
}
