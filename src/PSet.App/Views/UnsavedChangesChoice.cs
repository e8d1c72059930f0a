namespace PSet.App.Views;

/// <summary>The button chosen in <see cref="UnsavedChangesDialog"/>.</summary>
public enum UnsavedChangesChoice
{
    Save,
    DontSave,
    Cancel,
}
