/*
 * Turns one analysed reference photo's stored description fields into an ImagePose with text
 * forbidden. The accessory source decides whether gaze and props come from the record or from
 * fixed Outfit wording. It also decides whether restyling data goes along.
 */
using AIVideoStudio.Core.Models;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

public sealed record ReplicationReference(
    string ReferenceId,
    string AssetHash,
    string Pose,
    string Framing,
    string Camera,
    string Gaze,
    string Expression,
    string Background,
    string Props,
    SameStyleRestyling? Restyling = null)
{
    public ImagePose ToPose(ModelPhotoAccessorySource accessorySource = ModelPhotoAccessorySource.Legacy, int variationShot = 0)
    {
        var pose = Pose;
        var framing = Framing;
        var camera = Camera;
        var gaze = GazeFor(accessorySource);
        var expression = Expression;
        var instruction = "replication-analysis";
        var forbidsText = true;
        // Restyling is passed on only for the Restyle source; Legacy and Outfit drop it.
        var restyling = accessorySource == ModelPhotoAccessorySource.Restyle ? Restyling : null;
        // With Restyle and variationShot 2, the one variant whose Shot is 2 is picked. Single
        // throws if none or several match. A null Restyling or Variants yields null.
        var variation = accessorySource == ModelPhotoAccessorySource.Restyle && variationShot > 0
            ? Restyling?.Variants?.Single(v => v.Shot == variationShot)
            : null;
        return new ImagePose(
            pose,
            framing,
            camera,
            gaze,
            expression,
            instruction,
            forbidsText,
            ImageOutputPolicy.ReferenceDescription($"动作：{Pose}\n景别与裁切：{Framing}\n机位与透视：{Camera}\n头部与视线：{GazeFor(accessorySource)}\n表情：{Expression}\n背景与光线：{Background}\n持握与接触道具：{(accessorySource == ModelPhotoAccessorySource.Outfit
                ? "持握侧、手部接触位置与关节关系按动作字段和本张摄影图；穿戴配饰的外观不取自摄影描述，仅按任务选定的来源服装图。来源没有对应配饰时不添加，动作不能成为新增配饰的理由。"
                : Props)}"),
            restyling,
            variation);
    }

    /// <summary>
    /// Under Outfit the stored Gaze is ignored in favour of fixed wording; other sources keep it.
    /// </summary>
    private string GazeFor(ModelPhotoAccessorySource source)
        => source == ModelPhotoAccessorySource.Outfit
            ? "头部朝向、倾斜与目光方向直接照本张摄影底图原样，不改成看镜头或反方向；只取头眼几何关系，任何穿戴物的外观与是否出现都由本任务选定的配饰来源决定。"
            : Gaze;
}
