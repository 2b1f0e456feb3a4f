namespace AIVideoStudio.Core.Models;

/// <summary>A shot script the user picked for this run; it goes into the
/// prompt as a hard contract so the batch follows the chosen angles.</summary>
public static class PhotoShotScripts
{
    /// <summary>Identifier, label and hint of each script in one list.</summary>
    public static readonly (PhotoShotScript Value, string Label, string Hint)[] All =
    {
        (PhotoShotScript.Frontal, "正面为主", "每张都是正面机位，脸对镜头，适合主图清晰"),
        (PhotoShotScript.FrontThreeQuarter, "正面 + 三分之四", "第一张正面，后面几张三/四侧身"),
        (PhotoShotScript.ThreeQuarter, "三分之四为主", "每张都侧身约 35–45°"),
        (PhotoShotScript.MultiAngle, "多角度轮换", "正面 / 三分之四 / 侧面 / 回眸 依次轮换"),
        (PhotoShotScript.Editorial, "街拍走位", "三分之四打底，含侧身回眸与走动"),
    };

    /// <summary>
    /// A missing script makes FirstOrDefault return the default tuple, whose Label is null, so the
    /// fallback label applies; it matches the plan Plan uses for unknown values only by label, not
    /// by content.
    /// </summary>
    public static string Label(PhotoShotScript script)
        => All.FirstOrDefault(x => x.Value == script).Label ?? "多角度轮换";

    /// <summary>Accept only the defined members, because the value may arrive
    /// as a number.</summary>
    public static bool IsValid(int value) => Enum.IsDefined(typeof(PhotoShotScript), value);

    /// <summary>The plan each script stands for, repeated in order until the
    /// batch's count is filled.</summary>
    public static (string Camera, string Gaze)[] Plan(PhotoShotScript script, int count)
    {
        (string Camera, string Gaze)[] shots = script switch
        {
            PhotoShotScript.Frontal => new[]
            {
                ("frontal eye-level", "face to the lens"),
            },
            PhotoShotScript.FrontThreeQuarter => new[]
            {
                ("frontal eye-level", "face to the lens"),
                ("three-quarter, 40 degrees off the frontal axis", "face turned 40 degrees from the lens"),
            },
            PhotoShotScript.ThreeQuarter => new[]
            {
                ("three-quarter, 40 degrees off the frontal axis", "face turned 40 degrees from the lens"),
            },
            PhotoShotScript.MultiAngle => new[]
            {
                ("frontal eye-level", "face to the lens"),
                ("three-quarter, 40 degrees off the frontal axis", "face turned 40 degrees from the lens"),
                ("side profile, 80 degrees off the frontal axis", "face in profile"),
                ("three-quarter from the other side", "face turned back over the shoulder"),
            },
            // Editorial and anything unknown: the street layout, a
            // three-quarter first.
            _ => new[]
            {
                ("three-quarter, 40 degrees off the frontal axis", "face turned 40 degrees from the lens"),
                ("side profile, 80 degrees off the frontal axis", "face in profile over the shoulder"),
                ("three-quarter, 25 degrees off the frontal axis", "face to the lens mid-stride"),
            },
        };
        // A zero or negative count yields an empty plan instead of throwing; Max also keeps the
        // array size valid.
        var filled = new (string, string)[Math.Max(0, count)];
        // Cycling the script's shots fills any batch size; for example MultiAngle with count 6
        // gives frontal, three-quarter, profile, other-side, frontal, three-quarter.
        for (var i = 0; i < filled.Length; i++) filled[i] = shots[i % shots.Length];
        return filled;
    }

    /// <summary>Text appended to the prompt. It names the shots and their
    /// order, because the batch keeps that order; the user picked them.</summary>
    public static string Instruction(PhotoShotScript script, int count)
    {
        // The same Plan call drives the numbering, so shot N in the text is always index N-1 of
        // the filled plan.
        var plan = Plan(script, count);
        // Shots are numbered from 1 for the model, while Plan and WalkShotIndex stay zero-based;
        // an empty plan leaves only the header and rules text.
        var lines = string.Join("; ", plan.Select((pair, index) => $"shot {index + 1}: camera {pair.Camera}, {pair.Gaze}"));
        return " SHOT SCRIPT (user choice) — " + lines + ". Write each shot's Camera angle and Body/Gaze so they match exactly: the camera height, distance and subject scale stay consistent, but the horizontal angle and the face direction follow this script. Never replace a three-quarter or profile shot with another frontal one.";
    }

    /// <summary>The walking shot's index: the last Full-body frame or, when
    /// allowed, the last Auto frame; -1 when neither exists, and then the
    /// prompt adds nothing.</summary>
    public static int WalkShotIndex(IReadOnlyList<PhotoFraming> frames, bool allowAuto = true)
    {
        // Full-body frames win over Auto ones, so an Auto frame later in the batch is never picked
        // while any Full-body frame exists.
        for (var i = frames.Count - 1; i >= 0; i--)
            if (frames[i] == PhotoFraming.FullBody) return i;
        // With allowAuto false only an explicit Full-body frame can host the walk; Auto frames
        // never qualify.
        if (!allowAuto) return -1;
        // Scanning from the end places the walk on the last eligible shot; with frames Auto, Half,
        // Auto the result is 2.
        for (var i = frames.Count - 1; i >= 0; i--)
            if (frames[i] == PhotoFraming.Auto) return i;
        // Callers treat -1 as no walking shot, and WalkInstruction then returns an empty string.
        return -1;
    }

    /// <summary>Whether the walking shot's own frame is settled: the run sent
    /// a Full-body frame for it, rather than leaving that shot to follow the
    /// plan's layout frame (which says "Auto"). Only then may the prompt tell
    /// the model the frame can show a stride and feet.</summary>
    public static bool WalkFrameIsDecided(IReadOnlyList<PhotoFraming> frames, int walkShot)
        => walkShot >= 0 && walkShot < frames.Count && frames[walkShot] == PhotoFraming.FullBody;

    /// <summary>Whether an action describes walking, so the wording for the
    /// feet can name it.</summary>
    public static bool IsWalking(string action)
        => !string.IsNullOrWhiteSpace(action)
           && System.Text.RegularExpressions.Regex.IsMatch(
               action.ToLowerInvariant(),
               @"\b(walk|walks|walking|walked|stride|strides|striding|step|steps|stepping|stepped|stroll|strolls|strolling|run|runs|running|jog|jogs|jogging)\b");

    /// <summary>Whether a camera line says the frame cuts the body before the
    /// feet — the case in which a walk right for the configuration still
    /// cannot show the stride, and must be named instead of writing nothing.</summary>
    public static bool CameraCutsTheFeet(string camera)
        => !string.IsNullOrWhiteSpace(camera)
           && System.Text.RegularExpressions.Regex.IsMatch(
               camera.ToLowerInvariant(),
               @"half[- ]body|mid-thigh|thigh up|waist up|knee|close[- ]?up|selfie|upper body|chest up|medium shot|cropped|from the waist");

    /// <summary>The rule for the one shot that may be a Walk, appended to the
    /// prompt. The walk is a real stride shown across the batch; the feet it
    /// needs are written by the model, so the rule lives here, once, instead
    /// of depending on whatever the user typed in the action.</summary>
    /// <param name="frameDecided">False when the walking shot reaches the
    /// layout with an Auto frame — the layout (or the user per shot) chooses
    /// the crop — so the wording leaves the choice to the picture the model is
    /// shown instead of promising feet it cannot know are in frame.</param>
    public static string WalkInstruction(int walkShot, bool frameDecided = true)
        => walkShot >= 0
            ? " SHOT SCRIPT WALK (user option 含走位) — shot " + (walkShot + 1)
                + " is this batch's walking shot" + (frameDecided
                    ? ": write its Action, Body and Hands as one real mid-stride walk with a visible weight transfer and a changing ground contact, one leg forward mid-step and the arms swinging naturally."
                    : " when its frame can show the legs and feet: when the reference photograph for this shot shows the person far enough for a real stride, write its Action, Body and Hands as one real mid-stride walk with a visible weight transfer and a changing ground contact, one leg forward mid-step and the arms swinging naturally, in a frame that keeps the feet; when the reference is a half-body, selfie or tighter crop, keep that crop, name it in Camera and write the reference's own kind of action instead, with no walk.")
                + " The walk is that shot's own action, not an addition to another action, and no other shot may add a walk."
                + " The walking shot is never the back-view shot: do not mark it View=back; when the batch shows the target's back, put that back view in another shot."
            : "";
}
