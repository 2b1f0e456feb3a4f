/*
 * Builds one client look board image for a garment in a chosen style and files it in the cloud and
 * in a local archive. GenerateAsync runs the whole pipeline in order: check the target product
 * images, collect style, grooming, background and paired-product references, prepare and render
 * the outfit prompt, generate the image, then create a look record, upload the board and archive
 * it. Check runs after nearly every await, so cancellation and the ownership callback are tested
 * between steps. Working files go under the workspace, in folders named by hashed ids plus a
 * per-run folder.
 */
using System.Text.Json;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;
public sealed class ClientLookBoardGenerator
{
    /// <summary>
    /// settingsSnapshot is cloned once in the constructor, so later edits to application settings
    /// do not reach this generator's outfit runtime. The ownership action is used only by Check.
    /// </summary>
    HttpClient http; CloudBillingClient billing; CloudStyleLibraryClient styles; StyleMakeupStore makeupStore; string workspace; Action ownership; readonly AppSettings settingsSnapshot;
    /// <summary>
    /// When requestSettings is null, the global application settings are cloned instead.
    /// </summary>
    public ClientLookBoardGenerator(HttpClient http,CloudBillingClient billing,CloudStyleLibraryClient styles,StyleMakeupStore makeupStore,string workspace,Action ownership,AppSettings? requestSettings=null){this.http=http;this.billing=billing;this.styles=styles;this.makeupStore=makeupStore;this.workspace=workspace;this.ownership=ownership;settingsSnapshot=(requestSettings??AIVideoStudio.App.Services.Settings).Clone();}
    /// <summary>
    /// Cancellation is tested before the ownership callback. An exception from either one escapes
    /// from whichever step called Check.
    /// </summary>
    void Check(CancellationToken token){token.ThrowIfCancellationRequested();ownership();}
    /// <summary>
    /// Uppercase hex of the SHA-256 digest, cut to 24 characters (the first 12 bytes). Any id,
    /// whatever characters it holds, maps to the same short folder name every time.
    /// </summary>
    static string Key(string value)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).Substring(0,24);
    /// <summary>
    /// The callbacks fire in this order: imageSubmitting, imageGenerated, lookCreated, archived.
    /// The result carries the image path, the prompt file path, the look record id and the archived
    /// asset id.
    /// </summary>
    public async Task<ClientLookBoardResult> GenerateAsync(CloudGarmentClient garmentClient,CloudModelLibraryClient modelClient,string garmentId,string styleId,IReadOnlyList<string> targetFiles,IReadOnlyList<string> targetAssetIds,LibraryModel? model,string gender,string targetScope,int variantIndex,int variantCount,Action<string> log,Action<string> imageGenerated,Action<string> lookCreated,Action<string> archived,CancellationToken cancellationToken,string? cloudJobId=null,string? selectedColor=null,Action? imageSubmitting=null,IReadOnlyList<ClientBoardCompanionInput>? pairedProducts=null)
    {
        // These checks run before any network call, so bad input never reaches billing or
        // generation.
        if(targetFiles.Count==0)throw new InvalidOperationException("没有可用的目标商品原图。");
        if(targetAssetIds.Count==0||targetAssetIds.Any(string.IsNullOrWhiteSpace))throw new InvalidOperationException("搭配图缺少商品原图编号，未提交生成。");
        // Index 2 of 3 passes. Index 0, or index 4 of 3, is rejected.
        if(variantIndex<1||variantCount<1||variantIndex>variantCount)throw new InvalidOperationException("搭配图变体序号无效，未提交生成。");
        if(targetFiles.Any(path=>!File.Exists(path)))throw new InvalidOperationException("商品原图不存在，未提交生成。");
        Check(cancellationToken);
        var garment=await garmentClient.GetRecordAsync(garmentId,styleId,cancellationToken);Check(cancellationToken);
        // A default JsonElement is Undefined, so ReadString returns null on it and later lookups
        // fall through to their defaults.
        var garmentPayload=garment.ValueKind==JsonValueKind.Object&&garment.TryGetProperty("payload",out var p)?p:new JsonElement();
        // Lookup order: item_policy_style_id, then style_id, then style_reference.style_id, then
        // the styleId argument. Each lookup also searches nested record, asset and data objects
        // through ReadString.
        var libraryStyleId=garmentPayload.ValueKind!=JsonValueKind.Object?styleId:ReadString(garmentPayload,"item_policy_style_id")??ReadString(garmentPayload,"style_id")??(garmentPayload.TryGetProperty("style_reference",out var styleReference)?ReadString(styleReference,"style_id"):null)??styleId;
        var styleName=ReadString(garmentPayload,"name");
        var representativeStylePhotoIds=BoardStyleAnchor.RepresentativePhotoIds(garmentPayload);
        var scope=BoardStyleScope.Normalize(targetScope);
        var useBackgroundPlate=BoardStyleScope.UsesBackgroundPlate(scope);
        // The plain-text lines are joined with their blanks dropped. If
        // style_reference.lightweight_analysis holds an object named analysis, the raw JSON of
        // lightweight_analysis replaces that text entirely.
        var styleAnalysisText=string.Join("\n",new[]{string.IsNullOrWhiteSpace(styleName)?null:"Style name: "+styleName,ReadString(garmentPayload,"style_character"),ReadString(garmentPayload,"distinctness"),ReadString(garmentPayload,"garment_compatibility")}.Where(value=>!string.IsNullOrWhiteSpace(value)));if(garmentPayload.ValueKind==JsonValueKind.Object&&garmentPayload.TryGetProperty("style_reference",out var styleReferenceForAnalysis)&&styleReferenceForAnalysis.TryGetProperty("lightweight_analysis",out var lightweightForAnalysis)&&lightweightForAnalysis.ValueKind==JsonValueKind.Object&&lightweightForAnalysis.TryGetProperty("analysis",out var analysisForAnchor)&&analysisForAnchor.ValueKind==JsonValueKind.Object)styleAnalysisText=lightweightForAnalysis.GetRawText();
        // The model path is resolved only when a model is given. A null path later skips face
        // masking and head-safe preparation.
        var modelPath=model is null?null:await ModelLibraryIdentity.ResolveAsync(modelClient,model,null,cancellationToken);Check(cancellationToken);
        var runDirectory=RunDirectoryName(cloudJobId);
        // Without a cloud job id, billing uses "client-board-" plus the generated run folder name.
        var billingJobId=string.IsNullOrWhiteSpace(cloudJobId)?"client-board-"+runDirectory:cloudJobId!;
        var targetDirectory=Path.Combine(workspace,"targets",Key(garmentId),runDirectory);Directory.CreateDirectory(targetDirectory);
        var targetFilesForGeneration=targetFiles.ToList();var targetIdentityMasked=false;
        // With a model, faces in the target images are masked. targetIdentityMasked is true only
        // when at least one image was actually masked, and TargetFacts receives this flag.
        if(modelPath is not null){var masked=StyleReferenceFaceBlur.PrepareTargetReferences(targetFilesForGeneration,targetDirectory,null,true,log,false);targetFilesForGeneration=masked.Paths.ToList();targetIdentityMasked=masked.MaskedCount>0;}
        // A detail crop of the first target image is made and, when created, appended as an extra
        // reference.
        var targetDetailPath=targetFilesForGeneration.Count==0?null:TargetDetailCrop.Create(targetFilesForGeneration[0],targetDirectory,1600);
        if(!string.IsNullOrWhiteSpace(targetDetailPath)){targetFilesForGeneration.Add(targetDetailPath);log("客户端搭配图：目标细节参考 "+Path.GetFileName(targetDetailPath)+" 已加入，用于印花/图案/结构保真。");}
        // This count is taken after the detail crop is added. Paired products are not counted
        // because they travel as locked products, not as target files.
        int mainReferenceCount=targetFilesForGeneration.Count;
        var pairedRoles=new HashSet<string>(StringComparer.Ordinal);
        var lockedPairedProducts=new List<StyleOutfitProduct>();
        foreach(var paired in pairedProducts??Array.Empty<ClientBoardCompanionInput>())
        {
            Check(cancellationToken);
            // The role must be one of the listed values, and files must pair one-to-one with
            // non-blank source ids. Any failure aborts the whole generation.
            if(paired.Role is not ("UPPER" or "LOWER" or "SHOES" or "FULL_BODY"
                    or "ACCESSORY" or "SET" or "BAG")
                || paired.SourceIds.Length==0
                || paired.SourceIds.Any(string.IsNullOrWhiteSpace)
                || paired.Files.Length!=paired.SourceIds.Length
                || paired.Files.Any(path=>!File.Exists(path)))
                throw new InvalidOperationException("配对商品资料不完整，未提交生成。");
            // Each paired garment gets its own masked-copy subfolder under the run's target
            // folder.
            var pairedDirectory=Path.Combine(targetDirectory,"paired-"+Key(paired.GarmentId));
            Directory.CreateDirectory(pairedDirectory);
            var masked=StyleReferenceFaceBlur.PrepareTargetReferences(paired.Files,pairedDirectory,null,
                true,log,false);
            // pairedRoles later suppresses the extra lower-body reference when a LOWER product was
            // paired.
            pairedRoles.Add(paired.Role);
            // 配对品是用户明确选择的穿搭事实：必须独立注入作者码和全套原图，不能被物理排序截断丢失。
            var pairedFacts=await ProductAttributeEvidence.LoadAsync(garmentClient,paired.GarmentId,null,log,cancellationToken);
            Check(cancellationToken);
            var pairedFit=await ProductFitEvidence.LoadAsync(garmentClient,paired.GarmentId,log,cancellationToken);
            Check(cancellationToken);
            // Image ids take the form "paired-<key>-<index>". The evidence text is the attribute
            // facts plus a newline and the fit evidence, so a missing fit record leaves only a
            // trailing newline.
            lockedPairedProducts.Add(new StyleOutfitProduct(paired.GarmentId,
                "User-selected paired "+paired.Role+" product",
                masked.Paths.Select((path,index)=>ClientStyleOutfitPreparation.Image("paired-"+Key(paired.GarmentId)+"-"+index,path)).ToArray(),
                pairedFacts+"\n"+pairedFit?.AuthorEvidence,true,StyleOutfitProductOrigin.CatalogColor)
            {LockedRole=paired.Role.ToLowerInvariant(),FitLock=pairedFit?.PairedPromptLock(paired.Role)});
        }
        // Garment records are the source of the STYLE_AESTHETIC assets filtered below.
        var garmentRecords=await garmentClient.ListAsync("garments/"+garmentId+"/records",cancellationToken);Check(cancellationToken);
        StyleLibraryStyle? libraryStyle=null;
        PublicStyle?publicStyle=null;
        CloudStyleLibraryClient? styleLibraryClient=null;
        try{
            // The client is assigned before the await, so it stays non-null even when GetAsync
            // fails and libraryStyle stays null.
            styleLibraryClient=styles;
            libraryStyle=await styleLibraryClient.GetAsync(libraryStyleId,cancellationToken);Check(cancellationToken);
            // Once the library style loads, representative ids are recomputed from its photos and
            // hero ids, replacing the ones read from the garment payload.
            representativeStylePhotoIds=StyleReferencePhotoSelector.Select(libraryStyle.Photos,StyleHeroPhoto.Ids(libraryStyle),4);
        }catch(OperationCanceledException){throw;}catch(Exception ex){log("搭配图：读取风格全身参考失败，回退代表图顺序："+ex.Message);}
        StyleMakeupAsset? styleGrooming=null;
        // Grooming sync is attempted only when the library style declares grooming. Check is
        // passed in so the store can stop midway.
        if(libraryStyle is not null&&styleLibraryClient is not null){try{if(libraryStyle.Grooming is not null)styleGrooming=await makeupStore.SyncAsync(styleLibraryClient,libraryStyle,cancellationToken,()=>Check(cancellationToken));}catch(OperationCanceledException){throw;}catch(Exception ex){log("搭配图：固定妆发同步失败，尝试本地："+ex.Message);}}
        Check(cancellationToken);
        // Falls back to a locally stored grooming asset for the same style id.
        styleGrooming??=makeupStore.Get(libraryStyleId);
        // The public style list is consulted only when no grooming was found and the library style
        // itself failed to load.
        if(styleGrooming is null&&libraryStyle is null&&styleLibraryClient is not null)
        {
            try
            {
                var publicStyles=await styleLibraryClient.PublicListAsync(cancellationToken);
                publicStyle=publicStyles.FirstOrDefault(item=>item.PublicId==libraryStyleId);
                // A 64-character Sha256 matches the hex length of a SHA-256 digest. Anything else
                // skips the public board.
                if(publicStyle?.Grooming is {} publicGrooming&&publicGrooming.Sha256?.Length==64)
                {
                    var board=await styleLibraryClient.PublicGroomingBoardAsync(publicStyle,false,
                        cancellationToken);
                    Check(cancellationToken);
                    styleGrooming=new StyleMakeupAsset(libraryStyleId,"","",board,
                        publicGrooming.Sha256,publicGrooming.Description,"","",false);
                }
            }
            catch(OperationCanceledException){throw;}
            catch(Exception ex){log("搭配图：公共风格固定妆发读取失败："+ex.Message);}
        }
        Check(cancellationToken);
        // A grooming asset whose file is missing is dropped, so no authority below points at an
        // absent file.
        if(styleGrooming is not null&&!File.Exists(styleGrooming.Path))styleGrooming=null;
        if(styleGrooming is null)log("搭配图：这个风格没有固定妆发，使用 author 的 hair_makeup。");
        else log("搭配图：固定妆发参考 "+Path.GetFileName(styleGrooming.Path)+" 已加入。");
        // Photos are screened one by one through the selector before full-body ids are picked.
        IReadOnlyList<string> fullBodyStylePhotoIds=libraryStyle is null?Array.Empty<string>():BoardStyleAnchor.FullBodyPhotoIds(libraryStyle.Photos.Where(photo=>StyleReferencePhotoSelector.Select(new[]{photo},null,4).Count>0),StyleHeroPhoto.Ids(libraryStyle));
        // Full-body ids come first, then representative ids, without duplicates. For example,
        // [a,b] and [b,c] give [a,b,c].
        var preferredStylePhotoIds=fullBodyStylePhotoIds.Concat(representativeStylePhotoIds).Distinct(StringComparer.Ordinal).ToArray();
        if(fullBodyStylePhotoIds.Count>0)log($"搭配图：已按全身参考优先排序（{fullBodyStylePhotoIds.Count} 张候选）。");
        // A null set means no library style, in which case source_photo_id is not filtered at all.
        var usableStylePhotos=libraryStyle is null?null:StyleReferencePhotoSelector.Select(libraryStyle.Photos,null,int.MaxValue).ToHashSet(StringComparer.Ordinal);
        // The filter keeps ASSET records with reference_role STYLE_AESTHETIC whose source photo is
        // usable or blank and whose source style matches or is blank. It orders them by the
        // preferred photo ids, then keeps 1 record in background-plate mode and 2 otherwise.
        var styleAssets=BoardStyleAnchor.Prioritize(garmentRecords.Where(record=>record.ValueKind==JsonValueKind.Object&&ReadString(record,"kind")=="ASSET"&&record.TryGetProperty("payload",out var asset)&&ReadString(asset,"reference_role")=="STYLE_AESTHETIC"&&(usableStylePhotos is null||string.IsNullOrWhiteSpace(ReadString(asset,"source_photo_id"))||usableStylePhotos.Contains(ReadString(asset,"source_photo_id")))&&(ReadString(asset,"source_style_id")==libraryStyleId||string.IsNullOrWhiteSpace(ReadString(asset,"source_style_id")))).ToArray(),record=>{if(record.ValueKind!=JsonValueKind.Object||!record.TryGetProperty("payload",out var assetPayload))return null;return ReadString(assetPayload,"source_photo_id");},preferredStylePhotoIds).Take(useBackgroundPlate?1:2).ToArray();
        var styleFiles=new List<string>();var companionStyleFiles=new List<string>();var styleAuthorImages=new List<string>();
        var styleDirectory=Path.Combine(workspace,"styles",Key(styleId),runDirectory);Directory.CreateDirectory(styleDirectory);
        // The style's own background is looked up only in background-plate mode, and it is
        // validated before use.
        var userBackground=useBackgroundPlate?await ResolveStyleBackgroundAsync(libraryStyleId,log,cancellationToken):null;
        if(!string.IsNullOrWhiteSpace(userBackground))userBackground=StyleReferenceFaceBlur.ValidateBackgroundPlate(userBackground,styleDirectory,log);
        foreach(var record in styleAssets)
        {
            Check(cancellationToken);
            var recordId=ReadString(record,"record_id")??throw new InvalidOperationException("风格参考图编号缺失。");
            var bytes=await garmentClient.DownloadAsync(garmentId,recordId,cancellationToken);Check(cancellationToken);
            // Each asset is saved as <hashed record id>.jpg inside the per-run style folder.
            var raw=Path.Combine(styleDirectory,Key(recordId)+".jpg");await File.WriteAllBytesAsync(raw,bytes,cancellationToken);
            // Author images stay the unmasked downloads, capped at two.
            if(styleAuthorImages.Count<2)styleAuthorImages.Add(raw);
            if(useBackgroundPlate)
            {
                // Only the first record supplies the plate: the user background when present,
                // otherwise a plate derived from this download.
                if(styleFiles.Count==0)styleFiles.Add(userBackground??StyleReferenceFaceBlur.PrepareBackgroundPlateVerified(raw,styleDirectory,log));
                // A lower-body reference is added once, and only when neither the scope nor a
                // paired product is LOWER.
                if(scope!="LOWER"&&!pairedRoles.Contains("LOWER")
                    &&companionStyleFiles.Count==0)
                {
                    var lowerReference=StyleReferenceFaceBlur.PrepareLowerBodyReference(raw,styleDirectory);
                    if(!string.IsNullOrWhiteSpace(lowerReference))companionStyleFiles.Add(lowerReference);
                }
            }
            else styleFiles.Add(model is null?raw:StyleReferenceFaceBlur.PrepareHeadSafe(raw,styleDirectory,log,false,false));
        }
        // When no asset produced a style file, live library photos are fetched instead, with the
        // same per-mode limits.
        if(styleFiles.Count==0&&libraryStyle is not null&&styleLibraryClient is not null)
        {
            // Preferred ids come first, then every other photo of the style, filtered to the
            // usable set.
            string[] fallbackIds=preferredStylePhotoIds.Concat(libraryStyle.Photos.Select(photo=>photo.PhotoId)).Distinct(StringComparer.Ordinal).Where(id=>usableStylePhotos is null||usableStylePhotos.Contains(id)).ToArray();
            foreach(var photo in fallbackIds.Select(id=>libraryStyle.Photos.FirstOrDefault(item=>string.Equals(item.PhotoId,id,StringComparison.Ordinal))).Where(item=>item is not null).Select(item=>item!).Take(useBackgroundPlate?1:2))
            {
                Check(cancellationToken);
                var path=await styleLibraryClient.PhotoAsync(libraryStyle.StyleId,photo,false,cancellationToken);Check(cancellationToken);
                if(styleAuthorImages.Count<2)styleAuthorImages.Add(path);
                if(useBackgroundPlate)
                {
                    styleFiles.Add(userBackground??StyleReferenceFaceBlur.PrepareBackgroundPlateVerified(path,styleDirectory,log));
                    if(scope!="LOWER"&&!pairedRoles.Contains("LOWER")
                        &&companionStyleFiles.Count==0)
                    {
                        var lowerReference=StyleReferenceFaceBlur.PrepareLowerBodyReference(path,styleDirectory);
                        if(!string.IsNullOrWhiteSpace(lowerReference))companionStyleFiles.Add(lowerReference);
                    }
                }
                else styleFiles.Add(model is null?path:StyleReferenceFaceBlur.PrepareHeadSafe(path,styleDirectory,log,false,false));
            }
            if(styleFiles.Count>0)log($"客户端搭配图：风格资产尚未传播，已回退实时风格照片（{styleFiles.Count} 张）。");
        }
        if(useBackgroundPlate&&styleFiles.Count==0&&userBackground is not null)styleFiles.Add(userBackground);
        if(styleFiles.Count==0)log("客户端搭配图：style="+styleId+" 没有匹配的风格参考图，按已保存的风格文字生成，不使用其他风格的图片。");
        else if(useBackgroundPlate)log($"客户端搭配图：scope={scope}，目标商品层位锁定；风格参考只用{(userBackground==null?"无人物背景色板":"用户当前背景")} {Path.GetFileName(styleFiles[0])}，不提供任何同类叠穿商品。");
        else log($"客户端搭配图：scope={scope}，背景/光线锚点使用代表图 {Path.GetFileName(styleFiles[0])}，目标商品锁定为最外层可见商品。");
        Check(cancellationToken);
        // The generic facts depend on the main reference count, whether a model is used, whether
        // masking happened, and whether the scope covers the full body or a set.
        var genericTargetFacts=ClientLookBoardPrompt.TargetFacts(
            mainReferenceCount,model is not null,targetIdentityMasked,
            scope is "FULL_BODY" or "SET");
        var productFacts=await ProductAttributeEvidence.LoadAsync(
            garmentClient,garmentId,selectedColor,log,cancellationToken);Check(cancellationToken);
        // Author facts build in layers: generic facts, then product attributes for the selected
        // color, then fit evidence, each skipped when absent.
        var authorTargetFacts=genericTargetFacts;
        if(!string.IsNullOrWhiteSpace(productFacts))authorTargetFacts+="\n"+productFacts;
        var fitEvidence=await ProductFitEvidence.LoadAsync(garmentClient,garmentId,log,cancellationToken);
        Check(cancellationToken);
        if(fitEvidence is not null)authorTargetFacts+="\n"+fitEvidence.AuthorEvidence;
        // At least one downloaded style photo is required. Text-only style data alone cannot
        // proceed.
        if(styleAuthorImages.Count==0)throw new InvalidOperationException("缺少当前风格的摄影参考原图，请刷新风格后重新搭配。");
        // Without a library style, a direction is assembled from the style id, its name and any
        // public companions.
        var art=libraryStyle is null
            ? new CreativeDirection(libraryStyleId,styleName??"Style",CreativeDirectionKind.AssetRecord,Array.Empty<ShootReferenceImage>(),null,null,null,null,null,null,publicStyle is not null,libraryStyleId,StyleCompanionBinding.ItemsFromPublic(publicStyle?.Companions))
            : CreativeDirection.FromLibrary(libraryStyle);
        var outfitAuthorities=new List<StyleOutfitAuthority>();
        // Grooming and background become named outfit authorities only when their files still
        // exist.
        if(styleGrooming is not null&&File.Exists(styleGrooming.Path))outfitAuthorities.Add(new("selected-grooming","grooming",ClientStyleOutfitPreparation.Image("selected-grooming",styleGrooming.Path)));
        if(userBackground is not null&&File.Exists(userBackground))outfitAuthorities.Add(new("background-0","background",ClientStyleOutfitPreparation.Image("background-0",userBackground)));
        // NewOutfitVariant reads, for example, "2/3:job-42" for variant 2 of 3 under cloud job
        // job-42. Without a job id, the run folder name takes its place.
        var outfitSettings=new Dictionary<string,string>
        {
            ["TargetScope"]=scope,
            ["BoardPurpose"]="One complete coherent wearable look, same pieces and dressing states as its later photographs",
            // 这里只锁服装/代表模特/光环境，不能把气质参考图焊成 50mm 肖像。
            ["CameraLensLock"]="false",["OutfitContinuityLock"]="true",
            ["IdentityContinuityLock"]="true",
            ["SavedStyleAnalysis"]=styleAnalysisText,
            ["GroomingFacts"]=styleGrooming?.Description??"",
            ["ProductFitEvidence"]=fitEvidence?.AuthorEvidence??"",
            ["TargetFitLock"]=fitEvidence?.PromptLock??"",
            ["NewOutfitVariant"]=variantIndex+"/"+variantCount+":"+(cloudJobId??runDirectory)
        };
        var outfitRuntime=ClientStyleOutfitPreparation.CreateRuntime(settingsSnapshot,http,garmentClient,styles,log);
        // Validation guarantees a non-blank first asset id here. The full id list is also
        // attached.
        var outfitSource=new CatalogGenerationSource(garmentId,targetAssetIds.FirstOrDefault()??string.Empty,selectedColor??"",outfitRuntime.AccountScope){AssetIds=targetAssetIds.ToArray()};
        // Paired products go in as locked products, separate from the target files.
        var prepared=await ClientStyleOutfitPreparation.PrepareAsync(art,targetFilesForGeneration,outfitSource,modelPath,false,3,styleAuthorImages,outfitAuthorities,outfitSettings,
                authorTargetFacts,false,outfitSettings["NewOutfitVariant"],log,cancellationToken,runtime:outfitRuntime,
                lockedProducts:lockedPairedProducts);
        Check(cancellationToken);
        // The rendered board supplies the final prompt and the media list, with each path's
        // SHA-256.
        var bound=prepared.RenderBoard();
        var workspaceTargetDirectory=Path.Combine(workspace,Key(garmentId));Directory.CreateDirectory(workspaceTargetDirectory);
        // A fresh GUID keeps each call's image and prompt file names distinct. Both share this
        // key.
        var generatedImageKey=$"{styleId}-{variantIndex}-{Guid.NewGuid():N}";
        var outfitPromptPath=Path.Combine(workspaceTargetDirectory,generatedImageKey+".prompt.txt");
        await File.WriteAllTextAsync(outfitPromptPath,bound.Prompt,cancellationToken);Check(cancellationToken);
        var first=new FirstFrameGenerator(http,billing,log){Resolution="4K",ProviderId="aiimage-shot",ModelId="image-2.5-sunburst"};
        imageSubmitting?.Invoke();Check(cancellationToken);
        // Expected hashes are passed in the same order as the media paths.
        var outfitImage=await first.GenerateAsync(
            bound.Prompt,
            bound.Media.Select(m=>m.Path).ToArray(),
            Path.Combine(workspaceTargetDirectory,generatedImageKey+".jpg"),
            "9:16",
            billingJobId,
            cancellationToken,
            expectedReferenceHashes:bound.Media.Select(m=>m.Sha256).ToArray());Check(cancellationToken);
        imageGenerated?.Invoke(outfitImage);Check(cancellationToken);
        // 先创建搭配外观记录，再上传整套搭配图。
        var cue=await garmentClient.CreateLookAsync(garmentId,styleId,
            $"client-look:{billingJobId}:{variantIndex}:{variantCount}",
            targetAssetIds.ToArray(),variantIndex,variantCount,cancellationToken);
        // A response without a record_id aborts before the board is uploaded.
        var outfitLookId=ReadString(cue,"record_id")??throw new InvalidOperationException("搭配记录编号缺失。");
        Check(cancellationToken);
        lookCreated?.Invoke(outfitLookId);
        Check(cancellationToken);
        // The upload is tied to the new look id and to the same target asset ids.
        var cut=await garmentClient.UploadClientBoardAsync(garmentId,outfitImage,
            $"client-board:{billingJobId}:{variantIndex}:{variantCount}",
            outfitLookId,targetAssetIds.ToArray(),cancellationToken);
        Check(cancellationToken);
        var outfitAssetId=ReadString(cut,"record_id")??throw new InvalidOperationException("搭配图归档编号缺失。");
        // The local archive stores the prepared outfit data with the look and asset ids under the
        // account scope.
        await StyleOutfitBoardArchive.SaveAsync(ClientStyleOutfitPreparation.CacheRoot,outfitRuntime.AccountScope,garmentId,outfitLookId,outfitAssetId,outfitImage,prepared,cancellationToken);Check(cancellationToken);
        archived?.Invoke(outfitAssetId);Check(cancellationToken);
        log("整套搭配与后续拍摄已关联："+prepared.OutfitHash);
        // The last three values are fixed for every result built here.
        return new ClientLookBoardResult(outfitImage,outfitPromptPath,outfitLookId,outfitAssetId,"reference","","");
    }
    /// <summary>
    /// Returns null for a blank id, a style with no background, or any non-cancellation failure.
    /// Cancellation is rethrown.
    /// </summary>
    async Task<string?> ResolveStyleBackgroundAsync(string? libraryStyleId,Action<string> log,CancellationToken cancellationToken)
    {
        if(string.IsNullOrWhiteSpace(libraryStyleId))return null;Check(cancellationToken);
        try
        {
            var style=await styles.GetAsync(libraryStyleId,cancellationToken);Check(cancellationToken);
            if(style.Background is not {} background)return null;
            var path=await styles.BackgroundAsync(libraryStyleId,background,cancellationToken);Check(cancellationToken);
            log($"客户端搭配图：使用风格当前背景 {Path.GetFileName(path)}（{background.Width}×{background.Height}）。");return path;
        }
        catch(OperationCanceledException){throw;}catch(Exception ex){Check(cancellationToken);log("客户端搭配图：读取风格背景失败（"+libraryStyleId+"）："+ex.Message);return null;}
    }
    /// <summary>
    /// For example, " job/7. " trims to "job/7.", '/' (invalid on Unix) becomes '_', and the
    /// trailing dot is trimmed, giving "job_7". An empty result falls back to a new GUID, and names
    /// are capped at 96 characters.
    /// </summary>
    static string RunDirectoryName(string? cloudJobId)
    {
        var raw=string.IsNullOrWhiteSpace(cloudJobId)?Guid.NewGuid().ToString("N"):cloudJobId.Trim();
        var invalid=Path.GetInvalidFileNameChars();
        var safe=new string(raw.Select(value=>invalid.Contains(value)?'_':value).ToArray()).Trim(' ','.');
        if(safe.Length==0)safe=Guid.NewGuid().ToString("N");return safe.Length<=96?safe:safe[..96];
    }
    /// <summary>
    /// A direct string property is returned as is, even when blank. Otherwise nested record, asset
    /// and data objects are searched in that order, and the first non-blank match wins. For
    /// example, {"data":{"record_id":"r1"}} yields "r1".
    /// </summary>
    static string? ReadString(JsonElement element,string name)
    {
        if(element.ValueKind!=JsonValueKind.Object)return null;
        if(element.TryGetProperty(name,out var value)&&value.ValueKind==JsonValueKind.String)return value.GetString();
        foreach(var nested in new[]{"record","asset","data"})
            if(element.TryGetProperty(nested,out var child))
            {
                var nestedValue=ReadString(child,name);
                if(!string.IsNullOrWhiteSpace(nestedValue))return nestedValue;
            }
        return null;
    }
}
