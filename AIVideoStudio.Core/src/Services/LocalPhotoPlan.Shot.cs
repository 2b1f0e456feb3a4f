using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

// The members of Assemble's closure (AuthorContext, .7) that its shot builder (.8 BuildShot) and
// Assemble (.5) call, and the per-shot scope BuildShot creates.
public static partial class LocalPhotoPlan
{
    private sealed partial class AuthorContext
    {
        /// <summary>The @Image tag of a source id; Assemble's reference cite.</summary>
        internal string Ref(string id) => CiteImage(id);

        /// <summary>A shot's Use key names a scene object; it resolves to the piece that object was bound to.</summary>
        internal string ResolveUse(string key) => bound[key];

        /// <summary>
        /// Authored performance text may name a scene object by its key (for example "bag_1"); the
        /// image prompt names the bound piece's description instead. Plain words are left alone.
        /// </summary>
        internal string MatchVariableObjectText(string text)
        {
            foreach (var (key, pieceId) in bound)
            {
                if (key.Length == 0 || !key.Any(c => c == '_' || char.IsDigit(c))) continue;
                var piece = pieces.FirstOrDefault(p => p.Id == pieceId);
                if (piece is null) continue;
                text = Regex.Replace(text, @"(?<![\w])" + Regex.Escape(key) + @"(?![\w])",
                    StyleOutfitFastPreparation.WithoutWaistband(piece.Description).TrimEnd('.'));
            }
            return text;
        }

        /// <summary>Shots a high or low camera may be locked to: not the back shot, the walk shot or a close frame.</summary>
        internal bool UsableHeightShot(int index) =>
            index != backShotIndex && index != walkShotIndex && !IsCloseFrame(index);

        /// <summary>Every bound image tag of a piece's product; none for a piece without a product.</summary>
        internal string[] PieceRefs(StyleLookPlanPiece piece) =>
            productsByPiece.TryGetValue(piece.Id, out var product) ? CiteProduct(product).Split('/') : [];

        /// <summary>The contract-V2 identity source sentence.</summary>
        internal string IdentityFromReferenceClause() =>
            " IDENTITY SOURCE — " + Ref("identity") + " is the only face and identity authority; "
            + Ref(referenceId) + " supplies style, pose and scene evidence only, never the person.";
    }

    /// <summary>One shot's piece visibility and views (created by BuildShot).</summary>
    private sealed class ShotScope
    {
        public AuthorContext owner = null!;
        public int i;
        public HashSet<string> hidden = null!;
        public string[] used = null!;
        public string view = "";
        public StyleOutfitAuthority? fixedAction;
        public string camera = "";
        public StyleOutfitPieceVisibility[] visibility = [];

        /// <summary>A piece whose wearing role the shot lists in HiddenRoles is out of frame.</summary>
        internal StyleOutfitPieceVisibility PieceVisibility(StyleLookPlanPiece piece) =>
            hidden.Contains(piece.WearingRole)
                ? new StyleOutfitPieceVisibility(piece.Id, StyleOutfitVisibility.OutOfFrame, "outside shot " + (i + 1) + "'s crop")
                : new StyleOutfitPieceVisibility(piece.Id, StyleOutfitVisibility.Visible, "inside shot " + (i + 1) + "'s crop");

        /// <summary>
        /// The piece's view in this shot: a generated piece has no source image; a style-evidence
        /// piece cites its reference photo; a product piece cites its own product images.
        /// </summary>
        internal StyleOutfitView PieceView(StyleLookPlanPiece piece)
        {
            if (piece.Source == StyleCompanionSource.Generated)
                return new StyleOutfitView(piece.Id, view, Array.Empty<string>(), true);
            var outside = visibility.Any(v => v.PieceId == piece.Id && v.Visibility == StyleOutfitVisibility.OutOfFrame);
            if (owner.productsByPiece.TryGetValue(piece.Id, out var product))
                // The validator requires every product view to cite that product's images.
                return BindView(piece.Id, view, product.Images, false);
            var evidence = owner.inputs.References.Where(reference => piece.EvidencePhotoIds?.Contains(reference.Id) == true).ToArray();
            return evidence.Length == 0
                ? new StyleOutfitView(piece.Id, view, Array.Empty<string>(), true)
                : BindView(piece.Id, view, evidence, outside);
        }
    }

    private static string PoseCameraText(JsonObject poseCamera, string key) => OptionalS(poseCamera[key]!) ?? "";

    private static bool TargetGeometryEngagesEyewearCrop(string? role) => IsEyewearRole(role);

    private static bool IsGarmentRole(string? role) => RoleFamily(role ?? "") is "upper" or "lower" or "full";
}
