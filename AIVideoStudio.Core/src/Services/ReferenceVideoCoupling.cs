/*
 * Decides whether a release's highlight cards should be shown, records that they were seen, and
 * holds the fixed card list. The settings' SeenReleaseHighlights collection is the only shared
 * state: ShouldShow reads it, and MarkSeen adds to it only when ShouldShow is true.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public sealed record ReleaseFeature(string Id, string Title, string Summary,
    string Materials, string Steps, string Example, string Note);

public static class ReleaseHighlights
{
    public const string IntroVersion = "1.5.2";

    /// <summary>
    /// A blank or whitespace version never shows. A null seen-list counts as nothing seen, so
    /// "1.5.2" with a null list returns true.
    /// </summary>
    public static bool ShouldShow(AppSettings settings, string version) =>
        !string.IsNullOrWhiteSpace(version)
        && !(settings.SeenReleaseHighlights?.Contains(version) ?? false);

    public static void MarkSeen(AppSettings settings, string version)
    {
        // The ShouldShow guard keeps blank versions and duplicates out of the list, and ??=
        // creates the list on the first mark.
        if (ShouldShow(settings, version))
            (settings.SeenReleaseHighlights ??= []).Add(version);
    }

    /// <summary>
    /// There are four cards, with ids background, remake, extend and accessories. Each fills Title,
    /// Summary, Materials, Steps (numbered steps split by newlines), Example and Note in that
    /// order.
    /// </summary>
    public static IReadOnlyList<ReleaseFeature> Features { get; } =
    [
        new("background", "换背景 · 给原片换个场景", "沿用参考视频的动作与镜头，尝试新的拍摄环境。", "准备：参考视频；需要替换穿搭时，补充服装或商品图片。", "1. 在主窗口选择参考视频与穿搭素材。\n2. 打开原创拍新片，选择换背景。\n3. 查看报价，主动点击分析并选择场景。\n4. 引用到视频，返回主窗口确认费用后生成。", "玩法示例：把室内穿搭展示换成街边或海边场景。", "画面效果以实际生成为准；分析与生成费用以界面报价为准。"),
        new("remake", "参考重拍 · 借鉴动作拍新片", "借鉴参考视频的动作顺序和节奏，结合自己的穿搭素材。", "准备：参考视频、人物穿搭图片；商品细节可另行补充。", "1. 在主窗口选择参考视频和穿搭图片。\n2. 打开原创拍新片，选择参考重拍 · 动作迁移。\n3. 查看报价后分析，选择拍摄场景。\n4. 引用到视频，返回主窗口确认费用后生成。", "玩法示例：参考街头走秀的转身动作，制作自己的穿搭展示。", "动作会根据新场景适配脚步与镜头，不保证逐帧一致。分析与生成费用以界面报价为准。"),
        new("extend", "视频续写 · 接着原片继续拍", "描述原片结束后发生的动作，生成新增片段并拼接。", "准备：需要续写的原视频，以及后续动作描述。", "1. 在主窗口选择原视频。\n2. 打开原创拍新片，选择视频续写并打开续写设置。\n3. 选择新增时长，描述后续动作，查看方案并引用到视频。\n4. 返回主窗口，确认费用后生成。", "描述示例：人物继续向前走，再转身展示服装背面。", "续写接缝与动作衔接可能出现跳变，当前不保证无缝效果。分析与生成费用以界面报价为准。"),
        new("accessories", "自定义去配件 · 只去掉你选中的配饰", "按需选择要去掉的配饰，让视频保留你需要的搭配。", "准备：参考视频和需要使用的穿搭素材。支持帽子、眼镜、耳饰、项链、围巾和包。", "1. 在拍视频页面选择复刻参考视频，并上传参考视频。\n2. 点击视频选择区的移除配饰。\n3. 只勾选要去掉的配饰并保存，可单选或多选。\n4. 确认素材与生成费用后生成，新视频按你的选择处理配饰。", "玩法示例：只勾选项链，去掉原视频人物的项链，未选择移除或替换的其他配饰保持原样。", "保存配置不会生成或扣费，下次会自动沿用，可随时取消勾选。若提供了同类新商品，会移除原配饰并换成新商品；画面效果以实际生成为准，生成费用以界面报价为准。"),
    ];
}
