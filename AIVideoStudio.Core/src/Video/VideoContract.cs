using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Video;

/// <summary>
/// The compiled meaning of a user's request — produced ONCE per resolved request, then read by every stage: the
/// strategy router, the call builder, the planner prompt, and validation. Replaces reparsing the prose each time,
/// which is how a consistency edit lost its source image between request and validation.
/// </summary>
public sealed record VideoContract(
    int Version,
    GenerationMode Mode,
    VideoPresentationMode? Presentation,
    IReadOnlyList<VideoSourceBinding> Sources,
    VideoIdentityContract Identity,
    IReadOnlyList<VideoItemContract> Items,
    VideoSceneContract Scene,
    VideoOutputContract Output,
    double DurationSeconds,
    string ProductSourceBinding,
    IReadOnlyList<int> AdditionImageIndices,
    IReadOnlyList<VideoOverlayContract> Overlays,
    IReadOnlyList<VideoWardrobeSegment> WardrobeTimeline,
    IReadOnlyList<VideoInventoryItem> ItemInventory,
    IReadOnlyList<int> RequiredImageIndices,
    /// <summary>Each garment segment's wardrobe and placements, frozen together from ONE draft at the confirmation
    /// preview. Authoritative for planning: the prompt and rewrite read THIS, not the merged timeline, because the
    /// merged timeline blends segments with different outfits — on the two-bikini plan its piecewise scene had four
    /// onsets while the compiled placements had two, so models acted out of the wrong set. Empty = single segment
    /// (the merged timeline is already one). Init-with-default keeps every existing construction site valid.</summary>
    IReadOnlyList<VideoLookSegment> LookSegments = null!,
    /// <summary>
    /// Which source photos are the SAME garment and must be dressed IDENTICALLY — derived from text, never
    /// from pixels, so a plan header that mislabelled a pair still splits into singletons. Every costume
    /// EDIT gets one per photo automatically, which is what makes two dresses
    /// "matching" and not "uniform": given a single request the model would dress all five identically,
    /// skin and makeup included. Empty means no claim was made and nothing is enforced.
    /// </summary>
    IReadOnlyList<VideoSourceGroup> ColorGroups = null!,
    /// <summary>Per-photo resolved targets (see `VideoColorPlanner`). The rewrite paints each photo's OWN
    /// colour rather than passing the request through — "matching" names no colour, and states pass that
    /// forward, so five derivations produced five garments. Empty means this request's colour was never
    /// known and the plan's own wording is all there is, exactly as before the feature existed.</summary>
    IReadOnlyList<VideoColorAssignment> ColorPlan = null!,
    /// <summary>The costume aside — what the ROOM is doing, and what must not move while it happens.
    /// Only set for edits whose target reads as a place (see `VideoSceneState.LooksLikeSceneEdit`),
    /// so every other request is byte-for-byte what it was. Without this contract a room edit is not
    /// blended into the composite but REMADE whole, and five inputs come back as five rooms.</summary>
    VideoSceneEdit SceneEdit = null!,
    /// <summary>The model's read of extent, resolved once so the router and the caller cannot disagree —
    /// different answers were already sending remove/from-scratch requests through the wrong path.</summary>
    VideoReplacementScope ReplacementScope = VideoReplacementScope.Auto,
    /// <summary>A Studio reference already shows the clothing — keep it and apply consequences to skin,
    /// hair, makeup, accessories and false nails. The source photo's identity still wins over every
    /// reference-only detail (see `VideoReferenceBoundary`).</summary>
    bool PreserveReferenceOutfit = false,
    /// <summary>What KIND of product these photos are, settled once per run (see `VideoProductFamilyTag`)
    /// and held as a fact from then on.</summary>
    VideoProductFamily ProductFamily = VideoProductFamily.Auto,
    /// <summary>Who is in the source photos, one per person and bound to one photo each. Together
    /// with `Identity.OutsiderStaysUnnamed` this keeps "this girl" from ever meaning "the girl
    /// already named" (see `VideoSubjectAnalyzer`).</summary>
    IReadOnlyList<VideoSubjectContract> Subjects = null!);
