/*
 * Holds a model's same-style restyling analysis for one photography reference, mapped from JSON
 * fields, together with the prompt text that requests it and the rules that check and render it.
 * The instruction constants are sent when asking for the analysis. IsValid and HasValidMotion then
 * check the returned text fields and per-shot variants against the length, region and value limits
 * those instructions state. ToPromptBlock and MotionRule turn an accepted result into generation
 * prompt text, and Template adapts the default model-photo template by substituting fixed
 * sentences.
 */
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 摄影参考的同风格重新搭配分析结果：锁定上传商品，全部衣物原样保留，
/// 仅为可见的鞋包帽眼镜首饰等配件设计同风格换款，并附带各 shot 的轻微动作方案。
/// </summary>
public sealed record SameStyleRestyling(
	[property: JsonPropertyName("target_garments")]
	string TargetGarments,
	string Style,
	string Outfit,
	string Replacements,
	[property: JsonPropertyName("target_region")]
	string TargetRegion = "unknown",
	[property: JsonPropertyName("variants")]
	IReadOnlyList<RestylingPoseVariant>? Variants = null)
{
	/// <summary>
	/// The instructions tell the model to write this exact value for an unchanged hand or leg
	/// state. HasValidMotion compares against it with plain equality, and MotionRule substitutes it
	/// for regions that are locked.
	/// </summary>
	public const string Unchanged = "保持参考原样";

	/// <summary>
	/// Analysis request text; its 1600-character limit per field matches the check in IsValid.
	/// </summary>
	public const string AnalysisInstruction = """
本任务另需同风格重新搭配。前面附图是摄影参考，与reference_id一一对应；后面明确标为商品的附图只提供需要锁定的商品，不是摄影参考，不能生成额外reference_id。
保留前述动作、构图等字段的几何描述规则；另外每条references必须增加restyling对象：
{"target_garments":"实际上传商品的类别、版型、结构、颜色、洗水与材质，区分同款多角度和不同商品", "style":"上传商品特征对应的搭配依据", "outfit":"服装来源完整衣物及原穿着层次", "replacements":"仅鞋包帽眼镜首饰等配件的同风格换款方案"}。
四个字段必须非空、中文可执行描述，每个不超过1600字。此对象分析完整衣物及配件的外观，但换款权限只限配件，前述几何字段仍不包含穿搭外观。
不只写复古、街头等笼统标签。分析可见单品类别、轮廓、松紧与长度比例、层次、材质质感、色彩与明暗关系、视觉量感。鞋子入画时必须分析鞋型、鞋头、鞋底厚度、材质与裤脚衔接；未入画则明确未入画，不设计或补出鞋子。
上传商品是不可改变的主体：只把它替换到参考对应位置，保留商品版型、颜色、纹理、洗水、缝线、口袋和标识。不能为贴近参考而改造商品。
【商品与参考服装逐项对比】
先独立读取后面明确标为上传商品的附图，确认正面、背面、细节属于同款还是不同商品。target_garments中的商品事实仅来自这些商品图，摄影参考里原来穿的对应衣物不能提供商品结构。
按实际可见证据逐项描述：版型与长度、腰头或领口、门襟与扣件、口袋数量形状位置、拼接分片、缝线走向和连接位置、面料纹理、颜色与洗水分布、印花标识。区分结构缝线与随姿势产生的褶皱。不确定或被遮挡的部分明确说明，不能用参考衣物补全。
【裤装腰头与抽绳】
商品是裤子、短裤或半裙时，放大看清每一张商品图的腰头，包括把腰头撑开、翻出或从里面拍的图。写明腰头是哪一种：宽平条、整条松紧褶皱条、带皮带襻和纽扣或拉链的结构腰头；褶皱只在上一道还是整条都有。有抽绳时写明抽绳从哪里出来：「从腰头外面出来」指绳穿过腰头外侧的气眼或孔，或在腰头下方的中缝钻出、绳头垂在前面；「从腰头里面出来」指绳在腰头内侧，只有把腰头撑开或从里面才看得到，腰头外侧看不到绳。没有抽绳就明确写没有。不能只写「松紧腰」或「抽绳」，也不能凭想象补一条绳。抽绳按腰头合上的那张图（正常穿着或平铺）判断：绳头明显垂在前面就是「从腰头外面出来」，即使另一张图把腰头撑开、展示绳从里面出来；只有合上的图在外侧完全看不到绳，才算「从腰头里面出来」。腰头种类按最清楚的那张图判断：宽平条只在上一道有细褶不算整条褶皱的松紧带；窄的松紧带整条都是褶皱才是。
【可见结构线完整核验】
在概括商品类别之前，沿商品正面、背面每条清晰可见的结构线逐段追踪其起点、终点、走向、连接关系：它连接腰头、口袋边缘、门襟、分片、侧边还是下摆，是否跨过中部并继续延伸，左右是否对应。分别记录外轮廓边缘与位于衣片内部的结构线；不能把衣片内部的纵向拼接线统一简化为侧缝，也不能把连续结构线只描述成口袋装饰。
同时核对口袋开口与袋体的位置、深度、弧度及其与结构线的连接。正背面互相校验，但背面结构不能代替正面结构。把已确认的关键结构线及口袋关系明确写进target_garments，说明穿到人体后仍需保留其走向和连接，仅允许随姿势产生自然透视与弯曲。
输出前重新检查商品图：类别名称不能替代细节证据，“常规”“传统五袋”“仅有普通侧缝”等概括必须有图像依据；如果存在特殊口袋、分片或贯穿衣片的结构线，不得用常规款描述覆盖。未看清的线注明不确定，不把褶皱或洗水边界当作缝线，也不预设任何商品必有某种结构。
target_garments仍是一个字符串，但必须依次写四段并保留段名：【商品正面证据】、【商品背面证据】、【参考原款差异】、【穿着后必须保留】。前两段只读取明确标记的商品图；第三段单独读取摄影参考并比较，不能倒灌到前两段；第四段汇总前两段中实际可见的结构。没有提供对应视角时写“未提供，不能判断”。不得省略差异段或把整段替换成一般商品简介。
然后对照本张摄影参考中将被替换的原衣物，把实际可见的关键差异写进target_garments：分别说明上传商品必须保留的结构，以及参考原款不可带入的结构。不能只写“有拼接”“侧边缝线”“同类牛仔裤”等笼统描述，也不能把两款结构混合。
这些差异随本次素材变化；未见到的差异不猜测，不固定某种缝线、口袋或鞋款。replacements应以这份商品识别为前提，只为可见鞋包帽眼镜首饰等配件设计同风格换款；所有服装来源的外套、内搭、上衣、裤子和裙子保持原款、颜色、类别及穿着层次，不能把上传商品当成参考原款而略过替换。
人体关节几何与衣物形态分开：参考仅决定站姿、关节、重心、脚的位置与接触关系，商品图决定衣物结构、版型、长度和材质。褶皱、垂坠、遮挡及裤脚与鞋面的衔接按真实商品在该姿势下自然重建，不能锁定参考原衣物的轮廓、堆叠或拼接。保持景别和身体姿势不等于保留参考原衣物。
只有鞋包帽眼镜首饰等配件换为同类型不同款式，不能改变任何衣物，围绕上传商品推导协调的轮廓、材质方向、色彩关系与视觉量感；不能照搬原款，参考中的原单品用于比较新旧差异，不能替代商品搭配依据。
【搭配决策的商品优先规则】
上传商品的版型、颜色、洗水、结构和质感决定搭配方向；参考图提供摄影条件、实际人物条件和原款比较。不能把参考原服装的风格标签直接当作商品的风格。style必须写出至少两个商品可见特征如何支持本次搭配，不能只列复古、街头等标签。
搭配服务于上传商品，结合实际人物和画面比例推导配件；不能新增或改变上衣、内搭、裤子、裙子等衣物，不套固定鞋子、配色、性别或通用预设。不得从产品图单独推断人物性别；人物由选定身份来源决定，不用搭配换款改变人物。
restyling增加items数组，每项含role/item/detail/is_product/reference_item/visible_changes。role是实际单品类别，item是唯一确定的新款，detail是具体细节。所有来源衣物都视为不可改变的商品锁定is_product=true；仅鞋包帽眼镜首饰等配件is_product=false，reference_item描述参考原款，visible_changes至少两条真实可见变化，其中至少一条涉及款式、轮廓或结构；不能只换隐藏品牌、不可见细节或猜测材质。鞋子入画时也必须写独立换款方案与变化，不得保留原鞋或仅说“换同类鞋”。不要求原鞋头、鞋底厚度、配色逐项不变，但新鞋需契合商品与整体搭配。未入画的单品不新增。
items与outfit/replacements保持一致，全部shot沿用这一套搭配。输出前逐件核对新旧差异，不确定的商品细节说明不确定，不能凭空补全。
身份选择独立于搭配；几何字段记录原动作，背景、机位、光线与裁切保持该参考原样。没有入画的身体、配饰和单品不新增，不增加道具，不复刻水印文字。
""";

	/// <summary>
	/// 轻微动作裂变的分析要求：target_region 与按 shot 分配的 variants。
	/// </summary>
	public const string MotionAnalysisInstruction = """
字段层级必须严格如下：{"references":[{"reference_id":"指定ID","pose":"原动作","framing":"构图","camera":"机位","gaze":"视线","expression":"表情","background":"背景","props":"道具","restyling":{"target_garments":"商品","style":"风格依据","outfit":"可见搭配","replacements":"确定的一套换款方案","target_region":"lower_body","variants":[{"shot":1,"hands":"保持参考原样","legs":"保持参考原样"}]}}]}。target_region与variants都放在restyling对象里面，不放在references记录外层。variants按实际shot分配填全，不照抄示例数量。
多张轻微裂变仅写在restyling.variants中，不修改前述原动作字段。增加target_region字段，按上传商品实际类别填写：裤装/裙装为lower_body，上衣/外套为upper_body，整套或连体为full_body，无法确定为unknown；多个商品跨上下装则full_body，不依赖参考原裤子的类别判断。
用户会提供每个reference_id对应的shot编号列表。生成多张时restyling.variants必须逐一覆盖属于本参考的shot，不能遗漏、重复或混用其他参考；单张输出variants为空数组。
每条格式：{"shot":指定整数,"hands":"可见双手的完整状态（以人物自身左右标注）或保持参考原样","legs":"可见双腿的完整状态或保持参考原样"}。每个描述非空，不超过400字。
第1张保留参考原动作，hands与legs均填“保持参考原样”。其余张在同一风格与搭配下设计可辨别但轻微的不同动作，不是大幅换姿势。
lower_body：legs必须逐字填“保持参考原样”；锁定人体腿部、脚尖、膝部、双脚间距与重心，只轻微变化入画的手部，不遮挡裤腰、口袋等商品卖点。腿部动作保持不变不代表锁定参考原裤子的版型、缝线、褶皱或裤脚堆叠；衣物形态按上传商品自然重建。
upper_body：允许入画的手部小幅位置变化、腿部轻微膝部放松或脚尖角度微调；不转身、不迈大步、不坐蹲、不交叉腿、不改变主体轮廓，不遮挡上衣细节或改变衣物开合层次。
full_body/unknown：hands和legs均填“保持参考原样”。不可见或动作空间不足的手脚同样保持参考原样，不能为了变化补出画面外的手脚。
搭配换款方案对同参考的全部shot保持一致，只做允许的动作轻微裂变；构图、裁切、机位、背景、光线、身份、头部、表情不变，搭配风格按上传商品分析方案执行。
输出完整性检查：每条reference的restyling内必须同时包含target_garments、style、outfit、replacements、target_region、variants。variants条数和shot编号必须与用户分配完全一致；不能因为摄影分析更详细而省略动作方案。所有原动作与轻微变化都必须来自同一选定摄影画面，不能把拼版小图作为动作变化来源。
""";

	/// <summary>
	/// Closing constraint block restating that all garments stay as they are and only visible
	/// accessories may change.
	/// </summary>
	public const string FinalRule = """
【同风格重新搭配：最终约束】
服装来源的全部衣物及完整穿着层次原样保留，包括外套、内搭、上衣、裤子和裙子；不换款换色、不增删、不用裤子替换裙子、不改变内搭领口和门襟开合。只能重新搭配鞋包帽眼镜首饰等配件。
搭配以实际上传商品特征为依据，落实到轮廓、材质、色彩关系、视觉量感与穿戴比例；只有可见配件执行分析中明确的新款与新旧差异，鞋子也必须实际换款。参考鞋头、鞋底或颜色不是必须原样保持的商品事实。禁止套用固定鞋款、上衣或通用配色；商品与实际人物均不能为换款被改变。
人物身份仍按独立人物规则。背景、光线、机位与裁切按本张摄影参考保持，动作仅按本张轻微动作方案在允许区域变化；未允许变化的部位保持参考原样。不补全画面外的身体、鞋或配饰。
""";

	/// <summary>
	/// Defaults to an empty array, so ToPromptBlock can enumerate it without a null check; only
	/// entries whose IsProduct is false are rendered.
	/// </summary>
	public IReadOnlyList<RestylingItem> Items { get; init; } = Array.Empty<RestylingItem>();

	/// <summary>
	/// Each Replace only has an effect if its exact sentence appears in DefaultTemplate(true); a
	/// sentence that does not match leaves that part of the template unchanged instead of failing.
	/// </summary>
	public static string Template =>
		ModelPhotoPromptRenderer.DefaultTemplate(true)
			.Replace("服装版型、结构、材质、颜色与完整穿着层次来自 {{garments}}。外套必须保留在最外层，不得只剩内搭；画面可见范围内的下装、鞋、包和穿搭不得无故遗漏或换成类似款。完整替换穿搭不等于把全部单品展示在画面里。",
				"完整服装来自 {{garments}}，所有外套、内搭、上衣、裤子、裙子及颜色、领口、开合和穿着层次原样保留。重新搭配只控制鞋包帽眼镜首饰等配件，不授权替换任何衣物。")
			.Replace("若参考持包而穿搭提供了包，只替换包的外观，保持参考中的握持侧、手臂关系；来源没有替换包时可保留参考包作为动作道具。",
				"可见穿戴配饰按同风格分析方案换款，不增加配饰或道具；手部接触关系按本张轻微动作方案，未允许变化的部位保持原样。")
			.Replace("本任务只复刻本张摄影参考，不另设计动作。",
				"本任务以本张参考为基础，仅按本张方案在允许部位做轻微动作变化。");

	public bool IsValid => new[] { TargetGarments, Style, Outfit, Replacements }
		.All(v => !string.IsNullOrWhiteSpace(v) && v.Length <= 1600 && !v.Contains("@image", StringComparison.OrdinalIgnoreCase));

	/// <summary>输出商品锁定、搭配依据与各配件换款方案的提示文本。</summary>
	public string ToPromptBlock() =>
		$"上传商品锁定：{TargetGarments}\n由上传商品推导的搭配依据：{Style}\n本张确定搭配及比例：{Outfit}\n同风格重新搭配方案：{Replacements}"
		+ string.Concat(Items
			.Where(i => !i.IsProduct)
			.Select(i => $"\n{i.Role}原款：{i.ReferenceItem}；确定新款：{i.Item}；必须落实的可见变化：{string.Join("；", i.VisibleChanges)}；新款细节：{i.Detail}"));

	/// <summary>按参考序号、参考数和 shot 分配校验是否包含有效轻微动作方案。</summary>
	public bool HasValidMotion(int referenceIndex, int referenceCount, int shotCount)
	{
		// A region outside the four values the instructions allow rejects the result before any
		// variant is examined.
		if (TargetRegion is not ("lower_body" or "upper_body" or "full_body" or "unknown"))
		{
			return false;
		}
		// Expected shots are those that ImageShotPairing maps to this reference, where its
		// returned number minus one equals the zero-based referenceIndex. The list is built from
		// shots 1 through shotCount in ascending order, so it can be compared directly with the
		// sorted variant shots. With one shot or fewer, the list is empty, matching the rule that
		// a single output has an empty variants array.
		var expected = shotCount > 1
			? Enumerable.Range(1, shotCount).Where(shot => ImageShotPairing.ReferenceNumber(shot, referenceCount) - 1 == referenceIndex).ToArray()
			: Array.Empty<int>();
		// A null Variants is treated as empty, so it passes only when no shots are expected.
		var values = Variants ?? Array.Empty<RestylingPoseVariant>();
		// Comparing the count and the sorted sequence rejects missing, extra or duplicated shot
		// numbers. Legs must equal Unchanged unless the region is upper_body, and hands must equal
		// Unchanged unless it is upper_body or lower_body. Shot 1 must keep both unchanged. For
		// example, under lower_body a variant whose Legs text differs from Unchanged fails the
		// whole check.
		return values.Count == expected.Length
			&& values.Select(v => v.Shot).Order().SequenceEqual(expected)
			&& values.All(v => Valid(v.Hands) && Valid(v.Legs)
				&& (TargetRegion == "upper_body" || v.Legs == Unchanged)
				&& (TargetRegion is "upper_body" or "lower_body" || v.Hands == Unchanged)
				&& (v.Shot != 1 || (v.Hands == Unchanged && v.Legs == Unchanged)));
	}

	private static bool Valid(string value) =>
		!string.IsNullOrWhiteSpace(value) && value.Length <= 400
		&& !value.Contains("@image", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// 为本张输出受商品区域约束的轻微动作提示；未传入 shot 时沿用参考原动作。
	/// </summary>
	/// <param name="variant">本张实际渲染的 shot；汇总作业传入 null。</param>
	public string MotionRule(RestylingPoseVariant? variant) =>
		variant is null
			? "本张沿用摄影参考原动作，手部、双腿、重心与接触关系保持原样。"
			: "【本张轻微动作方案】\n"
				+ (TargetRegion == "lower_body" ? "替换裤装/下装：腿部动作严格不变，双腿位置、膝部角度、脚尖方向、双脚间距、重心和裤脚衔接全部照参考；仅允许可见手部小幅变化。\n" : TargetRegion == "upper_body" ? "替换上衣：仅允许可见手部与腿部小幅变化，不改身体朝向，不大幅跨步、坐蹲、交叉腿或转身，不遮挡商品细节，不改变上衣版型展示。\n" : "整套/连体商品或类别不明确：手部与腿部均保持参考原样，不猜测可变区域。\n")
				+ $"手部：{(TargetRegion is "upper_body" or "lower_body" ? variant.Hands : Unchanged)}\n腿部：{(TargetRegion == "upper_body" ? variant.Legs : Unchanged)}\n"
				+ "动作以参考姿势为基础，未明确允许变化的部位严格不变。只改变可见范围内的少量关节或手掌位置；保持头部、视线、表情、躯干朝向和肩胯关系，不新增接触物、道具或画面外肢体。\n同组图继续使用本参考的同一套搭配方案，保持商品、风格和非商品搭配一致，不每张随机换一套。";
}
