using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>Structured image reading result used by production model-gating.</summary>
/// <param name="Layout">worn | flat_lay | board | collage | multi_person</param>
/// <param name="PersonCount">Visible human count.</param>
/// <param name="FaceMasked">True only if a face is occluded / cropped out.</param>
/// <param name="Upper">True when the image includes an upper-body garment.</param>
/// <param name="Lower">True when the image includes lower-body garment.</param>
public sealed record LookCoverage(
    string Layout,
    int PersonCount,
    bool HeadVisible,
    bool FaceMasked,
    bool Upper,
    bool Lower,
    string UpperCoverage,
    string LowerCoverage,
    bool Legs,
    bool Footwear,
    bool Headwear,
    bool Bag,
    string LowerHem,
    double Confidence,
    string OutfitFamily,
    string ProductFamily,
    IReadOnlyList<LookCoverageAddOn> AddOns,
    IReadOnlyList<LookReferenceItem>? ReferenceItems = null,
    IReadOnlyList<LookAccessory>? LookAccessories = null)
{
    /// <summary>True when the model reached a high-confidence classification.</summary>
    public bool IsHighConfidence => Confidence >= 0.8;

    /// <summary>True when the image is a single-person worn shot.</summary>
    public bool IsWornSinglePerson => Layout == "worn" && PersonCount == 1;

    /// <summary>True for flat-lay or board layouts.</summary>
    public bool IsFlatOrBoard => Layout is "flat_lay" or "board";

    /// <summary>True for collage or multi-person layouts.</summary>
    public bool IsMontageOrCollage => Layout is "collage" or "multi_person";

    /// <summary>Named reference products, or an empty list when none were returned.</summary>
    public IReadOnlyList<LookReferenceItem> NamedReferenceItems => ReferenceItems ?? Array.Empty<LookReferenceItem>();
}
