/*
 * Shows a four-page introduction window whose current page is chosen by index. Render rebuilds the
 * whole page body from parallel text arrays plus example photos each time index changes. Photo
 * loads images from embedded Avalonia resources and caches them by file name, so revisiting a page
 * reuses the same bitmaps. Closing the window detaches the page and disposes every cached bitmap.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace AIVideoStudio.Mac;

/// <summary>分四页介绍拍摄新功能，每页包含示例图、步骤和说明。</summary>
internal sealed class ShootingIntroWindow : Window
{
    /// <summary>
    /// Holds the single page body that Render replaces wholesale on every page change.
    /// </summary>
    private readonly ContentControl page = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Page counter such as "2 / 4", rewritten by Render.
    /// </summary>
    private readonly TextBlock position = Label("", 12);
    private readonly Button previous = new()
    {
        Name = "ShootingIntroPrevious",
        Content = "上一页",
        MinHeight = 36
    };
    private readonly Button next = new()
    {
        Name = "ShootingIntroNext",
        Content = "下一页",
        MinHeight = 36
    };
    /// <summary>
    /// Zero-based page number. It stays within 0 to 3 only because Render hides the previous button
    /// on page 0 and the next button on the last page.
    /// </summary>
    private int index;
    /// <summary>
    /// Bitmap cache keyed by asset file name. It owns the bitmaps until the Closed handler disposes
    /// them.
    /// </summary>
    private readonly Dictionary<string, Bitmap> photos = new();
    internal ShootingIntroWindow()
    {
        Name = "ShootingIntroWindow";
        Title = "拍摄新功能";
        Width = 680;
        Height = 700;
        MinWidth = 320;
        MinHeight = 420;
        Background = Brush.Parse("#1B2026");
        Foreground = Brush.Parse("#F2F3F5");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Title row sizes to content, the scrolling page takes the remaining height, and the
        // footer sizes to content.
        var grid = new Grid
        {
            Margin = new Thickness(24),
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            RowSpacing = 18
        };
        grid.Children.Add(Label("拍摄新功能", 22));
        // Horizontal scrolling is disabled so wrapping text and photo rows are measured against
        // the window width instead of growing sideways.
        var scroll = new ScrollViewer
        {
            Name = "ShootingIntroScroll",
            Content = page,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        Grid.SetRow(scroll, 1);
        grid.Children.Add(scroll);
        // Counter sits in the first footer row and the buttons in the second, so they do not
        // compete for width at the 320 minimum.
        var footer = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            RowSpacing = 8
        };
        position.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(position);
        // WrapPanel lets the three buttons drop to another line when the window is too narrow for
        // one row.
        var actions = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            ItemSpacing = 8,
            LineSpacing = 8
        };
        var close = new Button
        {
            Name = "ShootingIntroClose",
            Content="开始使用",
            MinHeight = 36
        };
        close.Classes.Add("primary");
        close.Click += (_, _) => Close();
        // No bounds check here; it relies on the button being hidden on the first page.
        previous.Click += (_, _) =>
        {
            index--;
            Render();
            // Offset is reset after the new content is set, so each page opens at its top rather
            // than at the previous page's scroll position.
            scroll.Offset = new Vector();
        };
        next.Click += (_, _) =>
        {
            index++;
            Render();
            scroll.Offset = new Vector();
        };
        actions.Children.Add(previous);
        actions.Children.Add(next);
        actions.Children.Add(close);
        Grid.SetRow(actions, 1);
        footer.Children.Add(actions);
        Grid.SetRow(footer, 2);
        grid.Children.Add(footer);
        Content = grid;
        KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape) Close();
        };
        // Page content is cleared first so no Image still references a bitmap when it is disposed.
        Closed += (_, _) =>
        {
            page.Content = null;
            foreach (var photo in photos.Values)
                photo.Dispose();
            photos.Clear();
        };
        // The first render at index 0 also sets the initial button visibility, hiding the previous
        // button.
        Render();
    }

    private void Render()
    {
        // The four arrays are read with the same index, so each needs one entry per page, in the
        // same order.
        string[] titles =
        {
            "一张商品图，准备整组拍摄",
            "文字搭配，整组保持一致",
            "公共搭配中心",
            "裤子怎么拍，按摄影师的做法"
        };
        string[] descriptions =
        {
            "自动搭配、多个机位和景别共用一套拍摄计划。人物身份选一次，整批复用，单次最多 30 张。",
            "在拍照片页的「文字搭配」输入要补充的单品。拍视频时，在「替换范围」勾选「其他」并填写描述。",
            "从我的搭配库和公共搭配库选择单品。按名称或分类搜索，选中后加入当前拍摄，照片和单套视频共用。",
            "半身落在大腿中部，裤脚和鞋完整入画；背面改用全身或七分镜头，保持整套穿着。"
        };
        string[][] steps =
        {
            new[] { "添加真实商品", "选人物与摄影参考", "分配景别和机位" },
            new[] { "写下补充搭配", "系统准备搭配计划", "整组沿用同一搭配" },
            new[] { "选择搭配品来源", "搜索并勾选单品", "加入当前拍摄" },
            new[] { "半身到大腿中部", "腰头、裤脚和鞋完整入画", "背面用全身或七分" }
        };
        string[] footers =
        {
            "商品颜色、结构与细节以提供的真实素材为准。风格和摄影参考提供拍摄方向。多件目标商品会分别纳入搭配计划。",
            "文字只用于补充未提供图片的单品。已有真实商品继续使用原图，提交前检查当前素材、张数和费用。",
            "公共搭配来自已发布风格。切换来源、筛选或翻页时会保留已选项，也可以在拍摄页移除。",
            "裤装约占画面 85%，不裁在髋关节或膝盖；实际效果以生成为准。"
        };
        // A fresh tree is built on every call; nothing from the previous page is reused except
        // cached bitmaps.
        var stack = new StackPanel { Spacing = 16 };
        stack.Children.Add(Label(titles[index], 24));
        stack.Children.Add(Label(descriptions[index], 14));
        stack.Children.Add(Examples());
        // Each step gets a round badge numbered from 1. For example, the third step of a page
        // shows 3.
        for (int i = 0; i < steps[index].Length; i++)
        {
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("36,*"),
                ColumnSpacing = 12
            };
            var badge = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(16),
                Background = Brush.Parse("#4A3C6A"),
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            row.Children.Add(badge);
            var label = Label(steps[index][i], 15);
            label.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(label, 1);
            row.Children.Add(label);
            stack.Children.Add(new Border
            {
                Background = Brush.Parse("#292D35"),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14),
                Child = row
            });
        }
        stack.Children.Add(Label(footers[index], 13));
        page.Content = stack;
        // The total is written as 4, so it must agree with the length of the arrays above.
        position.Text = $"{index + 1} / 4";
        previous.IsVisible = index > 0;
        // On the last page, with index 3 and four titles, this is false and only the close button
        // remains.
        next.IsVisible = index < titles.Length - 1;
    }

    /// <summary>截图会随发布物一起进入 Avalonia 资源，不依赖开发机路径。</summary>
    private Control Examples()
    {
        // Page 2 shows one large screenshot, page 3 a pair of tall photos. Pages 0 and 1 fall
        // through to the shared panel below.
        if (index == 2)
        {
            return Photo(
                "companions-01.jpg",
                "公共搭配库 · 搜索、勾选、加入拍摄",
                550,
                380);
        }
        if (index == 3)
        {
            var pair = new WrapPanel { ItemSpacing = 12, LineSpacing = 12 };
            pair.Children.Add(Photo("trousers-front.jpg", "正面 · 腰头到裤脚", 220, 300));
            pair.Children.Add(Photo("trousers-side.jpg", "侧面 · 裤长与裤脚", 220, 300));
            return pair;
        }
        var panel = new WrapPanel { ItemSpacing = 12, LineSpacing = 12 };
        // Any index other than 0 reaching this point is page 1, which gets three photos instead of
        // five.
        if (index == 0)
        {
            panel.Children.Add(Photo("shot-00-flat.jpg", "原图 · 平铺", 172, 230));
            panel.Children.Add(Photo("shot-01-side.jpg", "成片 · 全身侧面", 172, 230));
            panel.Children.Add(Photo("shot-02-front.jpg", "成片 · 全身正面", 172, 230));
            panel.Children.Add(Photo("shot-03-half.jpg", "成片 · 半身", 172, 230));
            panel.Children.Add(Photo("shot-04-close.jpg", "成片 · 特写", 172, 230));
        }
        else
        {
            panel.Children.Add(Photo("text-01-front.jpg", "文字搭配 · 正面", 172, 230));
            panel.Children.Add(Photo("text-02-side.jpg", "文字搭配 · 侧面", 172, 230));
            panel.Children.Add(Photo("text-03-close.jpg", "文字搭配 · 近景", 172, 230));
        }
        return panel;
    }

    private Control Photo(string file, string caption, double width, double height)
    {
        // Loads each asset at most once per window. Later pages or revisits take the decoded
        // bitmap from the cache.
        if (!photos.TryGetValue(file, out var bitmap))
        {
            using var stream = Avalonia.Platform.AssetLoader.Open(
                new System.Uri(
                    "avares://AIVideoStudio.Mac/Assets/ReleaseNotes/2026-11-05/" + file));
            bitmap = new Bitmap(stream);
            photos[file] = bitmap;
        }
        // MaxWidth keeps the caption from widening the card beyond the photo's width.
        var content = new StackPanel
        {
            Spacing = 8,
            MaxWidth = width,
            Children =
            {
                new Image
                {
                    Name="ShootingIntroExample",
                    Source = bitmap,
                    Height = height,
                    MaxWidth = width,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center
                },
                Label(caption, 12)
            }
        };
        // Allows width plus 8 padding on each side. For example, a 172-wide photo gets a border of
        // at most 188.
        return new Border
        {
            MaxWidth = width + 16,
            Padding = new Thickness(8),
            Background = Brush.Parse("#292D35"),
            CornerRadius = new CornerRadius(10),
            Child = content
        };
    }

    /// <summary>
    /// Sizes of 20 and above, used for the window and page titles, render semibold. Smaller text
    /// stays normal weight.
    /// </summary>
    private static TextBlock Label(string value, double size) => new()
    {
        Text = value,
        FontSize = size,
        TextWrapping = TextWrapping.Wrap,
        FontWeight = size >= 20
            ? Avalonia.Media.FontWeight.SemiBold
            : Avalonia.Media.FontWeight.Normal
    };
}
