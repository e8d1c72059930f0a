/*
 * Shows the current guide spacing and lets the user type new X and Y intervals. OK validates both
 * fields, stores them in GuideGridX and GuideGridY and closes with DialogResult true. Until then
 * the properties hold the incoming view-state values.
 */
using System.Windows;
using PSet.App.Resources;
using PSet.Core.Model;

namespace PSet.App.Views;

public partial class GuideGridDialog : Window
{
    public int GuideGridX { get; private set; }

    public int GuideGridY { get; private set; }

    /// <summary>
    /// Smallest interval accepted, so zero and negative spacing are rejected.
    /// </summary>
    private const int MinInterval = 1;

    public GuideGridDialog(ViewState viewState)
    {
        ArgumentNullException.ThrowIfNull(viewState);

        InitializeComponent();
        GuideGridX = viewState.GuideGridX;
        GuideGridY = viewState.GuideGridY;
        CurrentIntervalText.Text = string.Format(Strings.Dlg_GuideGrid_CurrentFormat, viewState.GuideGridX, viewState.GuideGridY);
        GuideGridXTextBox.Text = viewState.GuideGridX.ToString();
        GuideGridYTextBox.Text = viewState.GuideGridY.ToString();
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The X field is read first and the Y field only if X is valid. On failure a warning is
        // shown and the dialog stays open with both properties unchanged.
        if (!TryRead(GuideGridXTextBox.Text, out var gridX) || !TryRead(GuideGridYTextBox.Text, out var gridY))
        {
            MessageBox.Show(this, Strings.Dlg_GuideGrid_Invalid, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        GuideGridX = gridX;
        GuideGridY = gridY;
        DialogResult = true;
    }

    private static bool TryRead(string text, out int value)
    {
        // "abc" fails to parse and "0" parses but is below MinInterval, so both are rejected; "8"
        // is accepted.
        return int.TryParse(text, out value) && value >= MinInterval;
    }
}
