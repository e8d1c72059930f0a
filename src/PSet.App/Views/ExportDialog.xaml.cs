/*
 * Runs the export dialog for one project. The constructor builds a full-canvas base export
 * context, fills the scale, range, frame and format controls, and then selects a format, which
 * pushes that exporter's PNG defaults into the controls. Range, scale and format changes refresh
 * the output-size label through CurrentRange and ComputeOutputSize. On export, the chosen frames
 * are resolved to one path each and existing files are confirmed. Each frame is then written in
 * order with one shared options object, after which the Exported* properties describe the result
 * and DialogResult closes the window. ExporterOption wraps each exporter with localized labels and
 * its availability result.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using PSet.App.Resources;
using PSet.Core.Export;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Profiles;
using PSet.Core.Selection;
using PSet.Core.Services;

namespace PSet.App.Views;

public partial class ExportDialog : Window
{
    private readonly Project _project;
    private readonly IProfileRepository _profileRepository;
    private readonly IAppLogger _logger;
    private readonly AppSettings _appSettings;
    /// <summary>
    /// Built once with the full canvas range and no explicit frame index. It is used to check
    /// exporter availability, to get default options, and as the template for exporting the current
    /// frame, so the export loop only ever changes copies of it.
    /// </summary>
    private readonly ExportContext _baseContext;
    /// <summary>
    /// Fill colour for opaque-fill mode. It starts black and is replaced by exporter defaults or by
    /// the colour picker. UpdateFillColorSwatch must be called after each change to keep the swatch
    /// and hex text in step.
    /// </summary>
    private Rgb24 _fillColor;

    /// <summary>
    /// These are set only after every file is written, so callers should read them only when
    /// DialogResult is true. Width and height are the pixel size of each file, and ExportedPath is
    /// the last file written.
    /// </summary>
    public int ExportedWidth { get; private set; }
    public int ExportedHeight { get; private set; }
    public int ExportedFileCount { get; private set; }
    public string ExportedPath { get; private set; } = string.Empty;

    public ExportDialog(
        Project project,
        IProfileRepository profileRepository,
        ExporterRegistry exporterRegistry,
        IAppLogger logger,
        AppSettings appSettings)
    {
        InitializeComponent();
        _project = project;
        _profileRepository = profileRepository;
        _logger = logger;
        _appSettings = appSettings;
        _baseContext = ExportContextFactory.Create(project, profileRepository, ExportContextFactory.FullCanvasRange(project));

        // Scales 1 to 16 are added as boxed ints, which is why SelectedItem can be set with a
        // plain int and read back with an 'is int' pattern.
        for (var i = 1; i <= 16; i++)
        {
            ScaleComboBox.Items.Add(i);
        }
        ScaleComboBox.SelectedItem = 1;

        // A selection counts only when it is present and non-empty. Otherwise the selection option
        // is disabled and shows a no-selection label instead of its size.
        var hasSelection = project.Selection is not null && !project.Selection.IsEmpty;
        CanvasRangeRadio.Content = string.Format(Strings.Dlg_Export_RangeCanvas, project.Canvas.Width, project.Canvas.Height);
        SelectionRangeRadio.IsEnabled = hasSelection;
        SelectionRangeRadio.Content = hasSelection
            ? string.Format(Strings.Dlg_Export_RangeSelection, project.Selection!.Bounds.Width, project.Selection.Bounds.Height)
            : Strings.Dlg_Export_RangeSelectionNone;
        CanvasRangeRadio.IsChecked = true;
        AlphaRadio.IsChecked = true;
        _fillColor = new Rgb24(0, 0, 0);
        UpdateFillColorSwatch();

        // The current frame is shown 1-based, so index 2 of 5 frames reads as 3 of 5. The range
        // boxes start at 1 to frameCount, and with a single frame the whole frame section is
        // disabled, leaving the checked current-frame choice.
        var frameCount = project.Animation.FrameCount;
        CurrentFrameRadio.Content = string.Format(
            Strings.Dlg_Export_FrameCurrent,
            project.ViewState.CurrentFrameIndex + 1,
            frameCount);
        AllFramesRadio.Content = string.Format(Strings.Dlg_Export_FrameAll, frameCount);
        FrameRangeStartTextBox.Text = "1";
        FrameRangeEndTextBox.Text = frameCount.ToString();
        CurrentFrameRadio.IsChecked = true;
        FramesPanel.IsEnabled = frameCount > 1;

        OutputPathTextBox.Text = "untitled.png";

        // Each exporter is checked against the base context only here. The result stays fixed for
        // the dialog's lifetime and gates the export button.
        var options = exporterRegistry.Exporters
            .Select(exporter => new ExporterOption(exporter, exporter.CheckAvailability(_baseContext)))
            .ToList();
        FormatComboBox.ItemsSource = options;
        // Prefers the first available exporter, else the first one listed. Assigning it raises
        // SelectionChanged, so ApplyExporterDefaults runs now and overrides the scale, background
        // and fill colour set above.
        FormatComboBox.SelectedItem = options.FirstOrDefault(o => o.IsAvailable) ?? options.FirstOrDefault();
        UpdateOutputSizeText();
    }

    private void FormatComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        => ApplyExporterDefaults();

    private void ApplyExporterDefaults()
    {
        if (FormatComboBox.SelectedItem is not ExporterOption option)
        {
            return;
        }
        // Only PngExportOptions defaults are applied. An exporter that returns another options
        // type leaves the current control values untouched.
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

    private void RangeRadio_OnChecked(object sender, RoutedEventArgs e) => UpdateOutputSizeText();

    /// <summary>
    /// Only the range choice takes typed start and end values, so the two boxes are enabled just
    /// while it is checked.
    /// </summary>
    private void FrameRadio_OnChecked(object sender, RoutedEventArgs e)
    {
        // Without this guard, reading the not-yet-assigned textbox field would throw a
        // NullReferenceException.
        if (FrameRangeStartTextBox is null) // ロード時差
        {
            return;
        }
        var rangeEnabled = FrameRangeRadio.IsChecked == true;
        FrameRangeStartTextBox.IsEnabled = rangeEnabled;
        FrameRangeEndTextBox.IsEnabled = rangeEnabled;
    }

    /// <summary>
    /// All frames is checked first, and any choice other than Range falls back to the current
    /// frame. Text that does not parse as an int, such as "abc", becomes 0 and is left for the
    /// IsValid check in the export handler.
    /// </summary>
    private ExportFrameSelection CurrentFrameSelection()
    {
        if (AllFramesRadio.IsChecked == true)
        {
            return ExportFrameSelection.AllFrames();
        }
        if (FrameRangeRadio.IsChecked != true)
        {
            return ExportFrameSelection.CurrentFrame();
        }
        var start = int.TryParse(FrameRangeStartTextBox.Text, out var s) ? s : 0;
        var end = int.TryParse(FrameRangeEndTextBox.Text, out var e) ? e : 0;
        return ExportFrameSelection.Range(start, end);
    }

    private void ApplyCrt_OnChanged(object sender, RoutedEventArgs e)
    {
        if (TransparencyPanel is null)
        {
            return; // ロード時差
        }
        // CRT 適用時は不透明扱いの合成になり背景色が描画結果に影響しないため、背景方式は不要。
        TransparencyPanel.IsEnabled = ApplyCrtCheckBox.IsChecked != true;
    }

    private void ScaleComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        => UpdateOutputSizeText();

    private void FillColorSwatch_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The colour is kept only when the picker reports a choice. Cancelling leaves the fill
        // colour and swatch as they were.
        if (ColorPickerWindow.PickColor(this, _fillColor, out var color))
        {
            _fillColor = color;
            UpdateFillColorSwatch();
        }
    }

    private void UpdateFillColorSwatch()
    {
        FillColorSwatch.Fill = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(_fillColor.R, _fillColor.G, _fillColor.B));
        FillColorHexText.Text = _fillColor.ToString();
    }

    private void BrowseButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (FormatComboBox.SelectedItem is not ExporterOption option)
        {
            return;
        }
        // The filter comes from the selected format and the current text seeds the file name. The
        // text box changes only when the user confirms.
        var dialog = new SaveFileDialog { Filter = option.FileFilter, FileName = OutputPathTextBox.Text };
        if (dialog.ShowDialog(this) == true)
        {
            OutputPathTextBox.Text = dialog.FileName;
        }
    }

    private RectI CurrentRange()
    {
        // Selection bounds are used only if that option is checked and the selection is still
        // present and non-empty. Otherwise the full canvas range is returned.
        if (SelectionRangeRadio.IsChecked == true && _project.Selection is { IsEmpty: false, Bounds: var b })
        {
            return b;
        }
        return ExportContextFactory.FullCanvasRange(_project);
    }

    private void UpdateOutputSizeText()
    {
        if (OutputSizeText is null)
        {
            return; // ロード時差
        }
        if (ScaleComboBox.SelectedItem is not int scale)
        {
            return;
        }
        var (width, height) = ComputeOutputSize(CurrentRange(), scale, _project.DotAspect);
        OutputSizeText.Text = string.Format(Strings.Dlg_Export_OutputSize, width, height);
    }

    /// <summary>
    /// Multiplies the range by the aspect's pixels per dot on each axis and then by the scale. For
    /// a 32×24 range with 2×1 pixels per dot at scale 3, the result is 192×72.
    /// </summary>
    private static (int Width, int Height) ComputeOutputSize(RectI range, int scale, DotAspect aspect)
    {
        var metrics = AspectMetrics.For(aspect);
        return (range.Width * metrics.PixelPerDotX * scale, range.Height * metrics.PixelPerDotY * scale);
    }

    private void ExportButton_OnClick(object sender, RoutedEventArgs e)
    {
        // An exporter that failed its availability check is treated the same as no format being
        // chosen.
        if (FormatComboBox.SelectedItem is not ExporterOption option || !option.IsAvailable)
        {
            MessageBox.Show(this, Strings.Dlg_Export_SelectFormat, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Whitespace is trimmed first, so a path made only of spaces is rejected as empty.
        var destination = OutputPathTextBox.Text.Trim();
        if (destination.Length == 0)
        {
            MessageBox.Show(this, Strings.Dlg_Export_SpecifyDestination, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 操作開始時点で取得した作業中フレーム数を連番書き出しの処理対象とする（合意事項）。
        var frameCount = _project.Animation.FrameCount;
        var resolution = CurrentFrameSelection().Resolve(_project.ViewState.CurrentFrameIndex, frameCount);
        if (!resolution.IsValid)
        {
            MessageBox.Show(this, string.Format(Strings.Dlg_Export_FrameRangeInvalid, frameCount), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Builds one path per resolved frame index. With sequential naming each path is derived
        // from the destination and the frame index; otherwise the destination is used as is.
        var outputPaths = new List<string>(resolution.FrameIndices.Count);
        foreach (var frameIndex in resolution.FrameIndices)
        {
            outputPaths.Add(resolution.UsesSequentialNaming
                ? FrameSequenceNaming.Apply(destination, frameIndex)
                : destination);
        }
        // Every path is checked before anything is written, so declining leaves all files
        // untouched.
        if (!ConfirmOverwrite(outputPaths))
        {
            return;
        }

        var range = CurrentRange();
        // One options object is shared by every frame, so all files get the same scale, background
        // and CRT setting. The CRT parameters themselves come from application settings, not from
        // this dialog.
        var options = new PngExportOptions
        {
            Scale = (int)ScaleComboBox.SelectedItem,
            TransparencyMode = OpaqueFillRadio.IsChecked == true ? PngTransparencyMode.OpaqueFill : PngTransparencyMode.Alpha,
            FillColor = _fillColor,
            ApplyCrtFilter = ApplyCrtCheckBox.IsChecked == true,
            CrtFilter = _appSettings.CrtFilter,
        };

        var exportedPath = string.Empty;
        for (var i = 0; i < outputPaths.Count; i++)
        {
            var frameIndex = resolution.FrameIndices[i];
            // The current frame reuses a copy of the base context, while other frames get a
            // context created for their own index. Copying with 'with' sets Range without changing
            // the shared base context, which was built for the full canvas.
            var context = frameIndex == _project.ViewState.CurrentFrameIndex
                ? _baseContext with { Range = range }
                : ExportContextFactory.Create(_project, _profileRepository, range, frameIndex) with { Range = range };
            // Only IO and access errors are caught. The first such failure is logged, reported,
            // and stops the loop, so frames already written stay on disk, the Exported* properties
            // are not set and the dialog stays open.
            try
            {
                option.Exporter.Export(context, options, outputPaths[i]);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.Error($"エクスポートに失敗しました：{outputPaths[i]}", ex);
                MessageBox.Show(this, string.Format(Strings.Dlg_Export_Failed, ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // After a full run this holds the last path written, which is the final entry in
            // outputPaths.
            exportedPath = outputPaths[i];
        }

        // Uses the same formula as the size label, so the reported size matches what the dialog
        // showed for this range and scale.
        var (width, height) = ComputeOutputSize(range, options.Scale, _project.DotAspect);
        ExportedPath = exportedPath;
        ExportedFileCount = outputPaths.Count;
        ExportedWidth = width;
        ExportedHeight = height;
        // Setting DialogResult closes a window shown with ShowDialog and makes that call return
        // true.
        DialogResult = true;
    }

    /// <summary>書き出し先に既存ファイルがあれば上書き確認を出す。戻り値は書き出しを続行してよい場合に true。</summary>
    private bool ConfirmOverwrite(List<string> outputPaths)
    {
        // Counts how many target paths already exist. With none, including an empty list, export
        // goes ahead without asking.
        var existing = 0;
        foreach (var path in outputPaths)
        {
            if (File.Exists(path))
            {
                existing++;
            }
        }
        if (existing == 0)
        {
            return true;
        }
        // A single target is named in the message. Several targets report only how many already
        // exist; for example, 2 existing out of 10 frame files gives a count of 2.
        var message = outputPaths.Count == 1
            ? string.Format(Strings.Dlg_Export_ConfirmOverwrite, outputPaths[0])
            : string.Format(Strings.Dlg_Export_ConfirmOverwriteMultiple, existing);
        return MessageBox.Show(this, message, Title,
            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }
}

/// <summary>
/// Pairs an exporter with the labels shown in the format list and with its availability result,
/// taken once when the dialog is built.
/// </summary>
public sealed class ExporterOption
{
    public ExporterOption(IExporter exporter, ExportAvailability availability)
    {
        Exporter = exporter;
        DisplayName = Localize("Exporter_" + exporter.Id, exporter.DisplayName);
        FileFilter = Localize("Exporter_" + exporter.Id + "_Filter", exporter.FileFilter);
        IsAvailable = availability.IsAvailable;
        Reason = availability.Reason;
    }

    /// <summary>
    /// A result equal to the key is treated as a missing entry, and the exporter's own text is used
    /// instead. For example, with no "Exporter_&lt;Id&gt;" entry the list shows
    /// exporter.DisplayName.
    /// </summary>
    private static string Localize(string key, string fallback)
    {
        var localized = Strings.Get(key);
        return localized == key ? fallback : localized;
    }

    public IExporter Exporter { get; }
    public string DisplayName { get; }
    public string FileFilter { get; }
    public bool IsAvailable { get; }
    public string Reason { get; }
}
