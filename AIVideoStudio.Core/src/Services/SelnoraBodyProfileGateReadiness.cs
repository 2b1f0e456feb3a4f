/*
 * Carries the inputs of one body-profile request as an immutable record: gender, optional pixel
 * measurements, pose and visibility flags, a perspective penalty and optional evidence strings.
 */
using System.Collections.Generic;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Only Gender is required; a null measurement means it was not supplied, and every flag except
/// FrontFacing and Standing defaults to false. Records compare by value, but Evidence is compared
/// by reference.
/// </summary>
public sealed record BodyProfileRequest(
    BodyProfileGender Gender,
    double? HeadHeightPx       = null,
    double? HeadWidthPx        = null,
    double? ShoulderWidthPx    = null,
    double? TotalHeightPx      = null,
    double? NaturalWaistHeightPx = null,
    double? CrotchHeightPx     = null,
    double? ShoulderToHipPx    = null,
    bool   FullBody            = false,
    bool   FeetVisible         = false,
    bool   FrontFacing         = true,
    bool   Standing            = true,
    bool   LooseOuterwear      = false,
    bool   ShouldersOccluded   = false,
    bool   NaturalWaistVisible = false,
    bool   CrotchVisible       = false,
    bool   HipsVisible         = false,
    bool   HairVolumeLarge     = false,
    double PerspectivePenalty  = 0.0,
    IReadOnlyList<string>? Evidence = null
);
