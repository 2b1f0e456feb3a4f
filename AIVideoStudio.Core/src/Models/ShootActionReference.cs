/*
 * Immutable positional records carrying per-shot action reference data plus target, silhouette and
 * color lock settings, with no logic of their own.
 */
using System.Collections.Generic;

namespace AIVideoStudio.Core.Models;
/// <summary>
/// LibraryMatched and IsMasked default to false, so callers may omit them.
/// </summary>
public sealed record ShootActionReference(int Shot,string Id,string Name,string Path,string Sha256,string Orientation,bool LibraryMatched=false,bool IsMasked=false);
public sealed record TargetLock(bool Enabled,string ProductId,string Scope,string TargetFactsText,bool TargetHasVisiblePerson,bool OnlyUpperBodyItem,bool MustRemainUncovered,IReadOnlyList<string> Rules);
public sealed record SilhouetteLock(bool Enabled,bool Closed,bool TranslateUpperLayers,bool NonTargetMustMatchReference,string CompanionRule,IReadOnlyList<string> Lines);
/// <summary>
/// Record equality compares the list properties by reference, so policies with equal palette
/// contents but separate list instances are unequal.
/// </summary>
public sealed record ColorPolicy(bool Enabled,bool TargetColorLocked,IReadOnlyList<string> Palette,bool CompanionColorsFromPalette,bool ReferencePhotoColorsAreEvidenceOnly,bool SelectedCompanionKeepSilhouette,bool SelectedCompanionRecolorAllowed,IReadOnlyList<string> UserKeepOriginalColorIds,IReadOnlyList<string> Rules);
