/*
 * Holds the fixed catalog of guided tours and looks them up by id or by destination tag. Each
 * definition carries an id, title, summary, destination tag and ordered steps. Each step has an
 * id, title, body text and the name of a target element, plus an optional completion key and
 * sometimes a destination override. Steps with a completion key gate advancing in
 * GuidedTourSession; steps with a null key are informational and can always be passed. Step ids
 * repeat across tours and only need to be unique within one tour.
 */
using System.Text.Json;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Guided Tour catalog.
/// </summary>
public static class GuidedTours
{
    /// <summary>
    /// Uses a case-sensitive ordinal match and returns null when no tour has the id.
    /// </summary>
    public static GuidedTourDefinition? Find(string id) => GuidedTours.All
        .FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Returns the first match in catalog order. Photo and flatlay both use "shoot-photo", so that
    /// tag always yields the photo tour.
    /// </summary>
    public static GuidedTourDefinition? ForDestination(string tag) => GuidedTours.All.FirstOrDefault(x => string.Equals(x.Destination, tag, StringComparison.Ordinal));

    /// <summary>
    /// Wraps the steps array in a read-only list. Version and SkipWhenSatisfied are set afterwards
    /// with a with expression where a tour needs them.
    /// </summary>
    private static GuidedTourDefinition Define(string id, string title, string summary, string destination, params GuidedTourStep[] steps) => new(id, title, summary, destination, Array.AsReadOnly(steps));

    /// <summary>
    /// Seven tours, listed in the order ForDestination searches. The account tour gates only its
    /// first step, on "account.signed-in", and sets SkipWhenSatisfied. So once that key is
    /// observed, SkipSatisfied completes the whole tour, returning 3 from the start. The style tour
    /// sets Version to 2, so progress saved under another version resets. The last step of the
    /// photo, flatlay, video and style tours names "history" as its destination. The history tour
    /// gates no steps, so every step advances with an empty observed set.
    /// </summary>
    public static IReadOnlyList<GuidedTourDefinition> All { get; } = Array.AsReadOnly(new[]
    {
        Define("account", "第一步：登录或注册", "登录前业务页面已锁定。请先登录或注册，操作引导仍可查看。", "account",
            new GuidedTourStep("sign-in", "登录或注册账号",
                "已有账号：点“去登录”，使用主账号或子账号的邮箱和密码。没有账号：点“去注册”，填写邮箱、至少8位密码、确认密码和管理员提供的邀请码。注册成功后会直接登录；取消或失败时可重试，登录成功后再继续。",
                "AccountButton", "account.signed-in"),
            new GuidedTourStep("identity", "确认账号与余额",
                "查看左下角账号区域，确认当前登录账号正确。余额或额度以云端显示为准；不确定时可在账号菜单刷新余额。引导不会充值，也不会替你提交任务。",
                "AccountButton", null),
            new GuidedTourStep("done", "开始第一项创作",
                "回到操作引导目录，选择图片创作、视频复刻或其他任务。完成这条引导不会创建生成任务；真实生成仍需你检查报价后手动确认。",
                "GuideCenterButton", null)) with { SkipWhenSatisfied = true },
        Define("photo", "完成第一次图片创作", "准备商品、人物与图片参考，了解提交和查看结果。", "shoot-photo",
            new GuidedTourStep("materials", "添加商品素材", "在素材区添加要展示的商品图片，检查实际识别到的商品与保留范围。准备好至少一张素材后继续。", "ImagePreviewCard", "photo.materials"),
            new GuidedTourStep("identity", "确认人物身份", "在人物区域明确选择身份或沿用原图人物；按图片内容与任务需要决定，确认后继续。", "AppearanceCard", "photo.identity"),
            new GuidedTourStep("reference", "选择图片参考", "添加希望学习的图片参考。参考用于表达画面方向，商品事实仍以你的真实素材为准。", "ReferenceImageCard", "photo.reference"),
            new GuidedTourStep("review", "检查并了解费用", "检查素材、参考和生成数量。实际生成由你手动点击生成并确认费用；本引导不会点击生成，也不会扣费。", "GenerateButton", null),
            new GuidedTourStep("history", "了解结果位置", "生成后可在历史记录查看进度与结果。完成本引导不会创建生成任务；你可以稍后再手动提交。", "HistoryList", null, destination: "history")),
        Define("flatlay", "准备一次平铺图拍摄", "选择平铺模式，准备商品与展示参考，检查设置和费用后再手动拍摄。", "shoot-photo",
            new GuidedTourStep("mode", "选择平铺拍摄模式", "在拍照片页的素材区选择“平铺 / 立体图”。需要平铺效果时，后续添加平铺展示参考；此流程不需要选择人物。", "FlatLayMode", "flatlay.mode"),
            new GuidedTourStep("materials", "添加商品素材", "点击素材框，或者把产品图片拖入框内。可使用平铺图或已有上身图，看到素材缩略图后继续；核对实际商品和细节，不用选择模特。", "ImagePreviewCard", "flatlay.materials"),
            new GuidedTourStep("reference", "添加平铺展示参考", "在“怎么拍”区域添加平铺展示参考，核对摆放方式、背景和光线。系统根据参考表达展示效果，商品设计以真实素材为准。", "FlatLayReferenceCard", "flatlay.reference"),
            new GuidedTourStep("settings", "检查拍摄设置", "检查页面底部的生成张数、清晰度和画幅。平铺 / 立体模式切换时默认从1张开始，请按需要手动确认；引导不会修改数量或其他设置。", "PhotoSettings", null),
            new GuidedTourStep("review", "检查并了解费用", "确认平铺模式、商品、展示参考和张数，再核对预计费用。需要生成时，由你手动点击生成并确认费用；引导不会自动提交任务。", "GenerateButton", null),
            new GuidedTourStep("history", "查看平铺图结果", "提交后在任务历史查看进度、输入和成片。完成引导不会创建生成任务；已有结果可预览或保存。", "HistoryList", null, destination: "history")),
        Define("video", "准备第一次视频制作", "准备素材、人物与视频参考，了解费用和结果位置。", "shoot-video",
            new GuidedTourStep("materials", "添加商品素材", "添加要展示的商品图片，并检查每个实际识别到的商品与保留范围。单图模式至少一张，多图模式至少两张，按当前模式准备后继续。", "ImagePreviewCard", "video.materials"),
            new GuidedTourStep("identity", "确认人物身份", "在人物区域选择明确的身份来源，或沿用原图人物；确认当前选择后继续。", "AppearanceCard", "video.identity"),
            new GuidedTourStep("reference", "添加视频参考", "在参考区域添加视频，检查预览与时长，确认这是你要学习的动作和画面。", "ReferenceVideoCard", "video.reference"),
            new GuidedTourStep("review", "检查并了解费用", "检查线路、时长、素材与费用。实际视频任务必须由你手动提交并明确确认；引导不会自动提交或重跑。", "GenerateButton", null),
            new GuidedTourStep("history", "了解结果位置", "提交后可在历史记录查看任务进度与视频。完成本引导不会创建生成任务，也不表示已有成片。", "HistoryList", null, destination: "history")),
        Define("style", "按风格准备一次拍摄", "选择风格、商品和人物，了解拍摄提交。", "studio",
            new GuidedTourStep("style", "选择风格", "在风格区域选择想使用的风格，先查看风格参考与说明，再确认当前选择。", "StudioStylePicker", "style.selected"),
            new GuidedTourStep("materials", "添加真实商品", "在素材区添加实际要展示的商品。检查目标与未选中的原始商品、层、配件和道具的保留范围。", "StudioMaterials", "style.materials"),
            new GuidedTourStep("identity", "确认拍摄人物", "选择人物身份或明确沿用图片人物；有固定风格妆发时，检查当前人物与妆发选择。", "StudioModelPicker", "style.identity"),
            new GuidedTourStep("settings", "检查拍摄张数和景别", "点击底部“更多设置”，检查每个风格的拍摄张数，再打开“景别分配”核对比例和实际张数。选择多个风格时，每个风格都会分别拍摄；未分配的比例自动跟随风格。也可一并核对清晰度和画幅，确认后点击下一步。基础张数以当前设置为准，如有额外加片，请在提交前核对实际数量与费用。", "StudioShotSettings", null),
            new GuidedTourStep("review", "检查并了解费用", "检查风格、素材、人物和张数。实际拍摄由你手动提交并确认费用；引导不会调用生成或自动扣费。", "StudioGenerateButton", null),
            new GuidedTourStep("history", "了解结果位置", "提交后可在历史记录查看输入素材和结果。完成本引导不会创建生成任务；配置确认后可自行决定是否提交。", "HistoryList", null, destination: "history")) with { Version = 2 },
        Define("models", "认识人物与妆发", "选择人物，理解身份和妆发的用途。", "models",
            new GuidedTourStep("overview", "认识人物库", "这里管理可用于创作的人物身份。先浏览列表；本引导只介绍操作，不会创建分析或生成任务。", "ModelList", null),
            new GuidedTourStep("selection", "选择一个人物", "在列表中选择一个人物，查看当前选中项。实际页面已选中人物后才能继续。", "ModelList", "models.selected"),
            new GuidedTourStep("identity", "查看妆发资产", "先选中一位模特，点击这张卡片右下角的“…”按钮，再选择“妆发资产”。这里可以查看该模特已保存的妆发资产和预览图；引导只定位按钮，不会自动打开菜单或创建任务。", "ModelActionsButton", null),
            new GuidedTourStep("grooming", "查找妆发方案", "从选中模特的“…”菜单打开“妆发资产”，查看已保存的方案和预览。已有图片按需打开；本步骤无需创建新方案，实际分析或生成仍由你手动操作并确认费用。", "ModelActionsButton", null),
            new GuidedTourStep("done", "完成了解", "完成本引导不会创建生成任务，也不会修改创作素材。回到创作页面后，再按实际任务选择身份与妆发。", "ModelList", null)),
        Define("history", "查找任务与结果", "了解任务列表、输入素材和生成结果。", "history",
            new GuidedTourStep("list", "认识任务列表", "历史记录保存已提交的任务。没有任务也可以继续阅读本引导，无需先付费生成。", "HistoryList", null),
            new GuidedTourStep("status", "查看任务状态", "有任务时，选择列表项查看进度、成功或失败信息。遇到失败先看原因，不要直接重复提交。", "HistoryList", null),
            new GuidedTourStep("inputs", "核对输入素材", "在任务详情查看输入素材与设置，确认实际使用的商品、人物和参考是否正确。当前没有任务时可先记住位置。", "HistoryOutput", null),
            new GuidedTourStep("output", "查看和保存结果", "任务成功后可在结果区预览并保存成片。完成引导不要求已有结果，也不会重新提交任务。", "HistoryOutput", null),
            new GuidedTourStep("done", "完成了解", "完成本引导不会创建生成任务，也不代表已有结果。你可随时回来查看真实任务状态。", "HistoryList", null))
    });
}
