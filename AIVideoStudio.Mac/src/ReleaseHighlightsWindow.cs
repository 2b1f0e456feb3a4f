/*
 * Shows the current version's release features as cards, each with a title, a summary, an
 * expandable details section and a button to try the feature. Clicking a feature's button stores
 * that feature in Selected and closes the window, but only while the owns callback returns true.
 * When the window opens, the current version is marked as seen in the saved settings. A failure to
 * save is logged rather than thrown.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

sealed class ReleaseHighlightsWindow : Window
{
    /// <summary>
    /// Stays null if the window is closed with the later button, with Escape, or when owns() is
    /// false. Callers read it after the window closes.
    /// </summary>
    internal ReleaseFeature? Selected { get; private set; }

    internal ReleaseHighlightsWindow(Func<bool> owns)
    {
        Name = "ReleaseHighlightsWindow";
        Title = "新版特色 · " + UpdateService.CurrentVersion;
        Width = 660; Height = 720; MinWidth = 320; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush.Parse("#1B2026");
        var root = new Grid { Margin = new Thickness(24), RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 18 };
        root.Children.Add(Txt(Title, 22));
        var list = new StackPanel { Spacing = 18, MaxWidth = 560 };
        list.Children.Add(Txt("选择新玩法，定位到功能入口并查看操作说明。也可以稍后在设置 → 新版特色中重新查看。", 13));
        foreach (var feature in ReleaseHighlights.Features)
        {
            // Control names include the feature Id, so each card, expander and button can be found
            // by name for each feature.
            var card = new StackPanel { Name = "ReleaseFeature-" + feature.Id, Spacing = 8 };
            card.Children.Add(Txt(feature.Title, 18));
            card.Children.Add(Txt(feature.Summary));
            var details = new StackPanel { Spacing = 8 };
            // The four detail texts are shown in a fixed order: materials, steps, example, note.
            foreach (var text in new[] { feature.Materials, feature.Steps, feature.Example, feature.Note })
                details.Children.Add(Txt(text));
            card.Children.Add(new Expander
            {
                Name = "ReleaseDetails-" + feature.Id,
                Header = "了解玩法",
                Content = details,
                HorizontalAlignment = HorizontalAlignment.Stretch
            });
            var action = new Button
            {
                Name = "ReleaseExperience-" + feature.Id,
                Content = "去体验",
                HorizontalAlignment = HorizontalAlignment.Left
            };
            action.Classes.Add("primary");
            AutomationProperties.SetName(action, "去体验" + feature.Title);
            // Each handler captures its own feature from the loop, so every button selects the
            // feature on its own card.
            action.Click += (_, _) =>
            {
                // The window is normally application-modal. If this defensive instance is not
                // the active blocking owner, close without publishing stale navigation.
                if (owns()) Selected = feature;
                Close();
            };
            card.Children.Add(action);
            list.Children.Add(card);
        }
        var scroll = new ScrollViewer
        {
            Name = "ReleaseHighlightsScroll",
            Content = list,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        Grid.SetRow(scroll, 1); root.Children.Add(scroll);
        var later = new Button { Name = "ReleaseHighlightsLater", Content = "稍后再看", HorizontalAlignment = HorizontalAlignment.Right };
        later.Click += (_, _) => Close();
        Grid.SetRow(later, 2); root.Children.Add(later);
        Content = root;
        // Escape closes the window like the later button does, so Selected stays unset.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        // Opening is the durable acknowledgement; this prevents replay on every ordinary launch.
        Opened += (_, _) =>
        {
            // An instance that is not the owner closes right away, without marking the version as
            // seen.
            if (!owns()) { Close(); return; }
            // A clone of the settings is modified and then saved, so the live settings only change
            // through SaveSettings.
            var settings = App.Services.CloneCurrentSettings();
            ReleaseHighlights.MarkSeen(settings, UpdateService.CurrentVersion);
            try { App.Services.SaveSettings(settings); }
            catch (Exception ex) { App.Services.Logger.Write("保存新版特色查看记录失败：" + ex.Message); }
        };
    }

    /// <summary>
    /// Sizes of 18 and above are semibold. For example, the window title (22) and feature titles
    /// (18) are bold, while body text (13) is normal.
    /// </summary>
    internal static TextBlock Txt(string value, double size = 13) => new()
    {
        Text = value,
        FontSize = size,
        FontWeight = size >= 18 ? FontWeight.SemiBold : FontWeight.Normal,
        TextWrapping = TextWrapping.Wrap
    };
}
