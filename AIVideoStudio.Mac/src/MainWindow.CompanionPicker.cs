/*
 * Fills in rows of a garment companion picker. One method lists a garment's records, counts the
 * usable references and sets the row's primary reference. The other downloads the original for
 * that primary reference and decodes it to a 128-pixel-wide thumbnail. Both methods balance their
 * worker counters and busy flags in finally blocks. Photo loads wait on the shared
 * library.photoGate.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        internal sealed partial class CompanionPicker
        {
            private async Task LoadPhotoAsync(CompanionRow row)
            {
                // PhotoAttempted is reset to false on each exit taken because the row is no longer
                // current, so such a row can be tried again.
                photoWorkers++;row.PhotoReading=true;row.PhotoAttempted=true;var scheduled=false;Bitmap? bitmap=null;
                try{
                    // scheduled is set only after the gate is acquired, so a cancelled wait does
                    // not release a slot it never took.
                    await library.photoGate.WaitAsync(token);scheduled=true;Die(row);
                    if(!CurrentRow(row)){row.PhotoAttempted=false;return;}
                    var downloaded=await library.Original(S(row.Product,"garment_id"),row.Primary,token);Die(row);
                    if(!CurrentRow(row)){row.PhotoAttempted=false;return;}
                    using var fileStream=File.OpenRead(downloaded);bitmap=Bitmap.DecodeToWidth(fileStream,128,BitmapInterpolationMode.HighQuality);Die(row);
                    if(!CurrentRow(row)){row.PhotoAttempted=false;return;}
                    // The bitmap's ownership moves to the row; nulling the local keeps finally
                    // from disposing the image now shown.
                    row.Release();row.Bitmap=bitmap;bitmap=null;row.Image.Source=row.Bitmap;
                }catch(OperationCanceledException){}
                catch(Exception){
                    try{Die(row);error.Text="商品原图暂不可用，请更换筛选后重试。";}catch(OperationCanceledException){}
                }finally{
                    // Disposes a decoded bitmap that never reached the row, for example when the
                    // row stopped being current after decoding.
                    bitmap?.Dispose();
                    if(scheduled)library.photoGate.Release();
                    row.PhotoReading=false;photoWorkers--;
                }
            }

            private async Task LoadReferenceAvailabilityAsync(CompanionRow row)
            {
                recordWorkers++;row.Reading=true;
                try{
                    Die(row);
                    var records=await library.client.ListAsync($"garments/{E(S(row.Product,"garment_id"))}/records",token);
                    Die(row);
                    var usable=library.References(records,false);row.Primary=usable.FirstOrDefault();row.Read=true;row.Availability.Text=usable.Length==0?"无可用图片资料":$"{usable.Length}张参考资料";
                    // Primary is null when no record is usable. Only the general failure path
                    // below disables the entry; a cancellation leaves its enabled state as it was.
                    row.Entry.IsEnabled=usable.Length>0;
                    Layout();
                }catch(OperationCanceledException){try{Die(row);row.Read=true;row.Availability.Text="资料暂不可用";}catch(OperationCanceledException){}}
                catch(Exception){try{Die(row);row.Read=true;row.Entry.IsEnabled=false;row.Availability.Text="资料暂不可用";}catch(OperationCanceledException){}}
                finally{row.Reading=false;recordWorkers--;}
            }
        }
    }
}
