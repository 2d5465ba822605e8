/*
 * Prepares the application before the main window is created. Startup installs a logger that
 * writes unhandled dispatcher exceptions to a file, restores the saved converter path, and fixes
 * ModernWpf to the light theme with the product accent. It then merges the design-token dictionary
 * and writes a fixed set of semantic colors as frozen brushes into both that dictionary and the
 * application resources. The order matters: the settings must load before the StartupUri window
 * builds its converter, and the brushes are injected after the merge so that they replace
 * same-named tokens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using ModernWpf;
using UnZipTool.Core.Services;

namespace UnZipTool.App;

public partial class App : Application
{
    // 强调色锚点：产品色基础方案 #4C6EF5。
    // 这个 accent 变量同时驱动 ModernWpf 的悬浮/按下等派生色。
    private const string AccentColorHex = "#4C6EF5";

    internal static bool AboutPreview { get; private set; }

    internal static string? AboutTab { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // The base call raises the Startup event before the customization below.
        base.OnStartup(e);

        // 记录未处理异常但不吞掉，避免把真实问题藏到后面。
        DispatcherUnhandledException += (_, args) =>
        {
            try
            {
                // Writes crash.txt beside the executable and overwrites it on every exception. The
                // file holds a round-trip ("O") local timestamp followed by the full exception
                // text.
                File.WriteAllText(
                    Path.Combine(AppContext.BaseDirectory, "crash.txt"),
                    $"{DateTime.Now:O}{Environment.NewLine}{args.Exception}");
            }
            catch
            {
                // 写日志是尽力而为，不能反过来把软件搞崩。
            }
        };

        // 恢复上次「手动定位 LibreOffice…」保存的路径；StartupUri 的主窗口在 OnStartup 之后才建，
        // 它的 DocumentConverter 因而能看到这条路径。
        ConverterSettings.Load();

        // The light theme is fixed and does not follow the system setting.
        ThemeManager.Current.ApplicationTheme = ApplicationTheme.Light;
        ThemeManager.Current.AccentColor = (Color)ColorConverter.ConvertFromString(AccentColorHex);

        // This pack URI points at a resource compiled into the application assembly.
        var tokens = new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/Themes/DesignTokens.xaml", UriKind.Absolute)
        };
        // Merged dictionaries rank below keys set directly on Resources, which is why the
        // injection also writes each brush to Resources.
        Resources.MergedDictionaries.Add(tokens);

        // 把语义色作为 SolidColorBrush 注入 Application 资源，
        // 供代码后台按名字查找这些画刷。
        InjectSemanticBrushes(tokens);
    }

    /// <summary>
    /// Each entry maps a resource key to a hex color. Three keys reuse AccentColorHex so they stay
    /// in step with the ModernWpf accent.
    /// </summary>
    private void InjectSemanticBrushes(ResourceDictionary tokens)
    {
        var brushes = new Dictionary<string, string>
        {
            // 背景与卡片
            ["ApplicationPageBackgroundThemeBrush"] = "#FFFFFF",
            ["CardBackgroundFillColorDefaultBrush"] = "#FFFFFF",
            ["CardStrokeColorDefaultBrush"] = "#EAECF0",
            ["DividerStrokeColorDefaultBrush"] = "#F2F4F7",
            ["SurfaceSunkenBrush"] = "#F9FAFC",

            // 文字层级
            ["TextFillColorPrimaryBrush"] = "#101828",
            ["TextFillColorSecondaryBrush"] = "#475467",
            ["TextFillColorTertiaryBrush"] = "#667085",
            ["TextFillColorDisabledBrush"] = "#98A2B3",
            ["TextOnAccentBrush"] = "#FFFFFF",

            // 强调色（主按钮/选中/链接）
            ["AccentSolidBrush"] = AccentColorHex,
            ["AccentHoverBrush"] = "#4263EB",
            ["AccentPressedBrush"] = "#3B5BDB",
            ["AccentTintBrush"] = "#EEF1FE",
            ["AccentTintBorderBrush"] = "#DCE3FD",
            ["FocusRingBrush"] = "#A9BAFB",

            // 语义状态
            ["SuccessBrush"] = "#067647",
            ["WarningBrush"] = "#B54708",
            ["DangerBrush"] = "#D92D20",

            // 按钮
            ["SecondaryButtonBackground"] = "#FFFFFF",
            ["SecondaryButtonBackgroundHover"] = "#F2F4F7",
            ["SecondaryButtonBackgroundPressed"] = "#EAECF0",
            ["SecondaryButtonBackgroundDisabled"] = "#F7F8FA",
            ["SecondaryButtonBorder"] = "#D0D5DD",
            ["SecondaryButtonBorderHover"] = "#98A2B3",
            ["SecondaryButtonBorderDisabled"] = "#EAECF0",
            ["SecondaryButtonForeground"] = "#344054",
            ["SecondaryButtonForegroundDisabled"] = "#98A2B3",
            ["DangerButtonBackground"] = "#FFFFFF",
            ["DangerButtonBackgroundHover"] = "#FEF3F2",
            ["DangerButtonBackgroundPressed"] = "#FEE4E2",
            ["DangerButtonBorder"] = "#FDA29B",
            ["DangerButtonBorderHover"] = "#F97066",
            ["DangerButtonForeground"] = "#B42318",

            // 行状态
            ["AltRowBrush"] = "#FBFCFE",
            ["RowHoverBrush"] = "#F5F7FE",
            ["RowSelectedBrush"] = "#EEF1FE",

            // 拖拽区
            ["HeroBackgroundBrush"] = "#F8FAFF",
            ["DragDashBrush"] = "#93A7F2",

            // 输入框
            ["TextControlBackground"] = "#FFFFFF",
            ["TextControlBackgroundPointerOver"] = "#FFFFFF",
            ["TextControlBackgroundFocused"] = "#FFFFFF",
            ["TextControlBackgroundDisabled"] = "#F7F8FA",
            ["TextControlBorderBrush"] = "#D0D5DD",
            ["TextControlBorderBrushPointerOver"] = "#98A2B3",
            ["TextControlBorderBrushFocused"] = AccentColorHex,
            ["TextControlBorderBrushDisabled"] = "#EAECF0",
            ["TextControlForeground"] = "#101828",
            ["TextControlForegroundPointerOver"] = "#101828",
            ["TextControlForegroundFocused"] = "#101828",
            ["TextControlForegroundDisabled"] = "#98A2B3",
            ["TextControlPlaceholderForeground"] = "#98A2B3",
            ["TextControlPlaceholderForegroundPointerOver"] = "#98A2B3",
            ["TextControlPlaceholderForegroundFocused"] = "#98A2B3",

            // 进度条
            ["ProgressBarForegroundThemeBrush"] = AccentColorHex,
            ["ProgressBarTrackThemeBrush"] = "#EAECF0"
        };

        // The indexer assignments overwrite existing keys rather than throwing as Add would. As a
        // result, a key already defined in DesignTokens.xaml is replaced by the color listed here.
        foreach (var (key, hex) in brushes)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // Freezing lets the same brush instance sit in both dictionaries and be shared by
            // every element that looks it up.
            brush.Freeze();
            tokens[key] = brush;
            Resources[key] = brush;
        }
    }
}
