/*
 * Renders a Chinese prompt section fixing where accessories come from: Outfit uses only the
 * garment images, Photography only the photography reference, and Legacy adds nothing.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class ModelPhotoAccessoryPolicy
{
    /// <summary>Builds the execution-authoritative accessory directive for a completed plan.</summary>
    public static string Render(
        ModelPhotoAccessorySource source, string photography, string garments)
    {
        // An undefined enum value, such as a cast integer, reaches the default arm and throws.
        var rule = source switch
        {
            ModelPhotoAccessorySource.Outfit =>
                $"全部配饰仅来自来源模特服装图 {garments}，包括帽子、眼镜、耳饰、项链、腰带、包、挂链、袜子与鞋。" +
                "逐件带入来源中实际可见的全部配饰，在本张构图可见的身体部位完整保留，不得遗漏。" +
                "摄影参考或人物头像未穿戴某件配饰，不能成为删除来源配饰的理由；" +
                "人物身份与发型规则不取消来源中实际穿戴的配饰。" +
                "来源中没有的配饰不新增。只删除摄影参考独有、来源不存在的配饰，不残留其肩带，不同时出现两套包。",
            ModelPhotoAccessorySource.Photography =>
                $"全部配饰仅来自本张摄影参考 {photography}，逐件保留参考中实际可见的帽子、眼镜、耳饰、项链、腰带、包、挂链、袜子与鞋的款式及穿戴关系。" +
                "参考没有的配饰不新增；禁止带入服装来源中的帽子、项链、包或其他配饰。不按同类替换，也不混合两种来源。",
            ModelPhotoAccessorySource.Legacy => "",
            _ => throw new VideoStudioException("配饰来源无效，请重新选择。", "ModelPhotoAccessorySourceInvalid")
        };
        // An empty rule yields an empty string; otherwise the block opens with a newline and a
        // bracketed heading and also binds the main garments to garments.
        return rule.Length == 0 ? "" :
            "\n【最终配饰来源与冲突消解】\n" +
            rule + $"\n人物身份仍按人物规则，主服装（外套、内搭、裤装或裙装）完整替换为 {garments}；不能为了保留裤兜动作而留下参考长裤。" +
            "\n前文的完整搭配、包替换和实际道具描述只提供几何或接触关系，配饰外观及增删以本段为准。" +
            "保持摄影参考包的肩侧、每只手的空间位置及头部方向；换下装后自然对应新下装的口袋，不改成另一只手或上衣插兜。" +
            "\n只显示摄影构图允许的配饰，画面外的脚鞋不补入。不借用摄影人物身份，不借用来源模特动作。";
    }
}
