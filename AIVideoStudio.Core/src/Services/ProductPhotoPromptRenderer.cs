/*
 * Builds the text prompt for a product photo request. Render checks the photo roles against the
 * URL list and gives each distinct URL an @imageN number, assigned in the order body, style,
 * detail, accessory. It then puts a number-to-label map and the group lines in front of an
 * instruction template. The caller can pass a template; without one, the general display template
 * is used. The worn-swap template is a constant, and the flat-lay template is derived from the
 * general one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class ProductPhotoPromptRenderer
{
    public const string FlatLayTemplateName = "product_flat_lay_v1";

    /// <summary>
    /// Flat-lay rules that FlatLayTemplate appends as its closing section; whatever form the
    /// reference uses, they rule out floating, propped-up, mannequin or 3D presentations.
    /// </summary>
    public const string FlatLayConstraint = "本任务始终输出无人平铺商品图。商品自然平放于承托平面，保留面料厚度与接触阴影，不生成悬浮、立体撑起、人体模型或3D渲染展示。即使展示参考采用其他形态，也只参考其背景、色调、光线和构图，将朝向与摆放适配为自然平铺。商品类别、颜色、材质、比例、剪裁、开合、口袋、缝线和装饰只来自商品来源；细节图仅补充同一商品，不借用参考商品设计。无人物、人体、水印或说明文字，商品自身真实印花商标按来源保留。";

    /// <summary>
    /// Default template for Render. FlatLayTemplate cuts this text at the first occurrence of the
    /// display-reference header, so that header must stay exactly as written.
    /// </summary>
    public const string Template = @"根据商品来源组中的目标商品，生成一张采用展示参考展示方式与摄影效果的商品展示图。

【目标商品自动选择】
先识别商品来源组中的商品品类，以及展示参考展示的是单件商品还是整套组合。
按用途和商品大类先匹配，再匹配细类；款式、材质或颜色不同不代表大类不同。
服装首先区分上装、下装、连体服装和整套组合。例如参考是裤子而产品图有外套和牛仔裤，选择牛仔裤，不选择外套；参考是上衣而产品图有上衣和裙子，选择上衣。
其他商品采用相同原则，例如运动鞋与皮鞋都属于鞋类，手提包与背包都属于包类。同一大类有多个候选时再优先匹配细类。
展示参考展示单件商品时，优先从商品来源组中选择同大类商品，不按面积大小或显眼程度跳过同大类商品。
展示参考展示整套组合时，从商品来源组中选择对应的服装组合；上装与下装组合应保留商品来源组中上装与下装各自的商品类别，不把裙子变成裤子。
商品来源组没有与展示参考匹配的品类或组合时，选择商品来源组中最主要、展示最清晰的商品，仅借用展示参考的展示方式、机位、光影、色调和背景。
例如产品是包而参考是鞋，仍生成包，不把包变成鞋。参考中的背景物体和道具不作为待匹配的目标商品。
同品类有多件候选时优先选择展示完整、细节清晰的商品。
商品的类别、款式、颜色、结构、长宽比例和实际长度均以商品来源组为准；根据目标商品合理适配参考展示方式，不为了匹配参考改变商品设计或将短裙拉成长裙。

【商品来源：商品来源组】
目标商品：按上述通用品类匹配规则自动选择。
商品来源组可能是随拍、平铺、单品或模特穿着照片。
识别并提取目标商品，保留它的颜色、版型、比例、图案、Logo、结构及可见细节。
商品来源组中的人物、背景、姿势、光影和其他搭配品不作为输出内容。
对于遮挡或不可见的部位，不添加未经商品图支持的明显设计；优先采用能够展示已知设计的角度。

【展示参考：展示参考】
先判断展示参考实际采用的是平铺、悬浮、立体撑起还是3D渲染，再明确采用这一展示形态，不混用不同形态。
商品来源组决定商品设计，展示参考决定空间形态。保留商品版型与实际尺寸比例，不等于照搬商品来源照片中被压扁的轮廓、摆放姿态或透视。
参考其商品朝向、机位、透视、构图、占比、留白，以及背景颜色、材质和环境。
参考其光源方向、光线软硬、明暗层次、接触阴影、投影、整体色调、对比度和视觉质感。
展示参考为立体撑起时，以不可见的内部支撑呈现商品自然撑开的三维体积；支撑本身不出现在画面中。
参照其前后层次、侧面厚度、曲面转折、开口的透视与内壁纵深，以及曲面上的明暗渐变、遮蔽阴影和接触关系，适配到目标商品已有结构。
对中空服装，让原有的躯干或肢体容纳区域自然撑开，形成有厚度的空间体积；原有开口保持合理的前后边缘和内部阴影。不能只在扁平轮廓上增加褶皱或投影来代替立体形态。
褶皱应随面料材质、撑起形态和重力自然形成，不为了体积感改变商品宽窄、长度、剪裁、结构或复制参考商品的设计。
展示参考为平铺时，保持自然平铺与面料厚度，不强制撑成中空立体形态；悬浮也不自动意味着内部撑起，依参考实际形态判断。
参考图中有人时，仅借用摄影效果，将服装呈现为无人穿着的商品展示形态，不保留人体。

【最终结果】
输出一张目标商品展示图，不出现人物、人体或可见人体模型。
商品设计以商品来源组为准，展示与摄影效果以展示参考为准。
借用参考图的环境色与光照效果，同时保持商品自身颜色可辨识。
不添加参考图中的品牌文字、水印或无关商品。";

    public const string WornTemplateName = "product_worn_v1";

    /// <summary>
    /// Swap prompt: the reference photo stays as the base image, with person, pose, framing and
    /// lighting kept, and only the worn target item is replaced by the product from the source
    /// group.
    /// </summary>
    public const string WornTemplate = @"展示参考有人穿着：以展示参考为底图做换装复刻，保留人物和整个画面，只把人物身上所穿的目标商品换成商品来源组中的目标商品。

【目标商品自动选择】

先识别商品来源组中的商品品类，以及展示参考展示的是单件商品还是整套组合。

按用途和商品大类先匹配，再匹配细类；款式、材质或颜色不同不代表大类不同。

服装首先区分上装、下装、连体服装和整套组合。例如参考是裤子而产品图有外套和牛仔裤，选择牛仔裤，不选择外套；参考是上衣而产品图有上衣和裙子，选择上衣。

其他商品采用相同原则，例如运动鞋与皮鞋都属于鞋类，手提包与背包都属于包类。同一大类有多个候选时再优先匹配细类。

展示参考展示单件商品时，优先从商品来源组中选择同大类商品，不按面积大小或显眼程度跳过同大类商品。

展示参考展示整套组合时，从商品来源组中选择对应的服装组合；上装与下装组合应保留商品来源组中上装与下装各自的商品类别，不把裙子变成裤子。

商品来源组没有与展示参考匹配的品类或组合时，选择商品来源组中最主要、展示最清晰的商品，仅借用展示参考的展示方式、机位、光影、色调和背景。

例如产品是包而参考是鞋，仍生成包，不把包变成鞋。参考中的背景物体和道具不作为待匹配的目标商品。

同品类有多件候选时优先选择展示完整、细节清晰的商品。

商品的类别、款式、颜色、结构、长宽比例和实际长度均以商品来源组为准；根据目标商品合理适配参考展示方式，不为了匹配参考改变商品设计或将短裙拉成长裙。



【商品来源：商品来源组】

目标商品：按上述通用品类匹配规则自动选择。

商品来源组可能是随拍、平铺、单品或模特穿着照片。

识别并提取目标商品，保留它的颜色、版型、比例、图案、Logo、结构及可见细节。

商品来源组中的人物、背景、姿势、光影和其他搭配品不作为输出内容。

对于遮挡或不可见的部位，不添加未经商品图支持的明显设计。



【换到人物身上】

目标商品的类别、款式、颜色、材质、图案、开合、口袋、缝线、长度和松紧都以商品来源组为准，按它的真实版型穿在展示参考的人物身上。腰位、松量、裤长或衣长按商品实际比例呈现，不为贴合参考中同类商品的轮廓而收窄、拉长或缩短。

参考中同类商品的穿法可以沿用，例如裤脚堆叠在鞋面、下摆塞进腰头、拉链敞开或拉合；商品结构与参考商品不同时，以商品来源组为准自然穿着。

被其它衣物遮挡的部位保持同样的遮挡关系；商品来源看不到的部位按其已知结构自然补全。

褶皱随人物的姿势、商品自身面料和重力自然形成，可参考同类商品在该姿势下的褶皱位置，不复制参考商品的设计。



【保持展示参考原样】

人物的长相、脸、身材、肤色、发型、表情、姿势与手部动作不变。

其它服装和配饰不变，例如上衣、腰带、鞋、袜、包和首饰。

背景、道具、地面与投影不变。

景别与裁切范围、机位、透视、构图和商品在画面中的占比不变：参考裁到哪里，输出就裁到哪里，不补出参考里没有的部位。

光源方向、光线软硬、明暗层次、整体色调、对比度和质感不变；商品自身的颜色在同样的光线下保持可辨识。



【最终结果】

输出一张目标商品的穿着展示图：人物与画面来自展示参考，商品来自商品来源组。

不添加参考图中的品牌文字、水印；不新增或拿走画面里的其它商品。";

    public static string FlatLayTemplate
    {
        get
        {
            // Keeps everything before the display-reference header, dropping that section and the
            // final-result section; if the header text changes, IndexOf returns -1 and the range
            // slice throws ArgumentOutOfRangeException.
            var frame = Template[..Template.IndexOf("【展示参考：展示参考】", StringComparison.Ordinal)];
            // Replace is ordinal and silent: if Template's opening task sentence is edited, that
            // sentence stays unchanged and only the flat-lay section is added.
            return frame.Replace("生成一张采用展示参考展示方式与摄影效果的商品展示图。", "生成一张自然平铺、仅借用展示参考摄影效果的商品图。", StringComparison.Ordinal) + "【平铺展示与摄影】\n" + FlatLayConstraint;
        }
    }

    public static ModelPhotoPromptRenderer.Rendered Render(
        ImagePromptMaster.Roles roles,
        IReadOnlyList<string> urls,
        string template = null)
    {
        // The role counts must account for every URL exactly, because the ranges below index urls
        // directly by BodyCount, StyleCount and ProductCount.
        if (roles.CaptureMode != PhotoCaptureMode.Product || !roles.IsValid || urls.Count != roles.Total)
            throw new VideoStudioException("商品图或展示参考不完整，请重新选择。", "ProductPhotoRolesInvalid");

        var images = new List<string>();
        var indices = new List<int>();
        var labels = new List<List<string>>();
        // 按 URL 去重生成 @image 编号。
        string Ref(int index, string role)
        {
            // URLs match ordinally, so a URL used in two roles shares one number; indices records
            // the urls position of its first use.
            var existing = images.FindIndex(u => string.Equals(u, urls[index], StringComparison.Ordinal));
            if (existing < 0) { existing = images.Count; images.Add(urls[index]); indices.Add(index); labels.Add(new List<string>()); }
            // Body, style and detail pass an empty role, so only the accessory label shows up in
            // the mapping text.
            if (!labels[existing].Contains(role)) labels[existing].Add(role);
            return $"@image{existing + 1}";
        }
        // Example: BodyCount 2, StyleCount 1, ProductCount 3, accessory {1}, all URLs distinct:
        // body gets @image1–2, style @image3, details (urls 3 and 5) @image4–5, accessory (urls 4)
        // @image6.
        var productBody = Enumerable.Range(0, roles.BodyCount).Select(i => Ref(i, "")).ToArray();
        var back = Enumerable.Range(roles.BodyCount, roles.StyleCount).Select(i => Ref(i, "")).ToArray();
        // AccessoryProductIndices holds positions relative to the product block, hence the
        // subtraction; every product slot not flagged as an accessory counts as a detail image.
        var detail = Enumerable.Range(roles.BodyCount + roles.StyleCount, roles.ProductCount).Where(i => !roles.AccessoryProductIndices.Contains(i - roles.BodyCount - roles.StyleCount)).Select(i => Ref(i, "")).ToArray();
        // Accessory positions outside the product block are dropped; valid ones are shifted to
        // absolute urls positions.
        var accessory = roles.AccessoryProductIndices.Where(i => i >= 0 && i < roles.ProductCount).Select(i => Ref(roles.BodyCount + roles.StyleCount + i, "用户指定搭配品")).ToArray();
        // Built only after every Ref call, so each number carries its full label list.
        var mapping = labels.Select((label, i) => $"@image{i + 1}：{string.Join("、", label)}").ToArray();

        var prompt = string.Join("\n", mapping) + "\n" +
            "商品来源组：" + string.Join("、", productBody) + "\n" +
            "展示参考：" + string.Join("、", back) + "\n" +
            (template ?? Template);
        if (detail.Length > 0) prompt += "\n商品细节补充 " + string.Join("、", detail) + " 只补充所选商品可见的设计、材质和结构，不提供摄影效果或新增商品。";
        if (accessory.Length > 0) prompt += "\n用户指定搭配品 " + string.Join("、", accessory) + " 作为辅助搭配展示，保留真实外观，不替换主商品，不复制单品图背景或展示格。";
        // Element k of images and indices corresponds to @image(k+1) in the prompt and to
        // mapping[k].
        return new(ImageOutputPolicy.Apply(prompt), images, indices, mapping);
    }
}
