/*
 * Writes a static HTML preview page into the given directory. Detail slices are stacked as one
 * long page, and main images are shown as captioned cards. Images are referenced in place through
 * file URIs rather than copied. Inputs are first narrowed to files that still exist on disk. The
 * method throws if nothing remains, and otherwise returns the written page path.
 */
using System.Net;
using System.Text;
using System.Text.Encodings.Web;

namespace AIVideoStudio.Core.Services;

// 详情页生成后落一个可自证"真实成片 = 预览"的薄视图：读本机已合成的
// 详情页切片与主图，不制作、不补内容。
public static class DetailProductionPreview
{
    public static async Task<string> CreateHtmlAsync(
        string title,
        IReadOnlyList<LocalDetailOutputFile> detailFiles,
        IReadOnlyList<MainImageFile> mainFiles,
        string directory,
        CancellationToken token = default)
    {
        // A blank or relative directory is rejected before any filtering or writing happens.
        if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory))
            throw new ArgumentException("预览目录必须是本机绝对路径。", nameof(directory));
        // Only entries whose category is exactly "DETAIL" (case-sensitive) and whose file still
        // exists are shown. Missing files are skipped silently instead of rendering as broken
        // images.
        var details = detailFiles.Where(file => file.Category == "DETAIL" && File.Exists(file.Path)).ToArray();
        var mains = mainFiles.Where(file => File.Exists(file.Path)).ToArray();
        // The method fails only when both lists are empty. With details but no main images, the
        // page still renders with a placeholder card.
        if (details.Length == 0 && mains.Length == 0) throw new InvalidOperationException("还没有可预览的详情页或主图。");
        Directory.CreateDirectory(directory);
        // The file name is fixed, so each call overwrites the previous preview in that directory.
        var path = Path.Combine(directory, "详情页预览.html");
        var builder = new StringBuilder();
        builder.Append("<!doctype html><html lang=\"zh-CN\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
        builder.Append("<title>").Append(WebUtility.HtmlEncode(title)).Append(" · 详情页预览</title><style>");
        builder.Append(":root{color-scheme:light}*{box-sizing:border-box}body{margin:0;background:#eef0f3;color:#191b1f;font-family:\"Microsoft YaHei\",\"PingFang SC\",Arial,sans-serif}\r\n");
        builder.Append("header{max-width:980px;margin:0 auto;padding:36px 24px 18px}h1{font-size:26px;margin:0 0 8px}p.note{margin:0;color:#6b7280;font-size:13px}\r\n");
        builder.Append(".detail{max-width:900px;margin:0 auto 28px;background:#fff;box-shadow:0 18px 50px rgba(15,23,42,.10);border-radius:4px;overflow:hidden}\r\n");
        builder.Append(".detail img{display:block;width:100%;height:auto}.mains{max-width:980px;margin:0 auto 48px;padding:0 24px}\r\n");
        builder.Append(".mains h2{font-size:18px;margin:8px 0 14px}.grid{display:grid;grid-template-columns:repeat(auto-fill,minmax(210px,1fr));gap:16px}\r\n");
        builder.Append(".card{background:#fff;border-radius:12px;overflow:hidden;box-shadow:0 8px 24px rgba(15,23,42,.08)}\r\n");
        builder.Append(".card img{display:block;width:100%;height:auto}.card span{display:block;padding:8px 10px;color:#6b7280;font-size:12px}\r\n");
        builder.Append(".empty{padding:32px;text-align:center;color:#6b7280;background:#fff;border-radius:12px}");
        builder.Append("</style><header><h1>").Append(WebUtility.HtmlEncode(title)).Append("</h1>");
        // The counts come from the filtered arrays, so they reflect files actually on disk, not
        // the inputs passed in.
        builder.Append("<p class=\"note\">详情切片 ").Append(details.Length).Append(" 张 · 主图 ").Append(mains.Length).Append(" 张 · 本页只读取本机成品</p></header>");
        if (details.Length > 0)
        {
            builder.Append("<main class=\"detail\">");
            foreach (var file in details)
                builder.Append("<img loading=\"lazy\" src=\"").Append(WebUtility.HtmlEncode(new Uri(file.Path).AbsoluteUri)).Append("\" alt=\"\">");
            builder.Append("</main>");
        }
        // The main-image section is always emitted, even when there are no detail slices.
        builder.Append("<section class=\"mains\"><h2>主图</h2>");
        if (mains.Length == 0) builder.Append("<div class=\"empty\">还没有制作主图。回到详情页制作页点「制作主图」。</div>");
        else
        {
            builder.Append("<div class=\"grid\">");
            foreach (var file in mains)
                builder.Append("<div class=\"card\"><img loading=\"lazy\" src=\"").Append(WebUtility.HtmlEncode(new Uri(file.Path).AbsoluteUri)).Append("\" alt=\"\"><span>")
                    .Append(file.Width).Append(" × ").Append(file.Height).Append(" · ").Append(WebUtility.HtmlEncode(Path.GetFileName(file.SourcePath))).Append("</span></div>");
            builder.Append("</div>");
        }
        builder.Append("</section></html>");
        // The page is written as UTF-8 without a byte order mark, which matches the declared meta
        // charset. The token can cancel the write.
        await File.WriteAllTextAsync(path, builder.ToString(), new UTF8Encoding(false), token).ConfigureAwait(false);
        return path;
    }
}
