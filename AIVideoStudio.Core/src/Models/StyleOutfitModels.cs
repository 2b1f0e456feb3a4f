/*
 * Immutable records describe one styled outfit shot and its optional photo-matching settings; the
 * shot record nests the photography record, and System.Text.Json attributes shape how these
 * records serialize.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Models;

/// <summary>
/// The last three parameters are optional and default to null; a null Photography is left out of
/// written JSON instead of being emitted as null.
/// </summary>
public sealed record StyleOutfitShot(
    string Id,
    IReadOnlyList<string> PieceIds,
    IReadOnlyList<StyleOutfitState> States,
    IReadOnlyList<StyleOutfitView> Views,
    string Camera,
    string Pose,
    string Expression,
    string StyleReason,
    string PromptEnglish,
    IReadOnlyList<StyleOutfitStateInstruction>? StateInstructions = null,
    StyleOutfitPerformance? Performance = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    StyleOutfitPhotography? Photography = null);

/// <summary>
/// All values except Framing are free-form strings with no validation here.
/// </summary>
public sealed record StyleOutfitPhotography(
    PhotoFraming Framing,
    string ReferencePhotoId,
    string ReferenceRegion,
    string CameraHeight,
    string CameraTilt,
    string Distance,
    string FocalLengthFeel,
    string Perspective,
    string FrameBoundary,
    string SubjectPlacement,
    string StyleAdaptation,
    string InstructionEnglish);
