/*
 * Checks a styled-outfit request and the session planned from it, and returns string failure codes
 * rather than throwing on a broken rule. ValidateInputs checks the request on its own: style, shot
 * count, identity mode, source images, products, auxiliary images and any frozen look. It also
 * merges in the photography input codes. Validate starts from those input failures, then checks
 * the session against the inputs and the frozen look, including brief, pieces, candidate
 * assessments, relations, states, views and English prompts, and merges in context and photography
 * session codes. OutfitHash fingerprints the plan fields through SHA-256 over their JSON, and the
 * small helpers at the end hold the hex, view, JSON and state-key rules the validators share.
 */
namespace AIVideoStudio.Core.Services;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Stateless helpers only, so every call depends solely on its arguments and on the other
/// validators it invokes.
/// </summary>
public static class StyleOutfitValidation
{
    /// <summary>
    /// The result is valid only when no code was collected, and the warnings list is always empty
    /// here. Codes are kept once each and sorted ordinally, so the output does not depend on the
    /// order of the checks below.
    /// </summary>
    public static AIVideoStudio.Core.Models.StyleLookShotValidation ValidateInputs(
        AIVideoStudio.Core.Models.StyleOutfitInputs inputs
    )
    {
        // An ordinal set, so a code raised by several checks, or also by the photography
        // validator, appears once.
        var errors = new HashSet<string>(StringComparer.Ordinal);
        // Records the code only when the condition is false, so each call below states the rule
        // that must hold.
        void Add(bool value, string code)
        {
            if (!value)
                errors.Add(code);
        }

        Add(!string.IsNullOrWhiteSpace(inputs.StyleId), "outfit_style_invalid");
        // Keep the protocol's lower bound and the 30-cell ceiling.
        Add(inputs.ShotCount >= 1 && inputs.ShotCount <= 30, "outfit_shot_count_changed");
        // Photography input codes share the same set, so overlaps with codes raised here collapse.
        foreach (
            var f in AIVideoStudio.Core.Services.StyleOutfitPhotographyValidation.ValidateInputs(
                inputs
            )
        )
            errors.Add(f);
        // With a headless or generated identity, IdentitySha256 must be null or empty. Otherwise
        // it must be 64 hex characters. For example, a headless request that still carries a hash
        // fails.
        Add(
            inputs.Headless || inputs.GeneratedIdentity
                ? string.IsNullOrEmpty(inputs.IdentitySha256)
                : ValidImage(inputs.IdentitySha256),
            "outfit_identity_invalid"
        );
        // Headless and generated identity are exclusive, and setting both is its own code.
        Add(!inputs.Headless || !inputs.GeneratedIdentity, "outfit_identity_modes_conflict");
        // A generated identity image may be absent. If one is present, GeneratedIdentity must be
        // on and the image must have an Id, a Path and a 64-hex hash.
        Add(
            inputs.GeneratedIdentityImage == null
                || (inputs.GeneratedIdentity && SafeImage(inputs.GeneratedIdentityImage)),
            "outfit_generated_identity_source_invalid"
        );
        // Once a frozen look exists, a generated identity must already have its image. Without a
        // frozen look, the image may still be pending.
        Add(
            !inputs.GeneratedIdentity
                || inputs.FrozenLook == null
                || inputs.GeneratedIdentityImage != null,
            "outfit_generated_identity_source_missing"
        );
        // An empty reference list fails even though All would be true on it.
        Add(
            inputs.References.Count > 0 && inputs.References.All(SafeImage),
            "outfit_reference_invalid"
        );
        // At least one product, and at least one of them marked Required.
        Add(
            inputs.Products.Count > 0 && inputs.Products.Any(p => p.Required),
            "outfit_required_product_missing"
        );
        // Every product needs an id and at least one image, and every image must pass SafeImage.
        // An empty product list passes here and is caught by the previous check.
        Add(
            inputs.Products.All(p =>
                !string.IsNullOrWhiteSpace(p.ProductId)
                && p.Images.Count > 0
                && p.Images.All(SafeImage)
            ),
            "outfit_product_images_invalid"
        );
        // Duplicates are keyed on product id, a NUL separator and the upper-cased hash of the
        // first image. For example, "p1" with "ab…" and "p1" with "AB…" collapse to one key, the
        // distinct count drops below the product count, and the code is added.
        Add(
            inputs
                .Products.Select(p =>
                    p.ProductId + "\0" + p.Images.FirstOrDefault()?.Sha256.ToUpperInvariant()
                )
                .Distinct(StringComparer.Ordinal)
                .Count() == inputs.Products.Count,
            "outfit_product_inputs_invalid"
        );
        // A null auxiliary list is treated as empty, so the checks below pass trivially for it.
        var auxiliary =
            inputs.Auxiliary
            ?? Array.Empty<AIVideoStudio.Core.Models.StyleOutfitAuthority>();
        // Each auxiliary authority needs an id, a role and an image that passes SafeImage.
        Add(
            auxiliary.All(a =>
                !string.IsNullOrWhiteSpace(a.Id)
                && !string.IsNullOrWhiteSpace(a.Role)
                && SafeImage(a.Image)
            ),
            "outfit_auxiliary_invalid"
        );
        // Source ids come from reference ids, every product image id and auxiliary ids. The
        // literal "identity" is added only when a user-supplied identity image is in use.
        var ids = inputs
            .References.Select(i => i.Id)
            .Concat(inputs.Products.SelectMany(p => p.Images).Select(i => i.Id))
            .Concat(auxiliary.Select(a => a.Id))
            .Concat(inputs.Headless || inputs.GeneratedIdentity ? [] : ["identity"])
            .ToArray();
        // The generated identity image, when present, counts as one more source id.
        var protocolSourceIds = ids.Concat(
            inputs.GeneratedIdentityImage == null ? [] : [inputs.GeneratedIdentityImage.Id]
        ).ToArray();
        // Any id repeated across these groups fails, for example a reference and a product image
        // both named "img1".
        Add(
            protocolSourceIds.Distinct(StringComparer.Ordinal).Count() == protocolSourceIds.Length,
            "outfit_source_ids_invalid"
        );
        // All source images, plus a generated identity still to come, must fit in ten.
        Add(
            protocolSourceIds.Length
                + (
                    inputs.GeneratedIdentity && inputs.GeneratedIdentityImage == null
                        ? 1
                        : 0
                ) <= 10,
            "outfit_source_limit_exceeded"
        );
        // Frozen-look checks run only when a look has already been frozen.
        var frozen = inputs.FrozenLook;
        if (frozen is not null)
        {
            // A frozen look must carry its brief.
            Add(frozen.Brief is not null, "outfit_frozen_provenance_missing");
            // The frozen look must have been made in the same identity mode the request now uses.
            Add(
                frozen.GeneratedIdentity == inputs.GeneratedIdentity,
                "outfit_frozen_identity_mode_changed"
            );
            // For a generated identity, the frozen identity text must be non-blank and appear
            // verbatim, with ordinal matching, inside the frozen shared prompt. A non-generated
            // look passes this check.
            Add(
                frozen.GeneratedIdentity
                    ? !string.IsNullOrWhiteSpace(frozen.GeneratedIdentityEnglish)
                        && (
                            frozen.SharedPromptEnglish?.Contains(
                                frozen.GeneratedIdentityEnglish,
                                StringComparison.Ordinal
                            ) == true
                        )
                    : true,
                "outfit_frozen_generated_identity_invalid"
            );
            // The frozen identity text must also pass PhotoEnglish.Validate. A FormatException
            // maps to the same code, which the set keeps once; any other exception type reaches
            // the caller.
            if (frozen.GeneratedIdentity)
            {
                try
                {
                    PhotoEnglish.Validate(frozen.GeneratedIdentityEnglish);
                }
                catch (FormatException)
                {
                    errors.Add("outfit_frozen_generated_identity_invalid");
                }
            }
            Add(
                !string.IsNullOrWhiteSpace(frozen.SharedPromptEnglish),
                "outfit_frozen_shared_prompt_invalid"
            );
            // Runs even when the prompt is blank, so the code can be raised twice and kept once.
            // Only FormatException is turned into the code.
            try
            {
                PhotoEnglish.Validate(frozen.SharedPromptEnglish);
            }
            catch (FormatException)
            {
                errors.Add("outfit_frozen_shared_prompt_invalid");
            }
            // Every SelectedProduct piece in the frozen plan must still name a current product
            // whose images include the pinned hash, compared ignoring case.
            Add(
                frozen
                    .LookPlan.Pieces.Where(p =>
                        p.Source == AIVideoStudio.Core.Models.StyleCompanionSource.SelectedProduct
                    )
                    .All(p =>
                        inputs.Products.Any(product =>
                            product.ProductId == p.ProductId
                            && product.Images.Any(i =>
                                i.Sha256.Equals(
                                    p.ProductImageSha256,
                                    StringComparison.OrdinalIgnoreCase
                                )
                            )
                        )
                    ),
                "outfit_frozen_product_source_missing"
            );
        }
        // No warnings are produced at the input stage.
        return new(errors.Count == 0, [.. errors.OrderBy(x => x, StringComparer.Ordinal)], []);
    }

    /// <summary>
    /// Starts from the input failures, so a session can never be valid while its inputs fail.
    /// Warnings are collected separately and do not affect validity.
    /// </summary>
    public static AIVideoStudio.Core.Models.StyleLookShotValidation Validate(
        AIVideoStudio.Core.Models.StyleOutfitInputs inputs,
        AIVideoStudio.Core.Models.StyleOutfitSession session
    )
    {
        // Seeding from ValidateInputs means input codes and session codes share one deduplicated
        // set.
        var errors = new HashSet<string>(
            ValidateInputs(inputs).Failures,
            StringComparer.Ordinal
        );
        var warnings = new HashSet<string>(StringComparer.Ordinal);

        void Add(bool ok, string code)
        {
            if (!ok)
                errors.Add(code);
        }
        // A blank value records the code without calling PhotoEnglish. Otherwise only a
        // FormatException from it records the code.
        void ValidateEnglish(string value, string code)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                errors.Add(code);
                return;
            }
            try
            {
                PhotoEnglish.Validate(value);
            }
            catch (FormatException)
            {
                errors.Add(code);
            }
        }
        // The ordinal set of reference ids is used for the duplicate check below and later as the
        // allowed pool for the brief's cluster.
        var referenceIds = inputs
            .References.Select(x => x.Id)
            .ToHashSet(StringComparer.Ordinal);
        // Duplicate reference ids show as a smaller set. For example, ids "a","a" give a set count
        // of 1 against a list of 2.
        Add(
            inputs.References.Count > 0
                && referenceIds.Count == inputs.References.Count
                && inputs.References.All(x =>
                    !string.IsNullOrWhiteSpace(x.Id) && ValidSha(x.Sha256)
                ),
            "outfit_reference_invalid"
        );
        // Same duplicate rule as the input stage, but keys here are compared ignoring case instead
        // of being upper-cased first.
        Add(
            inputs.Products.Count > 0
                && inputs
                    .Products.Select(x =>
                        x.ProductId + "\0" + x.Images.FirstOrDefault()?.Sha256
                    )
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count() == inputs.Products.Count,
            "outfit_product_inputs_invalid"
        );
        // Image paths are not required here. Only image ids and the 64-hex hash are checked.
        Add(
            inputs.Products.All(p =>
                !string.IsNullOrWhiteSpace(p.ProductId)
                && p.Images.Count > 0
                && p.Images.All(i =>
                    !string.IsNullOrWhiteSpace(i.Id) && ValidSha(i.Sha256)
                )
            ),
            "outfit_product_images_invalid"
        );
        // The identity hash must also equal the session's exactly with ordinal ==, so the same hex
        // in a different letter case counts as a change.
        Add(
            (
                inputs.Headless || inputs.GeneratedIdentity
                    ? string.IsNullOrEmpty(inputs.IdentitySha256)
                    : ValidSha(inputs.IdentitySha256)
            ) && session.IdentitySha256 == inputs.IdentitySha256,
            "outfit_identity_changed"
        );
        Add(
            session.GeneratedIdentity == inputs.GeneratedIdentity,
            "outfit_identity_mode_changed"
        );
        // With a generated identity, the session's identity profile must be valid English and
        // appear verbatim inside the shared prompt. Otherwise the session must carry no profile at
        // all.
        if (inputs.GeneratedIdentity)
        {
            ValidateEnglish(session.GeneratedIdentityEnglish, "outfit_generated_identity_profile_invalid");
            Add(
                !string.IsNullOrWhiteSpace(session.GeneratedIdentityEnglish)
                    && (
                        session.SharedPromptEnglish?.Contains(
                            session.GeneratedIdentityEnglish,
                            StringComparison.Ordinal
                        ) == true
                    ),
                "outfit_generated_identity_profile_missing"
            );
        }
        else
            Add(
                string.IsNullOrEmpty(session.GeneratedIdentityEnglish),
                "outfit_generated_identity_profile_unexpected"
            );
        // Only session Version 1 is accepted, and the style id must match the request.
        Add(session.Version == 1 && session.StyleId == inputs.StyleId, "outfit_style_changed");
        // The session must hold exactly the requested number of shots, within 1 to 30.
        Add(
            inputs.ShotCount is >= 1 and <= 30 && session.Shots.Count == inputs.ShotCount,
            "outfit_shot_count_changed"
        );
        var auxiliary =
            inputs.Auxiliary
            ?? Array.Empty<AIVideoStudio.Core.Models.StyleOutfitAuthority>();
        // These are all non-auxiliary source ids; an auxiliary authority may not reuse any of
        // them.
        var nonAuxiliaryIds = inputs
            .References.Select(i => i.Id)
            .Concat(inputs.Products.SelectMany(p => p.Images).Select(i => i.Id))
            .Concat(inputs.Headless || inputs.GeneratedIdentity ? [] : ["identity"])
            .Concat(
                inputs.GeneratedIdentityImage == null
                    ? []
                    : [inputs.GeneratedIdentityImage.Id]
            )
            .ToHashSet(StringComparer.Ordinal);
        // Auxiliary ids must be unique, each entry needs id, role, image id, path and a 64-hex
        // hash, and no entry may collide with the non-auxiliary ids.
        Add(
            auxiliary.Select(a => a.Id).Distinct(StringComparer.Ordinal).Count()
                == auxiliary.Count
                && auxiliary.All(a =>
                    !string.IsNullOrWhiteSpace(a.Id)
                    && !string.IsNullOrWhiteSpace(a.Role)
                    && !string.IsNullOrWhiteSpace(a.Image.Id)
                    && !string.IsNullOrWhiteSpace(a.Image.Path)
                    && ValidSha(a.Image.Sha256)
                    && !nonAuxiliaryIds.Contains(a.Id)
                ),
            "outfit_auxiliary_invalid"
        );
        var frozen = inputs.FrozenLook;
        if (frozen is not null)
        {
            // Once frozen, the identity mode and profile text must not change in the session.
            Add(
                frozen.GeneratedIdentity == session.GeneratedIdentity
                    && frozen.GeneratedIdentityEnglish == session.GeneratedIdentityEnglish,
                "outfit_frozen_generated_identity_changed"
            );
            // Each frozen component is compared by serializing both sides to JSON and comparing
            // the text, so any field difference, or null against non-null, counts as a change.
            Add(
                ProtocolJson(frozen.Brief, session.Brief),
                "outfit_frozen_brief_changed"
            );
            Add(
                ProtocolJson(frozen.RecolorDecisions, session.RecolorDecisions),
                "outfit_frozen_recolor_decisions_changed"
            );
            Add(
                ProtocolJson(frozen.CandidateAssessments, session.CandidateAssessments),
                "outfit_frozen_candidate_assessments_changed"
            );
            Add(
                ProtocolJson(frozen.LookPlan, session.LookPlan),
                "outfit_frozen_look_changed"
            );
            Add(
                ProtocolJson(frozen.Relations, session.Relations),
                "outfit_frozen_relations_changed"
            );
            Add(
                ProtocolJson(frozen.BaseStates, session.BaseStates),
                "outfit_frozen_base_states_changed"
            );
            // The shared prompt is compared as a plain string, so even whitespace changes count.
            Add(
                frozen.SharedPromptEnglish == session.SharedPromptEnglish,
                "outfit_frozen_shared_prompt_changed"
            );
            Add(
                ProtocolJson(frozen.BoardStateInstructions, session.BoardStateInstructions),
                "outfit_frozen_board_instructions_changed"
            );
        }
        // Shot ids must be non-blank and unique under ordinal comparison.
        Add(
            session.Shots.Select(x => x.Id).Distinct(StringComparer.Ordinal).Count()
                == session.Shots.Count
                && session.Shots.All(x => !string.IsNullOrWhiteSpace(x.Id)),
            "outfit_shot_ids_invalid"
        );
        var brief = session.Brief;
        // The cluster is the set of reference photos the brief relies on. It bounds the evidence,
        // style-evidence pieces, candidate sources and views below.
        var cluster = brief.ClusterPhotoIds.ToHashSet(StringComparer.Ordinal);
        // The cluster must be non-empty and free of duplicates, and every id in it must be a
        // reference id.
        Add(
            cluster.Count > 0
                && cluster.Count == brief.ClusterPhotoIds.Count
                && cluster.IsSubsetOf(referenceIds),
            "outfit_cluster_invalid"
        );
        // All six descriptive brief fields must be filled.
        Add(
            new[] { brief.Silhouette, brief.Layering, brief.Palette, brief.Materials, brief.WearingMethod, brief.ProductFocus }.All(x => !string.IsNullOrWhiteSpace(x)),
            "outfit_brief_incomplete"
        );
        // Each evidence entry must cite a cluster photo and give a region and an observation.
        Add(
            brief.Evidence.Count > 0
                && brief.Evidence.All(x =>
                    cluster.Contains(x.PhotoId)
                    && !string.IsNullOrWhiteSpace(x.Region)
                    && !string.IsNullOrWhiteSpace(x.Observation)
                ),
            "outfit_evidence_invalid"
        );
        var pieces = session.LookPlan.Pieces;
        // Piece ids serve as the node set for relations, state validity and per-shot piece
        // coverage.
        var ids = pieces.Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
        Add(
            pieces.Count > 0
                && ids.Count == pieces.Count
                && pieces.All(x =>
                    !string.IsNullOrWhiteSpace(x.Id)
                    && !string.IsNullOrWhiteSpace(x.Description)
                    && !string.IsNullOrWhiteSpace(x.WearingRole)
                ),
            "outfit_pieces_invalid"
        );
        // The target id must name a piece that is itself flagged IsTarget.
        Add(
            pieces.Any(x => x.Id == session.LookPlan.TargetPieceId && x.IsTarget),
            "outfit_target_missing"
        );
        Add(!string.IsNullOrWhiteSpace(session.LookPlan.Summary), "outfit_summary_missing");
        // Each required product needs a SelectedProduct piece with its id and one of its image
        // hashes, compared ignoring case. The code is recorded once however many are missing.
        foreach (
            var product in inputs.Products.Where(x =>
                x.Required
                )
        )
            Add(
                pieces.Any(x =>
                    x.Source == AIVideoStudio.Core.Models.StyleCompanionSource.SelectedProduct
                    && x.ProductId == product.ProductId
                    && product.Images.Any(i => i.Sha256.Equals(x.ProductImageSha256, StringComparison.OrdinalIgnoreCase))
                ),
                "outfit_required_product_missing"
            );
        foreach (var p in pieces)
        {
            // No piece may cover the target piece.
            Add(
                !p.CoversTarget,
                "outfit_target_covered"
            );
            // A piece cannot both keep its original colour and allow recolouring.
            Add(
                !p.KeepOriginalColor || !p.RecolorAllowed,
                "outfit_colour_conflict"
            );
            switch (p.Source)
            {
                case AIVideoStudio.Core.Models.StyleCompanionSource.SelectedProduct:
                    // The lookup already requires the pinned hash, so it finds nothing when the
                    // product id exists but the image does not.
                    var product = inputs.Products.FirstOrDefault(x =>
                        x.ProductId == p.ProductId
                        && x.Images.Any(i => i.Sha256.Equals(p.ProductImageSha256, StringComparison.OrdinalIgnoreCase))
                    );
                    Add(
                        product != null
                            && product.Images.Any(i =>
                                i.Sha256.Equals(
                                    p.ProductImageSha256,
                                    StringComparison.OrdinalIgnoreCase
                                )
                            ),
                        "outfit_real_product_source_changed"
                    );
                    // True when any recolour decision is judged grounded for this piece given all
                    // product ids. A null decision list gives false.
                    var exact = session.RecolorDecisions?.Any(d =>
                        StyleCompanionColorFallback.IsGrounded(
                            p,
                            d,
                            [.. inputs.Products.Select(x => x.ProductId)]
                        )
                    ) == true;
                    // Recolouring is allowed only on a non-target piece that is not listed to keep
                    // its colour. The product must also be approved for virtual recolour, or be
                    // backed by a grounded decision.
                    Add(
                        !p.RecolorAllowed
                            || (
                                !p.IsTarget
                                && (
                                    inputs.KeepOriginalColorPieceIds?.Contains(
                                        p.Id,
                                        StringComparer.Ordinal
                                    ) != true
                                )
                                && (
                                    inputs.VirtualRecolorProductIds?.Contains(p.ProductId, StringComparer.Ordinal)
                                        == true
                                    || exact
                                )
                            ),
                        "outfit_recolour_not_authorized"
                    );
                    // The warning is added whenever recolour is on and a grounded decision exists,
                    // even if the product is also in the virtual recolour list.
                    if (p.RecolorAllowed && exact)
                        warnings.Add("outfit_virtual_recolor_fallback");
                    break;
                // Style-evidence pieces must cite cluster photos and a region, and they can never
                // be the target.
                case AIVideoStudio.Core.Models.StyleCompanionSource.StyleEvidence:
                    Add(
                        p.EvidencePhotoIds is { Count: > 0 }
                            && p.EvidencePhotoIds.All(cluster.Contains)
                            && !string.IsNullOrWhiteSpace(p.EvidenceRegion),
                        "outfit_companion_evidence_invalid"
                    );
                    Add(!p.IsTarget, "outfit_target_not_real");
                    break;
                // Generated pieces need explicit permission, a palette role and a non-target role.
                // Each one also adds a warning.
                case AIVideoStudio.Core.Models.StyleCompanionSource.Generated:
                    Add(
                        inputs.AllowGeneratedCompanions,
                        "outfit_generated_not_allowed"
                    );
                    Add(
                        !p.IsTarget && !string.IsNullOrWhiteSpace(p.PaletteRole),
                        "outfit_generated_plan_invalid"
                    );
                    warnings.Add("outfit_generated_fallback");
                    break;
                // Any other source value is rejected.
                default:
                    errors.Add("outfit_source_invalid");
                    break;
            }
        }
        // Non-required products are the candidates that assessments must compare.
        var candidates = inputs
            .Products.Where(p => !p.Required)
            .ToArray();
        var assessments = session.CandidateAssessments ?? Array.Empty<AIVideoStudio.Core.Models.StyleOutfitCandidateAssessment>();
        // Every candidate must be resolved by at least one assessment, matched by object
        // reference. An equal but separate product instance therefore does not count.
        Add(
            candidates.All(p =>
                assessments.Any(a => ReferenceEquals(StyleOutfitCandidateSelection.ResolveProduct(candidates, a), p))
            ),
            "outfit_candidate_comparison_missing"
        );
        // Assessments are grouped by role, product id and resolved first-image hash, ignoring
        // case. An unresolved assessment contributes an empty hash part, and two in one group are
        // a duplicate.
        Add(
            assessments
                .GroupBy(a => a.WearingRole + "\0" + a.ProductId + "\0" + StyleOutfitCandidateSelection.ResolveProduct(candidates, a)?.Images.FirstOrDefault()?.Sha256, StringComparer.OrdinalIgnoreCase)
                .All(g => g.Count() == 1),
            "outfit_candidate_assessment_duplicate"
        );
        foreach (var a in assessments)
        {
            var candidate = StyleOutfitCandidateSelection.ResolveProduct(candidates, a);
            // An assessment must resolve to a candidate and cite at least one of that candidate's
            // images. Every cited id must be either a candidate image or a cluster photo. For
            // example, ["c1img","photo3"] with photo3 in the cluster passes, while ["photo3"]
            // alone fails.
            Add(
                candidate is not null
                    && a.SourceImageIds is { Count: > 0 }
                    && a.SourceImageIds.Any(id =>
                        candidate.Images.Any(i => i.Id == id)
                    )
                    && a.SourceImageIds.All(id =>
                        candidate.Images.Any(i => i.Id == id)
                        || cluster.Contains(id)
                    ),
                "outfit_candidate_evidence_invalid"
            );
            // All five reasoning fields must be filled.
            Add(
                new[] { a.WearingRole, a.WholeOutfitReason, a.ShapeReason, a.WearingReason, a.ColorReason }.All(s => !string.IsNullOrWhiteSpace(s)),
                "outfit_candidate_reason_incomplete"
            );
        }
        // Companions are non-target pieces whose product id is not a required product.
        foreach (
            var companion in pieces.Where(p =>
                !p.IsTarget
                && !inputs.Products.Any(x =>
                    x.Required && x.ProductId == p.ProductId
                )
            )
        )
        {
            // Any ArgumentException raised in this block is recorded as candidate evidence failure
            // instead of escaping.
            try
            {
                // Only SelectedProduct companions with a product id resolve to a product, which
                // must also hold the pinned image hash.
                var product = companion.Source == AIVideoStudio.Core.Models.StyleCompanionSource.SelectedProduct
                    && !string.IsNullOrWhiteSpace(companion.ProductId)
                    ? inputs.Products.FirstOrDefault(p =>
                        p.ProductId == companion.ProductId
                        && p.Images.Any(i => i.Sha256.Equals(companion.ProductImageSha256, StringComparison.OrdinalIgnoreCase))
                    ) : null;
                var productImage = product is null
                    ? null
                    : product.Images.FirstOrDefault(i =>
                        i.Sha256.Equals(
                            companion.ProductImageSha256,
                            StringComparison.OrdinalIgnoreCase
                        )
                    );
                // An exact match needs an assessment for the same product and role that is shape
                // and wearing compatible and cites the pinned image. The != binds before &&, so
                // original-colour compatibility must be the opposite of RecolorAllowed. The
                // silhouette must be absent, or preserve style with an empty, non-null difference
                // list.
                var exactCandidate = productImage is not null
                    && assessments.Any(a =>
                        a.ProductId == companion.ProductId
                        && a.WearingRole == companion.WearingRole
                        && a.ShapeCompatible
                        && a.WearingCompatible
                        && a.OriginalColorCompatible
                            != companion.RecolorAllowed
                        && a.SourceImageIds?.Contains(
                            productImage.Id,
                            StringComparer.Ordinal
                        ) == true
                        && (
                            a.Silhouette is null
                            || (
                                a.Silhouette.CanPreserveStyle
                                && a.Silhouette.CriticalDifferences is { Count: 0 }
                            )
                        )
                    );
                if (
                    companion.Source
                        == AIVideoStudio.Core.Models.StyleCompanionSource.SelectedProduct
                )
                {
                    // A locked placeholder is a "user-companion:" product whose pinned image is
                    // cited by some assessment of that product, whatever its compatibility flags.
                    var lockedPlaceholder =
                        companion.ProductId?.StartsWith(
                            "user-companion:",
                            StringComparison.Ordinal
                        ) == true
                        && productImage is not null
                        && assessments.Any(a =>
                            a.ProductId == companion.ProductId
                            && a.SourceImageIds?.Contains(productImage.Id, StringComparer.Ordinal) == true
                        );
                    // A placeholder that is not also an exact match is accepted below but flagged
                    // with a warning.
                    if (lockedPlaceholder && productImage is not null && !exactCandidate)
                        warnings.Add("outfit_locked_companion_conflict");
                    // A selected companion passes only with a resolved product and either an exact
                    // candidate match or a locked placeholder.
                    Add(
                        product is not null
                            && (exactCandidate || (lockedPlaceholder && productImage is not null)),
                        "outfit_candidate_priority_changed"
                    );
                }
            }
            catch (ArgumentException)
            {
                errors.Add("outfit_candidate_evidence_invalid");
            }
        }

        foreach (var r in session.Relations)
        {
            // Both ends must be existing pieces, and a piece cannot relate to itself.
            Add(
                ids.Contains(r.SubjectPieceId)
                    && ids.Contains(r.ObjectPieceId)
                    && r.SubjectPieceId != r.ObjectPieceId,
                "outfit_relation_piece_invalid"
            );
            // Only these six kinds are accepted, compared case-sensitively.
            Add(
                r.Kind is "inside" or "outside" or "over" or "under" or "touches" or "adjacent",
                "outfit_relation_kind_invalid"
            );
            Add(
                !string.IsNullOrWhiteSpace(r.Region) && !string.IsNullOrWhiteSpace(r.Reason),
                "outfit_relation_evidence_missing"
            );
        }

        // Each pair names opposite directions of one ordering, and each pair is checked for cycles
        // on its own.
        foreach (
            var pair in new[]
            {
                ("inside", "outside"),
                ("over", "under"),
            }
        )
        {
            // Converse kinds are flipped onto one direction. "A inside B" and "B outside A" both
            // give the edge A→B, so "shirt inside jacket" plus "shirt outside jacket" gives
            // shirt→jacket and jacket→shirt.
            var edges = session.Relations
                .Where(x => x.Kind == pair.Item1 || x.Kind == pair.Item2)
                .Select(x =>
                    x.Kind == pair.Item1
                        ? (x.SubjectPieceId, x.ObjectPieceId)
                        : (x.ObjectPieceId, x.SubjectPieceId)
                )
                .ToArray();
            // Depth-first search with the current path held in the stack. Meeting a node already
            // on the path means a cycle, and a node is removed when its branch is done, so
            // reaching a node twice by different paths is not a cycle.
            bool Cycle(string node, HashSet<string> stack)
            {
                if (!stack.Add(node))
                    return true;
                foreach (var next in edges.Where(x => x.Item1 == node))
                    if (Cycle(next.Item2, stack))
                        return true;
                stack.Remove(node);
                return false;
            }

            // Search starts from every piece id with a fresh stack.
            Add(!ids.Any(id => Cycle(id, new(StringComparer.Ordinal))), "outfit_relation_cycle");
        }

        // The session's shared prompt must be non-blank, valid English.
        ValidateEnglish(session.SharedPromptEnglish, "outfit_shared_prompt_missing");
        // The board prompt must contain the shared prompt verbatim.
        ValidateSharedPromptInclusion(session.BoardPromptEnglish);
        // A null instruction list is treated as empty. There must be exactly one instruction per
        // state, unique by piece and key, and each must bind to a state with the same piece, key
        // and value. Each must be valid English and appear verbatim in the prompt. For example, 3
        // states with 2 instructions raises the coverage code.
        void ValidateStateInstructions(
            IReadOnlyList<AIVideoStudio.Core.Models.StyleOutfitState> states,
            IReadOnlyList<AIVideoStudio.Core.Models.StyleOutfitStateInstruction> instructions,
            string prompt
        )
        {
            var bound = instructions ?? [];
            Add(
                bound.Count == states.Count
                    && bound
                        .Select(i => i.PieceId + "\0" + i.Key)
                        .Distinct(StringComparer.Ordinal)
                        .Count()
                        == bound.Count,
                "outfit_prompt_state_coverage_missing"
            );
            foreach (var instruction in bound)
            {
                Add(
                    states.Any(s =>
                        s.PieceId == instruction.PieceId
                        && s.Key == instruction.Key
                        && s.Value == instruction.Value
                    ),
                    "outfit_prompt_state_binding_changed"
                );
                ValidateEnglish(
                    instruction.InstructionEnglish,
                    "outfit_state_instruction_not_english"
                );
                Add(
                    !string.IsNullOrWhiteSpace(instruction.InstructionEnglish)
                        && prompt.Contains(
                            instruction.InstructionEnglish,
                            StringComparison.Ordinal
                        ),
                    "outfit_prompt_state_instruction_missing"
                );
            }
        }
        void ValidateSharedPromptInclusion(string prompt)
        {
            Add(
                !string.IsNullOrWhiteSpace(session.SharedPromptEnglish)
                    && prompt.Contains(
                        session.SharedPromptEnglish,
                        StringComparison.Ordinal
                    ),
                "outfit_shared_prompt_omitted"
            );
        }
        // A state is valid when it names an existing piece and has a non-blank key and value.
        bool ValidState(AIVideoStudio.Core.Models.StyleOutfitState x) =>
            ids.Contains(x.PieceId)
            && !string.IsNullOrWhiteSpace(x.Key)
            && !string.IsNullOrWhiteSpace(x.Value);

        // Board instructions are bound to the base states and checked against the board prompt.
        ValidateStateInstructions(
            session.BaseStates,
            session.BoardStateInstructions,
            session.BoardPromptEnglish
        );
        // Grouping by StateKey joins piece and key. For example, piece "p1" with key "sleeve"
        // groups under "p1\0sleeve".
        var baseStateGroups = session.BaseStates
            .GroupBy(StateKey, StringComparer.Ordinal)
            .ToArray();
        // The base states need one entry per piece and key, and each must be valid.
        Add(
            baseStateGroups.All(g => g.Count() == 1)
                && session.BaseStates.All(ValidState),
            "outfit_base_states_invalid"
        );

        foreach (var shot in session.Shots)
        {
            // Every shot must list exactly all pieces. Equal counts plus set equality also rejects
            // a repeated id standing in for a missing one.
            Add(
                shot.PieceIds.Count == ids.Count
                    && shot.PieceIds.ToHashSet(StringComparer.Ordinal)
                        .SetEquals(ids),
                "outfit_shot_piece_drift"
            );
            Add(
                shot.States.Select(StateKey)
                    .Distinct(StringComparer.Ordinal)
                    .Count()
                    == shot.States.Count,
                "outfit_shot_state_duplicate"
            );
            Add(
                shot.States.All(s =>
                    ids.Contains(s.PieceId)
                    && !string.IsNullOrWhiteSpace(s.Key)
                    && !string.IsNullOrWhiteSpace(s.Value)
                ),
                "outfit_shot_state_invalid"
            );
            // Every shot state must exist in the base states. A different value, including when no
            // base state matches, needs an allowed change listing that exact value. For example,
            // base sleeve=down with shot sleeve=rolled passes only if "rolled" is allowed for that
            // piece and key.
            foreach (var state in shot.States)
            {
                var baseState = session.BaseStates.FirstOrDefault(x =>
                    StateKey(x) == StateKey(state)
                );
                Add(baseState != null, "outfit_state_not_in_base");
                if (baseState?.Value != state.Value)
                    Add(
                        inputs.AllowedChanges.Any(p =>
                            p.PieceId == state.PieceId
                            && p.Key == state.Key
                            && p.AllowedValues.Contains(
                                state.Value,
                                StringComparer.Ordinal
                            )
                        ),
                        "outfit_state_change_not_allowed"
                    );
            }
            // Every base state key must also appear in each shot.
            Add(
                baseStateGroups.All(g =>
                    shot.States.Any(s => StateKey(s) == g.Key)
                ),
                "outfit_state_missing"
            );
            foreach (var view in shot.Views)
            {
                // A view naming an unknown piece falls through to the product path below and fails
                // there.
                var piece = pieces.FirstOrDefault(x => x.Id == view.PieceId);
                Add(!string.IsNullOrWhiteSpace(view.View), "outfit_view_missing");
                if (
                    piece?.Source
                    == AIVideoStudio.Core.Models.StyleCompanionSource.Generated
                )
                {
                    // Generated pieces have no real images, so their views must cite none and be
                    // marked as inferred geometry.
                    Add(
                        view.SourceImageIds.Count == 0
                            && view.InferredGeometry,
                        "outfit_view_source_invalid"
                    );
                    continue;
                }
                if (
                    piece?.Source
                    == AIVideoStudio.Core.Models.StyleCompanionSource.StyleEvidence
                )
                {
                    // Style-evidence views must cite cluster photos that are also among the
                    // piece's own evidence photos.
                    Add(
                        view.SourceImageIds.Count > 0
                            && view.SourceImageIds.All(id =>
                                cluster.Contains(id)
                                && piece.EvidencePhotoIds?.Contains(
                                    id,
                                    StringComparer.Ordinal
                                ) == true
                            ),
                        "outfit_view_source_invalid"
                    );
                    continue;
                }
                var product = inputs.Products.FirstOrDefault(x =>
                    x.ProductId == piece?.ProductId
                    && x.Images.Any(i =>
                        i.Sha256.Equals(
                            piece?.ProductImageSha256,
                            StringComparison.OrdinalIgnoreCase
                        )
                    )
                );
                // Product views must cite one or more distinct images, all belonging to the
                // product that holds the piece's pinned hash.
                Add(
                    piece != null
                        && product != null
                        && view.SourceImageIds.Count > 0
                        && view
                            .SourceImageIds.Distinct(StringComparer.Ordinal)
                            .Count() == view.SourceImageIds.Count
                        && view.SourceImageIds.All(id =>
                            product.Images.Any(i => i.Id == id)
                        ),
                    "outfit_view_source_invalid"
                );
                // Unless geometry is inferred, at least one cited image must show the requested
                // view.
                if (!view.InferredGeometry && product is not null)
                    Add(
                        view.SourceImageIds.Any(id =>
                            product.Images.Any(i =>
                                i.Id == id
                                && ViewMatches(i.View, view.View)
                            )
                        ),
                        "outfit_view_evidence_mismatch"
                    );
            }
            // Every selected-product piece must have at least one view in every shot.
            Add(
                pieces.Where(p =>
                    p.Source
                        == AIVideoStudio.Core.Models.StyleCompanionSource.SelectedProduct
                )
                    .All(p => shot.Views.Any(v => v.PieceId == p.Id)),
                "outfit_product_view_missing"
            );
            // Camera, pose, expression and style reason are all required per shot.
            Add(
                new[] { shot.Camera, shot.Pose, shot.Expression, shot.StyleReason }.All(x => !string.IsNullOrWhiteSpace(x)),
                "outfit_shot_direction_missing"
            );
            // Each shot prompt must embed the shared prompt and all of that shot's state
            // instructions.
            ValidateSharedPromptInclusion(shot.PromptEnglish);
            ValidateStateInstructions(
                shot.States,
                shot.StateInstructions,
                shot.PromptEnglish
            );
            ValidateEnglish(shot.PromptEnglish, "outfit_prompt_not_english");
        }
        ValidateEnglish(session.BoardPromptEnglish, "outfit_board_prompt_not_english");
        // Context and photography codes join the same set, so codes shared with earlier checks
        // collapse.
        foreach (var f in AIVideoStudio.Core.Services.StyleOutfitContextValidation.Validate(inputs, session))
            errors.Add(f);
        foreach (
            var f in AIVideoStudio.Core.Services.StyleOutfitPhotographyValidation.Validate(
                inputs,
                session
            )
        )
            errors.Add(f);
        // Warnings never affect validity.
        return new(
            errors.Count == 0,
            [.. errors.OrderBy(x => x, StringComparer.Ordinal)],
            [.. warnings.OrderBy(x => x, StringComparer.Ordinal)]
        );
    }

    // Stable, locally computed hash of the outfit plan.
    public static string OutfitHash(AIVideoStudio.Core.Models.StyleOutfitSession session)
    {
        // Hashes the JSON of a fixed set of plan fields in declaration order, giving uppercase
        // hex. Shots and prompts other than the shared prompt are not included, so they do not
        // change the hash.
        var hash = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                    new
                    {
                        session.Version,
                        session.StyleId,
                        session.IdentitySha256,
                        session.Brief,
                        session.LookPlan,
                        session.Relations,
                        session.BaseStates,
                        session.RecolorDecisions,
                        session.CandidateAssessments,
                        session.SharedPromptEnglish,
                        session.BoardStateInstructions,
                        session.GeneratedIdentity,
                        session.GeneratedIdentityEnglish,
                    }
                )
            )
        );
        // With a context, the plan hash and the context are hashed again together. A null context
        // leaves the plan hash as it is.
        return session.Context == null ? hash : Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { Outfit = hash, Context = session.Context }))
        );
    }

    /// <summary>
    /// An image with no view label matches any request. Otherwise labels are compared trimmed and
    /// ignoring case, so " Front " matches "front".
    /// </summary>
    internal static bool ViewMatches(string imageView, string requestedView) =>
        imageView == null
        || string.Equals(imageView.Trim(), requestedView?.Trim(), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Exactly 64 hex characters in either case. A null value fails because the null-conditional
    /// length is not 64.
    /// </summary>
    internal static bool ValidImage(string value) =>
        value?.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// An image needs a non-blank id and path and a 64-hex hash.
    /// </summary>
    internal static bool SafeImage(AIVideoStudio.Core.Models.StyleOutfitImage image) =>
        !string.IsNullOrWhiteSpace(image.Id)
        && !string.IsNullOrWhiteSpace(image.Path)
        && ValidImage(image.Sha256);

    /// <summary>
    /// Same hex rule as ValidImage.
    /// </summary>
    internal static bool ValidSha(string value) =>
        value?.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Two null values both serialize as "null" and so compare equal.
    /// </summary>
    internal static bool ProtocolJson<T>(T expected, T actual) =>
        System.Text.Json.JsonSerializer.Serialize(expected)
        == System.Text.Json.JsonSerializer.Serialize(actual);

    /// <summary>
    /// The NUL separator keeps piece and key apart, so "a"+"bc" and "ab"+"c" give different keys.
    /// </summary>
    internal static string StateKey(AIVideoStudio.Core.Models.StyleOutfitState s) =>
        s.PieceId + "\0" + s.Key;
}
