/*
 * Lets the user export the project through any registered exporter, choosing range, scale,
 * transparency, CRT filter and output file. The constructor builds one full-canvas
 * `ExportContext`, checks every exporter's availability against it and fills the format list.
 * Changing the format loads that exporter's PNG defaults into the controls. Changing the range or
 * scale recomputes the shown output size. The Export click validates the format and path, asks
 * before overwriting, then exports. It passes a copy of the base context with the chosen range,
 * plus options built from the controls. On success it records the path and pixel size for the
 * caller and closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using PSet.Core.Export;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Services;
using PSet.Core.Profiles;
using Color = System.Windows.Media.Color;

namespace PSet.App.Views;

/// <summary>
/// 出力種別・範囲・スケール・透過・ファイルを選び、全 <see cref="IExporter"/> から
/// 統一的に出力するダイアログ。ファイル形式は <see cref="IExporter"/> 実装から構築する。
/// </summary>
public partial class ExportDialog : Window
{
    private readonly Project _project;
    private readonly IAppLogger _logger;
    private readonly AppSettings _appSettings;
    /// <summary>
    /// Built once for the full canvas; each export derives its own copy with the chosen range
    /// instead of changing this one.
    /// </summary>
    private readonly ExportContext _baseContext;
    /// <summary>
    /// Fill color used for opaque-fill exports; it changes through the swatch picker or an
    /// exporter's defaults.
    /// </summary>
    private Rgb24 _fillColor;

    public ExportDialog(
        Project project,
        IProfileRepository profileRepository,
        ExporterRegistry exporterRegistry,
        IAppLogger logger,
        AppSettings appSettings)
    {
        InitializeComponent();

        _project = project;
        _logger = logger;
        _appSettings = appSettings;
        _baseContext = ExportContextFactory.Create(project, profileRepository, ExportContextFactory.FullCanvasRange(project));

        // The items are boxed ints, so `SelectedItem` and the `is int` checks work with plain int
        // values.
        for (int scale = 1; scale <= 16; scale++)
        {
            ScaleComboBox.Items.Add(scale);
        }
        ScaleComboBox.SelectedItem = 1;

        // True only when a selection exists and is not empty; otherwise the selection range radio
        // is disabled.
        bool hasSelection = project.Selection is { IsEmpty: false };
        CanvasRangeRadio.Content = $"キャンバス全体  {project.Canvas.Width} × {project.Canvas.Height} ドット";
        SelectionRangeRadio.IsEnabled = hasSelection;
        SelectionRangeRadio.Content = hasSelection
            ? $"選択範囲  {project.Selection!.Bounds.Width} × {project.Selection.Bounds.Height} ドット"
            : "選択範囲";
        CanvasRangeRadio.IsChecked = true;
        AlphaRadio.IsChecked = true;
        _fillColor = new Rgb24(0, 0, 0);
        UpdateFillColorSwatch();

        OutputPathTextBox.Text = "untitled.png";

        // Availability is checked once, against the full-canvas context, and is not rechecked when
        // the range changes.
        List<ExporterOption> options = exporterRegistry.Exporters
            .Select(exporter => new ExporterOption(exporter, exporter.CheckAvailability(_baseContext)))
            .ToList();
        FormatComboBox.ItemsSource = options;
        // Prefers the first available exporter, falls back to the first one, and leaves nothing
        // selected when the registry is empty.
        FormatComboBox.SelectedItem = options.FirstOrDefault(o => o.IsAvailable) ?? options.FirstOrDefault();

        UpdateOutputSizeText();
    }

    public int ExportedWidth { get; private set; }

    public int ExportedHeight { get; private set; }

    public string ExportedPath { get; private set; } = string.Empty;

    private void FormatComboBox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        ApplyExporterDefaults();
    }

    private void ApplyExporterDefaults()
    {
        if (FormatComboBox.SelectedItem is not ExporterOption option)
        {
            return;
        }
        // Only defaults of type `PngExportOptions` are applied; for any other type the controls
        // keep their current values.
        if (option.Exporter.CreateDefaultOptions(_baseContext) is not PngExportOptions defaults)
        {
            return;
        }
        ScaleComboBox.SelectedItem = defaults.Scale;
        (defaults.TransparencyMode == PngTransparencyMode.OpaqueFill ? OpaqueFillRadio : AlphaRadio).IsChecked = true;
        _fillColor = defaults.FillColor;
        UpdateFillColorSwatch();
        UpdateOutputSizeText();
    }

    private void RangeRadio_OnChecked(object sender, RoutedEventArgs e)
    {
        UpdateOutputSizeText();
    }

    private void ApplyCrt_OnChanged(object sender, RoutedEventArgs e)
    {
        // TransparencyPanel は XAML 初期化途中にも Checked/Unchecked が飛ぶため null ガードが必要。
        if (TransparencyPanel is null)
        {
            return;
        }
        // While the CRT filter is checked, the transparency choices are disabled.
        TransparencyPanel.IsEnabled = ApplyCrtCheckBox.IsChecked != true;
    }

    private void ScaleComboBox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateOutputSizeText();
    }

    private void FillColorSwatch_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ColorPickerWindow.PickColor(this, _fillColor, out Rgb24 color))
        {
            _fillColor = color;
            UpdateFillColorSwatch();
        }
    }

    private void UpdateFillColorSwatch()
    {
        FillColorSwatch.Fill = new SolidColorBrush(Color.FromRgb(_fillColor.R, _fillColor.G, _fillColor.B));
        FillColorHexText.Text = _fillColor.ToString();
    }

    private void BrowseButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (FormatComboBox.SelectedItem is not ExporterOption option)
        {
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = option.Exporter.FileFilter,
            FileName = OutputPathTextBox.Text
        };
        if (dialog.ShowDialog(this) == true)
        {
            OutputPathTextBox.Text = dialog.FileName;
        }
    }

    private RectI CurrentRange()
    {
        // Even with the selection radio checked, an empty or missing selection falls back to the
        // full canvas.
        if (SelectionRangeRadio.IsChecked == true
            && _project.Selection is { IsEmpty: false } selection)
        {
            return selection.Bounds;
        }
        return ExportContextFactory.FullCanvasRange(_project);
    }

    private void UpdateOutputSizeText()
    {
        // Range and scale events can fire during XAML initialization, before this text block
        // exists.
        if (OutputSizeText is null)
        {
            return;
        }
        if (ScaleComboBox.SelectedItem is not int scale)
        {
            return;
        }

        (int width, int height) = ComputeOutputSize(CurrentRange(), scale, _project.DotAspect);
        OutputSizeText.Text = $"出力サイズ: {width} × {height} ピクセル";
    }

    /// <summary>
    /// Multiplies each side by the per-dot pixel factors and the scale; for example, a 10×8 range
    /// with factors 2 and 1 at scale 3 gives 60×24 pixels.
    /// </summary>
    private static (int Width, int Height) ComputeOutputSize(RectI range, int scale, DotAspect aspect)
    {
        AspectMetrics metrics = AspectMetrics.For(aspect);
        return (
            range.Width * metrics.PixelPerDotX * scale,
            range.Height * metrics.PixelPerDotY * scale);
    }

    private void ExportButton_OnClick(object sender, RoutedEventArgs e)
    {
        // An unavailable format is rejected here even though it can still be selected in the list.
        if (FormatComboBox.SelectedItem is not ExporterOption option || !option.IsAvailable)
        {
            MessageBox.Show(this, "利用可能な形式を選択してください。", "エクスポート", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string outputPath = OutputPathTextBox.Text.Trim();
        if (outputPath.Length == 0)
        {
            MessageBox.Show(this, "出力先を指定してください。", "エクスポート", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The overwrite question appears only for an existing file; any answer other than Yes
        // keeps the dialog open without exporting.
        if (File.Exists(outputPath)
            && MessageBox.Show(this, $"'{outputPath}' は既に存在します。上書きしますか？", "エクスポート", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        RectI exportRange = CurrentRange();
        // `with` produces a new context with only `Range` replaced, leaving `_baseContext` as it
        // was.
        ExportContext context = _baseContext with { Range = exportRange };
        // The same `PngExportOptions` type is passed to whichever exporter is selected.
        var options = new PngExportOptions
        {
            Scale = (int)ScaleComboBox.SelectedItem!,
            TransparencyMode = OpaqueFillRadio.IsChecked == true ? PngTransparencyMode.OpaqueFill : PngTransparencyMode.Alpha,
            FillColor = _fillColor,
            ApplyCrtFilter = ApplyCrtCheckBox.IsChecked == true,
            CrtFilter = _appSettings.CrtFilter,
        };

        try
        {
            option.Exporter.Export(context, options, outputPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Error("エクスポートに失敗しました：" + outputPath, ex);
            MessageBox.Show(this, "エクスポートに失敗しました。\n" + ex.Message, "エクスポート", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        (int width, int height) = ComputeOutputSize(exportRange, options.Scale, _project.DotAspect);
        ExportedPath = outputPath;
        ExportedWidth = width;
        ExportedHeight = height;
        DialogResult = true;
    }
}

/// <summary>
/// Pairs an exporter with the availability result captured when the dialog opened, for display and
/// checks in the format list.
/// </summary>
public sealed class ExporterOption
{
    public ExporterOption(IExporter exporter, ExportAvailability availability)
    {
        Exporter = exporter;
        DisplayName = exporter.DisplayName;
        IsAvailable = availability.IsAvailable;
        Reason = availability.Reason;
    }

    public IExporter Exporter { get; }

    public string DisplayName { get; }

    public bool IsAvailable { get; }

    public string Reason { get; }
}
