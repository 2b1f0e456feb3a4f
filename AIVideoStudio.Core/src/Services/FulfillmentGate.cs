namespace AIVideoStudio.Core.Services;

/// <summary>
/// This text is sent with video-replication prompts and overrides earlier instructions that
/// conflict with it. The number in REPLICATION_FIDELITY_VERSION=1 must match
/// replication_fidelity_version:1, which the text asks the model to put in its JSON; change both
/// together when the rules change. Each rule opens with an uppercase label such as
/// NO_VALID_PORTRAIT, and other rules refer to those labels, so renaming one breaks those
/// references. Makeup is kept out of the written prompt on purpose: the video model reads it from
/// the identity image. Any review rule that approval depends on must keep requiring approved to be
/// false while a conflict remains unresolved. Lines are joined with CRLF.
/// </summary>
public static class ReplicationFidelity
{
    public const string Instructions = "REPLICATION_FIDELITY_VERSION=1. For VIDEO REPLICATION these rules override conflicting source-person, look-display or shot-planning instructions above.\r\nIDENTITY_EVIDENCE: a separately supplied identity portrait, or a source photograph with a clearly identifiable full face, provides the replacement identity. Describe its facial features and complete visible hairstyle faithfully. Garment/detail photos showing a cropped head, partial jaw, back of head, hair or hair clip alone are NOT identity portraits. A body wearing products is not sufficient evidence to replace identity or hairstyle.\r\nSELECTED_IDENTITY_FIDELITY: when a user-selected identity portrait is supplied, it is the sole authority for face, whole head and hairstyle, overriding people visible in the reference video and outfit/product images. Without a selected portrait, use only the valid identity evidence established above; without valid evidence follow NO_VALID_PORTRAIT. Inspect the chosen identity source itself and write its visible distinguishing facial outline, cheekbones, jaw and chin, facial proportions, eyebrows, eye shape and spacing, nose bridge/wings/tip, lip shape and mouth corners, hairline, hair color/length/parting/curl and skin tone into the COMPLETE generation_prompt using its actual submitted @Image index. Do not write makeup, blush, lip colour or eye-makeup intensity into the prompt: makeup is visual-only from the identity image and must not be transcribed, reinterpreted or amplified; the video model reads it directly from the image. Describe only features supported by the image, not a fixed attractive-model template, guessed age/ethnicity or hidden details. Do not blend in other faces, beautify by slimming the face, enlarging eyes or changing nose/lip proportions, or redesign the hairstyle. Expression, gaze, head orientation and body pose are performance states governed by the original video, not identity traits copied from the portrait; adapt the chosen face to those states while preserving its structure through turns and occlusions. Portrait clothing, accessories, background and pose have no authority unless separately assigned or explicitly requested by the user. Apply explicit local-edit requests only to the requested feature; a request to remove a hat does not authorize a different face or hairstyle.\r\nNO_VALID_PORTRAIT: retain the reference video's person, face, entire hairstyle, hair color/length, body identity and natural hair motion. Replace only the evidenced customer products. Do not transfer a garment model's hair, hair clip, head shape or body proportions. Inventory and prompt must exclude incidental source hair accessories in this case. With valid portrait evidence use its identity faithfully, never combine the reference face with garment-photo hair. Unassigned clothing and action props remain as in the video.\r\nREFERENCE_AUTHORITY: the uploaded video alone determines actions, person/head orientation, contacts, camera movement, composition, perspective, lighting, background and actual cut points from first to last. Customer images define assigned products and valid identity only; their wall, floor, location, pose and photographic composition never enter the result.\r\nVISIBLE_DETAIL_ONLY: front/back/side/detail views are structural evidence for one product, not a performance sequence. Apply back patches, collars, cuffs and other details only when naturally visible in the original video. Occluded or unseen details remain occluded or unseen. Never add a turn, pause, reveal, close-up, head movement or cut to show a source detail. Preserve original motion even if it never reveals the supplied back view.\r\nTIMELINE: retain real original cuts. In a continuous take, time ranges are action phases inside the same take, not new shots. Do not label continuous phases Shot 1/2/3 in generation_prompt or direct transitions between photo poses. Describe only actions supported by the actual reference; do not invent a back turn from a back photograph.\r\nCUT_EVIDENCE: confirm any claim of a continuous take against the original video and available timestamped evidence. Real framing jumps and cuts cannot be removed by a summary. If material cut structure remains unresolved, report it as an unresolved review issue and stop approval instead of guessing a continuous shot.\r\nDURATION_ROUNDING: if the generation interface rounds the source duration upward, preserve the source ending's person identity, full hairstyle, orientation, product state, camera and background in the extra interval. Maintain the ending state with minimal natural settling only; no new turn, back display, reveal, cut, hairstyle or accessory change. The source back photograph never supplies an added ending. Do not stretch, loop or reorder original choreography to fill extra time.\r\nFINAL_FIDELITY_REVIEW: independently inspect the original video, identity evidence, customer products and COMPLETE generation_prompt. Repair any unsupported identity/hair transfer, photo-background transfer, invented reveal or extra cut in the complete prompt before approving. Include replication_fidelity_version:1 and fidelity_checks with identity evidence, original cut structure, scene authority and visibility-only detail findings in the JSON. These are prompt checks, not generated-video QA.\r\nIDENTITY_FIDELITY_REVIEW: for every valid identity source, including a directly uploaded portrait, independently re-inspect that source image and compare its visible distinguishing facial proportions and complete hairstyle with the final prompt. A correct source index or a generic phrase such as \"keep the same person\" or \"use this face\" is not sufficient review evidence. Repair missing supported features and remove every conflicting face/hair description elsewhere in the prompt; do not retain a correct identity instruction alongside a contradictory one. Record the chosen identity source and the checked visible features in fidelity_checks. If an identity-source conflict or unsupported identity description remains after repair, approved must be false with the unresolved issue; never invent facial details to obtain approval. These checks validate the prompt, not the generated likeness.";
}

public static class ImageShotTask
{
    /// <summary>
    /// Provider and model ids are matched as exact strings, so changing either one moves work to a
    /// different model.
    /// </summary>
    public const string ProviderId = "aiimage-shot";
    public const string ModelId = "image-2.5-sunburst";
}

/// <summary>
/// Unknown is zero so an undetected format defaults to it; the other members number upward from one
/// in declaration order, so insert new ones only at the end.
/// </summary>
public enum ImageFormatKind
{
    Unknown = 0,
    Png,
    Jpeg,
    WebP,
    Gif,
    Bmp,
    Ico,
    Tiff,
    Heic,
    Avif
}

public enum ImageRoleKind
{
    /// <summary>
    /// Only FirstFrame is pinned at zero; the rest follow declaration order, so reordering changes
    /// their numbers.
    /// </summary>
    FirstFrame = 0,

    /// <summary>
    /// A development-only transition-state photograph that defines no first
    /// frame. It can never stand in for <see cref="FirstFrame"/>, even when it
    /// is the file first added to an otherwise empty image array.
    /// </summary>
    TimelineStill,
    FacePhoto,
    OutfitPhoto,
    SubjectPhoto,
    Background
}

/// <summary>Where a portrait came from, in priority order: a
/// <see cref="StylePhoto"/> or <see cref="ReferencePhoto"/> shows the real
/// body on the spot and is the preferred authority, while a
/// <see cref="UserBodyImage"/> is the subject's own full-body photograph and
/// <see cref="IdentityImage"/> a plain head-and-shoulders picture, both of
/// which supply a fixed build and so outrank an inferred silhouette.</summary>
public enum BodyReferenceSource
{
    /// <summary>
    /// Declaration order follows priority, strongest first, so an order-based comparison depends on
    /// it.
    /// </summary>
    StylePhoto,
    ReferencePhoto,
    UserBodyImage,
    IdentityImage,

    /// <summary>The fictional adult model selected from the catalogue. This
    /// is weaker than an explicit user body image but stronger than profile
    /// inference because it has a stable generated appearance.</summary>
    ModelLibrary
}

public enum BodyReferenceKind
{
    None,
    FullBody,
    Partial
}

public enum BodyAuthority
{
    None,

    /// <summary>Body and product dimensions anchor one reference picture;
    /// hair and face can remain a fictional performer.</summary>
    ReferenceImage,

    /// <summary>Only gender, age and body measurements; there is no
    /// anatomical reference image.</summary>
    NumericProfile
}

public enum BlankImportPhase
{
    Selecting,
    Analyzing,
    ReadyToSave,
    Saving,
    Completed,
    Stopped,
    Failed
}

/// <summary>
/// Only Created means a crop was produced; every other status needs a different follow-up.
/// </summary>
public enum IdentityCropStatus
{
    Created,
    NoFace,
    NeedsSelection,
    NeedsReview,
    SourceChanged,
    InvalidGeometry,
    Unreadable
}

public enum VideoSite
{
    Douyin,
    TikTok
}

/// <summary>Why a file could not become a portrait. Each reason leads to a
/// different next step, so the caller must be able to tell them apart.</summary>
public enum PreviewFailure
{
    /// <summary>
    /// None is the default and means success; keep it first.
    /// </summary>
    None,

    /// <summary>The path was passed but nothing is there any more.</summary>
    Missing,

    /// <summary>The file is present but could not be opened. Usually another
    /// program is still writing it, so waiting is the cure, not editing.</summary>
    Unreadable,

    /// <summary>Opened, but its contents are not a picture this build
    /// recognises. Symmetric with the write side (header sniff on save),
    /// which would refuse to store such a file as an identity image.</summary>
    NotAnImage,

    /// <summary>A picture with more pixels than this build will decode — an
    /// upstream guard against a crafted header declaring gigabytes. Distinct
    /// from every oversized but genuine picture, which resizes and proceeds,
    /// because nothing about the user's file is wrong.</summary>
    TooLarge,

    /// <summary>The container and codec are recognised, but no decoder for
    /// them is present on this machine — a Windows "Image Extensions" feature
    /// that was never installed. This must never be reported as a damaged or
    /// oversized file: the cure is a local enablement, not editing the image.</summary>
    NoDecoder
}
