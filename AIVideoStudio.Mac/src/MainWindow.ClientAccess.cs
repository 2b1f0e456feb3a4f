/*
 * Keeps the main window's features behind cloud sign-in and runs the work that depends on the
 * signed-in account. When the account is signed out, the window stops its workspaces and pickers
 * and shows a login panel; when it is signed in, that panel is replaced by the current route.
 * Client-board image jobs are registered with an owner stamp hashed from the account settings.
 * Execution compares that stamp again before and after each step and cancels as soon as it
 * differs. The accessory and catalog pickers share catalogOwnershipLock and one cancellation
 * source per picker kind, so a newer pick or leaving the form stops older work. Every pick task is
 * tracked in photoScreenWork until it ends.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Mac.Platform;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using static AIVideoStudio.App.Services;
using SkiaSharp;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Reads the sign-in state once and drives every control from that value. Signed out shows the
    /// login gate; signed in only navigates when the gate is the page on screen, so any other page
    /// is left alone. The guide refresh runs in both cases.
    /// </summary>
    private void ApplyClientAccess()
    {
        var signedIn = CloudIdentity.IsSignedIn(App.Services.Settings);

        if (signedIn)
        {
            // The intro task is discarded rather than awaited, so this method stays synchronous
            // and the UI updates below happen at once.
            _ = ShowShootingIntroAtStartupAsync();
        }
        if (outputDirectoryButton is not null) outputDirectoryButton.IsEnabled = signedIn;
        if (businessStatus is not null) businessStatus.IsVisible = signedIn;
        if (businessRunning is not null) businessRunning.IsVisible = signedIn;
        if (!signedIn)
        {
            ShowLoginGate();
        }
        else if (page.Content is Control { Name: "LoginGate" })
        {
            Navigate(route);
        }
        RefreshGuideScope();
        RenderGuideInvitation();
        RenderGuidedHelp();
    }

    /// <summary>
    /// The teardown and the new gate panel only run when the gate is not already on screen, so
    /// repeated calls do not rebuild it. The trailing resets of the notification and the business
    /// controls run on every call.
    /// </summary>
    private void ShowLoginGate()
    {
        if (page.Content is not Control { Name: "LoginGate" })
        {
            qianchuanView?.Stop();
            qianchuanView = null;
            StopSettingsWorkspace();
            historyWorkspace?.Stop();
            historyWorkspace = null;
            historyTaskLog?.Stop();
            // Both generation counters are advanced atomically, so the values readers compare
            // against change even while other threads hold the old ones.
            Interlocked.Increment(ref historyLogGeneration);
            Interlocked.Increment(ref creationOperationGeneration);
            printCenter?.Stop();
            printCenter = null;
            StopStyleLibrary();
            StopVideoDownload();
            StopGarmentLibrary(false);
            StopModelLibraryViews();
            CancelManagedPreviews();
            CancelCreationAccessories();
            CancelCreationPhotoStyle();
            CancelCreationCatalog();
            // The owned windows are copied to an array first because closing a window changes the
            // collection being walked. The guide, contact and authentication windows stay open so
            // the user can still get help or sign in.
            foreach (var window in OwnedWindows.ToArray())
            {
                if (!ReferenceEquals(window, guideWindow) &&
                    !ReferenceEquals(window, contactWindow) &&
                    window.Name != "AuthenticationWindow") window.Close();
            }
            management = null;
            managementDetail = null;
            managedPreviews.Clear();
            // Sign-in and registration open the same authentication flow; the flag is true only
            // for registration. Each button gets a Name so it can be found by that name.
            var open = Button("登录", async () => await ShowAuthentication(false));
            open.Name = "LoginGateSignIn";
            open.Classes.Add("primary");
            var create = Button("注册账号", async () => await ShowAuthentication(true));
            create.Name = "LoginGateRegister";
            var guide = Button("查看操作引导", () => OpenGuidedHelp("account"));
            guide.Name = "LoginGateGuide";
            var contact = Button("联系我", async () => await ShowHelpCenterAsync());
            contact.Name = "LoginGateSupport";
            var title = Text("登录后，开始创作", 28, "#F2F3F5");
            title.FontWeight = FontWeight.SemiBold;
            var actions = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 10, LineSpacing = 10 };
            actions.Children.Add(open);
            actions.Children.Add(create);
            actions.Children.Add(guide);
            actions.Children.Add(contact);
            var content = Column(
                title,
                Text("请先登录或注册账号，再使用创作、素材库和任务历史。", 14, "#AAB1C3"),
                Text("已有账号可直接登录；新用户请准备管理员提供的邀请码。", 13, "#AAB1C3"),
                actions);
            content.Spacing = 20;
            // The Border's Name "LoginGate" is the marker that this method and ApplyClientAccess
            // test to tell whether the gate is showing.
            page.Content = new Border
            {
                Name = "LoginGate",
                MaxWidth = 560,
                Padding = new(28),
                CornerRadius = new(16),
                Background = Brush.Parse("#242A32"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Child = content
            };
        }

        notification.Text = "";
        if (outputDirectoryButton is not null) outputDirectoryButton.IsEnabled = false;
        if (businessStatus is not null) businessStatus.IsVisible = false;
        if (businessRunning is not null) businessRunning.IsVisible = false;
        RebuildNavigation();
    }

    /// <summary>
    /// Keeps at most 12 non-blank paths that exist on disk, in picker order. For example, 15 picked
    /// with 2 missing gives the first 12 of the remaining 13. An empty result returns before the
    /// composer is touched.
    /// </summary>
    private async Task ApplyBuyerShowPhotoBatchAsync()
    {
        var paths = (await picker.PickImagesAsync())
            .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
            .Take(12)
            .ToArray();
        if (paths.Length == 0) return;
        var composer = vm.Composer;
        composer.ResetForBuyerShowTemplate();
        composer.IsImageMode = true;
        composer.IsLongVideoWorkspace = false;
        composer.IsPersonPhoto = true;
        // One image is generated per photo, and each photo is kept as a fixed action path,
        // matching photos to shots one to one.
        composer.ImageGenerationCount = paths.Length;
        composer.ImageAspectRatioIndex = 0;
        // In a mixed photo batch the AI would otherwise inherit whichever pose the customer submitted. Use that pose
        // as wardrobe/appearance evidence only; the customer-selected shot supplies the new body direction.
        composer.ImageReplicatePose = false;
        composer.BuyerShowFixedActionPaths = paths;
        composer.BuyerShowStyling = null;
        composer.BuyerShowFramingPlan = null;
        composer.SetPhotoBackgroundPaths([]);
        // The first photo only becomes the appearance source when none is set yet, so an
        // appearance the user chose earlier is kept.
        if (!composer.HasAppearanceImage)
        {
            composer.SetAppearanceImagePath(paths[0], "照片批次人物");
            composer.ImageIdentityModeIndex = 1;
        }

        // The id gets a GUID in "N" format (32 hex digits, no hyphens), so each batch import is
        // distinct. The count passed equals the number of photos kept.
        composer.PendingBuyerShow = new BuyerShowPending(
            "photo-batch-" + Guid.NewGuid().ToString("N"), "照片批次", "", "casual", "photo", "", "3:4", "",
            "", paths.Length, "", "", true, "design");
        vm.StatusBar = $"已引入照片批次：{paths.Length} 张，将按张对应镜头；补商品和人物后开始生成。";
        Navigate("拍照片");
    }

    /// <summary>
    /// Maps a capture name to a fixed index and accepts both the "phone_" and the plain spelling.
    /// Any other value, including an empty string, falls to 6.
    /// </summary>
    private static int BuyerShowCaptureIndex(string capture)
    {
        return capture switch
        {
            "phone_selfie" or "selfie" => 4,
            "phone_influencer" or "influencer" => 5,
            _ => 6
        };
    }

    /// <summary>
    /// Decodes the file to a preview no larger than edge, copies its pixels into a new bitmap and
    /// hands it to the image. A blank or missing path, a failed preview or any exception leaves the
    /// target's current source unchanged.
    /// </summary>
    private static async Task LoadBuyerShowImageAsync(Image target, string? path, int edge)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        try
        {
            var preview = await ImagePreviewFactory.LoadAsync(path, edge);
            if (!preview.Succeeded || preview.Bgra8888 is null) return;
            var bitmap = new WriteableBitmap(
                new PixelSize(preview.Width, preview.Height),
                new Vector(96, 96),
                PixelFormat.Bgra8888,
                AlphaFormat.Premul);
            using (var framebuffer = bitmap.Lock())
            {
                // The preview buffer is packed at Width*4 bytes per row, while the framebuffer
                // stride is RowBytes and may be wider, so rows are copied one by one. For a width
                // of 300, source row r starts at r*1200.
                for (var row = 0; row < preview.Height; row++)
                    Marshal.Copy(preview.Bgra8888, row * preview.Width * 4,
                        framebuffer.Address + row * framebuffer.RowBytes, preview.Width * 4);
            }
            // Posting keeps the Source assignment on the UI thread, whichever thread the await
            // resumed on.
            Dispatcher.UIThread.Post(() => target.Source = bitmap);
        }
        catch (OperationCanceledException)
        {
            // The preview belongs to a screen route that may be replaced while decoding.
        }
        catch
        {
        }
    }

    /// <summary>
    /// Guard for signed-in actions: it returns true when signed in; otherwise it shows the login
    /// gate and returns false so the caller can stop.
    /// </summary>
    private bool RequireClientSignIn()
    {
        if (CloudIdentity.IsSignedIn(App.Services.Settings)) return true;
        ShowLoginGate();
        return false;
    }

    /// <summary>
    /// Closing the window cancels the shared lifetime source. Every client-board execution links
    /// its own source to it, so running jobs stop with the window.
    /// </summary>
    private void InitializeClientBoardRuntime()
    {
        Closed += (_, _) =>
        {
            clientBoardWindowLifetime.Cancel();
        };
    }

    /// <summary>
    /// A direct property wins even when its value is empty. A string value comes back unquoted; any
    /// other kind comes back as its JSON text. Only when the property is absent are the "record"
    /// and then the "data" wrappers searched recursively, and the first non-empty result is
    /// returned. For example, {"data":{"record":{"sku":"A1"}}} gives "A1". Input that is not an
    /// object gives "".
    /// </summary>
    private static string ClientBatchString(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object) return "";
        if (element.TryGetProperty(name, out var value))
            return value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? ""
                : value.ToString();
        foreach (var wrapper in new[] { "record", "data" })
        {
            if (element.TryGetProperty(wrapper, out var nested))
            {
                var nestedValue = ClientBatchString(nested, name);
                if (!string.IsNullOrEmpty(nestedValue)) return nestedValue;
            }
        }
        return "";
    }

    /// <summary>
    /// Reads name from a "payload" property, which may hold an object or a JSON document encoded as
    /// a string. When payload exists, nothing outside it is searched. For example,
    /// {"record":{"payload":"{\"color\":\"red\"}"}} gives "red".
    /// </summary>
    private static string ClientBatchPayloadString(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object) return "";
        if (element.TryGetProperty("payload", out var payloadElement))
        {
            // Text that is not valid JSON makes Parse throw, and nothing here catches it.
            if (payloadElement.ValueKind == JsonValueKind.String)
                using (var payload = JsonDocument.Parse(payloadElement.GetString()!))
                    return ClientBatchString(payload.RootElement, name);
            return ClientBatchString(payloadElement, name);
        }
        foreach (var wrapper in new[] { "record", "data" })
        {
            if (element.TryGetProperty(wrapper, out var nested))
            {
                var nestedValue = ClientBatchPayloadString(nested, name);
                if (!string.IsNullOrEmpty(nestedValue)) return nestedValue;
            }
        }
        return "";
    }

    /// <summary>
    /// Hashes the base URL, both tokens and the subaccount id as one JSON array into a hex SHA-256
    /// string. Two stamps match only when all four values match. Trailing slashes are trimmed
    /// first, so a base URL written with or without one gives the same stamp.
    /// </summary>
    private static string ClientBoardStamp(AppSettings settings) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new object?[]
        {
            settings.CloudBaseUrl.TrimEnd('/'), settings.CloudAccountToken, settings.CloudSubaccountToken, settings.CloudSubaccountId
        }))));

    /// <summary>
    /// Stamps a clone of the current settings with its base URL replaced by ModelBaseUrl. The
    /// comparison therefore depends on that URL, not on the stored one.
    /// </summary>
    private static string CurrentClientBoardStamp()
    {
        var settings = App.Services.CloneCurrentSettings();
        settings.CloudBaseUrl = ModelBaseUrl;
        return ClientBoardStamp(settings);
    }

    /// <summary>
    /// Creates a queued single-image job for one garment and style and adds it to the task list. It
    /// then records the owner stamp and the current photo batch epoch under the job id.
    /// ExecuteClientBoard refuses any record without that entry, so this call must come first.
    /// Throws when signed out.
    /// </summary>
    private JobRecord RegisterClientBoard(string garmentId, string styleId, string styleName,
        string[] sources, LibraryModel model, string gender, string targetScope, int variantIndex, int variantCount, string? jobId = null,
        CloudGarmentClient.CatalogCompanion[]? companions = null, ClientBoardBatchItem? batch = null)
    {
        if (!CloudIdentity.IsSignedIn(App.Services.Settings))
            throw new InvalidOperationException("请先登录再生成搭配图。");
        // A caller-supplied jobId is reused as given; otherwise a new GUID is generated.
        var id = jobId ?? Guid.NewGuid().ToString("N");
        // The output folder is named by the first 24 lowercase hex characters of the SHA-256 of
        // the garment id, so every board for the same garment lands in the same folder whatever
        // characters the id contains.
        var folder = Path.Combine(AppPaths.RootDirectory, "client-boards",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(garmentId))).ToLowerInvariant()[..24]);
        Directory.CreateDirectory(folder);
        var record = new JobRecord
        {
            Id = id, Title = "搭配图 · " + styleName + (batch is null ? "" : " · " + batch.ProductName + (batch.Color.Length > 0 ? " / " + batch.Color : "")),
            TaskKind = JobTaskKind.Image, ImageGenerationCount = 1,
            WorkDirectory = AIVideoStudio.App.Services.JobStore.GetWorkDirectory(id), ImageOutputDirectory = folder,
            Status = JobStatus.Queued, StatusDetail = "等待生成搭配图",
            ClientBoard = new ClientBoardJobSpec
            {
                Batch = batch, SelectedColor = batch?.Color,
                GarmentId = garmentId, StyleId = styleId, StyleName = styleName, SourceIds = [.. sources],
                Companions = [.. (companions ?? []).Select(item => item with { SourceIds = [.. item.SourceIds] })], TargetScope = targetScope,
                ModelId = model?.ModelId, ModelName = model?.Name, ModelSha256 = model?.Sha256, ModelGender = model?.Gender ?? gender,
                ModelLook = model?.SelectionLook, VariantIndex = variantIndex, VariantCount = variantCount,
                ImageSubmissionStarted = false, CloudJobId = $"client-board-{id}"
            }
        };
        Directory.CreateDirectory(record.WorkDirectory);
        vm.AddClientBoardJob(record);
        // Registering the same id again replaces its owner entry.
        clientBoardOwners[record.Id] = (CurrentClientBoardStamp(),
            Interlocked.Read(ref photoBatchSessionEpoch));
        return record;
    }

    /// <summary>
    /// Must be called on the UI thread for a record made by RegisterClientBoard. It cancels when
    /// the window closes or when the account stamp stops matching the one captured at registration.
    /// The gate semaphore limits how many jobs generate at once. The generator runs on the thread
    /// pool, and its progress is posted back as record updates. On failure the record is marked
    /// Failed with a detail message. Every exit detaches the settings handler, releases the gate if
    /// it was taken, and removes the owner entry.
    /// </summary>
    private async Task ExecuteClientBoard(JobRecord record, IReadOnlyList<string> targets, LibraryModel model, string gender,
        string color, SemaphoreSlim gate, HttpClient http, AppSettings settings,
        IReadOnlyList<ClientBoardCompanionInput>? companions = null)
    {
        if (!Dispatcher.UIThread.CheckAccess())
            throw new InvalidOperationException("搭配图任务必须从主窗口调度。");
        if (!clientBoardOwners.TryGetValue(record.Id, out var captured))
            throw new InvalidOperationException("搭配图任务缺少原账号作用域。");
        // Linking means either a window close or the settings handler below cancels this one
        // token, which reaches the gate wait and the generator.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(clientBoardWindowLifetime.Token);
        using var execution = vm.BeginClientBoardExecution(record, lifetime);

        // Compares the live stamp with the stamp captured at registration; a different account,
        // token or base URL gives false.
        bool OwnershipCurrent() => CurrentClientBoardStamp() == captured.Owner;

        // Runs on every settings change but only cancels when the account stamp actually changed;
        // other settings edits leave the job running.
        void AuthoritativeSettingsChanged()
        {
            if (CurrentClientBoardStamp() != captured.Owner) lifetime.Cancel();
        }

        // Shows the record's new state in the task list, from the UI thread.
        void NotifyJobChanged() => Dispatcher.UIThread.Post(() => vm.RefreshClientBoardJob(record));

        // The handler is attached before the try so the finally block always detaches it.
        App.Services.SettingsChanged += AuthoritativeSettingsChanged;
        // Marks whether a gate slot was taken, so finally only releases a slot this call actually
        // holds.
        var entered = false;
        try
        {
            void ThrowIfOwnershipChanged()
            {
                if (CurrentClientBoardStamp() != captured.Owner)
                    throw new OperationCanceledException("账号已变化，停止搭配图任务。");
            }
            // The stamp is checked again after the wait because the account can change while the
            // job sits queued on the gate.
            ThrowIfOwnershipChanged();
            await gate.WaitAsync(lifetime.Token);
            entered = true;
            ThrowIfOwnershipChanged();
            var spec = record.ClientBoard!;
            spec.SelectedColor = color;
            // Base URL and token come from the settings argument, while the billing client reads a
            // fresh clone of the current settings through its callback. A missing token throws and
            // ends as a failed record.
            var baseUrl = settings.CloudBaseUrl;
            var token = settings.CloudAccountToken ?? throw new InvalidOperationException("登录已失效。");
            var scope = DetailProductionAnalysisService.GetAccountScope(settings);
            var billing = new CloudBillingClient(http, () => App.Services.CloneCurrentSettings(), App.Services.Logger.Write);
            var garments = new CloudGarmentClient(http, baseUrl, token,
                Path.Combine(AppPaths.RootDirectory, "garment-cache", "client-board"));
            var modelLibrary = new CloudModelLibraryClient(http, baseUrl, token,
                Path.Combine(AppPaths.RootDirectory, "model-cache"));
            var styleLibrary = new CloudStyleLibraryClient(http, baseUrl, token,
                Path.Combine(AppPaths.RootDirectory, "style-library-cache"));
            var styleMakeup = new StyleMakeupStore(Path.Combine(AppPaths.RootDirectory, "style-library-cache", "style-makeup", scope));
            // The ownership check is handed to the generator as a callback, so an account change
            // can stop it from inside the generation.
            var generator = new ClientLookBoardGenerator(http, billing, styleLibrary, styleMakeup,
                Path.Combine(AppPaths.RootDirectory, "client-board-work"), ThrowIfOwnershipChanged, settings);
            record.Status = JobStatus.Running;
            record.StatusDetail = "正在生成搭配图";
            NotifyJobChanged();
            // The generator runs on the thread pool, but every record update after the await
            // happens back here, which is why the method refuses to start off the UI thread.
            // Each callback checks ownership before it posts its record update to the UI thread.
            void Post(Action update) { ThrowIfOwnershipChanged(); Dispatcher.UIThread.Post(() => { if (OwnershipCurrent()) { update(); vm.RefreshClientBoardJob(record); } }); }
            // The four callbacks record, in turn, the generated file path, the look id, the
            // archived asset id (which marks the job Succeeded at 100%) and the moment the image
            // is submitted. The generator runs under the linked lifetime token.
            var result = await Task.Run(() => generator.GenerateAsync(garments, modelLibrary, spec.GarmentId, spec.StyleId, targets,
                spec.SourceIds, model, gender, spec.TargetScope ?? "AUTO", spec.VariantIndex, spec.VariantCount, App.Services.Logger.Write,
                generated => Post(() => { spec.LocalPath = generated; record.ImagePath = generated; record.ImageOutputPaths = [generated]; record.StatusDetail = "图片已生成，正在归档"; }),
                look => Post(() => spec.LookId = look),
                asset => Post(() => { spec.AssetId = asset; record.Status = JobStatus.Succeeded; record.CompletedAt = DateTimeOffset.Now; record.StatusDetail = "已归档到商品"; record.Progress = 100; }),
                lifetime.Token, spec.CloudJobId, spec.SelectedColor, () => Post(() => spec.ImageSubmissionStarted = true), companions), lifetime.Token);
            // Back on the UI thread after the await, ownership is checked once more before the
            // result details are copied into the spec.
            ThrowIfOwnershipChanged();
            record.ClientBoard!.PromptPath = result.PromptPath;
            record.ClientBoard.CaptureLook = result.CaptureLook;
            record.ClientBoard.WearingRole = result.WearingRole;
            record.ClientBoard.BaseLayer = result.BaseLayer;
            NotifyJobChanged();
        }
        catch (Exception ex)
        {
            // Checked once, so the rest of the handler treats a changed account as
            // non-authoritative and keeps its message out of the record.
            var authoritative = OwnershipCurrent();
            // A failed provider image task is kept as Cancelled or as preserved without a local
            // image. Its provider task id is stored only when no cloud task id has been stored
            // yet.
            if (authoritative && record.ClientBoard is not null && ex is VideoStudioException submitted &&
                submitted.ErrorCode == "ImageTaskFailed")
            {
                var status = submitted.Data["ImageTaskStatus"] as string;
                record.ClientBoard.ImageState = status is "cancelled" or "canceled"
                    ? ClientBoardImageState.Cancelled
                    : ClientBoardImageState.PreservedWithoutLocalImage;
                var providerTask = submitted.Data["ImageTaskId"] as string;
                if (providerTask is { Length: > 0 })
                    record.ClientBoard.CloudTaskId ??= providerTask;
            }
            // Unless the record is already Completed, any exception leaves it Failed.
            if (record.Status != JobStatus.Completed)
            {
                record.Status = JobStatus.Failed;
                // Cancellation never becomes diagnostic text. Provider/network failures still flow to the detail bar.
                record.ErrorMessage = !authoritative || ex is OperationCanceledException
                    ? null
                    : ex.Message;
                // When a generated file exists on disk, the detail says the image is kept and only
                // archiving is pending; otherwise it asks the user to query the original task.
                record.StatusDetail =
                    record.ClientBoard?.LocalPath is { Length: > 0 } existing && File.Exists(existing)
                        ? "图片已生成，待补归档；已有图片会保留。"
                        : "本次生成已中断或失败；请先查询原任务结果。";
                NotifyJobChanged();
            }
        }
        finally
        {
            App.Services.SettingsChanged -= AuthoritativeSettingsChanged;
            if (entered) gate.Release();
            // Removing the owner entry means this record cannot run again until it is registered
            // again.
            clientBoardOwners.Remove(record.Id);
        }
    }

    /// <summary>
    /// Brings an open contact window to the front instead of opening a second one. Otherwise it
    /// refreshes the support image from the app assets, decodes it to 520×520, and shows it in a
    /// modal window owned by the main window.
    /// </summary>
    private async Task ShowContactAsync()
    {
        if (contactWindow is { IsVisible: true })
        {
            contactWindow.Activate();
            return;
        }

        Directory.CreateDirectory(AppPaths.RootDirectory);
        var imagePath = Path.Combine(AppPaths.RootDirectory, "wechat-support.jpg");
        var destination = new MemoryStream();
        try
        {
            await using var source = AssetLoader.Open(new Uri("avares://AIVideoStudio.Mac/Assets/WeChatSupport.jpg"));
            await source.CopyToAsync(destination);
            var bytes = destination.ToArray();
            // The file is rewritten only when missing or different from the bundled bytes, so an
            // unchanged image is not written again.
            if (!File.Exists(imagePath) || !File.ReadAllBytes(imagePath).SequenceEqual(bytes))
                await File.WriteAllBytesAsync(imagePath, bytes);
        }
        catch
        {
            // The window opens even if this data file cannot be refreshed; any previous image is kept.
        }
        // Without a file there is nothing to show, so the method throws instead of opening an
        // empty window.
        if (!File.Exists(imagePath)) throw new FileNotFoundException("二维码图片不存在，请重新安装应用。", imagePath);

        Bitmap image;
        using (var decoder = SKCodec.Create(imagePath))
        {
            // Images under 300 pixels on either side are rejected before decoding.
            if (decoder is null || decoder.Info.Width < 300 || decoder.Info.Height < 300)
                throw new InvalidOperationException("二维码图片尺寸异常。");
            // Decoding straight into a 520×520 target asks the codec to scale while it decodes.
            var target = new SKImageInfo(520, 520, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var scaled = new SKBitmap(target);
            var result = decoder.GetPixels(target, scaled.GetPixels());
            // IncompleteInput is accepted, so a partly decoded image is still shown; any other
            // non-success result, such as an unsupported scale, throws.
            if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput)
                throw new InvalidOperationException("二维码图片解码失败。");
            image = new WriteableBitmap(
                new PixelSize(target.Width, target.Height),
                new Avalonia.Vector(96, 96),
                PixelFormat.Bgra8888,
                AlphaFormat.Premul);
            using var framebuffer = ((WriteableBitmap)image).Lock();
            for (var row = 0; row < target.Height; row++)
            {
                // Each row is 520*4 = 2080 bytes, staged through a managed buffer because the Skia
                // and Avalonia strides may differ.
                var rowBytes = new byte[target.Width * target.BytesPerPixel];
                Marshal.Copy(scaled.GetPixels() + row * scaled.RowBytes, rowBytes, 0, rowBytes.Length);
                Marshal.Copy(rowBytes, 0, framebuffer.Address + row * framebuffer.RowBytes, rowBytes.Length);
            }
        }
        var imageView = new Image
        {
            Source = image,
            Width = 360,
            Height = 360,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var title = Text("联系客服", 22, "#F2F3F5");
        title.FontWeight = FontWeight.SemiBold;
        var hint = Text("扫码添加客服微信", 13, "#9CC3FF");
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        var content = Column(
            title,
            Text("使用微信扫一扫，添加客服", 14, "#C00C0F1A"),
            imageView,
            Text("客服微信：示例客服 ,备注：便于查找", 13, "#AAB1C3"),
            hint);
        content.Spacing = 8;
        content.Margin = new(24);

        contactWindow = new Window
        {
            Name = "ContactSupportWindow",
            Title = "联系我",
            Width = 430,
            Height = 570,
            MinWidth = 430,
            MinHeight = 570,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ExtendClientAreaToDecorationsHint = true,
            ExtendClientAreaTitleBarHeightHint = 0,
            Content = content
        };
        // Clearing the field on close makes the next call build a new window instead of activating
        // a closed one.
        contactWindow.Closed += (_, _) => contactWindow = null;
        // ShowDialog is modal to the main window, and this task completes only after the window
        // closes.
        await contactWindow.ShowDialog(this);
    }

    /// <summary>
    /// The field values are read under the lock and acted on outside it. The source may already be
    /// disposed by a newer pick, hence the swallowed ObjectDisposedException. Stop always runs on
    /// the UI thread, directly or by posting.
    /// </summary>
    private void CancelCreationAccessories()
    {
        CancellationTokenSource? pickerPreparation;
        AccessoryPickerController? owner;
        lock (catalogOwnershipLock)
        {
            pickerPreparation = accessoryPreparation;
            owner = accessoryPicker;
        }

        try { pickerPreparation?.Cancel(); }
        catch (ObjectDisposedException) { }
        if (Dispatcher.UIThread.CheckAccess()) owner?.Stop();
        else Dispatcher.UIThread.Post(() => owner?.Stop());
    }

    /// <summary>
    /// The core task is tracked in photoScreenWork, and callers get the removal wrapper, which
    /// completes only after the entry is removed.
    /// </summary>
    private Task PickCreationAccessoriesAsync(Control form)
    {
        var task = PickCreationAccessoriesCoreAsync(form);
        photoScreenWork.Add(task);
        return RemovePhotoWorkAsync(task);
    }

    // The pick stays registered in photoScreenWork until it ends, even if it fails.
    private async Task RemovePhotoWorkAsync(Task work)
    {
        try { await work; } finally { photoScreenWork.Remove(work); }
    }

    /// <summary>
    /// Starts a new accessory pick and cancels and disposes the previous one, so only the newest
    /// pick owns accessoryPreparation and accessoryPicker. Chosen items are resolved to local
    /// photos and appended to the composer only if the form is still the page on screen when
    /// everything is done.
    /// </summary>
    private async Task PickCreationAccessoriesCoreAsync(Control form)
    {
        CancellationTokenSource preparation;
        lock (catalogOwnershipLock)
        {
            // The window-level field prevents leftover background work from overwriting a newer attempt.
            accessoryPreparation?.Cancel();
            accessoryPreparation?.Dispose();
            preparation = accessoryPreparation = new CancellationTokenSource();
        }
        var settings = App.Services.CloneCurrentSettings();
        var token = settings.CloudAccountToken;
        if (string.IsNullOrWhiteSpace(token)) { vm.StatusBar = "请先登录客户端。"; return; }
        // Throws a cancellation as soon as the page shows anything other than this form, so work
        // for a form the user left stops at the next check.
        void Ownership() { if (!ReferenceEquals(page.Content, form)) throw new OperationCanceledException(preparation.Token); }
        var client = new CloudStyleLibraryClient(App.Services.HttpClient, settings.CloudBaseUrl, token, Path.Combine(AppPaths.RootDirectory, "style-library-cache"));
        var controller = new AccessoryPickerController(this, client, Ownership, preparation.Token);

        StyleLibraryItem[]? configuration;
        var paths = new List<string>();
        lock (catalogOwnershipLock)
        {
            // A newer pick may have replaced or cancelled this source while the client was being
            // built; in that case the controller is never published.
            if (preparation.IsCancellationRequested || !ReferenceEquals(accessoryPreparation, preparation)) return;
            accessoryPicker = controller;
        }

        // Detaching the form unpublishes this controller, if it is still the current one, and
        // cancels its preparation.
        void RemoveDetachedPicker(object? sender, VisualTreeAttachmentEventArgs e)
        {
            form.DetachedFromVisualTree -= RemoveDetachedPicker;
            lock (catalogOwnershipLock)
            {
                if (ReferenceEquals(accessoryPicker, controller)) accessoryPicker = null;
            }
            if (!preparation.IsCancellationRequested) preparation.Cancel();
        }

        form.DetachedFromVisualTree += RemoveDetachedPicker;

        try
        {
            configuration = await controller.ShowAsync();
            // Each chosen item is fetched to a local photo before anything is added.
            foreach (var item in configuration ?? [])
            {
                // Photos are resolved one at a time in selection order, with an ownership check
                // after each, so paths keep the same order as the chosen items.
                paths.Add(await controller.ResolvePhotoAsync(item, false, preparation.Token));
                Ownership();
            }
        }
        catch (Exception error)
        {
            // A status message is only shown when the failure was not a cancellation and the form
            // is still on screen.
            if (!preparation.IsCancellationRequested && ReferenceEquals(page.Content, form))
                vm.StatusBar = $"搭配中心加载失败：{error.Message}";
            return;
        }
        finally
        {
            // The handler is removed and the field cleared only if it still holds this controller,
            // so a newer pick's controller is never cleared.
            form.DetachedFromVisualTree -= RemoveDetachedPicker;
            lock (catalogOwnershipLock)
            {
                if (ReferenceEquals(accessoryPicker, controller)) accessoryPicker = null;
            }
        }
        // A null configuration means the picker closed without a choice, so nothing is appended.
        if (preparation.IsCancellationRequested || !ReferenceEquals(page.Content, form) || configuration is null) return;
        // The composer reports accepted and dropped counts. For example, 5 chosen with room for 3
        // reports 3 added and 2 over the limit.
        var applied = vm.Composer.AppendAccessoryImagePaths(paths);
        vm.StatusBar = $"已加入 {applied.Accepted} 件搭配品参考图。" + (applied.DroppedByLimit > 0 ? $"超出上限 {applied.DroppedByLimit} 张。" : "");
        Navigate("新建任务");
    }

    /// <summary>
    /// The detach handler removes itself on first run, so leaving the form cancels the accessory
    /// pick only once per button.
    /// </summary>
    private Button CreationAccessoryEntry(Control form)
    {
        var button = Button("搭配中心", async () => await PickCreationAccessoriesAsync(form));
        button.Name = "CreationPickAccessories";
        button.MinHeight = 36;
        button.HorizontalAlignment = HorizontalAlignment.Right;
        // The picker belongs to the form it was opened from; leaving the form stops it.
        void ClearDetachedPicker(object? _, VisualTreeAttachmentEventArgs e)
        {
            form.DetachedFromVisualTree -= ClearDetachedPicker;
            CancelCreationAccessories();
        }
        form.DetachedFromVisualTree += ClearDetachedPicker;
        return button;
    }

    /// <summary>
    /// Same lock, cancel and UI-thread stop pattern as the accessory picker, for the photo-style
    /// picker's fields.
    /// </summary>
    private void CancelCreationPhotoStyle()
    {
        CancellationTokenSource? pickerPreparation;
        PhotoStylePickerController? owner;
        lock (catalogOwnershipLock)
        {
            pickerPreparation = photoStylePreparation;
            owner = photoStylePicker;
        }
        try { pickerPreparation?.Cancel(); }
        catch (ObjectDisposedException) { }
        if (Dispatcher.UIThread.CheckAccess()) owner?.Stop();
        else Dispatcher.UIThread.Post(() => owner?.Stop());
    }

    /// <summary>
    /// Same pattern again, for the catalog picker's fields.
    /// </summary>
    private void CancelCreationCatalog()
    {
        CancellationTokenSource? pickerPreparation;
        CatalogImagePickerController? owner;
        lock (catalogOwnershipLock)
        {
            pickerPreparation = catalogPreparation;
            owner = catalogPicker;
        }
        try { pickerPreparation?.Cancel(); }
        catch (ObjectDisposedException) { }
        if (Dispatcher.UIThread.CheckAccess()) owner?.Stop();
        else Dispatcher.UIThread.Post(() => owner?.Stop());
    }

    /// <summary>
    /// Tracks the catalog pick in photoScreenWork the same way as the accessory pick.
    /// </summary>
    private Task PickCreationCatalogAsync(Control originalForm, CatalogPickerTarget target)
    {
        var requestTask = PickCreationCatalogCoreAsync(originalForm, target);
        photoScreenWork.Add(requestTask);
        return RemovePhotoWorkAsync(requestTask);
    }

    /// <summary>
    /// Picks catalog rows, downloads any originals not yet cached, and routes the paths to the
    /// target. Video sources and photography references are appended. Other targets are grouped
    /// into units and set as a single source or as a batch.
    /// </summary>
    private async Task PickCreationCatalogCoreAsync(Control originalForm, CatalogPickerTarget target)
    {
        CancellationTokenSource preparation;
        lock (catalogOwnershipLock)
        {
            catalogPreparation?.Cancel();
            catalogPreparation?.Dispose();
            preparation = catalogPreparation = new CancellationTokenSource();
        }
        var settings = App.Services.CloneCurrentSettings();
        var token = settings.CloudAccountToken;
        if (string.IsNullOrWhiteSpace(token)) { vm.StatusBar = "请先登录客户端。"; return; }
        var c = vm.Composer;
        // Here ownership holds while the page's content is a visual ancestor of the original form,
        // so the form may sit nested inside the page rather than being the page itself.
        void Ownership() { if (!(page.Content is Visual shown && Avalonia.VisualTree.VisualExtensions.IsVisualAncestorOf(shown, originalForm))) throw new OperationCanceledException(preparation.Token); }
        // Room left for new images: photography references count the style references already
        // present, video sources the images already attached.
        int Capacity() => target switch
        {
            CatalogPickerTarget.PhotographyReferences => 20 - (c.HasPhotoStyleReference ? 0 : c.StyleReferenceImages.Count),
            CatalogPickerTarget.VideoSources => Math.Max(0, c.CatalogReferenceCapacity - c.AllImagePaths.Count),
            _ => c.CatalogReferenceCapacity
        };
        var client = new CloudGarmentClient(App.Services.HttpClient, settings.CloudBaseUrl, token, Path.Combine(AppPaths.RootDirectory, "garment-cache"));
        // Capacity is passed as a delegate, so the controller reads the room left each time it
        // asks. For photography references with 7 style references and no photo-style reference,
        // it gives 20 - 7 = 13.
        var controller = new CatalogImagePickerController(this, target, client, Ownership, Capacity,
            CatalogMediaSync.AccountScope(settings.CloudBaseUrl, token), preparation.Token);

        lock (catalogOwnershipLock)
        {
            // Same stale-attempt check as the accessory picker before the controller is published.
            if (preparation.IsCancellationRequested || !ReferenceEquals(catalogPreparation, preparation))
                return;
            catalogPicker = controller;
        }
        // Detaching only cancels the preparation; clearing catalogPicker is left to the finally
        // block.
        void Detached(object? _, VisualTreeAttachmentEventArgs e)
        {
            originalForm.DetachedFromVisualTree -= Detached;
            if (!preparation.IsCancellationRequested) preparation.Cancel();
        }
        originalForm.DetachedFromVisualTree += Detached;
        try
        {
            var snapshot = await controller.ShowAsync();
            // A null snapshot means the user closed the picker without choosing.
            if (snapshot is null) return;
            // Originals are fetched one after another in row order, so paths line up with rows.
            var paths = new string[snapshot.Rows.Length];
            for (var index = 0; index < paths.Length; index++)
            {
                var row = snapshot.Rows[index];
                var id = CatalogProductSelection.Text(row, "record_id");
                // The id becomes a file name under the originals folder, so ids that could leave
                // that folder are refused before any path is built.
                if (!SafeCatalogId(id)) throw new InvalidOperationException("商品资料标识无效，请刷新后重新选择。");
                var path = Path.Combine(AppPaths.RootDirectory, "garment-cache", snapshot.Scope, "originals", id + ".image");
                // A cached original is reused as is; only missing files are downloaded, under the
                // preparation token.
                if (!File.Exists(path))
                    await GarmentVideoOutput.WriteAsync(path, await client.DownloadAsync(CatalogProductSelection.Text(row, "garment_id"), id, preparation.Token), preparation.Token);
                Ownership();
                paths[index] = path;
                vm.StatusBar = $"正在准备商品图片 {index + 1}/{paths.Length}…";
            }
            if (target is CatalogPickerTarget.VideoSources or CatalogPickerTarget.PhotographyReferences)
            {
                var applied = target == CatalogPickerTarget.PhotographyReferences ? c.AppendStyleReferenceImagePathsDetailed(paths) : c.AppendImagePathsDetailed(paths);
                vm.StatusBar = $"已加入 {applied.Accepted} 张{(target == CatalogPickerTarget.PhotographyReferences ? "摄影参考图" : "视频参考照片")}。" + (applied.DroppedByLimit > 0 ? $"超出上限 {applied.DroppedByLimit} 张，请调整参考图。" : "");
            }
            else
            {
                // Rows and their paths are grouped into units, which the status message counts as
                // colour SKUs.
                var units = CatalogProductSelection.Build(snapshot.Rows, paths, snapshot.Scope, snapshot.Single, snapshot.Capacity);
                if (snapshot.Single)
                {
                    var unit = units[0];
                    // For a single selection every path must be accepted, otherwise the pick fails
                    // with a message instead of leaving a partial source.
                    if (c.SetImagePathsDetailed(unit.Paths).Accepted != unit.Paths.Count) throw new InvalidOperationException("部分参考图未能读取，请重新选择。");
                    // The batch of the target's own kind is cleared, then the unit becomes the
                    // catalog source with its first path as the main image.
                    if (target == CatalogPickerTarget.VideoBatch) c.ClearVideoBatch();
                    else c.ClearPhotoBatch();
                    c.SetCatalogSource(unit.CatalogSource, unit.Paths[0], false);
                    if (unit.LookBoard && target != CatalogPickerTarget.VideoBatch) c.MarkLookBoardTarget();
                }
                else if (target == CatalogPickerTarget.VideoBatch) c.SetVideoBatch(units);
                else c.SetPhotoBatch(units);
                vm.StatusBar = (snapshot.Trimmed > 0 ? $"已自动精简 {snapshot.Trimmed} 张细节图，保留其他类别参考图。" : "") + $"已选 {units.Count} 个颜色 SKU、{paths.Length} 张参考图片，请核对素材与费用后开始。";
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception error)
        {
            if (!preparation.IsCancellationRequested && ReferenceEquals(page.Content, originalForm))
                vm.StatusBar = "图库失败：" + error.Message;
            return;
        }
        finally
        {
            originalForm.DetachedFromVisualTree -= Detached;
            lock (catalogOwnershipLock)
            {
                if (ReferenceEquals(catalogPicker, controller)) catalogPicker = null;
            }
        }
        // Moves to the new-task page only if the pick was not cancelled and the original form is
        // still the page shown.
        if (!preparation.IsCancellationRequested && ReferenceEquals(page.Content, originalForm))
            Navigate("新建任务");
    }

    /// <summary>
    /// Accepts a non-empty id other than "." and "..", with no slash, backslash or NUL character.
    /// For example, "abc" passes and "../x" fails.
    /// </summary>
    private static bool SafeCatalogId(string id) =>
        id.Length > 0 && id is not "." and not ".." && id.IndexOfAny(['/', '\\', '\0']) < 0;
}
