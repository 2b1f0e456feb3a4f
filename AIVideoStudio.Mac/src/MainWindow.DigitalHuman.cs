/*
 * Holds the digital-human panel's state and its asynchronous steps. Busy runs one action at a time
 * and shows failures in the status text. Initialize uses Busy to restore the current job, apply
 * the source model and load the quote, then starts tracking if a job is still pending. CurrentSpec
 * gathers the form controls into a spec.
 */
using AIVideoStudio.Core.Services;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class DigitalHumanPanel
    {
        private Window confirmation;
        private DigitalHumanCapabilities quote;
        private Dictionary<string, Source> generatedSources;
        private string referenceModelId;
        private Task tracking;
        private CancellationTokenSource previewCancellation;
        private string previewPath;
        private bool working;
        private bool restored;
        private int previewRevision;

        /// <summary>
        /// The thrown OperationCanceledException is swallowed by Busy and LoadQuote, so results
        /// that arrive after the panel is no longer active are dropped without a message.
        /// </summary>
        private void CheckCurrent() { if (!Active) throw new OperationCanceledException(lifetime.Token); }

        private async Task Busy(Func<Task> action)
        {
            // A call made while another action runs, or while the panel is inactive, is ignored
            // rather than queued.
            if (!Active || working)return;
            working=true; Update();
            try{await action();}
            catch(OperationCanceledException){}
            catch(Exception error){if(Active)status.Text=error.Message;}
            finally{working=false;if(Active)Update();}
        }

        private async Task Initialize()
        {
            await Busy(async()=>{
                var current=await client.ReadAsync(lifetime.Token);CheckCurrent();restored=true;
                if(current is not null)await Adopt(current);
                else status.Text="可上传参考人物，或直接生成新五官；本地比例预览不收费。";
                var safeModel=sourceModel;
                // The model is applied only when no job is pending. The last argument is true only
                // for a digital-human model that can be edited.
                if(safeModel!=null&&job?.IsPending!=true)await UseModel(safeModel,null,safeModel.IsDigitalHuman&&safeModel.CanEdit);
                await LoadQuote();
            });
            // Tracking starts after Busy has finished, so the working flag is already cleared.
            if(Active)
                if(job?.IsPending==true)StartTracking();
        }

        private async Task LoadQuote()
        {
            // The quote is cleared first, so it stays null while the request runs and after a
            // failure.
            quote=null;quoteText.Text="正在获取制作报价…";Update();
            try{var value=await client.GetDigitalHumanCapabilitiesAsync(lifetime.Token);CheckCurrent();quote=value;quoteText.Text=
                $"头肩 {value.HeadPriceCent} 分 + 全身 {value.BodyPriceCent} 分 = {value.PriceCent} 分；保存不收费。";}
            catch(OperationCanceledException){}
            catch(Exception error){if(Active)quoteText.Text="暂未取得可用报价，制作已停用："+error.Message;}
            if(Active)Update();
        }

        /// <summary>
        /// An empty height control falls back to 172. Slider values are truncated to whole numbers,
        /// and missing notes become an empty string.
        /// </summary>
        private DigitalHumanSpec CurrentSpec()=>DigitalHumanMeasurements.WithMeasurements(new()
        {
            Gender=Value(gender),HeightCm=(int)(height.Value??172),BodyPreset=Value(preset),
            Shoulder=(int)sliders["shoulder"].Value,Bust=(int)sliders["bust"].Value,Waist=(int)sliders["waist"].Value,Hip=(int)sliders["hip"].Value,Leg=(int)sliders["leg"].Value,HeadScale=(int)sliders["head"].Value,
            MakeupPreset=Value(makeup),MakeupIntensity=(int)sliders["intensity"].Value,Hairstyle=Value(hairstyle),HairColor=Value(hairColor),Notes=notes.Text?.Trim()??"",SourceModelId=referenceModelId
        });
    }
}
