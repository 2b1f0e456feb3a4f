/*
 * Turns JSON rows that describe candidate products into outfit assessments and ranks companion
 * products against them. It also supplies the helpers an outfit author uses to add numbered
 * look-plan pieces, each with a matching instruction that cites its bound "@Image" media and
 * states locks on the product's look. CompanionRanking reads its referenceId, roles, assessments
 * and item rows, and AuthorContext reads the request, the rows, the frames and the height locks.
 * AuthorContext's add methods append to pieces, productsByPiece and instructions together, so ids
 * and lookups stay in step.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AIVideoStudio.Core.Models;
using static AIVideoStudio.Core.Services.ReferenceComposition;
using static AIVideoStudio.Core.Services.PhotoEnglish;

namespace AIVideoStudio.Core.Services;

public static partial class LocalPhotoPlan
{
    private sealed partial class CompanionRanking
    {
        public string referenceId = "";
        public HashSet<string> requiredRoles = new(StringComparer.Ordinal);
        public HashSet<string> lockedFamilies = new(StringComparer.Ordinal);
        public StyleOutfitCandidateAssessment[] assessments = [];
        /// <summary>
        /// Pairs each product with its JSON row; WithWearingRole falls back to a row's Role when no
        /// assessment exists.
        /// </summary>
        public (StyleOutfitProduct, JsonObject)[] items = [];

        /// <summary>
        /// Reads booleans with RowBool defaulting to true, so a missing Shape, Wear or Color field
        /// counts as a match; text fields fall back to the shared Row*Fallback strings.
        /// </summary>
        internal StyleOutfitCandidateAssessment AssessRow(
     (StyleOutfitProduct Product, JsonObject Row) x) {
            var data = x.Row;
            var axis = RowSix(data["Geometry"]);
            var differences = RowStrings(data["Differences"]);
            // Explicit true verdicts for both Shape and Wear override listed differences, which
            // are cleared so they do not fail the shape check below.
            if (differences.Length > 0 && RowVerdict(data["Shape"]) == true && RowVerdict(data["Wear"]) == true)
                differences = [];
            // Shape passes only if its field reads true and no differences remain; e.g. Shape
            // true, Wear false, Differences ["shorter hem"] keeps the difference and gives shape
            // false.
            var shape = RowBool(data["Shape"], true) && differences.Length == 0;
            var wear = RowBool(data["Wear"], true);
            var color = RowBool(data["Color"], true);
            var reason = RowTextOr(data["Reason"], RowReasonFallback);
            var details = RowTextOr(data["Description"], RowDescriptionFallback);
            var comparison = RowTextOr(data["Reference"], RowReasonFallback);
            return new StyleOutfitCandidateAssessment(
                x.Product.ProductId, RowTextOr(data["Role"], RowRoleFallback),
                shape, wear, color, reason,
                [.. x.Product.Images.Select(i => i.Id)], reason, reason, reason,
                new StyleOutfitSilhouetteComparison(
                    [referenceId], RowTextOr(data["Region"], RowRegionFallback), comparison, details,
                    axis[0], axis[1], axis[2], axis[3], axis[4], axis[5],
                    differences, shape && wear && differences.Length == 0, reason, "No additional claim."));
        }

        /// <summary>
        /// A role is open when it is not required and its family is not locked; a null family is
        /// looked up as the empty string.
        /// </summary>
        internal bool IsOpenRole(string role) =>
            !requiredRoles.Contains(role) && !lockedFamilies.Contains(RoleFamily(role) ?? "");

        /// <summary>
        /// Returns the first ordinal match's position, or int.MaxValue when the id has no
        /// assessment, so as a sort key unassessed products order after assessed ones.
        /// </summary>
        internal int AssessmentIndex(string id)
        {
            for (var i = 0; i < assessments.Length; i++)
                if (string.Equals(assessments[i].ProductId, id, StringComparison.Ordinal)) return i;
            return int.MaxValue;
        }

        /// <summary>
        /// Prefers the assessment's WearingRole; otherwise reads Role from the product's row, and
        /// Single throws unless exactly one item row has that product id.
        /// </summary>
        internal (StyleOutfitProduct companion, string wearingRole) WithWearingRole(
     StyleOutfitProduct companion) => (
            companion,
            assessments.FirstOrDefault(assessment => assessment.ProductId == companion.ProductId)?.WearingRole
                ?? S(items.Single(x => x.Item1.ProductId == companion.ProductId).Item2["Role"]));

        /// <summary>
        /// Ranks a companion by where its assessment sits, using the same int.MaxValue rule for
        /// unassessed products.
        /// </summary>
        internal int CompanionIndex((StyleOutfitProduct companion, string wearingRole) x) =>
            AssessmentIndex(x.companion.ProductId);
    }

    private sealed class WordSearch
    {
        public string text;
        /// <summary>
        /// Ordinal substring test, so it is case-sensitive and a word also matches inside a longer
        /// word, e.g. "hat" inside "chat".
        /// </summary>
        public bool ContainsAnyWord(string[] words) => words.Any(word => text.Contains(word, StringComparison.Ordinal));
    }

    /// <summary>The shots PickHeightShot may lock to a high or low camera.</summary>
    private struct HeightShotScope
    {
        /// <summary>
        /// Frame indices that PickHeightShot may choose from; it still skips the avoided shot and,
        /// where it can, shots already in heightLocks.
        /// </summary>
        public int[] usableHeightShots;
    }

    private sealed partial class AuthorContext
    {
        public StyleOutfitAuthorRequest request;
        /// <summary>
        /// Keyed one above the product's position: PairWithRow pairs product i with rows[i + 1].
        /// </summary>
        public Dictionary<int, JsonObject> rows;
        public List<StyleLookPlanPiece> pieces;
        public Dictionary<string, StyleOutfitProduct> productsByPiece;
        public StyleOutfitInputs inputs;
        public List<StyleOutfitPieceInstruction> instructions;
        public string referenceId;
        /// <summary>
        /// One list of views per target piece index; HasBackView treats an index past the end as
        /// having no views.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<StyleOutfitTargetView>> targetPieceViews;
        public IReadOnlyList<PhotoFraming> frames;
        public int backShotIndex;
        /// <summary>
        /// Shot index to elevation already fixed; PickHeightShot avoids these first and only
        /// re-locks a shot whose elevation differs from the wanted one.
        /// </summary>
        public Dictionary<int, ShotElevation> heightLocks;
        public Dictionary<string, string> bound;
        public int fullBodyIndex;
        public bool targetOnlyStyling;
        public bool requireSupport;
        public HashSet<string> support;
        public bool hasBackgroundPlate;
        public bool headlessBodyVisible;
        public LowerHalfCrop lowerHalfCrop;
        public int backViewPiece;
        public JsonArray shotRows;
        public HeadBox replicateHeadBox;
        public bool cameraV2;
        public (string, string)[] shotScriptPlan;
        public bool batchAngleVariation;
        public int walkShotIndex;
        public bool eyeLevelShoot;
        public string lensFeel;
        public bool synthesizedAutoFraming;
        public (StyleOutfitAuthority source, StyleOutfitMediaBinding binding)[] backgroundBindings;
        public int backgroundStart;
        public string finalIdentityLockText;
        public string finalTargetLockText;
        public bool overheadView;
        public string[] targetRefs;
        public JsonObject poseCamera;
        public Func<string, string> citeOf;

        internal string CiteImage(string id)
        {
            // Single throws when the id has no media binding or more than one, so callers must
            // pass a bound id.
            return "@Image" + request.Media.Single(m => m.SourceId == id).Index;
        }

        internal string CiteBinding(StyleOutfitImage image)
        {
            // Unlike CiteImage this returns null for an unbound image instead of throwing.
            var binding = request.Media.FirstOrDefault(m => m.SourceId == image.Id);
            return binding == null ? null : "@Image" + binding.Index;
        }

        internal string CiteProduct(StyleOutfitProduct p)
        {
            // Joins distinct bound citations, e.g. "@Image2/@Image3"; only if none is bound does
            // it fall back to the first image, which then must be bound.
            var cites = p.Images.Select(CiteBinding).Where(c => c != null).Distinct(StringComparer.Ordinal).ToArray();
            return cites.Length == 0 ? CiteImage(p.Images[0].Id) : string.Join("/", cites);
        }

        internal (StyleOutfitProduct, JsonObject) PairWithRow(StyleOutfitProduct p, int i)
        {
            return (p, rows[i + 1]);
        }

        internal void AddRowPiece(StyleOutfitProduct p, JsonNode r, int? citeSheet = null)
        {
            // Ids count up from the current piece count, e.g. "item-3" when two pieces exist;
            // productsByPiece.Add throws if that id is already a key.
            var id = "item-" + (pieces.Count + 1);
            var desc = StyleOutfitFastPreparation.WithWaistband(
        RowTextOr(r["Description"], RowDescriptionFallback), RowTextOr(r["Role"], RowRoleFallback),
        StyleOutfitFastPreparation.WaistbandOf(r["Waistband"]));
            pieces.Add(
        new StyleLookPlanPiece(
            id, desc, p.Required, RowTextOr(r["Role"], RowRoleFallback),
            false, true, null, true, false, !p.Required,
            StyleCompanionSource.SelectedProduct, p.ProductId, p.Images[0].Sha256,
            null, null, HowWornOf(r["HowWorn"])));
            productsByPiece.Add(id, p);
            // A given citeSheet index is cited directly and drops both the lock note and the
            // geometry list below.
            var cite = citeSheet is {} at
                ? "@Image" + at
                : CiteImage(p.Images[0].Id);
            var locked = Flag(inputs, "TargetGeometryLock");
            // Required products cited from their own image get a lock note, with the longer
            // geometry wording when the TargetGeometryLock flag is on; optional products get none.
            var note = p.Required && citeSheet is null
                ? locked
                    ? " [locked target product — primary displayed product; its type, colour, material, construction, fit, length, volume, proportions, trims and surface treatment come only from this image; never replaced, covered, cropped, shortened, slimmed or restyled by an item or silhouette from the style reference]"
                    : " [locked target product — primary displayed product; its type, colour, material and construction come only from this image; never replaced or covered by an item from the style reference]"
                : "";
            // Appends the row's six Geometry values, e.g. " Target geometry: a, b, c, d, e, f.",
            // only in the locked, required, unsheeted case.
            var axis = p.Required && citeSheet is null && locked
                ? RowSix(r["Geometry"])
                : [];
            instructions.Add(
        new StyleOutfitPieceInstruction(
            id,
            cite + note + ": " + desc
            + (axis.Length == 0 ? "" : " Target geometry: " + string.Join(", ", axis) + ".")));
        }

        internal void AddTargetPiece(StyleOutfitProduct p, string role, string description,
      IReadOnlyList<StyleOutfitImage> ownImages = null, bool citeEveryImage = false,
      IReadOnlyList<StyleOutfitTargetView> views = null, string howWorn = "")
        {
            // Target pieces are always marked required; the hash comes from the first of ownImages
            // when any are given, else the product's first image.
            var id = "item-" + (pieces.Count + 1);
            pieces.Add(
        new StyleLookPlanPiece(
            id, description, true, role, false, true, null, true, false, false,
            StyleCompanionSource.SelectedProduct, p.ProductId,
            (ownImages is { Count: > 0 } ? ownImages[0] : p.Images[0]).Sha256, null, null,
            howWorn));
            productsByPiece.Add(id, p);
            // Citation order: bound ownImages first, then every product image when citeEveryImage
            // is set, else the first product image alone.
            var cites = (ownImages ?? [])
                .Select(CiteBinding).Where(c => c != null).Distinct(StringComparer.Ordinal).ToArray();
            // With no reliable image binding, identify the whole group (every sheet of a multi-image
            // product) rather than silently dropping a sheet's front/back view.
            var cite = cites.Length > 0
                ? string.Join("/", cites)
                : citeEveryImage ? CiteProduct(p) : CiteImage(p.Images[0].Id);
            var text = cite
                       + " [locked target piece — " + role + "; primary displayed product; its type, colour, material, construction, fit, length, volume and surface treatment — including any visible surface treatment, print or embroidery — come only from this image; never replaced, covered, cropped, shortened, slimmed or restyled by an item or silhouette from the style reference]: "
                       + description;
            // Per-view detail, so each view is bound to the image the model actually sees and an
            // asymmetric feature stays on the wearer's side that the front shows.
            if (views is { Count: > 1 })
            {
                // Views are matched to product images by case-insensitive id, and a view whose
                // image is missing or unbound adds no coverage entry.
                var coverage = new List<string>();
                foreach (var view in views)
                {
                    var image = p.Images.FirstOrDefault(candidate =>
                        string.Equals(candidate.Id, view.ImageId, StringComparison.OrdinalIgnoreCase));
                    var cat = image == null ? null : CiteBinding(image);
                    if (cat != null)
                        coverage.Add(cat + " is the " + view.View + " view: " + view.Details);
                }
                // The coverage lock and the front and back detail lists are written only when at
                // least two views resolve to bound images.
                if (coverage.Count > 1)
                {
                    text +=
            " VIEW COVERAGE LOCK — " + string.Join("; ", coverage) + ". Front-facing frames take their details only from the front view; any frame that shows the back must reproduce the back view's own details (its own pockets, patches, seams, print or embroidery) and must not carry a front-only detail. Never move a back-only detail onto the front or a front-only detail onto the back. A shot photographed from behind must show the back of this garment, not a mirrored front. Side views are not exempt: a profile shows the side seam, not the front closure or the rear pockets rotated onto the hip. Keep every asymmetric front detail (front closure, offset buttons, asymmetric pocket) on the same wearer's side that the front view shows, and never mirror it to the opposite hip. The rear pockets, patches and back seams stay on the back even when the body turns.";
                    // Views count as front or back by a case-insensitive substring of their View
                    // name, and views with blank details are left out.
                    var frontDetails = views
                                     .Where(view => view.View.Contains("front", StringComparison.OrdinalIgnoreCase)
                                                    && !string.IsNullOrWhiteSpace(view.Details))
                                     .Select(view => view.Details.Trim()).ToArray();
                    var backDetails = views
                                    .Where(view => view.View.Contains("back", StringComparison.OrdinalIgnoreCase)
                                                   && !string.IsNullOrWhiteSpace(view.Details))
                                    .Select(view => view.Details.Trim()).ToArray();
                    if (frontDetails.Length > 0)
                        text += " FRONT-ONLY DETAILS — " + string.Join("; ", frontDetails) + ".";
                    if (backDetails.Length > 0)
                        text += " BACK-ONLY DETAILS — " + string.Join("; ", backDetails)
                                                        + ". These exist only on the back: never draw them on a front or side frame, and never carry a back-only seam, seam line, pocket, flap, patch, print, embroidery or hardware across the front of the garment. The front's own seams, panels and pockets follow the front view, not a line or shape borrowed from the back.";
                }
            }
            instructions.Add(
        new StyleOutfitPieceInstruction(
            id, text));
        }

        internal (StyleOutfitAuthority source, StyleOutfitMediaBinding binding) BindAuthority(StyleOutfitAuthority a)
        {
            // The binding is null when no media entry has the authority's id.
            return (a, request.Media.FirstOrDefault(m => m.SourceId == a.Id));
        }

        internal bool IsReferenceMedia(StyleOutfitMediaBinding m)
        {
            return m.SourceId == referenceId;
        }

        internal bool IsReferenceSheet(StyleOutfitMediaBinding m)
        {
            return m.SourceId == referenceId;
        }

        internal bool IsReferenceBinding(StyleOutfitMediaBinding m)
        {
            return m.SourceId == referenceId;
        }

        internal bool HasBackView(int index)
        {
            // Guards the index, so pieces added without view data report no back view instead of
            // throwing.
            if (targetPieceViews.Count <= index) return false;
            return targetPieceViews[index].Any(view => view.View.Contains("back", StringComparison.OrdinalIgnoreCase));
        }

        internal int LastFrameIndex(PhotoFraming[] wanted)
        {
            // Scans from the end, so it returns the latest frame whose framing is wanted, or -1
            // when no frame matches.
            for (var index = frames.Count - 1; index >= 0; index--)
                if (wanted.Contains(frames[index])) return index;
            return -1;
        }

        internal bool IsCloseFrame(int index)
        {
            // The back shot never counts as close, even when it is framed Mid, Upper or HeadOnly.
            return index != backShotIndex && frames[index] is PhotoFraming.Mid or PhotoFraming.Upper or PhotoFraming.HeadOnly;
        }

        internal int PickHeightShot(ShotElevation wanted, int? avoid, ref HeightShotScope a)
        {
            // Sorting puts index 0 last for a High request, then full-body frames before others;
            // High takes the first candidate and any other elevation the last, e.g. usable [0,2,3]
            // with frames FullBody, Mid, FullBody orders High as 3,2,0 and picks 3, and Low as
            // 0,3,2 and picks 2.
            var candidates = a.usableHeightShots.Where(index => index != avoid
                                                                && !heightLocks.ContainsKey(index))
                                                .OrderBy(index => wanted == ShotElevation.High
                                                                  && index == 0
                                                                      ? 2
                                                                      : 0)
                                                .ThenBy(index => frames[index] != PhotoFraming.FullBody ? 1 : 0)
                                                .ToArray();
            // When every usable shot is locked, a shot locked to a different elevation may be
            // taken and re-locked; the avoided shot and shots already at the wanted elevation stay
            // excluded.
            if (candidates.Length == 0)
                candidates = a.usableHeightShots.Where(index => index != avoid
                                                                && (!heightLocks.TryGetValue(index, out var fixedHeight)
                                                                    || fixedHeight != wanted))
                                                .OrderBy(index => wanted == ShotElevation.High
                                                                  && index == 0
                                                                      ? 2
                                                                      : 0)
                                                .ThenBy(index => frames[index] != PhotoFraming.FullBody ? 1 : 0)
                                                .ToArray();
            // -1 tells the caller that no shot can take the elevation.
            if (candidates.Length == 0) return -1;
            return wanted == ShotElevation.High ? candidates[0] : candidates[^1];
        }
    }
}
