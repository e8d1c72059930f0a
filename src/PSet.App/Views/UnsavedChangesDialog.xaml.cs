/*
 * Modal prompt asking whether to save, discard or cancel. Ask shows it owned by the given window
 * and returns Choice after it closes. Choice starts as Cancel, so closing the dialog without
 * pressing a button counts as cancelling.
 */
using System.Windows;
using System.Windows.Controls;

namespace PSet.App.Views;

public partial class UnsavedChangesDialog : Window
{
    public UnsavedChangesChoice Choice { get; private set; } = UnsavedChangesChoice.Cancel;

    public UnsavedChangesDialog()
    {
        this.InitializeComponent();
    }

    public static UnsavedChangesChoice Ask(Window owner)
    {
        var dialog = new UnsavedChangesDialog
        {
            Owner = owner
        };
        dialog.ShowDialog();
        return dialog.Choice;
    }

    private void SaveButton_OnClick(object sender, RoutedEventArgs e)
    {
        Choice = UnsavedChangesChoice.Save;
        // Setting DialogResult closes the dialog and ends the ShowDialog call in Ask.
        DialogResult = true;
    }

    private void DontSaveButton_OnClick(object sender, RoutedEventArgs e)
    {
        Choice = UnsavedChangesChoice.DontSave;
        DialogResult = true;
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        Choice = UnsavedChangesChoice.Cancel;
        DialogResult = false;
    }
}
